using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// Shrinks and JPEG-encodes the capture before it goes anywhere that bills by
/// pixel or by byte.
/// </summary>
public static class AiImagePrep
{
    // Found by searching the live codecs by their fixed GUID.
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders()
        .First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>Shrink to at most <paramref name="longEdge"/>, encode as JPEG, and fall back to the original on any failure.</summary>
    public static byte[] PrepareForSend(byte[] jpeg, int longEdge = 1536)
    {
        ArgumentNullException.ThrowIfNull(jpeg);

        try
        {
            using var stream = new MemoryStream(jpeg, writable: false);
            // The stream is declared first so it is disposed after the bitmap; GDI+ may read from
            // the stream for as long as the bitmap lives.
            using var source = new Bitmap(stream);
            var longest = Math.Max(source.Width, source.Height);

            // Small enough already and already JPEG: resending it costs nothing
            // and a re-encode here would only lose quality.
            if (longest <= longEdge && IsJpeg(jpeg))
            {
                return jpeg;
            }

            // Never enlarges, because of the cap at 1.0. Example: 4000x3000 with longEdge 1536
            // gives scale 0.384, so 1536x1152. A small non-JPEG is re-encoded at its own size.
            var scale = Math.Min(1.0, longEdge / (double)longest);
            // The floor of 1 keeps a very thin image from reaching a zero dimension, which Bitmap
            // rejects.
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));

            // 24bpp has no alpha, matching JPEG.
            using var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, new Rectangle(0, 0, width, height));
            }

            return Encode(scaled, 90);
        }
        catch (Exception)
        {
            // Any decode, scale or encode failure sends the input unchanged, so the result is not
            // guaranteed to be JPEG.
            return jpeg;
        }
    }

    /// <summary>
    /// Converts any image to an opaque JPEG the providers can take. A PNG the
    /// file picker allows would otherwise go out as a PNG data URI, which these
    /// services read as the wrong format or not at all.
    /// </summary>
    public static byte[] EnsureJpeg(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);

        if (IsJpeg(image))
        {
            // The same array comes back, not a copy.
            return image;
        }

        try
        {
            using var stream = new MemoryStream(image, writable: false);
            using var source = new Bitmap(stream);

            // Transparency has to become something. On white rather than black,
            // because a composite is printed on white paper.
            using var opaque = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(opaque))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
            }

            // Quality 92 here against 90 in PrepareForSend.
            return Encode(opaque, 92);
        }
        catch (Exception)
        {
            return image;
        }
    }

    /// <summary>The prepared reference images the operator added, for the request to carry.</summary>
    public static IReadOnlyList<byte[]> References(AiRequest request)
    {
        var refs = request.References;
        // Null or empty gives an empty list. Each reference is made JPEG first, then shrunk, so
        // PNG references also end up at most 1536 on the long edge.
        return refs is null || refs.Count == 0
            ? Array.Empty<byte[]>()
            : refs.Select(r => PrepareForSend(EnsureJpeg(r), longEdge: 1536)).ToList();
    }

    /// <summary>Whether the bytes start with the JPEG signature.</summary>
    public static bool IsJpeg(byte[] bytes)
    {
        // Checks only the two-byte start marker and needs at least three bytes; the rest of the
        // file is not validated.
        return bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;
    }

    /// <summary>
    /// Quality is on the 0–100 JPEG scale.
    /// </summary>
    private static byte[] Encode(Bitmap bitmap, long quality)
    {
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);

        using var output = new MemoryStream();
        bitmap.Save(output, JpegCodec, parameters);
        return output.ToArray();
    }
}
