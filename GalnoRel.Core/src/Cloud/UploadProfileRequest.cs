namespace GalnoRel.Core.Cloud;

/// <summary>
/// A remote request to fetch a profile package: where it is, its SHA-256 in lower-case hex, the
/// file name to keep it under, and whether to run it once it is in.
/// </summary>
public sealed record UploadProfileRequest(string Url, string Sha256, string FileName, bool Activate);
