using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace GalnoRel.Ai;

/// <summary>
/// Getting a captured still ready to send to a remote image model, and a generated image into a
/// shape the booth can carry on with.
/// </summary>
/// <remarks>
/// Most services want squarish reference images somewhere below a couple of megapixels. A raw
/// 12-megapixel contact sheet is slower to upload and comes back just the same, so we shrink the
/// longest edge first. When the picture is already small enough it is passed through untouched:
/// re-encoding it would cost quality for nothing.
/// </remarks>
public static class AiImagePrep
{
    /// <summary>
    /// Looked up once when the type is first used; First throws if no JPEG encoder is installed.
    /// </summary>
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders()
        .First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public static byte[] PrepareForSend(byte[] jpeg, int longEdge = 1536)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        try
        {
            using var source = new MemoryStream(jpeg, writable: false);
            using var image = new Bitmap(source);
            var current = Math.Max(image.Width, image.Height);
            // Both conditions are needed: a small PNG is still re-encoded so the service always
            // receives JPEG.
            if (current <= longEdge && IsJpeg(jpeg))
                return jpeg;
            // Capped at 1, so a small non-JPEG keeps its size, while 4000x3000 with longEdge 1536
            // scales by 0.384 to 1536x1152.
            var scale = Math.Min(1d, (double)longEdge / current);
            // Never below 1 pixel, so a very thin image still gives a valid bitmap.
            var width = Math.Max(1, (int)Math.Round(image.Width * scale));
            var height = Math.Max(1, (int)Math.Round(image.Height * scale));
            // 24bpp drops any alpha, which JPEG cannot hold anyway.
            using var resized = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(resized))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, new Rectangle(0, 0, width, height));
            }
            return Encode(resized, 90L);
        }
        catch (Exception)
        {
            // Any decode or encode failure sends the original bytes on, so preparing never stops a
            // request.
            return jpeg;
        }
    }

    /// <summary>
    /// Services answer in whatever container they like, PNG, WebP, or BMP. GTK will not decode a
    /// picture it is not expecting, so everything coming back into the booth goes through here.
    /// </summary>
    public static byte[] EnsureJpeg(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (IsJpeg(image))
            return image;
        try
        {
            using var source = new MemoryStream(image, writable: false);
            using var decoded = new Bitmap(source);
            using var flattened = new Bitmap(decoded.Width, decoded.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(flattened))
            {
                // Transparent areas would otherwise turn black when alpha is dropped; white is
                // painted first.
                graphics.Clear(Color.White);
                graphics.DrawImage(decoded, new Rectangle(0, 0, decoded.Width, decoded.Height));
            }
            return Encode(flattened, 92L);
        }
        catch (Exception)
        {
            // Undecodable data is returned as is, so callers can still get non-JPEG bytes.
            return image;
        }
    }

    /// <summary>
    /// Checks only the SOI marker FF D8; anything of 2 bytes or fewer is treated as not JPEG.
    /// </summary>
    public static bool IsJpeg(byte[] bytes) =>
        bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    private static byte[] Encode(Bitmap bitmap, long quality)
    {
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        using var stream = new MemoryStream();
        bitmap.Save(stream, JpegCodec, parameters);
        return stream.ToArray();
    }
}
