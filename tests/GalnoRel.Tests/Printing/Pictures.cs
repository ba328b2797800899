/*
 * Shared helpers for the printing tests: they encode a solid-colour picture, decode bytes into a
 * Bitmap, read the pixel at a fractional position and compare colours channel by channel within a
 * tolerance.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace GalnoRel.Tests.Printing;

/// <summary>Solid-colour test photos and pixel reads, for the printing tests.</summary>
internal static class Pictures
{
    public static byte[] Solid(Color color, int width = 120, int height = 90, ImageFormat? format = null)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
        using var stream = new MemoryStream();
        // JPEG is the default, and its lossy coding is why Near allows a tolerance.
        bitmap.Save(stream, format ?? ImageFormat.Jpeg);
        return stream.ToArray();
    }

    /// <summary>
    /// The stream is never disposed because a GDI+ Bitmap keeps reading from its stream while it
    /// lives.
    /// </summary>
    public static Bitmap Open(byte[] bytes) => new(new MemoryStream(bytes));

    /// <summary>The pixel at a fraction of the picture's width and height.</summary>
    public static Color At(Bitmap bitmap, double x, double y)
        => bitmap.GetPixel((int)(x * (bitmap.Width - 1)), (int)(y * (bitmap.Height - 1)));

    public static void Near(Color expected, Color actual, int tolerance = 12)
    {
        // Every channel must be within tolerance, 12 by default.
        Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance
            && Math.Abs(expected.B - actual.B) <= tolerance, $"expected about {expected}, got {actual}");
    }
}
