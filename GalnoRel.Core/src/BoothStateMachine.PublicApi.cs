using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

public sealed partial class BoothStateMachine
{
    /// <summary>A capturing screen chose which kind of session it records.</summary>
    public event EventHandler<SessionKind>? CaptureKindSelected;

    /// <summary>A number was taken from a screen's number picker.</summary>
    public event EventHandler<int>? NumberChosen;

    /// <summary>A value the guest's screen shows has changed.</summary>
    public event EventHandler? ValuesChanged;

    /// <summary>A filter was pressed.</summary>
    public event EventHandler<string>? AiFilterSelected;

    /// <summary>
    /// A photo's transform has finished, so the session's image needs recomposing.
    /// </summary>
    public event EventHandler<int>? AiPhotoReady;

    /// <summary>What one photo's transform produced.</summary>
    public event EventHandler<AiPhotoReport>? AiPhotoFinished;

    /// <summary>A session's transformed output came back; the argument names the session.</summary>
    public event EventHandler<string>? AiSessionUpdated;

    /// <summary>
    /// A piece of the session's output was just sent to a guest, named for the channel it was
    /// sent by.
    /// </summary>
    public event EventHandler<string>? DeliveryTriggered;

    public event EventHandler<BoothFault>? ErrorOccurred;

    /// <summary>Asks the guest whether the printout is what they want.</summary>
    public Func<int, CancellationToken, Task<bool>>? PrintConfirmationHandler { get; set; }

    /// <summary>
    /// Asks the guest how many copies they want. <c>maxAllowed</c> is the most they may have.
    /// </summary>
    public Func<int, int, CancellationToken, Task<int?>>? PrintCountHandler { get; set; }

    /// <summary>
    /// Asks the guest for a number - photos to keep, a race number, whatever the screen is
    /// for. Null means no pick at all.
    /// </summary>
    public Func<NumberPrompt, CancellationToken, Task<int?>>? NumberPromptHandler { get; set; }

    /// <summary>
    /// Asks the guest for the recipient this delivery channel needs; null when they gave none.
    /// </summary>
    public Func<string, CancellationToken, Task<string?>>? RecipientHandler { get; set; }

    /// <summary>
    /// Waits for the guest to tap the form's Submit button, and says whether they did.
    /// </summary>
    public Func<CancellationToken, Task<bool>>? FormSubmitHandler { get; set; }

    /// <summary>The most recent number the guest chose.</summary>
    public int? ChosenNumber { get; private set; }

    /// <summary>Shows the guest a photo for review: the image, its index, and the token.</summary>
    public Func<byte[], int, CancellationToken, Task>? PhotoReviewHandler { get; set; }

    /// <summary>Flashes the screen: what to flash, for how long, and the token.</summary>
    public Func<string, int, CancellationToken, Task>? ScreenFlashHandler { get; set; }

    private readonly object _animationLock = new();

    /// <summary>Raw captured bytes.</summary>
    private readonly List<byte[]> _capturedPhotos = new();

    /// <summary>
    /// Field names ignore case, so answers from different forms that differ only in case overwrite
    /// each other.
    /// </summary>
    private readonly Dictionary<string, string> _formAnswers = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<int, byte[]> _aiSources = new();
    private readonly Dictionary<int, string> _photoPaths = new();
    private readonly Dictionary<int, byte[]> _aiOutputs = new();
    private readonly Dictionary<int, Task> _aiJobs = new();
    private readonly Dictionary<int, AiOutcome> _aiOutcomes = new();
    private readonly Dictionary<int, int> _aiGeneration = new();
    /// <summary>
    /// The cancellation source is not readonly, so it can be replaced once it has been cancelled.
    /// </summary>
    private CancellationTokenSource _aiCancel = new();
    private readonly object _aiLock = new();
    private readonly Dictionary<Guid, LateAiSession> _lateAiSessions = new();
    private readonly object _photoLock = new();
    private readonly object _vendGate = new();
    /// <summary>
    /// Directory keys ignore case, so two spellings of one folder share one sequence counter.
    /// </summary>
    private readonly Dictionary<string, int> _nextSequenceByDirectory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The text is emptied whenever an interruption or status screen is cleared or forgotten.
    /// </summary>
    public string StatusDetail { get; private set; } = "";

    /// <summary>What the booth sells in this session.</summary>
    public BoothMode SessionMode { get; private set; } = BoothMode.PrintAndDigital;

    /// <summary>The booth's clock; replaceable so time-dependent behaviour can be tested.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    /// <summary>
    /// A sorted set keeps each retake slot once and in ascending order.
    /// </summary>
    private readonly SortedSet<int> _retakeSlots = new();

    /// <summary>
    /// Uses are counted per action instance. Two actions with equal settings keep separate counts.
    /// </summary>
    private readonly Dictionary<BoothAction, int> _actionUses = new(ReferenceEqualityComparer.Instance);

    /// <summary>Why the booth made its latest move, in words.</summary>
    public string MoveReason { get; private set; } = "the booth started up";

    /// <summary>
    /// The depth follows each async call chain. A screen entered from inside another screen's entry
    /// sees the raised count, while a separate concurrent chain starts its own count from zero.
    /// </summary>
    private readonly AsyncLocal<int> _screenNesting = new();

    private readonly Dictionary<int, string> _discardedPaths = new();

    public DiscountUses DiscountUses { get; set; } = new DiscountUses(null);

    private readonly object _recordingLock = new();

    public TimeSpan RecordingStopTimeout { get; set; } = TimeSpan.FromSeconds(15);

    private readonly object _audioLock = new();

    public TimeSpan AudioStopTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public BoothStateMachine(Profile profile,
        IPaymentProvider? paymentProvider = null,
        ICameraProvider? cameraProvider = null,
        IPrintProvider? printProvider = null,
        IEnumerable<IDeliveryProvider>? deliveryProviders = null,
        ISessionImageComposer? sessionImageComposer = null,
        IPhotoWatermarker? watermarker = null,
        IPhotoFilter? photoFilter = null,
        ISessionAnimator? animator = null,
        IPhotoAdjuster? photoAdjuster = null,
        IAiPhotoTransformer? aiTransformer = null,
        AiUsage? aiUsage = null,
        IPhotoFramer? photoFramer = null,
        IVideoRecorder? videoRecorder = null,
        IVideoRecorder? sessionRecorder = null,
        ISoundPlayer? soundPlayer = null,
        IAudioRecorder? audioRecorder = null,
        IBackgroundReplacer? backgroundReplacer = null)
    {
        _sessionRecorder = sessionRecorder;
        _soundPlayer = soundPlayer;
        _audioRecorder = audioRecorder;
        _profile = profile;
        _paymentProvider = paymentProvider;
        _cameraProvider = cameraProvider;
        _printProvider = printProvider;
        _sessionImageComposer = sessionImageComposer;
        _watermarker = watermarker;
        _photoFilter = photoFilter;
        _animator = animator;
        _photoAdjuster = photoAdjuster;
        _backgroundReplacer = backgroundReplacer;
        _photoFramer = photoFramer;
        _videoRecorder = videoRecorder;
        _aiTransformer = aiTransformer;
        _aiUsage = aiUsage;

        // First registration wins, so a host that wires a channel twice cannot send a guest's
        // download twice. Matching ignores case - a host that registers a channel in upper case
        // is the same channel.
        var byChannel = new Dictionary<string, IDeliveryProvider>(StringComparer.OrdinalIgnoreCase);
        // A null list of providers gives no channels, and every send then reports the channel as
        // not set up. Case-differing duplicates keep the first one registered.
        foreach (IDeliveryProvider provider in deliveryProviders ?? [])
            byChannel.TryAdd(provider.Channel, provider);
        _deliveryProviders = byChannel;

        SessionMode = EffectiveMode(BoothMode.PrintAndDigital);

        // The start screen is the profile's named start screen, then the first screen not meant
        // for a second display, then a placeholder with an empty Id. CurrentScreen is therefore
        // never null, even for a profile with no screens.
        Screen? start = profile.FindScreen(profile.StartScreenId)
            ?? profile.Screens.FirstOrDefault(s => !s.SecondScreen)
            ?? new Screen { Id = "", Name = "No screens" };
        CurrentScreen = start;
    }

    /// <summary>
    /// Puts the guest at the profile's first screen and runs everything that screen is told to
    /// do. Before this the booth still has a screen - there is nothing else it could have - but
    /// nothing has been entered and nothing has been heard.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default) =>
        EnterScreenAsync(CurrentScreen, ct);

    /// <summary>
    /// Gives the delivery the address this session's guest did not have a screen to give.
    /// </summary>
    public void SetDeliveryRecipient(string recipient) => DeliveryRecipient = recipient;

    /// <summary>
    /// Records what the guest said about reposting, for the profile that asked.
    /// </summary>
    /// <remarks>
    /// Only while that seat still holds the screen is there an agreement to update: once the
    /// guest has moved on, the session their answers belonged to has already been reused and
    /// this would be writing the new one. <c>askedInVisit</c> is what the host was shown, so
    /// an answer that lands a tap later is recorded against the seat that owns the screen and
    /// nobody else.
    /// </remarks>
    public bool RecordRepostAnswer(bool agreed, int askedInVisit)
    {
        // An answer asked in an earlier visit is refused with false and nothing is written.
        if (askedInVisit != Visit)
            return false;
        // Keys here ignore case, so this entry and a form field of the same words in other case
        // are one answer.
        _formAnswers["OK to repost"] = RepostCheckbox.Answer(agreed);
        return true;
    }

    /// <summary>
    /// Adds submitted values to what the screen already has, then runs the form's submit actions.
    /// </summary>
    public async Task SubmitFormAsync(
        IReadOnlyDictionary<string, string> answers,
        CancellationToken ct = default)
    {
        MoveReason = "the form was submitted";

        // The price source is read before the answers are stored, so the withdrawal check compares
        // the old value with the new one. Reading it after storing would compare the new value
        // with itself and never withdraw.
        string? source = ArmedPriceSource;

        RememberFormAnswers(answers);
        await WithdrawIfPriceSourceChangedAsync(source, ct);

        // The form's own submit actions run here; typed values already landed in _formAnswers above.
        if (CurrentScreen.Form is { } submittedForm)
        {
            // The walk counter is taken before any submit action runs. An action that changes
            // screen bumps it, and the loop then stops so the rest of the steps don't run against
            // the new screen.
            int walk = CurrentWalk;
            var branches = new BranchWalk();
            try
            {
                foreach (BoothAction action in submittedForm.OnSubmitActions)
                {
                    // Actions outside the branch that was taken are skipped, not run and not counted
                    // as a stop.
                    if (!branches.Admit(action, Holds)) continue;
                    _nextStepInBranch = branches.InBranch;
                    if (!await RunActionAsync(action, ct)) break;
                    if (walk != CurrentWalk) break;
                }
            }
            finally
            {
                // Reset whether the submit actions break, throw or finish, so a later screen
                // change still withdraws an armed payment.
                _inPaymentChain = false;
            }
        }
    }

    /// <summary>
    /// Remembers what the guest typed, stamps the consent boxes of the current screen's form,
    /// and drops the composed images so they are redrawn with the answers.
    /// </summary>
    public void RememberFormAnswers(IReadOnlyDictionary<string, string> answers)
    {
        ArgumentNullException.ThrowIfNull(answers);

        // A key with nothing behind it leaves an empty box in the next form, so it is dropped here.
        foreach ((string field, string value) in answers)
        {
            // Blank or whitespace keys are skipped and the rest are trimmed, so "Email " and
            // "email" land on one entry. A null value is stored as "".
            if (!string.IsNullOrWhiteSpace(field))
                _formAnswers[field.Trim()] = value ?? "";
        }

        // The consent stamp uses the system clock in UTC, not Clock, so replacing Clock does not
        // move consent times.
        if (CurrentScreen.Form is { } answered)
            GuestConsent.Stamp(answered, _formAnswers, GuestConsent.VenueOf(_profile), DateTime.UtcNow);

        // Both composed images are dropped, so the next compose includes the new answers.
        _composedSessionImage = null;
        _composedAnimation = null;
        // The guest's answers are what the screen is showing, so whatever draws them must redraw.
        FormSubmitted?.Invoke(this, FormAnswers);
    }

    // ---------------- Interruption screens ----------------

    /// <summary>The interruption screen to default to for a trigger. Null means the designer has
    /// marked none, so the only behaviour allowed is no interruption.</summary>
    public Screen? InterruptionFor(ScreenTrigger trigger) =>
        _profile.Screens.FirstOrDefault(s => s.ShowsFor(trigger) && !s.Hidden && !s.SecondScreen);

    /// <summary>
    /// Moves the booth onto an interruption screen but remembers the screen underneath, so
    /// <see cref="DismissInterruptionAsync"/> lands the guest back where they were.
    /// </summary>
    public async Task ShowInterruptionAsync(Screen screen, string detail = "", CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(screen);

        // The screen underneath is about to stop being the screen the booth is showing, and
        // paying for one already is a charge for something the interruption screen is over.
        if (_paymentArmed && !screen.ShowsFor(ScreenTrigger.WaitingForPayment))
            await WithdrawPaymentAsync("showing an interruption", ct);

        // A second interruption while one is already up keeps the first one.
        // The screen the booth goes back to is the one it was on before any interruption, not
        // the one the guest happens to be on when the next one knocks.
        _interruptedFrom ??= CurrentScreen;

        StatusDetail = detail ?? "";
        // The interruption screen is shown without running its entry steps.
        CurrentScreen = screen;
        CurrentOverlayId = screen.DefaultOverlayId;
        RaiseScreenChanged(screen);
    }

    /// <summary>Puts the guest back on the screen the interruption cut short, if there is one.</summary>
    /// <remarks>
    /// With <paramref name="runEntryActions"/> the screen is entered again and its entry steps
    /// run, so a capture screen gets its camera back. Without it the screen is restored bare,
    /// with no entry steps run.
    /// </remarks>
    public async Task DismissInterruptionAsync(CancellationToken ct = default, bool runEntryActions = true)
    {
        // The remembered screen is cleared before the screen is entered again. An interruption
        // raised during that entry then remembers the restored screen, instead of being swallowed
        // by the ??= in ShowInterruptionAsync.
        Screen? restore = _interruptedFrom;
        if (restore == null)
            return;

        _interruptedFrom = null;
        StatusDetail = "";

        if (runEntryActions)
        {
            await EnterScreenAsync(restore, ct);
            return;
        }

        // Bumping the walk makes any chain still running against the interruption screen stop at
        // its next check, even though no entry steps run here.
        NextWalk();
        CurrentScreen = restore;
        CurrentOverlayId = restore.DefaultOverlayId;
        RaiseScreenChanged(restore);
    }

    /// <summary>
    /// Clears the remembered screen without moving the booth, for when the host drops the
    /// interruption itself.
    /// </summary>
    public void ForgetInterruption()
    {
        _interruptedFrom = null;
        StatusDetail = "";
    }

    /// <summary>True while an interruption screen is in front of the one the booth will return to.</summary>
    public bool IsInterrupted => _interruptedFrom != null;

    /// <summary>
    /// Puts a status screen in front of the booth and keeps the message current.
    /// </summary>
    public Task ShowStatusAsync(Screen screen, string detail, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Bumping the walk stops any chain still running, so it cannot move the booth off the
        // status screen.
        NextWalk();

        // The authored entry steps are not run here, on purpose. Whoever wants the screen's
        // steps enters it again after.
        _statusScreen = screen;
        StatusDetail = detail ?? "";
        CurrentScreen = screen;
        CurrentOverlayId = screen.DefaultOverlayId;
        RaiseScreenChanged(screen);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the status screen down, if one is up, and puts the booth back at the start.
    /// </summary>
    /// <remarks>
    /// Nothing is kept to go back to, because the booth has been idle since the guest it was
    /// reporting on walked away.
    /// </remarks>
    public async Task ClearStatusAsync(CancellationToken ct = default)
    {
        if (_statusScreen == null)
            return;

        _statusScreen = null;
        StatusDetail = "";
        await ForceReturnToIdleAsync(ct);
    }

    /// <summary>The archive, newest first, for the current event.</summary>
    public IReadOnlyList<ArchivedSession> RecentSessions(int limit = 60) =>
        RecentSessions(limit, currentEventOnly: true);

    /// <summary>
    /// The archive, newest first. With <paramref name="currentEventOnly"/> and an event in
    /// progress, only this event's sessions, on the event's clock. Between events there is no
    /// current event, and the gallery falls back to the reprint window.
    /// </summary>
    public IReadOnlyList<ArchivedSession> RecentSessions(int limit, bool currentEventOnly)
    {
        // The limit is applied before filtering to the event or window, so fewer than limit
        // sessions may come back.
        IReadOnlyList<ArchivedSession> sessions = SessionArchive.Enumerate(_profile.Id, limit: limit);
        if (currentEventOnly)
        {
            // The event is looked up on the booth's local Clock, while the reprint window below is
            // checked in UTC.
            ActivityWindow? current = _profile.Activity.EventAt(Clock());
            if (current != null)
                return SessionArchive.WithinEvent(sessions, current);
        }

        return SessionArchive.WithinWindow(
            sessions,
            _profile.PrintOptions.ReprintWindowHours,
            Clock().ToUniversalTime());
    }

    /// <summary>
    /// Deletes one finished session off this booth. Files that are already gone are not an
    /// error. A disk that would not let go is put up as a fault rather than claimed as a
    /// removed photo.
    /// </summary>
    public bool DeleteSession(ArchivedSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        try
        {
            // A directory that is already gone still counts as deleted and refreshes the listing.
            if (Directory.Exists(session.Directory))
                Directory.Delete(session.Directory, recursive: true);
            // The listing is what the screen came here from; without this it would hand the old
            // photo right back.
            SessionArchive.Invalidate();
            return true;
        }
        catch (Exception ex)
        {
            // A failed delete is reported as a fault and returns false instead of throwing to the
            // caller.
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage,
                "That photo could not be removed. Please tell an attendant.",
                $"Deleting session '{session.Code}' from {session.Directory} failed: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Sends a finished session's output - the video, for a video session - to a gallery
    /// channel's destination.
    /// </summary>
    public async Task<bool> SendArchivedAsync(
        ArchivedSession session,
        string channel,
        string? recipient,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // A null channel is looked up as "". Channel names ignore case, as registered in the
        // constructor.
        if (!_deliveryProviders.TryGetValue(channel ?? "", out IDeliveryProvider? provider))
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Delivery,
                "That option isn't set up on this booth. Please try another.",
                $"The gallery was asked to send by '{channel}', which has no service behind it."));
            return false;
        }

        byte[] payload;
        try
        {
            // A video is sent in preference to the strip. If neither file is found, a fault is
            // raised rather than sending nothing.
            if (session.VideoPath is { } video && File.Exists(video))
                payload = await File.ReadAllBytesAsync(video, ct);
            else if (session.StripPath is { } strip && File.Exists(strip))
                payload = await File.ReadAllBytesAsync(strip, ct);
            else
            {
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Storage,
                    "Those photos are no longer on this booth.",
                    $"Session '{session.Code}' has no strip left in {session.Directory}."));
                return false;
            }
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage,
                "We couldn't open those photos.",
                $"Reading session '{session.Code}' for a gallery send failed: {ex.Message}"));
            return false;
        }

        try
        {
            // A missing recipient is passed to the provider as "".
            await provider.SendAsync(recipient ?? "", payload, ct);
            DeliveryTriggered?.Invoke(this, channel);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed up to the caller rather than shown to the guest as a failed
            // send.
            throw;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Delivery,
                "We couldn't send that photo. Please try another option.",
                $"Sending session '{session.Code}' by '{channel}' failed: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Prints a finished session again, from archived images.
    /// </summary>
    public async Task<bool> ReprintAsync(ArchivedSession session, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // With reprints turned off this returns false without raising any fault.
        if (!_profile.PrintOptions.AllowReprints)
            return false;

        if (session.IsVideo)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Printer,
                "That one is a video, so there's nothing to print.",
                $"A reprint was asked for session '{session.Code}', which is a video session."));
            return false;
        }

        if (_printProvider is null)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Printer,
                "Reprinting isn't available on this booth.",
                "A reprint screen is in the profile but no printer has been chosen."));
            return false;
        }

        IReadOnlyList<byte[]> photos = SessionArchive.ReadForReprint(session);
        if (photos.Count == 0)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage,
                "Those photos are no longer on this booth.",
                $"Session '{session.Code}' has no readable images left in {session.Directory}."));
            return false;
        }

        try
        {
            string reprintPrinterId = PrinterForPrint(null);
            // The printer is checked first only when monitoring asks for it. Otherwise problems
            // surface as a failed print below.
            if (_profile.Monitoring.PreflightPrinterBeforePrinting)
            {
                DeviceReadiness readiness = await _printProvider.CheckPrinterReadinessAsync(
                    reprintPrinterId, ct);
                if (!readiness.IsReady)
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(
                        BoothComponent.Printer,
                        "Printing is unavailable right now. Please tell an attendant.",
                        $"Printer not ready for a reprint: {readiness.Message}"));
                    return false;
                }
            }

            // The lower bound is 1 and the ceiling is at least 1, so Math.Clamp never gets a max
            // below its min. For example, Copies 5 with MaxCopies 3 gives 3, and Copies 0 with
            // MaxCopies 0 gives 1.
            int reprintCopies = Math.Clamp(
                _profile.PrintOptions.Copies,
                1,
                Math.Max(1, _profile.PrintOptions.MaxCopies));
            await _printProvider.PrintAsync(
                photos,
                new PrintJob(reprintCopies, PrintTokens, reprintPrinterId),
                ct);
            PrintTriggered?.Invoke(this, TicketFor(reprintCopies, reprintPrinterId));
            return true;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Printer,
                "That didn't print. Please tell an attendant.",
                $"Reprint of session '{session.Code}' failed: {ex.Message}"));
            return false;
        }
    }

    /// <summary>
    /// Runs a screen's authored inactivity timeout: gives up on a guest who has walked away
    /// and moves to where the screen said to move.
    /// </summary>
    public async Task TimeOutToAsync(string screenId, CancellationToken ct = default)
    {
        // Any pending payment is withdrawn before the booth moves, so the guest who walked away is
        // not charged.
        if (IsAskingForPayment)
            await WithdrawAllPaymentAsync("nobody touched the booth", ct);

        // A timeout that names the booth's own first screen means what the guest walking up
        // already had: back to the start, not whatever enter steps that screen carries.
        if (string.Equals(screenId, _profile.StartScreenId, StringComparison.Ordinal)
            || _profile.FindScreen(screenId) is null)
        {
            // A timeout naming the start screen, or a screen the profile lacks, goes to idle
            // rather than failing to find a target.
            await ForceReturnToIdleAsync(ct);
            return;
        }

        // The reason names the screen being left, so it is set before the move changes
        // CurrentScreen.
        MoveReason = $"nobody touched {ScreenName(CurrentScreen)}, so its timeout moved it on";
        await GoToScreenAsync(screenId, ct);
    }

    /// <summary>
    /// Puts the booth back on the first screen, which is what leaving a screen without naming
    /// a next one means, and what returning-to-idle names outright.
    /// </summary>
    public Task ForceReturnToIdleAsync(CancellationToken ct = default)
    {
        MoveReason = "nobody had touched the booth, so it went back to the start";
        // Going through the ReturnToIdle action gives a forced return the same steps as an
        // authored one.
        return RunActionAsync(new BoothAction { Type = ActionType.ReturnToIdle }, ct);
    }

    /// <summary>
    /// A guest touched a hotspot. Takes the first hotspot with the matching id on the current
    /// screen, in declared order, and runs its actions unless it is hidden.
    /// </summary>
    /// <remarks>
    /// Unknown ids are ignored, so a stale click or a webview focus change can't mutate state.
    /// </remarks>
    public Task ActivateHotspotAsync(string hotspotId, CancellationToken ct = default) =>
        ActivateHotspotAsync(hotspotId, expectedScreen: null, ct);

    public async Task ActivateHotspotAsync(
        string hotspotId,
        Screen? expectedScreen,
        CancellationToken ct = default)
    {
        // A press meant for a screen the booth has already left is ignored.
        if (expectedScreen is not null && !ReferenceEquals(CurrentScreen, expectedScreen))
            return;
        MoveReason = $"the '{hotspotId}' button was pressed";
        // Ids match with ordinal, case-sensitive equality, and the first declared hotspot wins.
        Hotspot? hotspot = CurrentScreen.Hotspots.FirstOrDefault(h => h.Id == hotspotId);
        // Only a hidden hotspot is not obeyed.
        if (hotspot is null || hotspot.Hidden)
            return;

        await RunChainAsync(hotspot.Actions, ct);
    }

    /// <summary>
    /// A key was pressed. Runs the matching key binding: through its hotspot when it names
    /// one, otherwise its own actions.
    /// </summary>
    public async Task ActivateKeybindAsync(string key, CancellationToken ct = default)
    {
        // Whether a payment is being asked for or screen steps are running is passed in, so the
        // lookup can take those states into account.
        Keybind? bind = Keybind.Find(_profile, CurrentScreen, key,
            IsAskingForPayment || IsRunningScreenSteps);
        if (bind is null)
            return;

        if (!string.IsNullOrWhiteSpace(bind.HotspotId))
        {
            // The current screen is passed as the expected one, so the hotspot runs only on the
            // screen where the key was pressed.
            await ActivateHotspotAsync(bind.HotspotId, CurrentScreen, ct);
            return;
        }

        MoveReason = $"the {bind.Key} key was pressed";
        await RunChainAsync(bind.Actions, ct);
    }

    /// <summary>
    /// Runs the actions a Custom Code page asked for, while the guest is still on that page.
    /// </summary>
    public async Task<bool> RunCustomCodeStepsAsync(
        Screen pageScreen,
        IReadOnlyList<BoothAction> actions,
        CancellationToken ct = default)
    {
        // The call does nothing and returns false unless the page is still current and is a Custom
        // Code page.
        if (!ReferenceEquals(CurrentScreen, pageScreen) || pageScreen.CustomCode is null)
            return false;

        MoveReason = "the Custom Code page asked";
        await RunChainAsync(actions, ct);
        return true;
    }

    /// <summary>
    /// A Custom Code page's script settled without the asset's step ever running - timeout,
    /// no runtime, or a thrown exception. Moves on when the guest is still on that screen.
    /// </summary>
    public async Task LeaveBrokenCustomCodeAsync(Screen pageScreen, CancellationToken ct = default)
    {
        if (!ReferenceEquals(CurrentScreen, pageScreen))
            return;

        if (IsAskingForPayment)
            await WithdrawAllPaymentAsync("its Custom Code page broke", ct);

        MoveReason = "its Custom Code page broke";
        // The page's own timeout target is used only if it is set, is not the start screen and
        // exists. Otherwise the booth returns to idle, as a timeout would.
        if (pageScreen.IdleTimeoutScreenId is { Length: > 0 } destination
            && !string.Equals(destination, _profile.StartScreenId, StringComparison.Ordinal)
            && _profile.FindScreen(destination) is not null)
        {
            await GoToScreenAsync(destination, ct);
            return;
        }

        await RunActionAsync(new BoothAction { Type = ActionType.ReturnToIdle }, ct);
    }

    /// <summary>
    /// Admits action by action: a run's move begins a branch, each action proves
    /// its own place in it, and only a run's first action has nowhere back to.
    /// </summary>
    private async Task RunChainAsync(IReadOnlyList<BoothAction> actions, CancellationToken ct)
    {
        // The walk counter is taken before the chain runs, so a move made by any action ends the
        // chain.
        int walk = CurrentWalk;
        var branches = new BranchWalk();
        try
        {
            foreach (BoothAction action in actions)
            {
                if (!branches.Admit(action, Holds)) continue;
                _nextStepInBranch = branches.InBranch;
                if (!await RunActionAsync(action, ct))
                    break;
                // A move supersedes this chain wherever the rest is still waiting.
                if (walk != CurrentWalk)
                    break;
            }
        }
        finally
        {
            // This is reset in finally, whether the chain breaks, throws or finishes. Otherwise a
            // later screen change would skip withdrawing an armed payment.
            _inPaymentChain = false;
        }
    }

    /// <summary>The counter every screen change answers to; see <see cref="_walk"/>.</summary>
    private int CurrentWalk => Volatile.Read(ref _walk);

    /// <summary>
    /// The increment is atomic, so concurrent moves each get a distinct walk number.
    /// </summary>
    private int NextWalk() => Interlocked.Increment(ref _walk);

    /// <summary>Every entry into a screen, first entry and relative move alike.</summary>
    private async Task EnterScreenAsync(Screen screen, CancellationToken ct)
    {
        // Leaving a screen that armed a payment withdraws it, unless a payment chain carries it.
        if (_paymentArmed && !_inPaymentChain)
            await WithdrawPaymentAsync("leaving the screen that asked for it", ct);

        // Entry stops at MaxScreenNesting levels, so a screen whose entry leads back to itself
        // cannot recurse without end. The fault has an empty guest message and only the detail
        // text for staff, and the screen is left unentered. Any payment withdrawal above has
        // already happened by this point.
        if (_screenNesting.Value >= MaxScreenNesting)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage,
                "",
                $"Screens open each other {MaxScreenNesting} deep without settling, stopped at " +
                $"'{screen.Id}'. A screen whose entry action or number picker points back at " +
                "itself does this. Point it somewhere else."));
            return;
        }

        // The count is raised before the walk and lowered in finally, so a walk that throws or is
        // cancelled still gives back its level.
        _screenNesting.Value++;
        try
        {
            await WalkFromAsync(screen, ct);
        }
        finally
        {
            _screenNesting.Value--;
        }
    }
}
