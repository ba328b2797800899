using System.Drawing;
using System.Drawing.Imaging;

namespace GalnoRel.Printing;

/// <summary>
/// Writes a finished surface out as JPEG at print quality, so every picture the booth hands on
/// comes out the same way.
/// </summary>
public static class JpegEncoder
{
    /// <summary>Quality 92: no visible blocking on a print, at about a third of the size of 100.</summary>
    const long Quality = 92L;

    static readonly ImageCodecInfo Codec =
        ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

    public static byte[] Encode(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Quality);
        using var stream = new MemoryStream();
        bitmap.Save(stream, Codec, parameters);
        return stream.ToArray();
    }
}
