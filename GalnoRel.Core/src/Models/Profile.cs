using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Holds one booth profile as loaded from JSON; the members marked JsonIgnore are worked out or
/// filled in at run time and are never written back.
/// </summary>
public sealed class Profile
{
    /// <summary>
    /// IsIos compares against this ignoring case, so "IOS" and "ios" both count.
    /// </summary>
    public const string IosPlatform = "ios";

    /// <summary>The pre-placed filter that leaves the image as the camera saw it.</summary>
    public const string OriginalFilterId = "none";

    /// <summary>
    /// Cached so the gallery stays the same Screen object across reads while the gallery is on.
    /// </summary>
    private Screen? _guestGalleryScreen;

    [JsonIgnore]
    public bool IsIos => string.Equals(Platform, IosPlatform, StringComparison.OrdinalIgnoreCase);

    public static bool IsOriginalFilter(string? filterId) => string.Equals(filterId, OriginalFilterId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the profile puts this filter on the table: the pre-placed marker, or any provider with an entry
    /// under the Filters section, whatever its value says.</summary>
    public bool OffersFilter(string? filterId) => !string.IsNullOrWhiteSpace(filterId)
        && (IsOriginalFilter(filterId) || Filters.ContainsKey(filterId));

    /// <summary>
    /// A null id returns null without scanning. When ids repeat, ignoring case, the first entry
    /// wins.
    /// </summary>
    public CustomFilter? FindCustomFilter(string? id)
        => id is null ? null : CustomFilters.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The AI look with this id, disabled or not.</summary>
    public AiFilter? FindAiFilter(string? id)
        => id is null ? null : AiFilters.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Which look runs: the id the guest picked when it names a look that exists and is still on; otherwise the
    /// look of the design the guest picked or, failing that, of the active event's design, when that look is on.</summary>
    public AiFilter? ResolveAiFilter(string? selectedAiFilterId, string? selectedDesignName, ActivityWindow? currentEvent)
    {
        // A pick counts only when its look is enabled. A disabled pick falls through to the
        // design's look rather than returning nothing.
        var picked = FindAiFilter(selectedAiFilterId);
        if (picked is not null && picked.Enabled)
            return picked;

        // A picked design name that is not in StripDesigns is passed over in favour of the event's
        // design. An empty event design counts as none.
        var designName = selectedDesignName is not null && StripDesigns.TryGetValue(selectedDesignName, out _)
            ? selectedDesignName
            : currentEvent?.StripDesign is { Length: > 0 } active && StripDesigns.TryGetValue(active, out _) ? active : null;
        var layout = designName is not null && StripDesigns.TryGetValue(designName, out var design) ? design : null;
        // A design without an AI look id gives null here, so the method returns null.
        var fromDesign = FindAiFilter(layout?.AiFilterId);
        return fromDesign is not null && fromDesign.Enabled ? fromDesign : null;
    }

    /// <summary>The layout a session prints with: the design the guest picked when it names one that exists, otherwise
    /// the profile's own layout.</summary>
    public StripLayout ResolveStripLayout(string? designName)
        => designName is not null && StripDesigns.TryGetValue(designName, out var design) ? design : StripLayout;

    /// <summary>What the guest gets: the design the guest picked when it names one that exists, otherwise the design the
    /// active event sets, then the profile's own layout.</summary>
    public StripLayout ResolveStripLayout(string? designName, ActivityWindow? currentEvent)
    {
        // Design names match by the StripDesigns dictionary's comparer, while look and filter ids
        // ignore case.
        if (designName is not null && StripDesigns.ContainsKey(designName))
            return StripDesigns[designName];
        var active = currentEvent?.StripDesign;
        return active is { Length: > 0 } && StripDesigns.TryGetValue(active, out var eventDesign) ? eventDesign : StripLayout;
    }

    /// <summary>The design StripLayout was copied from, when there is one: an entry of StripDesigns, carried along by
    /// CopyFrom.</summary>
    public string? StripLayoutDesignName { get; set; }

    /// <summary>Carries a layout edit onto the design it was copied from, when there is one. Ids missing from the
    /// design list stay missing.</summary>
    public void SyncEditedDesign()
    {
        // Only an existing entry is replaced. A name that has since left StripDesigns is not added
        // back.
        if (StripLayoutDesignName is { Length: > 0 } name && StripDesigns.ContainsKey(name))
            StripDesigns[name] = StripLayout.Clone();
    }

    /// <summary>
    /// Neither this nor ManifestWriteTimeUtc is touched by CopyFrom, so the target keeps its own
    /// values.
    /// </summary>
    [JsonIgnore]
    public string? SourceDirectory { get; set; }

    [JsonIgnore]
    public DateTime? ManifestWriteTimeUtc { get; set; }

    /// <summary>
    /// Assigns every section by reference. Afterwards both profiles share the same lists,
    /// dictionaries and settings objects, so an edit through one shows in the other.
    /// </summary>
    public void CopyFrom(Profile other)
    {
        // Throws before any member is assigned, so a null argument leaves this profile unchanged.
        ArgumentNullException.ThrowIfNull(other);
        Id = other.Id;
        Name = other.Name;
        Description = other.Description;
        Platform = other.Platform;
        Picture = other.Picture;
        StartScreenId = other.StartScreenId;
        Screens = other.Screens;
        Keybinds = other.Keybinds;
        Filters = other.Filters;
        CustomFilters = other.CustomFilters;
        Payment = other.Payment;
        PaymentOptions = other.PaymentOptions;
        Camera = other.Camera;
        Audio = other.Audio;
        Print = other.Print;
        Printers = other.Printers;
        DeliveryChannels = other.DeliveryChannels;
        Session = other.Session;
        CaptureModes = other.CaptureModes;
        LiveView = other.LiveView;
        Framing = other.Framing;
        BackgroundReplacement = other.BackgroundReplacement;
        PrintOptions = other.PrintOptions;
        Hardware = other.Hardware;
        FileNaming = other.FileNaming;
        Security = other.Security;
        Monitoring = other.Monitoring;
        Cloud = other.Cloud;
        Monitor = other.Monitor;
        Messaging = other.Messaging;
        GuestData = other.GuestData;
        Microsite = other.Microsite;
        LookAndFeel = other.LookAndFeel;
        GuestGallery = other.GuestGallery;
        Ai = other.Ai;
        AiFilters = other.AiFilters;
        Media = other.Media;
        SessionRecording = other.SessionRecording;
        JalleDor = other.JalleDor;
        AcknowledgedIssues = other.AcknowledgedIssues;
        Display = other.Display;
        IosPublish = other.IosPublish;
        StripLayout = other.StripLayout;
        StripDesigns = other.StripDesigns;
        StripLayoutDesignName = other.StripLayoutDesignName;
        Activity = other.Activity;
        CameraTuning = other.CameraTuning;
    }

    /// <summary>
    /// For callers that need the screen to exist; FindScreen returns null instead.
    /// </summary>
    public Screen GetScreen(string id)
        => FindScreen(id) ?? throw new InvalidOperationException($"Profile '{Id}' has no screen '{id}'.");

    /// <summary>
    /// The profile's own screens are searched first, so one with the id "__gallery" shadows the
    /// built-in gallery. Ids are compared with ==, which is case-sensitive.
    /// </summary>
    public Screen? FindScreen(string id)
        => Screens.FirstOrDefault(s => s.Id == id) ?? PreConfiguredScreens.FirstOrDefault(s => s.Id == id);

    /// <summary>The screens the booth provides itself, after the profile's own: the guest gallery, when it is on.</summary>
    [JsonIgnore]
    public IReadOnlyList<Screen> PreConfiguredScreens
    {
        get
        {
            // Turning the gallery off drops the cache, so turning it back on builds a new Screen
            // object.
            if (!GuestGallery.Enabled)
            {
                _guestGalleryScreen = null;
                return [];
            }
            _guestGalleryScreen ??= new Screen();
            // Rebuilt on every read, including each FindScreen lookup, so edits to GuestGallery
            // show at once. The Hotspots list is replaced each time.
            RefreshGuestGalleryScreen(_guestGalleryScreen);
            return [_guestGalleryScreen];
        }
    }

    /// <summary>
    /// Lazy: each enumeration reads PreConfiguredScreens again.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Screen> AllScreens => Screens.Concat(PreConfiguredScreens);

    private void RefreshGuestGalleryScreen(Screen gallery)
    {
        gallery.Id = "__gallery";
        gallery.Name = GuestGallery.ScreenName;
        gallery.PreConfigured = true;
        gallery.BackgroundImage = GuestGallery.BackgroundImage;
        gallery.SessionBrowser = SessionBrowserMode.GuestGallery;
        var closeScreenId = GuestGallery.CloseScreenId;
        // Only the profile's own screens are valid targets, so the gallery can never close onto
        // itself. A blank or unknown id returns to idle.
        var close = !string.IsNullOrWhiteSpace(closeScreenId) && Screens.Any(s => s.Id == closeScreenId)
            ? new BoothAction { Type = ActionType.GoToScreen, Target = closeScreenId }
            : new BoothAction { Type = ActionType.ReturnToIdle };
        gallery.Hotspots =
        [
            new Hotspot
            {
                // The button spans 0.82 to 0.97 across and 0.88 to 0.97 down.
                Id = "galleryClose",
                Label = string.IsNullOrWhiteSpace(GuestGallery.CloseText) ? "Done" : GuestGallery.CloseText,
                X = 0.82,
                Y = 0.88,
                Width = 0.15,
                Height = 0.09,
                Actions = { close },
            },
        ];
    }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Picture { get; set; } = "";
    public string StartScreenId { get; set; } = "";
    public List<Screen> Screens { get; set; } = [];
    public List<Keybind> Keybinds { get; set; } = [];
    /// <summary>
    /// OffersFilter checks only the key, so an entry offers its filter whatever its value.
    /// </summary>
    public Dictionary<string, string> Filters { get; set; } = [];
    public List<CustomFilter> CustomFilters { get; set; } = [];
    public ProviderConfig Payment { get; set; } = new();
    public PaymentSettings PaymentOptions { get; set; } = new();
    public ProviderConfig Camera { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public ProviderConfig Print { get; set; } = new();
    public PrinterSet Printers { get; set; } = new();
    public List<ProviderConfig> DeliveryChannels { get; set; } = [];
    public SessionSettings Session { get; set; } = new();
    public CaptureModes CaptureModes { get; set; } = new();
    public LiveViewSettings LiveView { get; set; } = new();
    public CaptureFraming Framing { get; set; } = new();
    public BackgroundReplacement BackgroundReplacement { get; set; } = new();
    public PrintOptions PrintOptions { get; set; } = new();
    public HardwareSettings Hardware { get; set; } = new();
    public FileNamingSettings FileNaming { get; set; } = new();
    public KioskSecuritySettings Security { get; set; } = new();
    public MonitoringSettings Monitoring { get; set; } = new();
    public CloudSettings Cloud { get; set; } = new();
    public MonitorSettings Monitor { get; set; } = new();
    public MessagingSettings Messaging { get; set; } = new();
    public GuestDataSettings GuestData { get; set; } = new();
    public MicrositeSettings Microsite { get; set; } = new();
    public LookAndFeelSettings LookAndFeel { get; set; } = new();
    public GuestGallerySettings GuestGallery { get; set; } = new();
    public AiSettings Ai { get; set; } = new();
    public List<AiFilter> AiFilters { get; set; } = [];
    public List<MediaItem> Media { get; set; } = [];
    public SessionRecordingSettings SessionRecording { get; set; } = new();
    public JalleDorSettings JalleDor { get; set; } = new();
    public List<string> AcknowledgedIssues { get; set; } = [];
    public DisplaySettings Display { get; set; } = new();
    public IosPublishSettings IosPublish { get; set; } = new();
    public StripLayout StripLayout { get; set; } = new();
    public Dictionary<string, StripLayout> StripDesigns { get; set; } = [];
    public ActivitySchedule Activity { get; set; } = new();
    public CameraTuning CameraTuning { get; set; } = new();
}

public sealed class ProviderConfig
{
    public string Provider { get; set; } = "";
    public Dictionary<string, string> Settings { get; set; } = [];
}
