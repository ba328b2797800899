using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>One screen in the guest-facing flow.</summary>
public sealed class Screen
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Hidden { get; set; }
    /// <summary>Image path relative to the profile folder.</summary>
    public string BackgroundImage { get; set; } = "";
    /// <summary>The photo panes of this screen's print.</summary>
    public List<PhotoPane> PhotoPanes { get; set; } = [];

    /// <summary>
    /// Left out of the saved JSON when null. The same holds for the other WhenWritingNull members
    /// below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CustomCodePage? CustomCode { get; set; }

    /// <summary>What kind of media the background is.</summary>
    [JsonIgnore]
    public ScreenMediaKind BackgroundKind => ScreenMedia.KindOf(BackgroundImage);

    public List<Hotspot> Hotspots { get; set; } = [];
    public List<BoothAction> OnEnterActions { get; set; } = [];
    public List<Keybind> Keybinds { get; set; } = [];

    // ---- Screen locations ----------------------------------------------------
    public bool ShowLiveView { get; set; }
    /// <summary>Where the live preview sits when this screen shows it.</summary>
    public LayoutRegion? LiveViewRegion { get; set; }

    public bool DesignAboveLiveView { get; set; }

    public bool ShowStripPreview { get; set; }
    /// <summary>Where the print preview sits when this screen shows it.</summary>
    public LayoutRegion? StripPreviewRegion { get; set; }
    /// <summary>The design the print preview shows.</summary>
    public string? StripPreviewDesign { get; set; }
    public double StripPreviewRotation { get; set; }

    public LayoutRegion? PhotoReviewRegion { get; set; }

    public SessionBrowserMode SessionBrowser { get; set; }

    /// <summary>Where the session-browser thumbnails sit when this screen shows them.</summary>
    public LayoutRegion? SessionBrowserRegion { get; set; }
    /// <summary>Where the countdown sits when this screen shows it.</summary>
    public LayoutRegion? CountdownRegion { get; set; }

    public LayoutRegion? ExitButtonRegion { get; set; }
    public bool HideExitButton { get; set; }

    public bool ShowAnimationPreview { get; set; }
    public LayoutRegion? AnimationPreviewRegion { get; set; }

    public bool ShowSessionVideo { get; set; }
    public LayoutRegion? SessionVideoRegion { get; set; }

    public string? DigitalScreenId { get; set; }

    /// <summary>Where the number control sits on this screen.</summary>
    public LayoutRegion? NumberPickerRegion { get; set; }
    /// <summary>How the <see cref="NumberPickerRegion"/> control looks. Null for the default look.</summary>
    public NumberPickerLook? NumberPickerStyle { get; set; }

    /// <summary>Auto-advance: go to this screen on its own after <see cref="AutoAdvanceDelayMs"/>.</summary>
    public string? AutoAdvanceScreenId { get; set; }
    /// <summary>How long the screen shows before auto-advance takes it on. Null to use the default.</summary>
    public int? AutoAdvanceDelayMs { get; set; }

    /// <summary>Leave the screen once this many seconds go by with nobody touching it. Null and the
    /// screen stays up.</summary>
    public int? IdleTimeoutSeconds { get; set; }
    /// <summary>Where <see cref="IdleTimeoutSeconds"/> sends the guest.</summary>
    public string? IdleTimeoutScreenId { get; set; }

    /// <summary>Where to go when a payment is approved on this screen.</summary>
    public string? OnPaymentApprovedScreenId { get; set; }
    /// <summary>Where to go when a payment is declined on this screen, as
    /// <see cref="OnPaymentApprovedScreenId"/> is for an approval.</summary>
    public string? OnPaymentDeclinedScreenId { get; set; }

    /// <summary>
    /// Starts true, so a saved screen without this property shows the waiting display.
    /// </summary>
    public bool ShowWaitingForPayment { get; set; } = true;

    public string? DefaultOverlayId { get; set; }

    public List<ScreenAsset> Assets { get; set; } = [];
    public List<ScreenText> Texts { get; set; } = [];
    /// <summary>Graphics that cover the whole screen.</summary>
    public List<ScreenOverlay> Overlays { get; set; } = [];
    /// <summary>The order in which this screen's assets, texts and overlays are shown, bottom to top,
    /// as a list of <see cref="ScreenLayers"/> keys.</summary>
    public List<string> LayerOrder { get; set; } = [];

    public List<string> DisregardedWarnings { get; set; } = [];
    public List<string> DismissedBoxes { get; set; } = [];
    public Dictionary<string, ShowWhen> ElementConditions { get; set; } = new();

    private Dictionary<string, Rule> _elementRules = new();
    /// <summary>Each element's rule for when it appears, by element key.</summary>
    public Dictionary<string, Rule> ElementRules
    {
        get => _elementRules;
        // A null, from code or a JSON null, becomes an empty map. RuleWarnings loops over
        // ElementRules with no null check.
        set => _elementRules = value ?? new();
    }

    public bool ShowStatusDetail { get; set; } = true;

    public List<string> SecondScreenFollows { get; set; } = [];

    public GuestForm? Form { get; set; }
    public LayoutRegion? FormRegion { get; set; }

    public ScreenTrigger ShowsWhen { get; set; }
    /// <summary>
    /// Triggers reads a null list as empty and drops Normal, values the enum does not define, and
    /// duplicates.
    /// </summary>
    public List<ScreenTrigger> AlsoShowsWhen { get; set; } = [];

    /// <summary>What makes this screen an interruption; empty for a normal screen.</summary>
    [JsonIgnore]
    public IReadOnlyList<ScreenTrigger> Triggers =>
        new[] { ShowsWhen }.Concat(AlsoShowsWhen ?? [])
            .Where(t => t != ScreenTrigger.Normal && Enum.IsDefined(t)).Distinct().ToList();

    /// <summary>Whether this screen is shown for <paramref name="trigger"/>: an interruption screen
    /// for that one, a normal screen for none. <see cref="IsInterruption"/> asks "for any".</summary>
    public bool ShowsFor(ScreenTrigger trigger) =>
        trigger == ScreenTrigger.Normal ? !IsInterruption : Triggers.Contains(trigger);

    /// <summary>Sets what makes this screen an interruption.</summary>
    public void SetTriggers(IEnumerable<ScreenTrigger> triggers)
    {
        // Normal and repeats are dropped before storing. For example, [Normal, A, B, A] gives
        // ShowsWhen A and AlsoShowsWhen [B]. An empty input gives Normal and an empty list, which
        // makes a normal screen.
        var kinds = triggers.Where(t => t != ScreenTrigger.Normal).Distinct().ToList();
        ShowsWhen = kinds.Count == 0 ? ScreenTrigger.Normal : kinds[0];
        AlsoShowsWhen = kinds.Skip(1).ToList();
    }

    public bool PrintOnly { get; set; }

    /// <summary>Skip this screen whenever the booth is offline.</summary>
    public bool SkipWhenOffline { get; set; }

    /// <summary>A rule that skips this screen when it passes.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Rule? SkipWhen { get; set; }
    /// <summary>Where the session goes instead of showing this screen.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SkipToScreenId { get; set; }

    public string? OfflineScreenId { get; set; }

    /// <summary>Where the download QR code sits when this screen shows one.</summary>
    public LayoutRegion? QrRegion { get; set; }
    public bool ShowQrCode { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NumberPrompt? QrPopup { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NumberPrompt? NumberPicker { get; set; }

    /// <summary>
    /// Written only when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SecondScreen { get; set; }

    /// <summary>
    /// Never saved. It follows Triggers, so ShowsFor(Normal) is always its opposite.
    /// </summary>
    [JsonIgnore] public bool IsInterruption => Triggers.Count > 0;

    /// <summary>
    /// Never saved, so it is false on every screen read from JSON.
    /// </summary>
    [JsonIgnore] public bool PreConfigured { get; set; }
}

/// <summary>An image sitting on a screen, with where it is on that screen.</summary>
public sealed class ScreenAsset
{
    public string Id { get; set; } = "";
    /// <summary>Image path, relative to the profile folder or absolute.</summary>
    public string Path { get; set; } = "";
    /// <summary>Where on the screen, 0-1 from the top-left.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>How big, as a fraction of the screen.</summary>
    public double Width { get; set; } = 0.2;
    public double Height { get; set; } = 0.2;
    public double Rotation { get; set; }
    public bool Hidden { get; set; }

    /// <summary>
    /// The file name without its extension, so "art/logo.png" gives "logo". Falls back to Id when
    /// Path is blank. Region below is built fresh on each read, so changing it leaves the asset
    /// alone.
    /// </summary>
    [JsonIgnore] public string Name => string.IsNullOrWhiteSpace(Path) ? Id : System.IO.Path.GetFileNameWithoutExtension(Path);
    /// <summary>Where on the screen, as a 0-1 region.</summary>
    [JsonIgnore] public LayoutRegion Region => new() { X = X, Y = Y, Width = Width, Height = Height };

    /// <summary>
    /// Every field is a number, bool or string, so the copy shares nothing that can change.
    /// </summary>
    public ScreenAsset Clone() => new() { Id = Id, Path = Path, X = X, Y = Y, Width = Width, Height = Height, Rotation = Rotation, Hidden = Hidden };
}
