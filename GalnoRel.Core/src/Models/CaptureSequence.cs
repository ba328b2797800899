/*
 * Turns one mode's settings into an ordered list of timed steps for the guest's side of a session.
 * Describe builds that list. TotalMilliseconds adds up its durations, and Summary wraps that total
 * in a one-line description, so the timing shown always matches the steps listed. Advice is
 * separate from these three: it looks only at the settings, the kind and the strip's slot count,
 * and returns at most one warning.
 */
namespace GalnoRel.Core.Models;

/// <summary>
/// One step in what the booth does between the guest pressing Start and taking
/// the picture. <paramref name="Milliseconds"/> is how long the step lasts;
/// zero means it is instant.
/// </summary>
public sealed record CaptureStep(string Kind, string Text, int Milliseconds);

/// <summary>
/// Spells out, step by step, what a mode's settings make the booth do, how
/// long it takes, and when a pairing of settings is worth a warning.
/// </summary>
public static class CaptureSequence
{
    public static IReadOnlyList<CaptureStep> Describe(CaptureModeSettings mode, SessionKind kind, SessionSettings look)
    {
        ArgumentNullException.ThrowIfNull(mode);
        ArgumentNullException.ThrowIfNull(look);

        var steps = new List<CaptureStep>();

        if (CaptureModes.IsVideo(kind))
        {
            var lead = Math.Max(0, mode.DelayBeforeFirstMs);
            // The record step lasts ClipSeconds in milliseconds, clamped to at least 1000, so a
            // zero clip still adds one second to the total.
            var length = Math.Max(1, mode.ClipSeconds) * 1000;
            var leadText = string.IsNullOrWhiteSpace(look.CountdownLeadText) ? ""
                : "  ·  \"" + look.CountdownLeadText + "\"";
            steps.Add(new CaptureStep("countdown", $"Countdown {Seconds(lead)}{leadText}", lead));
            steps.Add(new CaptureStep("record", $"Records for {mode.ClipSeconds}s{(mode.RecordSound ? ", with sound" : ", silent")}", length));
            steps.Add(new CaptureStep("finish",
                $"The clip is saved as a {mode.VideoWidth}px video at {mode.VideoFps} frames a second and nothing prints{Destination(mode)}", 0));
            return steps;
        }

        // Clamping means a zero or negative setting still gives one shot and never a negative
        // duration.
        var count = Math.Max(1, mode.FrameCount);
        var firstLead = Math.Max(0, mode.DelayBeforeFirstMs);
        var between = Math.Max(0, mode.DelayBetweenMs);
        var preview = Math.Max(0, mode.PreviewDurationMs);
        var noun = kind == SessionKind.Stills ? "photo" : "frame";
        var cue = string.IsNullOrWhiteSpace(look.CountdownLeadText) ? ""
            : "  ·  \"" + look.CountdownLeadText + "\"";

        if (mode.CaptureMode == CaptureMode.OneCountdownThenBurst)
        {
            steps.Add(new CaptureStep("countdown", $"Countdown {Seconds(firstLead)}{cue}", firstLead));
            // The interval has a floor of 50 ms. The burst's length counts only the gaps between
            // frames: 6 frames at 300 ms gives 5 × 300 = 1500 ms, and a single frame gives 0.
            var interval = Math.Max(50, mode.BurstIntervalMs);
            steps.Add(new CaptureStep("burst",
                $"{count} {noun}s in a burst, {interval / 1000.0:0.##}s apart"
                    + (preview > 0 ? " (no review between frames)" : ""),
                interval * (count - 1)));
            // In a burst the review comes once, after the last frame, which is why the burst text
            // warns there is none between frames.
            if (preview > 0)
                steps.Add(new CaptureStep("review", $"Last frame shown {Seconds(preview)}", preview));
        }
        else
        for (var i = 1; i <= count; i++)
        {
            // The first countdown uses the lead-in delay and every later one uses the between
            // delay. With 3 shots the countdowns run first, between, between.
            var delay = i == 1 ? firstLead : between;
            // The lead text is shown on the first countdown only. The "Photo i of n" counter is
            // added only when there is more than one shot and the look turns it on.
            steps.Add(new CaptureStep("countdown",
                $"Countdown {Seconds(delay)}" + (i == 1 ? cue : "") +
                    (count > 1 && look.CountdownShowsPhotoCounter ? $"  ·  \"Photo {i} of {count}\"" : ""),
                delay));
            // A shot takes no time of its own. CountdownText is attached to the first shot only.
            steps.Add(new CaptureStep("photo", $"{Capitalize(noun)} {i} taken" +
                (i == 1 && !string.IsNullOrWhiteSpace(look.CountdownText) ? "  ·  \"" + look.CountdownText + "\"" : ""), 0));
            // The review follows every shot, including the last one.
            if (preview > 0)
                steps.Add(new CaptureStep("review", $"Shown to the guest {Seconds(preview)}", preview));
        }

        // Any kind other than GIF or boomerang falls through to the strip wording, which uses the
        // singular for one photo.
        var delivery = kind switch
        {
            SessionKind.Gif => $"The {count} frames become a looping GIF ({mode.FrameDelayMs}ms a frame){Destination(mode)}",
            SessionKind.Boomerang => $"The {count} frames become a boomerang, forwards then back{Destination(mode)}",
            _ => $"The {count} photo{(count == 1 ? "" : "s")} go on the strip{Destination(mode)}"
        };
        steps.Add(new CaptureStep("finish", delivery, 0));
        return steps;
    }

    private static string Destination(CaptureModeSettings mode) =>
        string.IsNullOrWhiteSpace(mode.AfterCaptureScreenId)
            ? ", then the screen moves on to its own next step"
            : ", then the guest goes to '" + mode.AfterCaptureScreenId + "'";

    /// <summary>
    /// Photo and finish steps count as zero. For example, 3 shots with a 3000 ms lead, 2000 ms
    /// between and 1000 ms review give 3000+1000+2000+1000+2000+1000 = 10000.
    /// </summary>
    public static int TotalMilliseconds(CaptureModeSettings mode, SessionKind kind, SessionSettings look) =>
        Describe(mode, kind, look).Sum(s => s.Milliseconds);

    public static string Summary(CaptureModeSettings mode, SessionKind kind, SessionSettings look)
    {
        if (CaptureModes.IsVideo(kind))
            return $"One countdown, then a {mode.ClipSeconds}s recording  ·  about {Math.Round(TotalMilliseconds(mode, kind, look) / 1000.0)}s";

        var count = Math.Max(1, mode.FrameCount);
        var what = mode.CaptureMode == CaptureMode.OneCountdownThenBurst
            ? $"One countdown, {count} {(kind == SessionKind.Stills ? "photos" : "frames")} in a burst"
            : count == 1 ? "One countdown, one photo" : $"Repeats {count} times, once per {(kind == SessionKind.Stills ? "photo" : "frame")}";
        return $"{what}  ·  about {Math.Round(TotalMilliseconds(mode, kind, look) / 1000.0)}s";
    }

    /// <summary>A note to show under the editors when the pairing is worth warning about.</summary>
    public static string? Advice(CaptureModeSettings mode, SessionKind kind, int stripSlots)
    {
        // Checks run in order and the first match returns. For example, a burst of stills gets the
        // burst note, and the strip-slot checks are never reached.
        if (CaptureModes.IsVideo(kind))
        {
            if (mode.ClipSeconds > 30)
                return $"A {mode.ClipSeconds}s clip is a large file, so guests wait longer for it to send. 10 to 20 seconds suits most events.";
            if (mode.VideoWidth > 1280 && mode.VideoFps > 24)
                return "Full HD above 24 frames a second is the heaviest load this booth can take. On a laptop, 1280 wide or 24 frames a second keeps the live view smooth.";
            return null;
        }
        if (kind == SessionKind.Boomerang && mode.CaptureMode == CaptureMode.CountdownEachShot)
            return "A boomerang made from separate poses jumps between them. Use one countdown then a burst, with 6 to 10 frames.";
        if (kind == SessionKind.Stills && mode.CaptureMode == CaptureMode.OneCountdownThenBurst)
            return "A burst of stills is a run of near-identical photos. For a strip, count down before each shot.";

        // The slot checks use the raw FrameCount and are skipped when stripSlots is zero or less.
        if (kind == SessionKind.Stills && stripSlots > 0 && mode.FrameCount < stripSlots)
            return $"The strip has {stripSlots} slots but this takes {mode.FrameCount} photo{(mode.FrameCount == 1 ? "" : "s")}, so the spare slots print empty.";
        if (kind == SessionKind.Stills && stripSlots > 0 && mode.FrameCount > stripSlots)
        {
            // For 6 photos and 4 slots, dropped is 2, so the note reads "the last 2 photos are".
            var dropped = mode.FrameCount - stripSlots;
            return $"This takes {mode.FrameCount} photos but the strip has only {stripSlots} slots, so "
                + $"the last {(dropped == 1 ? "photo is" : $"{dropped} photos are")} left off the strip. "
                + "Add slots under Photo Strip, or take fewer photos.";
        }
        // An animation is warned about only when it sends a strip instead of the animation.
        if (CaptureModes.IsAnimation(kind) && stripSlots > 0 && mode.FrameCount > stripSlots && !mode.DeliverAnimation)
            return $"This sends a strip rather than the animation, and the strip has {stripSlots} slots for {mode.FrameCount} frames, so it prints the first {stripSlots}, a split second apart.";
        return null;
    }

    /// <summary>
    /// 1500 becomes "1.5s" and 3000 becomes "3s". Zero or less becomes "(none)".
    /// </summary>
    private static string Seconds(int ms) => ms <= 0 ? "(none)" : $"{ms / 1000.0:0.#}s";

    /// <summary>
    /// An empty word is returned as it is, since word[0] would throw.
    /// </summary>
    private static string Capitalize(string word) =>
        word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];
}
