using System;

namespace GalnoRel.Core.Cloud;

/// <summary>Checks the booth machine's clock: whether it adjusts for daylight saving time, and how far it
/// has drifted from the admin portal's clock. Day totals are worked out by this clock, so a wrong one gives
/// wrong figures.</summary>
public static class BoothClock
{
    /// <summary>
    /// Both messages share this sentence and add their own final step after it.
    /// </summary>
    private const string Fix = " On the booth PC, open Windows Settings > Time & language > Date & time";

    /// <summary>How far the clock may drift before it is reported.</summary>
    public static readonly TimeSpan SkewLimit = TimeSpan.FromMinutes(5);

    /// <summary>The first problem with the booth machine's clock, as advice for the host. Null when the clock
    /// is fine.
    /// Pure, for tests: the live gathering only supplies the machine's zone, the zone the booth was set up
    /// with, and how far its clock is from the admin portal's.</summary>
    public static string? Problem(TimeZoneInfo local, TimeZoneInfo? configured, TimeSpan? skew)
    {
        // This runs before the drift check, so it wins when both are wrong. A configured zone of
        // null, or one without daylight saving, skips it.
        if (configured is { SupportsDaylightSavingTime: true } && !local.SupportsDaylightSavingTime)
            // The zone has daylight saving but the machine ignores it, so its days are an hour off for
            // part of the year.
            return "The booth PC is not adjusting its clock for daylight saving time, so its days and sales totals " +
                   "can be an hour off." + Fix + ", " +
                   "turn on \"Adjust for daylight saving time automatically\", then restart the booth.";

        // Duration makes the limit apply in both directions. A drift of exactly 5 minutes is not
        // reported, and a null skew skips the check.
        if (skew is { } apart && apart.Duration() > SkewLimit)
            // A positive skew means the booth's clock is ahead
            return $"The booth PC's clock is {Amount(apart.Duration())} {(apart > TimeSpan.Zero ? "fast" : "slow")}, " +
                   "so its days and sales totals can be off." + Fix + " and press \"Sync now\".";

        return null;
    }

    /// <summary>The machine's clock right now, for the report the cloud view makes. It is read fresh each
    /// time, so the message goes away once the clock is fixed.</summary>
    public static string? ProblemNow(TimeSpan? skew)
    {
        var local = TimeZoneInfo.Local;
        TimeZoneInfo? configured = null;
        try
        {
            // The system's own definition of the machine's zone, which may be missing
            configured = TimeZoneInfo.FindSystemTimeZoneById(local.Id);
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }

        return Problem(local, configured, skew);
    }

    /// <summary>
    /// From 59.5 minutes on, the figure is given in rounded hours: 59.5 minutes reads "1 hour", and
    /// 7 minutes 20 seconds reads "7 minutes". Math.Round rounds halves to even, so 150 minutes
    /// reads "2 hours".
    /// </summary>
    private static string Amount(TimeSpan off) =>
        off.TotalMinutes >= 59.5
            ? (int)Math.Round(off.TotalHours) is 1 ? "1 hour" : $"{(int)Math.Round(off.TotalHours)} hours"
            : (int)Math.Round(off.TotalMinutes) is 1 ? "1 minute" : $"{(int)Math.Round(off.TotalMinutes)} minutes";
}
