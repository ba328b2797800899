namespace GalnoRel.Core.Cloud;

/// <summary>Running totals since <see cref="SinceUtc"/>: sessions, prints, paid sessions, revenue, declines and reposts.</summary>
public sealed record DayTotals(DateTime SinceUtc, int Sessions, int Prints, int Paid, decimal? Revenue, int Declines, string Currency, int Reposts = 0);
