using System.Globalization;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// The monitor page's timeline: the booth's sessions grouped into local days, one small file
/// per day, and the index that lists them.
/// </summary>
public static class MonitorHistory
{
    /// <summary>
    /// The sessions by the local day they started on, newest day first, each with its totals.
    /// A retention of zero or less keeps every day; otherwise days older than it are left out.
    /// </summary>
    public static IReadOnlyList<(HistoryDay Day, IReadOnlyList<HistorySession> Sessions)> ByDay(
        IEnumerable<HistorySession> sessions, TimeZoneInfo zone, DateTime nowUtc, int retentionDays)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(zone);
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(Utc(nowUtc), zone));
        var oldest = retentionDays > 0 ? today.AddDays(-retentionDays) : DateOnly.MinValue;
        return sessions
            .GroupBy(s => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(Utc(s.StartedUtc), zone)))
            .Where(g => g.Key >= oldest)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                IReadOnlyList<HistorySession> daySessions = g.OrderBy(s => s.StartedUtc).ToList();
                // Revenue is null, not zero, when no session of the day carries an amount.
                var paid = daySessions.Where(s => s.Paid is not null).Select(s => s.Paid!.Value).ToList();
                return (new HistoryDay(g.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), daySessions.Count,
                    daySessions.Sum(s => s.Prints), paid.Count == 0 ? null : paid.Sum()), daySessions);
            })
            .ToList();
    }

    /// <summary>Where one day's sessions are published, beside the index.</summary>
    public static string DayFile(string day) => "history/" + day + ".json";

    /// <summary>What a day's file holds: its sessions, latest first, as the page lists them.</summary>
    public static IReadOnlyList<HistorySession> Published(IReadOnlyList<HistorySession> daySessions) =>
        daySessions.OrderByDescending(s => s.StartedUtc).ToList();

    /// <summary>A stored time of unknown kind is taken as UTC, the way the journal writes it.</summary>
    private static DateTime Utc(DateTime time) =>
        time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time.ToUniversalTime();
}
