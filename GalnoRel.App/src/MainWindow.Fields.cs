using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalnoRel.App.Cloud;
using GalnoRel.App.CustomCode;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.CustomCode;
using GalnoRel.Core.Models;
using GalnoRel.Core.Updates;
using GalnoRel.Data;
using GalnoRel.Delivery;

namespace GalnoRel.App;

/// <summary>
/// What the kiosk window keeps between one event and the next: the profile and the engine,
/// the devices, the timers, and the state of each thing on the screen.
/// </summary>
public partial class MainWindow
{
    // ---- The profile, the engine and the services -------------------------------------------
    private readonly Profile _profile;
    private readonly BoothStateMachine _stateMachine;
    private readonly EventLogger _eventLogger = new();
    private readonly CloudCoordinator _cloud;
    private readonly PhoneLinkRunner _phones;
    private readonly bool _demo;
    private readonly TestingSettings _testing = TestingSettings.Load();
    private readonly MediaCounter _media = MediaCounter.Load();
    private readonly bool _sessionRecordingUnlocked;

    // ---- The devices and the providers the engine works through ------------------------------
    private readonly ICameraProvider? _cameraProvider;
    private readonly ICameraProvider? _recordingCamera;
    private readonly IPrintProvider? _printProvider;
    private readonly IPaymentProvider _paymentProvider;
    private readonly List<IDeliveryProvider> _deliveryProviders;
    private LocalPhotoServer? _photoServer;
    private readonly IAiPhotoTransformer? _aiTransformer;
    private readonly AiUsage _aiUsage;
    private CustomCodeView? _customCode;
    private KioskKeyboardLock? _keyboardLock;
    private SecondScreenWindow? _outside;
    private bool _printerReady;

    // ---- Timers -------------------------------------------------------------------------------
    private readonly DispatcherTimer _inactivityTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _faultBannerTimer = new();
    private readonly DispatcherTimer _scheduleTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _ruleTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _healthTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly DispatcherTimer _waitTimer = new();
    private readonly DispatcherTimer _outsideTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>Rewinds a design video a moment after it opens, so its first frames show.</summary>
    private readonly DispatcherTimer _videoKick = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>Lifts the held frame off an opening video: on its first frames, or after three seconds.</summary>
    private readonly DispatcherTimer _coverLift = new() { Interval = TimeSpan.FromSeconds(3) };
    private DispatcherTimer? _aiTicker;
    private DispatcherTimer? _recTicker;
    private DispatcherTimer? _flashTimer;

    // ---- The guest's activity and the open panels -----------------------------------------------
    private DateTime _lastActivityAt = DateTime.UtcNow;
    private DateTime _screenSinceUtc = DateTime.UtcNow;
    private int _panelsOpen;
    private string _panelLabel = "";
    private DateTime _panelClosedAt = DateTime.MinValue;
    private string? _popupName;
    /// <summary>How many button chains are running, read by the rule timer (Interlocked).</summary>
    private int _chainsRunning;

    // ---- What the screen shows ----------------------------------------------------------------
    private readonly List<Canvas> _dynamicLayers = [];
    private readonly List<(PhotoPane Pane, FrameworkElement Host)> _photoPanes = [];
    private readonly Dictionary<string, BitmapImage> _stripBoxImages = [];
    private readonly Dictionary<string, string> _formDraft = new(StringComparer.OrdinalIgnoreCase);
    private FormVisuals? _formVisuals;
    private LayoutRegion _liveViewRegion = LayoutRegion.Full();
    private LayoutRegion _stripPreviewRegion = LayoutRegion.Full();
    private LayoutRegion _sessionBrowserRegion = LayoutRegion.Full();
    private LayoutRegion _overlayRegion = LayoutRegion.Full();
    private LayoutRegion _formRegion = LayoutRegion.Full();
    private LayoutRegion _animationRegion = LayoutRegion.Full();
    private LayoutRegion _sessionVideoRegion = LayoutRegion.Full();
    private RecordingState _renderedRecording;
    private IReadOnlyDictionary<string, bool> _renderedRuleAnswers = new Dictionary<string, bool>();
    private ImageSource? _heldFrame;
    private bool _videoRetried;
    private AnimatedGifPlayer? _gifPlayer;
    private AnimatedGifPlayer? _overlayGifPlayer;
    private AnimatedGifPlayer? _animationPlayer;
    private AnimatedGifPlayer? _viewerAnimation;
    private AnimatedGifPlayer? _countdownGif;
    /// <summary>The countdown picture the running GIF was started from, so a tick doesn't restart it.</summary>
    private string? _countdownGifPath;
    private int _animationRenderToken;
    private string? _recordingPreviewShown;
    private string? _sessionVideoShown;
    private string? _sessionVideoFailed;
    private bool _clipWouldNotPlay;
    private Screen? _qrExpectedScreen;
    private bool _qrForViewer;
    private BitmapImage? _paymentQr;
    private DateTime _waitingShownAt;
    private bool _cardBeingProcessed;
    private string? _archivedSendCode;
    private bool _reprinting;

    // ---- Live view ----------------------------------------------------------------------------
    private LiveFrameDecoder? _liveFrames;
    private LiveFilterPreview? _liveFilter;
    /// <summary>Whether the kiosk shows the live view now (Interlocked; the camera thread reads it).</summary>
    private int _liveViewShown;
    /// <summary>Whether the second screen shows the live view now (Interlocked).</summary>
    private int _outsideLive;
    private readonly int _liveViewDecodeWidth;
    private int _liveViewDecodeWidthNow;
    private long _liveFrameShownAt;
    private Size _liveFrameSize;
    private bool _screenWantsLiveView;

    // ---- Number picker ------------------------------------------------------------------------
    private TaskCompletionSource<int?>? _pendingNumber;
    private NumberPrompt _numberPrompt = new();
    private int _numberValue;
    private int _numberLow;
    private int _numberHigh;
    private bool _numberConfirmed;

    // ---- Sessions -----------------------------------------------------------------------------
    private SessionRecord? _sessionRecord;
    private readonly Dictionary<string, SessionRecord> _recentRecords = [];
    private int _printsThisRun;

    // ---- Faults, out of service and the schedule ----------------------------------------------
    private string? _activeFaultDetail;
    private bool _deviceStatusShown;
    private bool _outOfServiceDeferred;
    private ScreenTrigger? _statusScreenDeferred;
    private bool _closedForSchedule;
    private bool _remotePaused;
    private bool _pauseDeferred;
    private string? _clockProblem;
    private string? _statusFaultText;
    private DateTime? _statusFaultSinceUtc;

    // ---- The monitor page, the phones and remote commands --------------------------------------
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    private readonly SignedCommandGuard _signedGuard = new();
    private readonly WaitForIdle<PendingProfileSwitch> _pendingProfile = new();
    private (RemoteCommand Command, IReadOnlyList<PriceChange> Changes)? _pendingPrices;
    private (RemoteCommand Command, OverlaySwapRequest Request, byte[]? File)? _pendingSwap;
    private bool _swappedThisCheck;
    private bool _switchingProfile;
    private IReadOnlyList<ProfileEntry>? _profileList;
    private DateTime _profileListUtc = DateTime.MinValue;
    /// <summary>The last health reading, which a status pushed between checks is built from.</summary>
    private (bool Ready, bool CanPay, HardwareReading Hardware, string? Detail)? _lastHealth;
    private bool _statusPushOwed;
    private DateOnly? _summarySent;
    private IReadOnlyList<OpenSpan> _hoursCache = [];
    private DateTime _hoursCachedUtc = DateTime.MinValue;
    private bool _monitorFilesDue = true;
    private bool _monitorFilesBusy;
    private DateTime _monitorFilesDay;
    private bool _monitorHistorySent;
    private bool _monitorFilesFailed;
    private ContactsInfo? _monitorContacts;
    /// <summary>The guest list's key, made for one PIN, monitor key and booth, and its file name.</summary>
    private (string Pin, string MonitorKey, string BoothId, byte[] SealKey, string FileName)? _contactsKey;
    /// <summary>What the guest list last uploaded held, so an unchanged list isn't sent again.</summary>
    private string? _contactsSent;
    /// <summary>Each design's published template, by design name.</summary>
    private Dictionary<string, string> _templates = [];
    /// <summary>The layout hash each design's template was drawn from, by design name.</summary>
    private Dictionary<string, string> _templateDrawnFrom = [];

    // ---- Updates ------------------------------------------------------------------------------
    private UpdateSettings _updateSettings = UpdateSettings.Load();
    private AvailableUpdate? _offeredUpdate;
    private bool _updateOfferShown;
    private bool _updateWorkInFlight;
    private string _readyInstallerPath = "";

    /// <summary>The devices' part of a health check: each one's answer, or null when the booth has none.</summary>
    private sealed record HardwareReading(bool? CameraOk, string? CameraNote, bool? PrinterOk, bool? ReaderOk);

    /// <summary>A paused booth's message, under the out-of-service headline.</summary>
    private const string PausedDetail = "Paused from the monitor page.";

    /// <summary>The widest a filtered live view is decoded: the filter runs on every pixel of every frame.</summary>
    private const int FilteredLiveViewDecodeWidth = 1280;

    /// <summary>How tall a past session's tile is in the plain gallery and the reprint list.</summary>
    private const double SessionTileHeight = 220;

    /// <summary>How designs are scaled to the screen, as the profile's design quality says: Fast
    /// quickest, Sharp smooth (they are seen up close), Exact pixel for pixel.</summary>
    private BitmapScalingMode DesignScaling => _profile.Display.Quality switch
    {
        DesignQuality.Fast => BitmapScalingMode.LowQuality,
        DesignQuality.Exact => BitmapScalingMode.NearestNeighbor,
        _ => BitmapScalingMode.HighQuality,
    };

    /// <summary>A guest is in the booth while a session is under way; changes from afar wait for them.</summary>
    private bool GuestInBooth => _stateMachine.CurrentSession is not null;

    /// <summary>The folder the booth's profiles live in.</summary>
    private static string ProfilesRoot => ProfileStorage.ResolveProfilesRoot(AppContext.BaseDirectory);

    /// <summary>Custom Code screens run only where they were switched on, on this PC.</summary>
    private static bool CustomCodeSwitchedOn => ExperimentalSettings.Load().CustomCode;

    /// <summary>The profile the kiosk opens with when none is named: the launcher's choice.</summary>
    private static string ResolveDefaultProfileDirectory() =>
        LauncherSettings.Load().ResolveStartupProfile(ProfileStorage.ListProfileDirectories(ProfilesRoot))
        ?? throw new DirectoryNotFoundException("There is no profile to run. Make one in the launcher first.");
}
