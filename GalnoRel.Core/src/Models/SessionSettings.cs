namespace GalnoRel.Core.Models;

/// <summary>Tolerant reader for when a screen element shows.</summary>
public sealed class ShowWhenConverter() : TolerantEnumConverter<ShowWhen>(ShowWhen.Always)
{
}

/// <summary>How a session runs: its countdown, its photos and its animation.</summary>
public sealed class SessionSettings
{
    /// <summary>The smallest point size a countdown may be drawn at.</summary>
    public const int MinCountdownFontSize = 24;

    /// <summary>Above it one glyph fills the screen a few times over, with nothing left to aim the guest.</summary>
    public const int MaxCountdownFontSize = 800;

    /// <summary>What a screen asks the booth to draw with, pulled inside the allowed range.</summary>
    /// <remarks>
    /// Clamped rather than refused, so a profile typed in by hand, pasted, or written by something that is not this
    /// version still loads.
    /// </remarks>
    public static int SafeCountdownFontSize(int requested) => Math.Clamp(requested, MinCountdownFontSize, MaxCountdownFontSize);

    /// <summary>How the countdown is drawn.</summary>
    public CountdownStyle CountdownStyle { get; set; }

    /// <summary>Whether the countdown number is drawn onto the countdown image rather than beside it.</summary>
    public bool CountdownNumbersOverImage { get; set; }

    /// <summary>
    /// How tall the countdown image is drawn, in screen pixels, bounded so a mistyped value can neither
    /// vanish nor fill the screen.
    /// </summary>
    public static int SafeCountdownImageHeight(int requested) => Math.Clamp(requested, 60, 1600);

    /// <summary>Whether this screen has a countdown image.</summary>
    public bool HasCountdownImage => !string.IsNullOrWhiteSpace(CountdownImage);

    /// <summary>The text counted down, with `{photos}` replaced by how many photos the session will take.</summary>
    public string CountdownText { get; set; } = "Get Ready!";

    /// <summary>Type drawn under the image, above the number it leads to. Empty draws nothing.</summary>
    public string CountdownLeadText { get; set; } = "";

    /// <summary>How many photos a session takes.</summary>
    public int PhotoCount { get; set; } = 1;

    /// <summary>The font family for the countdown number.</summary>
    public string CountdownFont { get; set; } = "Segoe UI";

    /// <summary>The countdown number's point size.</summary>
    public int CountdownFontSize { get; set; } = 64;

    /// <summary>The countdown number's colour.</summary>
    public string CountdownColor { get; set; } = "#FFFFFF";

    /// <summary>The countdown image, as a data url, or empty for none.</summary>
    public string CountdownImage { get; set; } = "";

    /// <summary>The height the countdown image is drawn at, in pixels.</summary>
    public int CountdownImageHeight { get; set; } = 260;

    /// <summary>The background colour the countdown screen is filled with: a named colour, #rrggbb or #rrggbbAA hex.</summary>
    public string CountdownBackground { get; set; } = "#00000000";

    /// <summary>Whether the count shows which of the session's photos is coming.</summary>
    public bool CountdownShowsPhotoCounter { get; set; } = true;

    /// <summary>The delay waited before the first photo.</summary>
    public int DelayBeforeFirstPhotoMs { get; set; } = 3000;

    /// <summary>The delay waited before each photo after the first.</summary>
    public int DelayBeforeRemainingPhotosMs { get; set; } = 2000;

    /// <summary>Milliseconds between shots in a burst.</summary>
    public int BurstIntervalMs { get; set; } = 250;

    /// <summary>Delay between animation frames in milliseconds.</summary>
    public int AnimationFrameDelayMs { get; set; } = 150;

    /// <summary>The widest an animation is made, in pixels.</summary>
    public int AnimationMaxWidth { get; set; } = 600;

    /// <summary>How the session's animation is made.</summary>
    public SessionAnimation Animation { get; set; }

    /// <summary>Whether the animation is shared instead of the photo strip.</summary>
    public bool DeliverAnimationInsteadOfStrip { get; set; }

    /// <summary>How the session's photos are taken.</summary>
    public CaptureMode CaptureMode { get; set; }

    /// <summary>Where the booth goes when nothing has been tapped for this long.</summary>
    public int InactivityTimeoutSeconds { get; set; }

    /// <summary>How long the latest taken photo is shown before the next countdown resumes.</summary>
    public int PreviewDurationMs { get; set; }
}
