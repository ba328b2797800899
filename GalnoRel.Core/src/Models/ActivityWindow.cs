using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// One named period of time when a profile may print — a "print window".
///
/// <para>One window can speak for one client on one day, or a set of sub-client days
/// can be combined into one campaign window when the client wants one report and
/// one printer gate across those dates.</para>
///
/// <para>Hours are read in the booth's own local time; the moment to check is
/// supplied by the caller from the machine's clock.</para>
/// </summary>
public sealed class ActivityWindow
{
    /// <summary>The client, as they call it themselves — for the grid, the name on
    /// the report, and the answer a volunteer reads off the end-of-day summary.</summary>
    public string Name { get; set; } = "";

    /// <summary>Who runs the campaign, when that is not the same as the sponsor the
    /// guests see — an agency booths on behalf of a consumer brand, say.</summary>
    public string Client { get; set; } = "";

    /// <summary>
    /// Whether buying is on inside these hours at all, printing or not.
    ///
    /// <para>This is on by default.</para>
    /// </summary>
    public bool GatesTrading { get; set; } = true;

    /// <summary>
    /// Whether these hours print. On by default.
    /// </summary>
    public bool PrintingAllowed { get; set; } = true;

    /// <summary>
    /// Start and End are a LOCAL wall-clock span, the way staff read a schedule.
    /// They are deliberately <i>not</i> DateTimeOffset.
    /// </summary>
    public DateTime Start { get; set; }

    /// <summary>
    /// The end of the window, exclusive: a moment exactly at End is outside it.
    /// </summary>
    public DateTime End { get; set; }

    /// <summary>
    /// Whether the window ends after it starts.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => End > Start;

    /// <summary>
    /// Never negative: a window whose End is at or before Start has zero length. For 9:00 to 11:30
    /// the length is 2h 30m.
    /// </summary>
    [JsonIgnore]
    public TimeSpan Duration => IsValid ? End - Start : TimeSpan.Zero;

    /// <summary>Whether a moment, read by the caller from the machine, falls in it.</summary>
    public bool Covers(DateTime at) => at >= Start && at < End;

    /// <summary>
    /// Whether this window shares any moment with <paramref name="other"/>.
    ///
    /// <para>Back-to-back windows, where one ends as the next starts, do not
    /// overlap, and an invalid span never overlaps anything.</para>
    /// </summary>
    public bool OverlapsWith(ActivityWindow other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Windows are half-open, from Start up to but not including End. With 9:00 to 11:00 and
        // 11:00 to 13:00, 11:00 < 11:00 is false, so they do not overlap.
        return IsValid && other.IsValid && Start < other.End && other.Start < End;
    }

    /// <summary>
    /// The window as the volunteer laid it out on the day's programme — on the same
    /// day when it does not cross midnight, otherwise with both days shown.
    /// </summary>
    public string Describe()
    {
        // Checked first, so Describe never prints a negative length.
        if (!IsValid)
            return "Ends before it starts";

        // When the window ends on its start date, only the end time is shown. One that runs past
        // midnight shows the end's day as well. Day, month and AM/PM names follow the current
        // culture.
        string ending = Start.Date == End.Date
            ? End.ToString("h:mm tt")
            : End.ToString("ddd MMM d, h:mm tt");
        return $"{Start:ddd MMM d, h:mm tt} - {ending} ({DescribeDuration(Duration)})";
    }

    /// <summary>
    /// A two-hour shift is "2h", a fifteen-minute half-time drill is "15m", and from
    /// two days on a span is counted in days and hours, so nobody is ever asked to
    /// add up a campaign's length in minutes.
    /// </summary>
    public static string DescribeDuration(TimeSpan span)
    {
        // Invalid windows reach here as zero through Duration, so they read "no time at all".
        if (span <= TimeSpan.Zero)
            return "no time at all";
        // The cast drops part hours and seconds are never shown. For 2h 45m 30s, hours is 2 and
        // minutes is 45, giving "2h 45m". A span of 59 seconds reads "0m".
        int hours = (int)span.TotalHours;
        int minutes = span.Minutes;
        // From 48 hours up, minutes are dropped. 47h 30m reads "47h 30m", while 50h 20m reads "2
        // days 2h" and exactly 48h reads "2 days".
        if (hours >= 48)
        {
            int days = span.Days;
            // This is the hour part left over after whole days: 50 hours is 2 days and 2 hours.
            int rest = hours - days * 24;
            return rest == 0 ? $"{days} days" : $"{days} days {rest}h";
        }
        if (hours == 0)
            return $"{minutes}m";
        return minutes == 0 ? $"{hours}h" : $"{hours}h {minutes}m";
    }

    /// <summary>An independent copy, for work which must not move the window the
    /// booth's editor is holding.</summary>
    public ActivityWindow Clone() => new()
    {
        Name = Name,
        Client = Client,
        GatesTrading = GatesTrading,
        Start = Start,
        End = End,
        PrintingAllowed = PrintingAllowed,
        StripDesign = StripDesign,
        StartScreenImage = StartScreenImage,
    };

    /// <summary>
    /// Which strip design a client's photos are printed on while this window is
    /// open, by the design's name.
    /// </summary>
    public string StripDesign { get; set; }

    /// <summary>Which screen of the profile is shown while nobody is at the booth,
    /// by the screen's name.</summary>
    public string StartScreenImage { get; set; }
}
