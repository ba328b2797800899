using GalnoRel.Core.Models;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// One booth's latest status, reported to Remote as a single blob: counters,
/// device health, the live session, recent events and command answers.
/// </summary>
public sealed record BoothStatus
{
    /// <summary>Booth-status format version so Remote can ignore what it doesn't understand.</summary>
    public int Version { get; init; } = 2;
    /// <summary>
    /// Required, so every initializer must set it. Both copies keep it unchanged.
    /// </summary>
    public required string BoothId { get; init; }
    public string? Name { get; init; }
    public DateTime UpdatedUtc { get; init; }      // client stamps on every push
    /// <summary>
    /// Defaults to 60 when the client leaves it unset.
    /// </summary>
    public int IntervalSeconds { get; init; } = 60; // the push cadence

    /// <summary>The screen currently shown on the booth.</summary>
    public string? Screen { get; init; }
    /// <summary>When the current screen was entered.</summary>
    public DateTime? ScreenSinceUtc { get; init; }
    /// <summary>Overlay currently open over the screen, if any.</summary>
    public string? ActiveOverlay { get; init; }
    /// <summary>
    /// Profile, AppVersion and License are hidden together when ShowVersion is off.
    /// </summary>
    public string? Profile { get; init; }
    public string? AppVersion { get; init; }
    /// <summary>
    /// Hidden when ShowUptime is off.
    /// </summary>
    public long? UptimeSeconds { get; init; }
    public string? License { get; init; }

    // The device dots. A device that couldn't be checked goes out as null (unknown), never guessed.
    public bool? CameraOk { get; init; }
    /// <summary>
    /// Cleared with PrinterName when ShowPrinter is off. Null then reads the same as unknown.
    /// </summary>
    public bool? PrinterOk { get; init; }
    /// <summary>
    /// Cleared with ReaderName when ShowCardReader is off.
    /// </summary>
    public bool? ReaderOk { get; init; }

    /// <summary>Camera model/firmware.</summary>
    public string? CameraName { get; init; }
    /// <summary>Camera trouble line when not ok.</summary>
    public string? CameraNote { get; init; }
    /// <summary>Printer name.</summary>
    public string? PrinterName { get; init; }
    /// <summary>Card reader name, null when unknown.</summary>
    public string? ReaderName { get; init; }
    /// <summary>System-clock trouble, when there is any.</summary>
    public string? ClockProblem { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastErrorUtc { get; init; }
    public bool OutOfService { get; init; }

    /// <summary>Prints made today, as an absolute day count.</summary>
    public int? PrintsToday { get; init; }
    /// <summary>Prints left on the roll since the last paper change.</summary>
    public int? PrintsRemaining { get; init; }
    /// <summary>Size of the current roll.</summary>
    public int? RollSize { get; init; }
    /// <summary>Duration of the last slow push, ms; null when normal.</summary>
    public int? PushMs { get; init; }
    /// <summary>Depth of the unsent queue.</summary>
    public int? QueueDepth { get; init; }

    // Live session: cleared on return to idle.
    /// <summary>Session code now on screen, null on the idle screen.</summary>
    public string? CurrentSession { get; init; }
    /// <summary>When that session started.</summary>
    public DateTime? SessionStartedUtc { get; init; }

    /// <summary>The booth's recent business log.</summary>
    public IReadOnlyList<BoothEventNote>? Events { get; init; }
    /// <summary>Most recently opened session timestamp, null when none is known.</summary>
    public DateTime? LastSessionUtc { get; init; }

    /// <summary>The day's totals (sessions, prints, money); null when not computable.</summary>
    public DayTotals? Today { get; init; }
    /// <summary>The calendar month-to-date equivalent.</summary>
    public DayTotals? Month { get; init; }
    /// <summary>Today's session spans, for the hourly chart.</summary>
    public IReadOnlyList<OpenSpan>? Hours { get; init; }
    /// <summary>Ops paused.</summary>
    public bool Paused { get; init; }
    /// <summary>The Remote server this booth reports to and takes commands from.</summary>
    public string? RemoteServer { get; init; }
    /// <summary>The last command Remote gave this booth, with the booth's answer.</summary>
    public RemoteCommandAck? LastCommand { get; init; }

    /// <summary>Every command the booth answered since its last report, oldest first.</summary>
    public IReadOnlyList<RemoteCommandAck>? Acks { get; init; }

    /// <summary>What the monitor page's Change price and Swap strip need: the prices, the texts with a
    /// price typed in, the strip designs, what blocks each, and whether a change waits for the guest.</summary>
    public JalleDorStatus? JalleDor { get; init; }
    /// <summary>Payment panel status.</summary>
    public PaymentPanelStatus? Payment { get; init; }
    /// <summary>Free-tier status.</summary>
    public FreeStatus? Free { get; init; }

    /// <summary>Profiles' account lists and memberships.</summary>
    public ProfilesStatus? Profiles { get; init; }

    /// <summary>Whether session history is offered.</summary>
    public bool History { get; init; }

    /// <summary>Contact information for this store, or null while not computable.</summary>
    public ContactsInfo? Contacts { get; init; }

    /// <summary>The most recent saved sessions; null while the booth has no way to answer.</summary>
    public IReadOnlyList<string>? RecentSessions { get; init; }

    /// <summary>Guest session files, keyed by session code.</summary>
    public IReadOnlyDictionary<string, string>? GuestFiles { get; init; }

    /// <summary>A single guest session file.</summary>
    public string? GuestFile { get; init; }

    /// <summary>
    /// A copy with every field the monitor settings don't show cleared; the money
    /// fields of today's and the month's totals are kept only when revenue is shown, and the last
    /// error is redacted.
    /// </summary>
    public BoothStatus Trimmed(MonitorSettings show)
    {
        // Throws on null settings instead of returning an untrimmed copy.
        ArgumentNullException.ThrowIfNull(show);
        // Today and Month are kept when prints or revenue is shown. Hidden counters become 0 rather than
        // null, and Revenue becomes null. So with ShowPrints on and ShowRevenue off, Paid and
        // Declines read 0 while Sessions, Prints and Reposts stay.
        BoothStatus b = this with
        {
            Screen = show.ShowScreen ? Screen : null,
            ScreenSinceUtc = show.ShowScreen ? ScreenSinceUtc : null,
            ActiveOverlay = show.ShowScreen ? ActiveOverlay : null,
            UptimeSeconds = show.ShowUptime ? UptimeSeconds : null,
            CameraOk = show.ShowCamera ? CameraOk : null,
            CameraName = show.ShowCamera ? CameraName : null,
            CameraNote = show.ShowCamera ? CameraNote : null,
            PrinterOk = show.ShowPrinter ? PrinterOk : null,
            PrinterName = show.ShowPrinter ? PrinterName : null,
            ReaderOk = show.ShowCardReader ? ReaderOk : null,
            ReaderName = show.ShowCardReader ? ReaderName : null,
            PrintsToday = show.ShowPrints ? PrintsToday : null,
            Today = Today is not null && (show.ShowPrints || show.ShowRevenue)
                ? Today with
                {
                    Sessions = show.ShowPrints ? Today.Sessions : 0,
                    Prints = show.ShowPrints ? Today.Prints : 0,
                    Paid = show.ShowRevenue ? Today.Paid : 0,
                    Revenue = show.ShowRevenue ? Today.Revenue : null,
                    Declines = show.ShowRevenue ? Today.Declines : 0,
                    Reposts = show.ShowPrints ? Today.Reposts : 0,
                }
                : null,
            Month = Month is not null && (show.ShowPrints || show.ShowRevenue)
                ? Month with
                {
                    Sessions = show.ShowPrints ? Month.Sessions : 0,
                    Prints = show.ShowPrints ? Month.Prints : 0,
                    Paid = show.ShowRevenue ? Month.Paid : 0,
                    Revenue = show.ShowRevenue ? Month.Revenue : null,
                    Declines = show.ShowRevenue ? Month.Declines : 0,
                    Reposts = show.ShowPrints ? Month.Reposts : 0,
                }
                : null,
            PrintsRemaining = show.ShowPrints ? PrintsRemaining : null,
            RollSize = show.ShowPrints ? RollSize : null,
            LastError = show.ShowEvents
                ? PersonalDetails.Redact(SecretsInText.Redact(LastError))
                : null,
            LastErrorUtc = show.ShowEvents ? LastErrorUtc : null,
            Events = show.ShowEvents ? Events : null,
            CurrentSession = show.ShowPhotos ? CurrentSession : null,
            SessionStartedUtc = show.ShowPhotos ? SessionStartedUtc : null,
            RecentSessions = show.ShowPhotos ? RecentSessions : null,
            History = show.ShowPhotos && History,
            AppVersion = show.ShowVersion ? AppVersion : null,
            License = show.ShowVersion ? License : null,
            Profile = show.ShowVersion ? Profile : null,
        };
        return b;
    }

    /// <summary>
    /// A copy masked to the given permissions ("sales", "money", "strips", "photos");
    /// contacts, guest files and profiles are always dropped.
    /// </summary>
    public BoothStatus ForPerms(IReadOnlyCollection<string> perms)
    {
        // Throws on null permissions. An empty collection is allowed and yields the most
        // restricted copy.
        ArgumentNullException.ThrowIfNull(perms);
        // Permission names match exactly, by the collection's own Contains. An unknown name grants
        // nothing.
        bool sales = perms.Contains("sales"), money = perms.Contains("money"),
            strips = perms.Contains("strips");
        // With sales, events pass through whole; without it, events of kind "session" or "print"
        // and any whose text holds '$' are dropped. Null events stay null.
        BoothStatus b = this with
        {
            Today = sales ? Today : null,
            Month = sales ? Month : null,
            PrintsToday = sales ? PrintsToday : null,
            Events = sales ? Events : Events?.Where(e => e.Kind is not "session" and not "print"
                && !e.Text.Contains('$')).ToList(),
            CurrentSession = perms.Contains("photos") ? CurrentSession : null,
            SessionStartedUtc = perms.Contains("photos") ? SessionStartedUtc : null,
            RecentSessions = perms.Contains("photos") ? RecentSessions : null,
            History = false,
            JalleDor = JalleDor is not null && (money || strips)
                ? JalleDor with
                {
                    Prices = money ? JalleDor.Prices : [],
                    PriceTexts = money ? JalleDor.PriceTexts : [],
                    Strips = strips ? JalleDor.Strips : null,
                }
                : null,
            Payment = money ? Payment : null,
            Contacts = null,
            GuestFiles = null, GuestFile = null,
            Profiles = null,
            Acks = money ? Acks : Acks?.Where(a => !IsMoneyCommand(a.Command)).ToList(),
            LastCommand = money || LastCommand is null || !IsMoneyCommand(LastCommand.Command)
                ? LastCommand : null,
        };
        return b;
    }

    /// <summary>A command that needs the money permission.</summary>
    internal static bool IsMoneyCommand(string command) => PhoneLink.PermFor(command) == "money";
}
