namespace GalnoRel.Core.Cloud;

/// <summary>
/// One object to write: a local file, the key it goes under, and how it should be served.
///
/// The content type is fixed where the object is created rather than left to extension
/// guessing, because the gallery page must render as HTML and everything else as itself.
/// </summary>
public sealed record CloudUploadEntry(
    string Key,
    string LocalPath,
    string ContentType,
    string? CacheControl = null);
