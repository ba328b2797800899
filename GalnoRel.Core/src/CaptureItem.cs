namespace GalnoRel.Core;

/// <summary>
/// One picture, animation or clip in the capture library: where it is, which profile took it,
/// when it was written and how big it is.
/// </summary>
public sealed record CaptureItem(string Path, string ProfileId, DateTime TakenUtc, long Bytes)
{
    /// <summary>A JPEG or PNG: a photo or a printed strip.</summary>
    public bool IsPhoto => CaptureLibrary.PhotoExtensions.Contains(System.IO.Path.GetExtension(Path));

    /// <summary>A GIF the session looped.</summary>
    public bool IsAnimation => System.IO.Path.GetExtension(Path).Equals(".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>An MP4 clip or recording.</summary>
    public bool IsVideo => System.IO.Path.GetExtension(Path).Equals(".mp4", StringComparison.OrdinalIgnoreCase);
}
