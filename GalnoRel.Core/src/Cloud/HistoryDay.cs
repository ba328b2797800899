namespace GalnoRel.Core.Cloud;

/// <summary>One day of the monitor page's history, in the booth's local calendar.</summary>
/// <param name="Day">The local date, yyyy-MM-dd, which also names the day's file.</param>
/// <param name="Prints">Prints made that day, or null when prints are not shown.</param>
/// <param name="Revenue">What the day took, or null when revenue is not shown or nothing was paid.</param>
public sealed record HistoryDay(string Day, int Sessions, int? Prints, decimal? Revenue);
