/*
 * Holds the allowed range for each number in a profile and the maximum length of several texts,
 * plus helpers that turn typed text into folder-safe ids and file-name prefixes. NumberRange gives
 * the inclusive test and the "min to max unit" text that every range message uses. Check walks a
 * profile section by section, adds one LimitIssue for each failed test, and returns them in the
 * order the tests run. Capture modes, session recording, the strip layout and repost are checked
 * only when they are enabled.
 */
using System.IO;
using System.Linq;
using System.Text;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>One value that falls outside what it is allowed to hold.</summary>
public sealed record LimitIssue(string Page, string Field, string Problem);

/// <summary>An inclusive range of allowed values, with the unit shown to the operator.</summary>
public sealed record NumberRange(double Min, double Max, string Unit = "")
{
    /// <summary>
    /// Both ends are inclusive. NaN fails both comparisons, so it never counts as inside.
    /// </summary>
    public bool Contains(double value) => value >= Min && value <= Max;

    /// <summary>
    /// Math.Clamp throws if Min is above Max. With the ranges below, Copies.Clamp(25) gives 20.
    /// </summary>
    public double Clamp(double value) => Math.Clamp(value, Min, Max);

    /// <summary>
    /// With a unit, ReviewSeconds reads "0 to 30 s". With an empty unit, as for JpegQuality, it
    /// reads "10 to 100" with no trailing space.
    /// </summary>
    public string Describe() =>
        Unit.Length != 0
            ? $"{Format(Min)} to {Format(Max)} {Unit}"
            : Format(Min) + " to " + Format(Max);

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros, so 0.5 shows as "0.5" and 3650
    /// as "3650". The decimal separator follows the current culture.
    /// </summary>
    private static string Format(double v) => v.ToString("0.##");
}

/// <summary>
/// The ranges every number in a profile has to fit. ONE place, so the Tuning
/// browser (a dropdown per value) and the direct editor (a number box per value)
/// cannot disagree about what a value is allowed to be.
///
/// Check() walks a whole profile and reports every value outside its range.
/// </summary>
public static class ProfileLimits
{
    /// <summary>
    /// These limits count characters. In this class, Check enforces MaxProfileName and
    /// SafeFilenamePrefix enforces MaxFilenamePrefix.
    /// </summary>
    public const int MaxRepostLabel = 160;
    /// <summary>
    /// This value lies inside MonitorSeconds (15 to 600).
    /// </summary>
    public const int RecommendedMonitorSeconds = 60;
    public const int MaxProfileName = 60;
    public const int MaxDescription = 500;
    public const int MaxHeadline = 120;
    public const int MaxCountdownText = 40;
    public const int MaxFilenamePrefix = 24;

    // --- capture sequence -------------------------------------------------
    public static readonly NumberRange PhotosPerSession = new(1, 20, "photos");

    /// <summary>
    /// Countdowns are stored in milliseconds. Check divides them by 1000 before testing against
    /// this range, so 61000 ms fails as 61 s.
    /// </summary>
    public static readonly NumberRange CountdownSeconds = new(0, 60, "s");

    /// <summary>How long a captured frame is shown.</summary>
    public static readonly NumberRange ReviewSeconds = new(0, 30, "s");

    /// <summary>Frame interval during a burst.</summary>
    public static readonly NumberRange BurstIntervalMs = new(50, 5000, "ms");

    /// <summary>Per-frame hold of the animation picture.</summary>
    public static readonly NumberRange FrameDelayMs = new(20, 2000, "ms");
    public static readonly NumberRange AnimationWidth = new(120, 1920, "px");

    public static readonly NumberRange ClipSeconds = new(3, 60, "s");
    public static readonly NumberRange VideoWidth = new(320, 1920, "px");

    /// <summary>
    /// Check also applies this range to the session recording frame rate.
    /// </summary>
    public static readonly NumberRange VideoFps = new(10, 30, "fps");

    // --- guest assembly ---------------------------------------------------
    public static readonly NumberRange GallerySessions = new(1, 300, "sessions");
    public static readonly NumberRange GalleryTile = new(80, 600, "px");

    public static readonly NumberRange RetentionDays = new(0, 3650, "days");

    public static readonly NumberRange GuestDataMonths = new(0, 120, "months");

    // --- recording --------------------------------------------------------
    public static readonly NumberRange RecordingMinutes = new(1, 10, "min");
    public static readonly NumberRange RecordingSize = new(240, 1080, "px");

    // --- timing -----------------------------------------------------------
    public static readonly NumberRange InactivitySeconds = new(0, 3600, "s");
    /// <summary>
    /// The bounds come from SessionSettings constants, so this range moves with them.
    /// </summary>
    public static readonly NumberRange CountdownFontSize = new(SessionSettings.MinCountdownFontSize, SessionSettings.MaxCountdownFontSize, "px");

    // --- display ----------------------------------------------------------
    public static readonly NumberRange DiagonalInches = new(5, 120, "in");
    public static readonly NumberRange ResolutionPixels = new(320, 7680, "px");
    public static readonly NumberRange SurroundInches = new(0, 24, "in");

    // --- printing ---------------------------------------------------------
    public static readonly NumberRange Copies = new(1, 20, "copies");
    /// <summary>
    /// Check tests Copies and MaxCopies each against its own range. It never compares the two
    /// values with each other.
    /// </summary>
    public static readonly NumberRange MaxCopies = new(1, 50, "copies");
    public static readonly NumberRange MaxPrintsPerSession = new(0, 100, "prints");
    public static readonly NumberRange ConfirmTimeoutSeconds = new(0, 600, "s");
    public static readonly NumberRange SharpenAmount = new(0, 100, "of 100");
    public static readonly NumberRange ReprintWindowHours = new(0, 168, "h");
    public static readonly NumberRange RollSize = new(1, 2000, "prints");

    // --- fit --------------------------------------------------------------
    public static readonly NumberRange SwapPercent = new(0, 99, "%");
    public static readonly NumberRange KeySize = new(28, 140, "px");
    public static readonly NumberRange KeyFontSize = new(8, 96, "pt");
    public static readonly NumberRange CornerRadius = new(0, 60, "px");
    public static readonly NumberRange BorderThickness = new(0, 12, "px");
    public static readonly NumberRange PanelWidth = new(280, 1600, "px");
    public static readonly NumberRange RepostTextSize = new(12, 48, "pt");
    public static readonly NumberRange RepostImageSize = new(24, 200, "px");

    // --- strip rendering --------------------------------------------------
    public static readonly NumberRange StripInches = new(0.5, 24, "in");
    /// <summary>
    /// The unit is empty, so a failure message reads "It has to be 1 to 6."
    /// </summary>
    public static readonly NumberRange StripsPerSheet = new(1, 6, "");
    public static readonly NumberRange Dpi = new(72, 1200, "dpi");
    public static readonly NumberRange CountdownImageHeight = new(60, 1600, "px");

    // --- live view --------------------------------------------------------
    public static readonly NumberRange PreviewFps = new(1, 60, "fps");
    public static readonly NumberRange JpegQuality = new(10, 100, "");

    // --- monitoring -------------------------------------------------------
    public static readonly NumberRange HealthCheckSeconds = new(0, 3600, "s");
    public static readonly NumberRange FaultMessageSeconds = new(1, 120, "s");
    /// <summary>
    /// Check applies this range to profile.Monitor.UpdateIntervalSeconds, not to the Monitoring
    /// section.
    /// </summary>
    public static readonly NumberRange MonitorSeconds = new(15, 600, "s");
    public static readonly NumberRange TapTimeoutSeconds = new(0, 600, "s");
    public static readonly NumberRange SaleHoldSeconds = new(5, 600, "s");

    /// <summary>A price typed by hand.</summary>
    public static readonly NumberRange Price = new(0, 9999, "");

    /// <summary>
    /// The note beside a named price's amount: what a payment step using it charges, or why it
    /// charges nothing or too much.
    /// </summary>
    public static string PriceText(CustomPrice price)
    {
        // A null price throws instead of producing a note.
        ArgumentNullException.ThrowIfNull(price);
        // A zero or negative amount is reported as missing, so the lower bound of Price never
        // triggers here. An amount of 12000 passes this line and gets "Too high: a price can be 0
        // to 9999."
        if (price.Amount <= 0) return "No amount yet, so a payment step using it has nothing to charge.";
        return Price.Contains((double)price.Amount)
            ? "Charges $" + SessionValueNumbers.Money(price.Amount) + "."
            : "Too high: a price can be " + Price.Describe() + ".";
    }

    /// <summary>
    /// A folder-safe id: lower-case ASCII letters and digits, every other run of
    /// characters as one dash. Falls back to "booth" when nothing is left.
    /// </summary>
    public static string SlugId(string wanted)
    {
        var sb = new StringBuilder();
        // Starting as true means leading separators never produce a dash.
        var lastWasDash = true;
        // Null is treated as empty. Lower-casing happens before the ASCII test, so upper-case
        // letters are kept as lower case.
        var source = (wanted ?? "").Trim().ToLowerInvariant();
        foreach (var ch in source)
        {
            // Only ASCII letters and digits are kept. A letter such as é counts as a separator.
            if (char.IsAsciiLetterOrDigit(ch))
            {
                sb.Append(ch);
                lastWasDash = false;
            }
            else if (!lastWasDash)
            {
                // Each run of separators becomes a single dash, so "My  Booth!!2" becomes
                // "my-booth-2".
                sb.Append('-');
                lastWasDash = true;
            }
        }
        // A separator run at the end leaves one trailing dash, which is trimmed here: "Party!"
        // becomes "party-" and then "party".
        var slug = sb.ToString().Trim('-');
        // Input with no ASCII letters or digits, such as "!!!" or "", falls back to "booth".
        return slug.Length != 0 ? slug : "booth";
    }

    /// <summary>
    /// An id is safe when slugging leaves it unchanged. "Booth" fails because lower-casing changes
    /// it, and null or empty fails rather than mapping to "booth".
    /// </summary>
    public static bool IsSafeId(string id) => !string.IsNullOrEmpty(id) && SlugId(id) == id;

    /// <summary>The prefix without characters a file name cannot hold, cut to the maximum length.</summary>
    public static string SafeFilenamePrefix(string wanted)
    {
        // The set of characters comes from the platform the code runs on.
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((wanted ?? "").Where(c => !invalid.Contains(c)).ToArray());
        // Characters are removed before the cut, so the result never exceeds MaxFilenamePrefix
        // characters.
        return cleaned.Length <= MaxFilenamePrefix ? cleaned : cleaned[..MaxFilenamePrefix];
    }

    /// <summary>
    /// Null gives an empty string. Text longer than max is cut to its first max characters.
    /// </summary>
    public static string Cap(string text, int max)
    {
        if (text == null) return "";
        return text.Length > max ? text[..max] : text;
    }

    public static IReadOnlyList<LimitIssue> Check(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var issues = new List<LimitIssue>();

        // This local helper adds to the shared issues list. Copies set to 25 gives "Copies per
        // print is 25. It has to be 1 to 20 copies."
        void Range(string page, string field, double value, NumberRange range)
        {
            if (range.Contains(value)) return;
            issues.Add(new(page, field,
                $"{field} is {value:0.##}. It has to be {range.Describe()}."));
        }

        // The message shows the id the booth would use instead. For example, "My Booth" would be
        // filed as 'my-booth'.
        if (!IsSafeId(profile.Id))
            issues.Add(new("This booth", "Profile Id",
                $"'{profile.Id}' has characters that cannot be used in a folder name, so the booth would file photos as "
                + $"'{SlugId(profile.Id)}'."));

        // Length here is the string's character count.
        if (profile.Name.Length > MaxProfileName)
            issues.Add(new("This booth", "Name",
                $"The name is {profile.Name.Length} characters, and the launcher shows up to {MaxProfileName}."));

        foreach (var kind in CaptureModes.AllKinds)
        {
            // Resolve combines the mode's settings with the session settings. A disabled mode
            // skips every test for that mode.
            var c = profile.CaptureModes.Resolve(kind, profile.Session);
            if (!c.Enabled) continue;
            var page = "Session (" + CaptureModes.NameOf(kind) + ")";

            // Video modes test clip length, width and frame rate. Photo modes test frame count,
            // the two countdowns, review time and burst interval.
            if (CaptureModes.IsVideo(kind))
            {
                // Video modes have only one countdown.
                Range(page, "Countdown before recording", c.DelayBeforeFirstMs / 1000.0, CountdownSeconds);
                Range(page, "Clip length", c.ClipSeconds, ClipSeconds);
                Range(page, "Video width", c.VideoWidth, VideoWidth);
                Range(page, "Frames a second", c.VideoFps, VideoFps);
            }
            else
            {
                Range(page, "Photos per session", c.FrameCount, PhotosPerSession);
                Range(page, "Countdown before the first shot", c.DelayBeforeFirstMs / 1000.0, CountdownSeconds);
                Range(page, "Countdown between shots", c.DelayBetweenMs / 1000.0, CountdownSeconds);
                Range(page, "Show each shot for", c.PreviewDurationMs / 1000.0, ReviewSeconds);
                Range(page, "Burst interval", c.BurstIntervalMs, BurstIntervalMs);
            }
        }

        var rec = profile.SessionRecording;
        // The pattern is false when the recording section is null, so a missing section is skipped
        // like a disabled one.
        if (rec is { Enabled: true })
        {
            Range("Session Recording", "Longest recording", rec.MaxMinutes, RecordingMinutes);
            Range("Session Recording", "Size", rec.Size, RecordingSize);
            Range("Session Recording", "Frames a second", rec.FramesPerSecond, VideoFps);
        }

        var session = profile.Session;
        Range("Session", "Return to the start after", session.InactivityTimeoutSeconds, InactivitySeconds);
        Range("Session", "Countdown font size", session.CountdownFontSize, CountdownFontSize);
        // The picture height is tested only when a countdown image is set.
        if (session.HasCountdownImage)
            Range("Session", "Countdown picture height", session.CountdownImageHeight, CountdownImageHeight);

        var d = profile.Display;
        Range("Display & Booth", "Diagonal", d.DiagonalInches, DiagonalInches);
        Range("Display & Booth", "Resolution width", d.ResolutionWidth, ResolutionPixels);
        Range("Display & Booth", "Resolution height", d.ResolutionHeight, ResolutionPixels);
        Range("Display & Booth", "Surround per side", d.SurroundInches, SurroundInches);

        var print = profile.PrintOptions;
        Range("Print", "Copies per print", print.Copies, Copies);
        Range("Print", "Maximum copies allowed", print.MaxCopies, MaxCopies);
        Range("Print", "Maximum prints per session", print.MaxPrintsPerSession, MaxPrintsPerSession);
        Range("Print", "Confirm timeout", print.ConfirmTimeoutSeconds, ConfirmTimeoutSeconds);
        Range("Print", "Sharpen amount", print.SharpenAmount, SharpenAmount);
        Range("Print", "Reprint window", print.ReprintWindowHours, ReprintWindowHours);

        var layout = profile.StripLayout;
        // Strip width and height share the StripInches range, 0.5 to 24 in.
        if (layout.Enabled)
        {
            Range("Photo Strip", "Strip width", layout.StripWidthInches, StripInches);
            Range("Photo Strip", "Strip height", layout.StripHeightInches, StripInches);
            Range("Photo Strip", "Strips per sheet", layout.StripsPerSheet, StripsPerSheet);
            Range("Photo Strip", "Render resolution", layout.Dpi, Dpi);
        }

        var live = profile.LiveView;
        Range("Camera & Live View", "Preview frame rate", live.PreviewFps, PreviewFps);
        Range("Camera & Live View", "JPEG quality", live.JpegQuality, JpegQuality);

        var mon = profile.Monitoring;
        Range("Monitoring", "Health check every", mon.HealthCheckIntervalSeconds, HealthCheckSeconds);
        Range("Monitoring", "Show a fault message for", mon.FaultMessageDurationSeconds, FaultMessageSeconds);
        Range("Monitoring", "Update the monitor page every", profile.Monitor.UpdateIntervalSeconds, MonitorSeconds);

        var repost = profile.Messaging.Repost;
        // A null repost section is skipped as well.
        if (repost is { Enabled: true })
        {
            Range("Delivery", "Repost text size", repost.TextSize, RepostTextSize);
            Range("Delivery", "Repost picture size", repost.ImageSize, RepostImageSize);
        }

        Range("Payment", "Give up waiting for a card after", profile.PaymentOptions.TapTimeoutSeconds, TapTimeoutSeconds);
        // Each capture kind's price is tested against Price after a cast to double. A negative
        // price gets an issue here, while PriceText calls a negative amount missing.
        foreach (var (kind, price) in profile.PaymentOptions.Prices)
            Range("Payment", CaptureModes.NameOf(kind) + " price", (double) price, Price);
        // Each window that fails IsValid adds one issue named after that window.
        foreach (var w in profile.Activity.Windows.Where(w => !w.IsValid))
            issues.Add(new("Events", w.Name, $"'{w.Name}' ends before it starts, so the booth would never open for it."));

        // An empty list means every test passed.
        return issues;
    }
}
