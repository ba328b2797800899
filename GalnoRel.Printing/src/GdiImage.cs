using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GalnoRel.Printing;

/// <summary>
/// The pixel work the composer, the filters and the adjuster share: decoding to a surface that can
/// be drawn on, sharpening, and reading the colours the designs store as text.
/// </summary>
internal static class GdiImage
{
    /// <summary>
    /// Decodes image bytes into a fresh 32-bit surface, so the caller owns a bitmap that no
    /// longer needs its stream and that Graphics can draw on whatever the file's format.
    /// </summary>
    public static Bitmap Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var decoded = new Bitmap(stream);
        return Copy(decoded);
    }

    /// <summary>The picture at <paramref name="path"/>, or null when there is no such file.</summary>
    public static Bitmap? Load(string? path)
        => string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : Decode(File.ReadAllBytes(path));

    /// <summary>A 32-bit copy, drawn at the picture's pixel size whatever resolution it claims.</summary>
    public static Bitmap Copy(Image image)
    {
        var copy = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(copy);
        g.DrawImage(image, 0, 0, image.Width, image.Height);
        return copy;
    }

    /// <summary>
    /// "#RGB", "#RRGGBB" or "#AARRGGBB". Anything else reads as white, the colour of blank paper.
    /// </summary>
    public static Color ParseColor(string? text)
    {
        var hex = (text ?? "").Trim().TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length == 6) hex = "FF" + hex;
        return hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)
            ? Color.FromArgb(unchecked((int)argb))
            : Color.White;
    }

    /// <summary>
    /// Sharpens in place: each pixel is pushed away from the mean of its four neighbours. 100 is
    /// the strongest, 0 leaves the picture alone. Edge pixels are left as they are.
    /// </summary>
    public static void Sharpen(Bitmap bitmap, int amount)
    {
        // At 100 a pixel moves 0.6 of its difference from its neighbours on each side.
        var a = Math.Clamp(amount, 0, 100) / 100f * 0.6f;
        if (a <= 0f) return;
        EditPixels(bitmap, (pixels, width, height, stride) =>
        {
            var source = (byte[])pixels.Clone();
            Parallel.For(1, height - 1, y =>
            {
                for (var x = 1; x < width - 1; x++)
                {
                    var i = y * stride + x * 4;
                    // Blue, green and red; alpha stays.
                    for (var c = 0; c < 3; c++)
                    {
                        var around = source[i - 4 + c] + source[i + 4 + c] + source[i - stride + c] + source[i + stride + c];
                        var v = source[i + c] * (1f + 4f * a) - a * around;
                        pixels[i + c] = v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)(v + 0.5f);
                    }
                }
            });
        });
    }

    /// <summary>
    /// Hands the bitmap's pixels to <paramref name="edit"/> as 32-bit BGRA rows and writes them
    /// back afterwards.
    /// </summary>
    public static void EditPixels(Bitmap bitmap, Action<byte[], int, int, int> edit)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            var pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            edit(pixels, data.Width, data.Height, data.Stride);
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>The bitmap as PNG, which keeps its transparency.</summary>
    public static byte[] Png(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
