namespace GalnoRel.Core;

/// <summary>
/// What one clean-up of the capture library did: files removed, files that could not be removed,
/// and the bytes freed. The default value is a clean-up that removed nothing.
/// </summary>
public readonly record struct PurgeResult(int FilesDeleted, int FilesFailed, long BytesFreed);
