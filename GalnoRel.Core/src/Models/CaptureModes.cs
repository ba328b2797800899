namespace GalnoRel.Core.Models;

/// <summary>
/// What the booth can shoot, each with its own countdown.
///
/// Video is last. A video session is the one <see cref="Video"/> describes
/// and the animation settings are not asked.
///
/// The fields the older screens still bind to (Animation, PhotoCount and the
/// rest) are read through this object until it is migrated, so nothing
/// already saved is lost.
/// </summary>
public sealed class CaptureModes
{
    /// <summary>The order a guest meets them, and the order checked in.</summary>
    public static readonly SessionKind[] AllKinds = [SessionKind.Stills, SessionKind.Gif, SessionKind.Boomerang, SessionKind.Video];

    /// <summary>
    /// Stills is the only mode switched on by default.
    /// </summary>
    public CaptureModeSettings Stills { get; set; } = new() { Enabled = true, Label = "Photos" };

    public CaptureModeSettings Gif { get; set; } = new()
    {
        Label = "GIF", FrameCount = 6, CaptureMode = CaptureMode.OneCountdownThenBurst,
        BurstIntervalMs = 300, FrameDelayMs = 150
    };

    public CaptureModeSettings Boomerang { get; set; } = new()
    {
        Label = "Boomerang", FrameCount = 8, CaptureMode = CaptureMode.OneCountdownThenBurst,
        BurstIntervalMs = 200, FrameDelayMs = 90
    };

    public CaptureModeSettings Video { get; set; } = new()
    {
        Label = "Video", FrameCount = 1, CaptureMode = CaptureMode.CountdownEachShot,
        DelayBeforeFirstMs = 3000
    };

    /// <summary>
    /// True once this object holds its own answers. Until the migration has
    /// run it does not, and the old fields are read instead.
    /// </summary>
    public bool Initialized { get; set; }

    /// <summary>
    /// May name a disabled mode, so read EffectiveDefault instead.
    /// </summary>
    public SessionKind Default { get; set; }

    /// <summary>
    /// Any kind not listed, Stills included, maps to Stills.
    /// </summary>
    public CaptureModeSettings For(SessionKind kind) => kind switch
    {
        SessionKind.Gif => Gif,
        SessionKind.Boomerang => Boomerang,
        SessionKind.Video => Video,
        _ => Stills
    };

    /// <summary>
    /// Video has no frames, so it is the one kind the animation settings do
    /// not apply to.
    /// </summary>
    public static bool IsVideo(SessionKind kind) => kind == SessionKind.Video;

    /// <summary>GIF and boomerang, the kinds built from a run of frames.</summary>
    public static bool IsAnimation(SessionKind kind) => kind is SessionKind.Gif or SessionKind.Boomerang;

    /// <summary>Enabled modes in booth order, which is the order a guest meets them.</summary>
    public IEnumerable<SessionKind> EnabledKinds => AllKinds.Where(k => For(k).Enabled);

    /// <summary>
    /// The configured default if it is enabled, otherwise the first enabled one.
    /// The order above is the fallback, so disabling the default mode cannot
    /// leave a guest with nothing to pick.
    /// </summary>
    public SessionKind EffectiveDefault =>
        For(Default).Enabled ? Default : EnabledKinds.DefaultIfEmpty(SessionKind.Stills).First();

    /// <summary>
    /// What a guest first sees. Before migration the object holds no answers
    /// of its own, so this reads the animation switch the way the old screens
    /// did.
    /// </summary>
    public SessionKind EffectiveDefaultFor(SessionSettings legacy)
    {
        ArgumentNullException.ThrowIfNull(legacy);
        // After migration the old animation switch is no longer read.
        if (Initialized) return EffectiveDefault;
        return legacy.Animation switch
        {
            SessionAnimation.Gif => SessionKind.Gif,
            SessionAnimation.Boomerang => SessionKind.Boomerang,
            _ => SessionKind.Stills
        };
    }

    /// <summary>
    /// Before migration only Stills and the animation matching the old switch count as enabled.
    /// Video never does.
    /// </summary>
    public IEnumerable<SessionKind> EnabledKindsFor(SessionSettings legacy) =>
        AllKinds.Where(k => Resolve(k, legacy).Enabled);

    /// <summary>
    /// The settings a kind runs on. Once migrated these are its own; before
    /// that they are read out of the old fields.
    /// </summary>
    public CaptureModeSettings Resolve(SessionKind kind, SessionSettings legacy)
    {
        ArgumentNullException.ThrowIfNull(legacy);

        // Once migrated, video still goes through VideoAsRecorded, so a stored frame count or
        // burst never reaches the recorder. The other kinds are returned as stored, not copied.
        if (Initialized) return kind == SessionKind.Video ? VideoAsRecorded() : For(kind);

        if (kind == SessionKind.Video)
        {
            // Cloned so that switching it off here leaves the stored Video settings, which
            // migration keeps, untouched.
            var video = Video.Clone();
            // The old settings had no video, so before migration it is off.
            video.Enabled = false;
            video.FrameCount = 1;
            return video;
        }

        // A new object on every call, so edits to it are not kept. An old PhotoCount of 0 becomes
        // a FrameCount of 1.
        return new CaptureModeSettings
        {
            // Stills are always on; an animation is on when the old switch chose it.
            Enabled = kind == SessionKind.Stills || AnimationOf(kind) == legacy.Animation,
            Label = NameOf(kind),
            FrameCount = Math.Max(1, legacy.PhotoCount),
            DelayBeforeFirstMs = legacy.DelayBeforeFirstPhotoMs,
            // The old between-photo delay is what an animation's frames were
            // separated by, and what the strip's remaining photos waited.
            DelayBetweenMs = legacy.DelayBeforeRemainingPhotosMs,
            CaptureMode = legacy.CaptureMode,
            BurstIntervalMs = legacy.BurstIntervalMs,
            PreviewDurationMs = legacy.PreviewDurationMs,
            FrameDelayMs = legacy.AnimationFrameDelayMs,
            MaxWidth = legacy.AnimationMaxWidth,
            DeliverAnimation = legacy.DeliverAnimationInsteadOfStrip
        };
    }

    /// <summary>
    /// A video takes one clip after one countdown, so whatever frame count and
    /// burst the settings hold are replaced on a copy.
    /// </summary>
    private CaptureModeSettings VideoAsRecorded()
    {
        // Returns the stored object itself when it already has one frame and a countdown per shot.
        // A copy is made only otherwise, so changing the result may change Video.
        if (Video.FrameCount == 1 && Video.CaptureMode == CaptureMode.CountdownEachShot) return Video;
        var one = Video.Clone();
        one.FrameCount = 1;
        one.CaptureMode = CaptureMode.CountdownEachShot;
        return one;
    }

    /// <summary>
    /// Where each enabled mode goes next. A blank link falls back to the flow
    /// the booth had, so it is left out.
    /// </summary>
    public IEnumerable<(SessionKind Kind, string TargetScreenId)> Overrides(SessionSettings legacy)
    {
        // Disabled modes are skipped, so their links are never returned.
        foreach (var kind in EnabledKindsFor(legacy))
        {
            var target = Resolve(kind, legacy).AfterCaptureScreenId;
            if (!string.IsNullOrEmpty(target)) yield return (kind, target);
        }
    }

    public static SessionAnimation AnimationOf(SessionKind kind) => kind switch
    {
        SessionKind.Gif => SessionAnimation.Gif,
        SessionKind.Boomerang => SessionAnimation.Boomerang,
        _ => SessionAnimation.None
    };

    public static string NameOf(SessionKind kind) => kind switch
    {
        SessionKind.Gif => "GIF",
        SessionKind.Boomerang => "Boomerang",
        SessionKind.Video => "Video",
        _ => "Photos"
    };

    /// <summary>
    /// A blank or whitespace label falls back to the built-in name, so a Gif labelled "  " shows
    /// "GIF".
    /// </summary>
    public string LabelOf(SessionKind kind) => string.IsNullOrWhiteSpace(For(kind).Label) ? NameOf(kind) : For(kind).Label;

    /// <summary>
    /// Copies what this booth already said into the new object, once, so a
    /// profile that never had <c>CaptureModes</c> comes out as it went in:
    /// still, or GIF or boomerang if that was the animation chosen.
    /// </summary>
    public void MigrateFrom(SessionSettings legacy)
    {
        ArgumentNullException.ThrowIfNull(legacy);
        // Running it again does nothing, so a later call cannot overwrite settings edited after
        // migration.
        if (Initialized) return;

        Stills.Enabled = true;
        Stills.FrameCount = Math.Max(1, legacy.PhotoCount);
        Stills.DelayBeforeFirstMs = legacy.DelayBeforeFirstPhotoMs;
        Stills.DelayBetweenMs = legacy.DelayBeforeRemainingPhotosMs;
        Stills.PreviewDurationMs = legacy.PreviewDurationMs;
        // When an animation was chosen, the old capture mode belonged to it and is copied there
        // instead. Stills then count down before each shot.
        Stills.CaptureMode = legacy.Animation == SessionAnimation.None
            ? legacy.CaptureMode : CaptureMode.CountdownEachShot;
        Stills.BurstIntervalMs = legacy.BurstIntervalMs;

        if (legacy.Animation != SessionAnimation.None)
        {
            // Only the animation the old switch chose is turned on. The other keeps its built-in
            // defaults and stays off, as does video.
            var kind = legacy.Animation == SessionAnimation.Gif ? Gif : Boomerang;
            kind.Enabled = true;
            kind.FrameCount = Math.Max(1, legacy.PhotoCount);
            kind.DelayBeforeFirstMs = legacy.DelayBeforeFirstPhotoMs;
            kind.DelayBetweenMs = legacy.DelayBeforeRemainingPhotosMs;
            kind.PreviewDurationMs = legacy.PreviewDurationMs;
            kind.CaptureMode = legacy.CaptureMode;
            kind.BurstIntervalMs = legacy.BurstIntervalMs;
            kind.FrameDelayMs = legacy.AnimationFrameDelayMs;
            kind.MaxWidth = legacy.AnimationMaxWidth;
            kind.DeliverAnimation = legacy.DeliverAnimationInsteadOfStrip;
            // The guest first meets the animation, as EffectiveDefaultFor showed before migration.
            Default = legacy.Animation == SessionAnimation.Gif ? SessionKind.Gif : SessionKind.Boomerang;
        }

        // Set only after every field is copied. From here on, Resolve and EffectiveDefaultFor read
        // this object rather than the old fields.
        Initialized = true;
    }
}
