using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// How many AI photos (successful or not) have been made today, this event, and this month —
/// compared against <see cref="AiSettings"/>’ caps<em>before</em> a shot is taken, so a runaway
/// operator or a fanned-out queue can’t quietly chew a month’s worth of API budget in one
/// afternoon.
/// </summary>
/// <remarks>
/// Counted, not just remembered: the live count exists only while the booth is open, so this
/// has to persist. Kept separate from the event’s archive on purpose — this is the booth’s
/// spend ledger, independent of which event is happening when a photo is taken.
///
/// <see cref="EventKey"/> is the event’s own identity (its name + start, see
/// <see cref="EventKeyFor"/>) rather than just the event’s name: a booth left open past an
/// event can have tomorrow’s event relabelled while it’s still running, and a renamed
/// recurring event reuses the name but isn’t the same booking — either way the per-event
/// count should start fresh rather than carry the previous one’s usage forward.
/// </remarks>
public sealed class AiUsage
{
    public string Day { get; set; } = "";          // yyyy-MM-dd
    public int DayCount { get; set; }

    public string EventKey { get; set; } = "";      // see EventKeyFor
    public int EventCount { get; set; }

    public string Month { get; set; } = "";         // yyyy-MM
    public int MonthCount { get; set; }

    public int TotalCount { get; set; }

    /// <summary>
    /// Estimated spend this month, summed from each recorded call’s estimate.
    /// This is an estimate the operator maintains, not an invoice: the actual model, quality,
    /// and any prices a plan changes are out of the booth’s hands.
    /// </summary>
    public decimal MonthEstimatedCost { get; set; }

    /// <summary>Calls the API itself refused (content policy), this month.</summary>
    public int MonthRefusals { get; set; }

    /// <summary>How long recent successful generations took, newest last — bounded, for the typical-wait readout.</summary>
    public List<double> RecentSeconds { get; set; } = new();

    const int RecentKept = 20;

    /// <summary>
    /// Typical seconds per generation, from recent history — <see langword="null"/> until there
    /// is any, so a caption can say nothing rather than guess.
    /// </summary>
    [JsonIgnore]
    public double? TypicalSeconds => RecentSeconds.Count == 0 ? null : RecentSeconds.Average();

    /// <summary>Where this event keys its AI counter: the event itself, or the whole booth today.</summary>
    public static string EventKeyFor(ActivityWindow? happening, DateTime now)
        => happening is not null ? $"event:{happening.Name}|{happening.Start:O}" : $"day:{now:yyyy-MM-dd}";

    /// <summary>
    /// This event’s generation count, rolled over first — the limit a new shot must stay
    /// under. Per-event identity, not just the day’s events, so back-to-back events (or one
    /// event hopped between) don’t share a limit nobody set for them.
    /// </summary>
    public int CountFor(ActivityWindow? happening, DateTime now)
    {
        // Roll over before reading, so a count left from an earlier event or day is never
        // returned.
        RollOver(happening, now);
        return EventCount;
    }

    /// <summary>Total generations this day, across every event — the separate daily-budget figure, deliberately not per event.</summary>
    public int CountToday(DateTime now)
    {
        // eventToo is off so a plain daily lookup doesn't swap EventKey to the day key and zero a
        // running event's count.
        RollOver(null, now, eventToo: false);
        return DayCount;
    }

    public bool Allows(AiSettings settings, ActivityWindow? happening, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(settings);
        RollOver(happening, now);
        // A cap of zero or less means no cap. The test is >= because it runs before the shot: with
        // a cap of 10 and 10 already made, the 11th is refused, so at most the cap is ever taken.
        if (settings.DailyCap > 0 && DayCount >= settings.DailyCap) return false;
        if (settings.EventCap > 0 && EventCount >= settings.EventCap) return false;
        return true;
    }

    /// <summary>
    /// The error line to show when <see cref="Allows"/> says no — which cap tripped, in
    /// operator terms rather than just "limit reached".
    /// </summary>
    public string? WhyBlocked(AiSettings settings, ActivityWindow? happening, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(settings);
        RollOver(happening, now);
        // The same checks in the same order as Allows, so the message matches its answer. When
        // both caps are reached, the daily one is reported.
        if (settings.DailyCap > 0 && DayCount >= settings.DailyCap) return $"today's limit of {settings.DailyCap} AI photos has been reached";
        if (settings.EventCap > 0 && EventCount >= settings.EventCap) return $"this event's limit of {settings.EventCap} AI photos has been reached";
        return null;
    }

    public void Record(ActivityWindow? happening, DateTime now, TimeSpan elapsed,
        decimal estimatedCost, bool refused)
    {
        // Roll over first so the increments land in the current day, event and month rather than
        // stale ones.
        RollOver(happening, now);
        DayCount++;
        EventCount++;
        MonthCount++;
        TotalCount++;
        // Refused calls still count against every cap and add their estimated cost.
        MonthEstimatedCost += estimatedCost;
        if (refused) MonthRefusals++;
        // A zero or negative duration is not kept as a wait time. Kept times are rounded to
        // tenths, so 12.34 s is stored as 12.3.
        if (elapsed > TimeSpan.Zero)
        {
            // Newest last, so dropping index 0 drops the oldest and keeps at most RecentKept
            // entries.
            RecentSeconds.Add(Math.Round(elapsed.TotalSeconds, 1));
            while (RecentSeconds.Count > RecentKept) RecentSeconds.RemoveAt(0);
        }
    }

    void RollOver(ActivityWindow? happening, DateTime now, bool eventToo = true)
    {
        string day = now.ToString("yyyy-MM-dd");
        if (!string.Equals(Day, day, StringComparison.Ordinal)) { Day = day; DayCount = 0; }
        string month = now.ToString("yyyy-MM");
        // A new month also clears the cost and refusal figures. TotalCount is never reset here.
        if (!string.Equals(Month, month, StringComparison.Ordinal)) { Month = month; MonthCount = 0; MonthEstimatedCost = 0; MonthRefusals = 0; }
        if (!eventToo) return;
        string eventKey = EventKeyFor(happening, now);
        // Without an event window the key includes the date, so the no-event count starts over
        // each day.
        if (!string.Equals(EventKey, eventKey, StringComparison.Ordinal)) { EventKey = eventKey; EventCount = 0; }
    }

    /// <summary>Clears the per-event count now.</summary>
    public void ResetEvent() => EventCount = 0;

    /// <summary>Redirect the persisted counter (tests).</summary>
    public static string? RootOverride { get; set; }
    /// <summary>
    /// RootOverride replaces only the folder. The file name stays the same.
    /// </summary>
    public static string FilePath => Path.Combine(
        RootOverride ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GalnoRel"),
        "ai-usage.json");

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The saved counter, or a fresh one — <em>never</em> null. A counter that can’t be read must not refuse every shot: a missing, unreadable or damaged file is treated as a fresh count (going stricter is the caller’s call, via the cap itself).</summary>
    public static AiUsage Load()
    {
        try
        {
            // A file holding JSON null also yields a fresh counter.
            if (System.IO.File.Exists(FilePath))
                return JsonSerializer.Deserialize<AiUsage>(System.IO.File.ReadAllText(FilePath), JsonOptions) ?? new AiUsage();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new AiUsage();
    }

    public void Save()
    {
        // The folder is created first because WriteAllText won't create it. Failures propagate;
        // use SaveQuietly to ignore them.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>Best-effort: a read-only disk (someone’s profile on a locked-down event laptop) must not fail a successful photo over counting it. Still counted this run — <see cref="Record"/> ran — just not across restarts.</summary>
    public void SaveQuietly()
    {
        // Only I/O and access errors are swallowed. Anything else still throws.
        try { Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
