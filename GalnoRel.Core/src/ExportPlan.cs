/*
 * Describes a planned export as items plus sessions, derives totals from the items, and records
 * what an export wrote and skipped.
 */
namespace GalnoRel.Core;

public sealed record ExportItem(string SourcePath, string EntryName, ExportKind Kind, long Bytes);

public sealed record ExportPlan(
    IReadOnlyList<ExportItem> Items,
    IReadOnlyList<ArchivedSession> Sessions,
    bool IncludesAnswers)
{
    /// <summary>
    /// Counts only item bytes, so the answers file adds nothing here.
    /// </summary>
    public long TotalBytes => Items.Sum(i => i.Bytes);

    public int Count(ExportKind kind) => Items.Count(i => i.Kind == kind);

    /// <summary>
    /// Answers add one file, so a plan with answers alone is not empty.
    /// </summary>
    public int FileCount => Items.Count + (IncludesAnswers ? 1 : 0);

    public bool IsEmpty => FileCount == 0;
}

public readonly record struct ExportResult(int FilesWritten, int FilesSkipped, long BytesWritten);
