namespace GalnoRel.Core.Cloud;

/// <summary>
/// A session's whole publish as one unit: the objects that make it up, in order, plus enough
/// identity to find it again.
///
/// A job that stops part-way is uploaded again from the start. Re-uploading the objects
/// already there is harmless -- every one is a complete overwrite of a key nothing else
/// holds -- so retrying is never wrong, only marginally wasteful.
/// </summary>
public sealed record CloudUploadJob(
    string SessionCode,
    DateTime QueuedUtc,
    IReadOnlyList<CloudUploadEntry> Entries);
