namespace GalnoRel.Core.Cloud;

/// <summary>The monitor page's list of history days, newest first, with how far back the booth keeps them.</summary>
public sealed record HistoryIndex(int RetentionDays, IReadOnlyList<HistoryDay> Days);
