namespace GalnoRel.Core.Cloud;

/// <summary>One session as the monitor page's history lists it: no guest's details, only what happened.</summary>
/// <param name="Paid">What the session took, or null when revenue is not shown.</param>
public sealed record HistorySession(string Code, DateTime StartedUtc, string? Kind, int Photos, int Prints, decimal? Paid);
