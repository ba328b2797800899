/*
 * Holds one capture mode's settings as a mutable set of values with defaults. Clone makes a copy
 * field by field, so changing the copy does not change the original's values.
 */
namespace GalnoRel.Core.Models;

/// <summary>One capture mode's settings.</summary>
public sealed class CaptureModeSettings
{
    /// <summary>
    /// Defaults to false, so a newly constructed mode starts switched off until something enables
    /// it.
    /// </summary>
    public bool Enabled { get; set; }

    public string Label { get; set; } = "";

    public CaptureMode CaptureMode { get; set; }
    public int FrameCount { get; set; } = 3;

    /// <summary>
    /// Both delays are in milliseconds. By default the first frame waits 3000 ms and each later
    /// frame 2000 ms.
    /// </summary>
    public int DelayBeforeFirstMs { get; set; } = 3000;
    public int DelayBetweenMs { get; set; } = 2000;

    // Burst cadence for the rapid capture mode.
    public int BurstIntervalMs { get; set; } = 250;

    // Animation timing.
    public int PreviewDurationMs { get; set; }
    public int FrameDelayMs { get; set; } = 150;

    // Scaling and delivery.
    public int MaxWidth { get; set; } = 600;
    public bool DeliverAnimation { get; set; } = true;
    public string? AfterCaptureScreenId { get; set; }

    // Flash.
    public bool FlashOnCapture { get; set; }
    public int FlashDurationMs { get; set; } = 250;
    public string FlashColor { get; set; } = "#FFFFFF";

    // Video.
    public int ClipSeconds { get; set; } = 10;
    public bool RecordSound { get; set; } = true;
    public int VideoWidth { get; set; } = 1280;
    public int VideoFps { get; set; } = 24;

    /// <summary>
    /// Null means no replacement is set, and Clone keeps it null.
    /// </summary>
    public BackgroundReplacement? BackgroundReplacement { get; set; }

    /// <summary>
    /// Each property is listed by hand, so a new property left out here falls back to its default
    /// in every copy.
    /// </summary>
    public CaptureModeSettings Clone() => new()
    {
        BackgroundReplacement = BackgroundReplacement?.Clone(),
        Enabled = Enabled,
        Label = Label,
        FrameCount = FrameCount,
        DelayBeforeFirstMs = DelayBeforeFirstMs,
        DelayBetweenMs = DelayBetweenMs,
        CaptureMode = CaptureMode,
        BurstIntervalMs = BurstIntervalMs,
        PreviewDurationMs = PreviewDurationMs,
        FrameDelayMs = FrameDelayMs,
        MaxWidth = MaxWidth,
        DeliverAnimation = DeliverAnimation,
        AfterCaptureScreenId = AfterCaptureScreenId,
        FlashOnCapture = FlashOnCapture,
        FlashDurationMs = FlashDurationMs,
        FlashColor = FlashColor,
        ClipSeconds = ClipSeconds,
        RecordSound = RecordSound,
        VideoWidth = VideoWidth,
        VideoFps = VideoFps,
    };
}
