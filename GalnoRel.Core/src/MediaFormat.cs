using System.IO;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>How the booth learns what a download IS – by looking at the bytes.</summary>
/// <remarks>
/// Movies may arrive as GIFs (<see cref="ProcessingOptions.ConvertMovies"/>): a GIF downloaded and
/// tagged <c>video/mp4</c> showed a white page, because a browser trusts the <b>content type</b> over
/// the bytes.
/// </remarks>
public static class MediaFormat
{
    public static MediaKind Of(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // GIF is tested first. Anything that is neither GIF nor MP4, an empty array included, is
        // treated as JPEG.
        if (IsGif(data)) return MediaKind.Gif;
        if (IsMp4(data)) return MediaKind.Mp4;
        return MediaKind.Jpeg;
    }

    /// <summary>Whether the bytes are a GIF.</summary>
    public static bool IsGif(byte[] data) =>
        data.Length >= 3 && data[0] == (byte)'G' && data[1] == (byte)'I' && data[2] == (byte)'F';

    /// <summary>
    /// In MP4, bytes 0–3 are the first box's size and bytes 4–7 its type, which reads "ftyp".
    /// </summary>
    public static bool IsMp4(byte[] data) =>
        data.Length >= 8 && data[4] == (byte)'f' && data[5] == (byte)'t' && data[6] == (byte)'y' && data[7] == (byte)'p';

    /// <summary>
    /// Unrecognised kinds get the JPEG type, in step with Of's fallback.
    /// </summary>
    public static string ContentType(MediaKind kind) => kind switch
    {
        MediaKind.Gif => "image/gif",
        MediaKind.Mp4 => "video/mp4",
        _ => "image/jpeg",
    };

    public static string Extension(MediaKind kind) => kind switch
    {
        MediaKind.Gif => ".gif",
        MediaKind.Mp4 => ".mp4",
        _ => ".jpg",
    };

    /// <summary>Content type from a FILE name – what the library serves back out.</summary>
    public static string ContentTypeForFile(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".gif" => "image/gif",
        ".mp4" => "video/mp4",
        ".png" => "image/png",
        ".html" => "text/html; charset=utf-8",
        ".json" => "application/json",
        _ => "image/jpeg",
    };
}
