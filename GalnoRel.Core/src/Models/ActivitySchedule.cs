using System.Text.Json.Serialization;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Core.Models;

/// <summary>
/// The whole printing schedule of a service: occasion windows, weekly hours, and the booth's mode
/// outside both.
/// </summary>
/// <remarks>
/// Occasion windows take priority over weekly hours; outside both, <see cref="OutsideWindows"/>
/// applies. Each window or weekly opening either allows printing alongside digital photos, or makes
/// the booth digital only.
/// </remarks>
public sealed class ActivitySchedule
{
    /// <summary>True to apply the schedule at all. Off, the booth always prints and shares digitally.</summary>
    public bool Enabled { get; set; }

    /// <summary>Every occasion, current and past, one per entry. Order doesn't matter.</summary>
    public List<ActivityWindow> Windows { get; set; } = new();

    /// <summary>The weekly opening hours - every week, at the same hours, until changed.</summary>
    public List<WeeklyOpening> WeeklyHours { get; set; } = new();

    /// <summary>
    /// What the booth does outside every occasion window and weekly opening.
    /// </summary>
    public BoothMode OutsideWindows { get; set; }

    /// <summary>
    /// The headline a closed booth shows.
    /// </summary>
    public string ClosedHeadline { get; set; } = "Back soon";

    /// <summary>
    /// The flat price for a photo taken while the booth is digital-only. Null means "not set".
    /// </summary>
    public decimal? DigitalPrice { get; set; }

    /// <summary>
    /// The valid occasion windows that set the booth's mode, earliest first.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<ActivityWindow> TradingWindows => OrderedWindows.Where(w => w.GatesTrading && w.IsValid);

    /// <summary>
    /// The enabled, valid weekly openings.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<WeeklyOpening> ActiveWeeklyHours => WeeklyHours.Where(w => w.Enabled && w.IsValid);

    /// <summary>
    /// The booth's mode at <paramref name="at"/> - the single question every booth page and the
    /// server's enforcement both ask, so they can never disagree.
    /// </summary>
    public BoothMode ModeAt(DateTime at)
    {
        // With the schedule off, OutsideWindows and every rule are ignored.
        if (!Enabled) return BoothMode.PrintAndDigital;

        // Occasion windows win over weekly hours.
        if (TradingWindows.FirstOrDefault(w => w.Covers(at)) is { } trading)
            return trading.PrintingAllowed ? BoothMode.PrintAndDigital : BoothMode.DigitalOnly;

        // This is only reached outside every occasion window. Occasions are checked earliest-start
        // first. Among overlapping weekly rules, the first in list order decides, not the
        // earliest.
        if (ActiveWeeklyHours.FirstOrDefault(w => w.Covers(at)) is { } weekly)
            return weekly.PrintingAllowed ? BoothMode.PrintAndDigital : BoothMode.DigitalOnly;

        // This also applies when no windows or weekly rules exist at all.
        return OutsideWindows;
    }

    /// <summary>
    /// When the occasion window or weekly opening covering <paramref name="at"/> began. Null unless
    /// <paramref name="at"/> is inside one.
    /// </summary>
    public DateTime? OpenedAt(DateTime at)
    {
        // When the schedule is off, nothing counts as open, so there is no opening time.
        if (!Enabled) return null;

        // An occasion reports its own Start, even if a weekly opening covering the same moment
        // began earlier.
        if (TradingWindows.FirstOrDefault(w => w.Covers(at)) is { } trading)
            return trading.Start;

        // The first weekly opening covering the moment wins.
        return ActiveWeeklyHours.Select(w => w.OpenedAt(at)).FirstOrDefault(o => o is not null);
    }

    /// <summary>The occasion window the booth currently sits inside, or null outside of one.</summary>
    public ActivityWindow? CurrentWindow(DateTime at) =>
        Enabled ? TradingWindows.FirstOrDefault(w => w.Covers(at)) : null;

    /// <summary>The next occasion window that starts strictly after <paramref name="at"/>, if any.</summary>
    public ActivityWindow? NextWindowAfter(DateTime at) =>
        Enabled ? TradingWindows.FirstOrDefault(w => w.Start > at) : null;

    /// <summary>A plain-English line for a closed booth, saying when it next opens.</summary>
    public string DescribeClosed(DateTime at)
    {
        // This is also null when the schedule is off, so a disabled schedule gets the generic
        // line.
        var next = NextOpeningAfter(at);
        if (!next.HasValue) return "This booth isn't open right now.";

        // A later time on the same date shows only the time; any later date adds the weekday and
        // date. Both formats follow the current culture.
        var when = next.Value.Date == at.Date
            ? next.Value.ToString("h:mm tt")
            : next.Value.ToString("dddd, MMMM d, h:mm tt");

        return $"This booth activates at {when}.";
    }

    /// <summary>
    /// The earliest opening strictly after <paramref name="at"/>, from occasion windows and weekly
    /// hours alike. Null when there is none or the schedule is off.
    /// </summary>
    public DateTime? NextOpeningAfter(DateTime at)
    {
        if (!Enabled) return null;

        var openings = new List<DateTime>();

        // Windows are searched earliest-start first, so this is the soonest occasion after at.
        if (NextWindowAfter(at) is { } window) openings.Add(window.Start);

        foreach (var weekly in ActiveWeeklyHours)
            if (weekly.NextOpeningAfter(at) is { } next) openings.Add(next);

        // The earliest across both sources wins. An occasion on Friday 20:00 against a weekly
        // opening on Thursday 18:00 gives Thursday.
        return openings.Count == 0 ? null : openings.Min();
    }

    /// <summary>
    /// The earliest valid occasion window covering <paramref name="at"/>, or null between events.
    /// </summary>
    public ActivityWindow? EventAt(DateTime at) =>
        OrderedWindows.FirstOrDefault(w => w.IsValid && w.Covers(at));

    /// <summary>Every occasion entry, earliest first.</summary>
    public IReadOnlyList<ActivityWindow> AllEvents() => OrderedWindows.ToList();

    /// <summary>Every occasion that has fully passed - the schedule's Past section.</summary>
    public IReadOnlyList<ActivityWindow> PastWindows(DateTime at) =>
        Windows.Where(w => w.IsValid && w.End <= at).ToList();

    /// <summary>
    /// Every valid occasion window that overlaps another (see <see cref="ActivityWindow.OverlapsWith"/>) - the
    /// admin schedule form's warning.
    /// </summary>
    public IReadOnlyList<ActivityWindow> OverlappingWindows()
    {
        // Each clashing window appears once, in the order its first clash is found.
        var valid = OrderedWindows.Where(w => w.IsValid).ToList();
        var overlapping = new List<ActivityWindow>();

        // Every unordered pair is checked exactly once.
        for (var i = 0; i < valid.Count; i++)
            for (var j = i + 1; j < valid.Count; j++)
                if (valid[i].OverlapsWith(valid[j]))
                {
                    // A window that clashes with several others is still added only once.
                    if (!overlapping.Contains(valid[i])) overlapping.Add(valid[i]);
                    if (!overlapping.Contains(valid[j])) overlapping.Add(valid[j]);
                }

        return overlapping;
    }

    /// <summary>Every pair of enabled weekly occasions whose hours share a moment
    /// (see <see cref="WeeklyOpening.OverlapsWith"/>).</summary>
    public IReadOnlyList<(WeeklyOpening First, WeeklyOpening Second)> OverlappingWeeklyHours()
    {
        // Disabled and invalid rules are dropped here as well as inside OverlapsWith, so they
        // never form a pair.
        var enabled = WeeklyHours.Where(w => w.Enabled && w.IsValid).ToList();
        var pairs = new List<(WeeklyOpening, WeeklyOpening)>();

        // In each pair, First comes earlier in WeeklyHours than Second.
        for (var i = 0; i < enabled.Count; i++)
            for (var j = i + 1; j < enabled.Count; j++)
                if (enabled[i].OverlapsWith(enabled[j]))
                    pairs.Add((enabled[i], enabled[j]));

        return pairs;
    }

    /// <summary>The pairs of weekly occasions whose hours overlap AND say different things
    /// about printing. Hours that agree are harmless.
    /// </summary>
    public IReadOnlyList<(WeeklyOpening First, WeeklyOpening Second)> ConflictingWeeklyHours() =>
        OverlappingWeeklyHours()
            .Where(p => p.First.PrintingAllowed != p.Second.PrintingAllowed)
            .ToList();

    /// <summary>True when <paramref name="hours"/> overlaps any other rule's hours - the admin
    /// schedule form's live warning for one rule.</summary>
    public bool ClashesWithAnotherWeeklyRule(WeeklyOpening hours) => OverlappingWeeklyHours()
        .Any(p => ReferenceEquals(p.First, hours) || ReferenceEquals(p.Second, hours));

    /// <summary>
    /// OrderBy is stable, so windows with the same Start keep their list order. The list is sorted
    /// again on every use.
    /// </summary>
    private IEnumerable<ActivityWindow> OrderedWindows => Windows.OrderBy(w => w.Start);
}


public sealed record AiPhotoReport(
    string SessionCode,
    int Index,
    AiOutcome Outcome,
    string Service,
    string Model,
    TimeSpan Elapsed,
    decimal EstimatedCost,
    string Reason);
