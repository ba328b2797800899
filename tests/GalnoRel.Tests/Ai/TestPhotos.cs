/*
 * Builds small in-memory test pictures by filling a GDI+ bitmap with one colour and encoding it in
 * a chosen format, and reads a picture's size back from its bytes.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace GalnoRel.Tests.Ai;

/// <summary>Pictures made with GDI+ for the AI tests.</summary>
internal static class TestPhotos
{
    public static byte[] Make(int width, int height, ImageFormat format, Color color)
    {
        // 32-bit ARGB keeps the alpha channel, so a transparent fill survives in PNG output.
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(color);
        }
        using var output = new MemoryStream();
        bitmap.Save(output, format);
        return output.ToArray();
    }

    /// <summary>
    /// The default 64×48 size is small enough that preparation passes the JPEG through untouched.
    /// </summary>
    public static byte[] Jpeg(int width = 64, int height = 48) => Make(width, height, ImageFormat.Jpeg, Color.SteelBlue);

    /// <summary>
    /// Its 32×24 size differs from the photo's, so tests can tell a returned picture from the
    /// input.
    /// </summary>
    public static byte[] Png() => Make(32, 24, ImageFormat.Png, Color.OrangeRed);

    public static Size SizeOf(byte[] image)
    {
        using var stream = new MemoryStream(image);
        using var bitmap = new Bitmap(stream);
        return bitmap.Size;
    }
}
