using System.Diagnostics;
using System.Globalization;

using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Walks a customer through a booth from the idle attract to a session and back.
///
/// It is deliberately free of any UI, camera, printer, payment, or storage specifics: those
/// are accessed through the provider interfaces in <see cref="GalnoRel.Core.Abstractions"/>,
/// and the screen flow comes from a <see cref="Profile"/>. A host drives it by raising input
/// events and reacting to the events it raises back.
/// </summary>
public sealed partial class BoothStateMachine
{
    private readonly Profile _profile;
    private readonly IPaymentProvider _paymentProvider;
    private readonly ICameraProvider _cameraProvider;
    private readonly IPrintProvider _printProvider;
    private readonly IReadOnlyDictionary<string, IDeliveryProvider> _deliveryProviders;
    private readonly ISessionImageComposer _sessionImageComposer;
    private readonly IPhotoWatermarker _watermarker;
    private readonly IPhotoFilter _photoFilter;
    private readonly IPhotoAdjuster _photoAdjuster;

    private readonly IBackgroundReplacer _backgroundReplacer;

    private readonly IPhotoFramer _photoFramer;

    private readonly IVideoRecorder _videoRecorder;
    private string _recordedVideoPath;
    private byte[] _recordedVideoBytes;

    private readonly ISessionAnimator _animator;

    private readonly IAiPhotoTransformer _aiTransformer;
    private readonly AiUsage _aiUsage;
    private byte[] _composedSessionImage;

    // The animation strung from the photos, cached until a photo changes.
    private byte[] _composedAnimation;

    private (int Value, PrintCountUnit Unit)? _printAmount;

    private string _armedPriceFrom;

    // The status screen showing right now, if any.
    private Screen _statusScreen;

    private string _aiFilterInFlight;

    // Whether a photo a remote service would not change has already been
    // reported on this session, so it is reported once rather than per photo.
    private bool _aiSkipReported;

    private bool _paymentArmed;

    // Set while a screen's own steps are running; cleared when the chain ends.
    private bool _inPaymentChain;

    private int _printInFlight;

    private int _deliveryInFlight;

    private bool _vendConfirmed;

    private bool _saleAwaitingCharge;

    private int _saleNumber;
    private Screen _paywallScreen;
    private DateTime _aiLastStartedAt;
    private SessionKind? _pickedCapture;
    private decimal? _askedAmount;

    // The screen whose action asked for the price.
    private string _askedOnScreenId;

    // Where a retake goes back to.
    private string _retakeReturnScreenId;
    private int? _passPhotoNumber;
    private int _enterChainsRunning;
    private int _captureFailures;
    private int _captureRetries;
    private const int MaxCaptureRetries = 2;
    private int? _guestNumber;
    private int _retakesThisVisit;

    // Whether the step running now sits inside a branch of the screen's steps.
    private bool _nextStepInBranch;
    private Screen _interruptedFrom;

    // Hard ceiling on the shots a session takes.
    private const int MaxPhotosPerSession = 100;

    // Bounds how long the screens can go on moving by themselves, so a looping or
    // self-referencing flow ends on a screen instead of spinning here forever.
    private const int MaxImmediateAdvances = 50;

    private const int MaxScreenNesting = 10;

    // Bumped whenever the customer leaves the session, so asynchronous work still
    // arriving for an earlier walk finds itself stale and is dropped.
    private int _walk;

    private bool _sessionModePinned;
    private int _returningToIdle;
    private EventHandler _onPaymentApproved;
    private EventHandler _onPaymentDeclined;
    private int _approvalsThisVisit;
    private bool _laterPaymentArmed;
    private bool _saleUnsettled;
    private bool _vendConfirming;

    private const string BypassReason = "the payment was bypassed from the monitor page";

    private DiscountCode _discount;
    private string _discountScreenId;
    private bool _discountArmed;
    private bool _discountPaid;
    private bool _discountCounted;
    private bool _freePass;

    private readonly GalnoRel.Core.Abstractions.IVideoRecorder _sessionRecorder;
    private Task<RecordedVideo> _recordingTask;
    private CancellationTokenSource _recordingFinish;
    private DateTime _recordingStartedUtc;
    private string _recordingFile;
    private bool _recordingFiled;
    private bool _recordingSent;

    private bool _recordingUsed;
    private int _recordingVisit;
    private bool _recordingSending;

    /// <summary>
    /// The largest recording that will be sent, in bytes: 250 MB.
    /// </summary>
    private const long MaxSendableVideoBytes = 250L * 1024 * 1024;
    private readonly ISoundPlayer _soundPlayer;
    private readonly IAudioRecorder _audioRecorder;
    private Task<string> _audioTask;
    private CancellationTokenSource _audioFinish;
    private string _audioFile;

    /// <summary>
    /// Runs an action with a payment answer on the host's own thread; returns whether it was taken.
    /// </summary>
    public Func<Action, bool> PaymentAnswerDispatcher { get; set; }

    /// <summary>
    /// The AI look the customer picked for this session, or null before they picked one.
    /// </summary>
    public string SelectedAiFilterId { get; private set; }

    public bool IsAskingForPayment
    {
        get { return _paymentArmed; }
    }

    public Screen CurrentScreen { get; private set; }

    public string SelectedFilterId { get; private set; }

    private bool AiReady
    {
        get
        {
            // The mock service counts as ready without any connection configured.
            return _aiTransformer is not null && _profile.Ai.Enabled && (_profile.Ai.HasConnection ||
                string.Equals(_aiTransformer.Service, "Mock", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The AI look in force right now, resolved from the customer's pick, the strip design and
    /// the event on now. Null when no AI service is ready, and then no transformation takes place.
    /// </summary>
    public AiFilter ActiveAiFilter {
        get {
            if (!AiReady) {
                return null;
            }

            // The look is resolved anew on every read, from the pick, the strip design and the
            // event at the current clock time.
            return _profile.ResolveAiFilter(SelectedAiFilterId, SelectedStripDesignId, _profile.Activity.EventAt(Clock()));
        }
    }

    public bool IsAiPending
    {
        get
        {
            lock (_aiLock)
            {
                return _aiJobs.Values.Any(job => !job.IsCompleted);
            }
        }
    }

    /// <summary>
    /// How many photos the AI service has already handed back, out of how many were sent.
    /// Zero of zero when none were.
    /// </summary>
    public (int Transformed, int Total) AiProgress
    {
        get
        {
            lock (_aiLock)
            {
                return (_aiOutputs.Count, _aiJobs.Count);
            }
        }
    }

    /// <summary>
    /// How many of the photos sent out did not come back transformed.
    /// </summary>
    public int AiPhotosNotDone
    {
        get
        {
            lock (_aiLock)
            {
                return _aiOutcomes.Values.Count(o => o != AiOutcome.Done);
            }
        }
    }

    /// <summary>
    /// The text the screens show for how the AI look is getting along right now, or an empty
    /// string when none has been asked for this session - the one place its wording is
    /// decided rather than restated in every theme.
    /// </summary>
    public string AiStatusText
    {
        get
        {
            // The checks run in order: nothing sent, then still pending, then all done, then none
            // done, then one failed, then several failed.
            var (done, total) = AiProgress;
            if (total == 0)
            {
                return "";
            }

            if (IsAiPending)
            {
                return AiEtaSeconds is { } eta
                    ? $"Your AI photos are on the way, about {eta} seconds"
                    : "Your AI photos are on the way";
            }

            int failed = AiPhotosNotDone;
            if (failed == 0)
            {
                return "Your AI photos are ready";
            }

            if (done == 0)
            {
                return "Your photos couldn't be transformed. You have the originals";
            }

            if (failed == 1)
            {
                return "One photo couldn't be transformed. You have the original";
            }

            return $"{failed} photos couldn't be transformed. You have the originals";
        }
    }

    /// <summary>
    /// How long the photos still being transformed are likely to take, in whole seconds, or
    /// null when none is in progress or there is no timing to go on yet. What has elapsed so
    /// far is taken off the estimate rather than waiting for the whole of it, so repeated polls
    /// count one estimate down to nothing instead of restarting it.
    /// </summary>
    public int? AiEtaSeconds
    {
        get
        {
            // Null both when nothing is pending and when the usage record has no typical duration
            // yet, so the token shows empty rather than a made-up figure.
            if (!IsAiPending || _aiUsage?.TypicalSeconds is not double estimate)
            {
                return null;
            }

            double elapsed = (Clock() - _aiLastStartedAt).TotalSeconds;
            // While a photo is still out, this never drops below 3 seconds, even once the estimate
            // has run out. For example, an estimate of 20 s with 18.4 s gone gives ceil(1.6) = 2,
            // which is raised to 3.
            return (int)Math.Max(3, Math.Ceiling(estimate - elapsed));
        }
    }

    /// <summary>
    /// The overlay shown right now, or null when none has been picked.
    /// </summary>
    public string CurrentOverlayId { get; private set; }

    /// <summary>
    /// The capture the next session uses: the colour mode, or video, the visitor picked.
    /// Falls back to the capture mode's own default until they pick one.
    /// </summary>
    public SessionKind SelectedCapture
    {
        get { return _pickedCapture ?? _profile.CaptureModes.EffectiveDefaultFor(_profile.Session); }
    }

    /// <summary>
    /// The settings of the capture mode the next session uses.
    /// </summary>
    public CaptureModeSettings CurrentCapture
    {
        get { return _profile.CaptureModes.Resolve(SelectedCapture, _profile.Session); }
    }

    public string SelectedStripDesignId { get; private set; }

    public string DeliveryRecipient { get; private set; }

    public IReadOnlyDictionary<string, string> FormAnswers
    {
        get { return _formAnswers; }
    }

    public int Visit { get; private set; }

    public IReadOnlyDictionary<string, string> SavedValues
    {
        get { return _values; }
    }

    /// <summary>
    /// A named session value: one a step saved, a form answer given by tapping, or the picked number.
    /// Null when there is none.
    /// </summary>
    public string ValueOf(string name)
    {
        string key = SessionValueCatalog.CleanName(name);
        if (key.Length == 0)
        {
            return null;
        }

        if (_values.TryGetValue(key, out string saved))
        {
            return saved;
        }

        // Saved values win. A form answer counts only when every field with that name is answered
        // by tapping, and after that comes the picked number.
        string answer = _formAnswers.FirstOrDefault(a => SessionValueCatalog.CleanName(a.Key) == key).Value;
        if (answer is not null && AnsweredByTapping(key))
        {
            return answer;
        }

        if (key == "number" && ChosenNumber is int number)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        return null;
    }

    private bool AnsweredByTapping(string id)
    {
        List<FormField> fields = _profile.Screens
            .Where(s => s.Form != null)
            .SelectMany(s => s.Form.Fields)
            .Where(f => SessionValueCatalog.CleanName(f.Id) == id)
            .ToList();
        if (fields.Count == 0)
        {
            return false;
        }

        // True only when the name exists on some form and every field carrying it is a choice or a
        // yes/no. An unknown name gives false.
        return fields.All(f => f.Kind is FormFieldKind.Choice or FormFieldKind.YesNo);
    }

    public decimal? AskedAmount
    {
        get { return _askedAmount; }
        private set
        {
            _askedAmount = value;
            // Setting a non-null amount records the screen it was asked on, so CurrentScreen must
            // already be set at that point.
            _askedOnScreenId = value is null ? null : CurrentScreen.Id;
        }
    }

    public int? RequestedCopies { get; private set; }

    public bool IsShowingStatus
    {
        get { return _statusScreen != null; }
    }

    public IReadOnlyDictionary<string, string> PrintTokens
    {
        get { return BuildTokens(); }
    }

    public IReadOnlyDictionary<string, string> ScreenTokens
    {
        get
        {
            Dictionary<string, string> tokens = BuildTokens();
            if (!JalleDorFeatures)
            {
                return tokens;
            }

            bool asksHere = PaymentQuotes.AsksOn(CurrentScreen, _profile).Any();
            bool askedHere = AskedAmount is not null
                && string.Equals(_askedOnScreenId, CurrentScreen.Id, StringComparison.Ordinal);
            // The price is recomputed unless it was asked on this very screen. It is recomputed
            // when this screen asks for payment, or when nothing was asked and no price text
            // exists yet.
            if (!askedHere && (asksHere || AskedAmount is null && tokens.GetValueOrDefault("price", "").Length == 0))
            {
                tokens["price"] = ScreenPriceText();
            }

            return tokens;
        }
    }

    private Dictionary<string, string> BuildTokens()
    {
        DateTime now = Clock();
        Dictionary<string, string> tokens = TextTokens.For(now, _profile.Activity.EventAt(now), CurrentSession?.Code, _formAnswers);
        tokens["ai_status"] = AiStatusText;
        tokens["ai_eta"] = AiEtaSeconds?.ToString() ?? "";
        tokens["ai_filter"] = ActiveAiFilter?.Name ?? "";
        if (!tokens.ContainsKey("number"))
        {
            tokens["number"] = ChosenNumber?.ToString() ?? "";
        }

        // Saved session values overwrite the text tokens of the same name, including "number".
        foreach ((string key, string value) in _values)
        {
            tokens[key] = value;
        }

        // An amount that was asked for overrides any "price" a saved value supplied. Without one,
        // the key is still present, as an empty string.
        if (AskedAmount is decimal asked)
        {
            tokens["price"] = SessionValueNumbers.Money(asked);
        }
        else if (!tokens.ContainsKey("price"))
        {
            tokens["price"] = "";
        }

        AddDiscountTokens(tokens);
        if (JalleDorFeatures)
        {
            PriceTokens.AddTo(tokens, _profile);
        }

        tokens["rec_time"] = SessionRecordingStartedUtc is DateTime started
            ? (DateTime.UtcNow - started).ToString("m\\:ss")
            : "";
        return tokens;
    }

    private string ScreenPriceText()
    {
        // Once a payment has gone through, the price follows the mode the session was pinned to,
        // not whatever the schedule says now.
        bool paid = _approvalsThisVisit > 0;
        BoothMode mode = paid ? SessionMode : _profile.Activity.ModeAt(Clock());
        RuleFacts facts = RuleFactsNow();
        return PaymentQuotes.ScreenPriceText(
            CurrentScreen,
            _profile,
            mode,
            paid,
            _pickedCapture,
            ValueOf,
            s =>
            {
                Rule rule = s.SkipWhen;
                // The start screen is never reported as skipped, and neither is a screen whose
                // skip rule has no checks.
                if (rule?.Checks is not { Count: > 0 } ||
                    string.Equals(s.Id, _profile.StartScreenId, StringComparison.Ordinal))
                {
                    return null;
                }

                string target = ScreenGraph.RuleSkipTargetOf(s);
                return target is not null && RuleChecker.Holds(rule, facts) ? target : null;
            },
            DiscountedPrice);
    }

    public BoothSession CurrentSession { get; private set; }

    private BoothMode EffectiveMode(BoothMode scheduled)
    {
        return PaymentQuotes.Effective(_profile, scheduled);
    }

    private bool NothingWillPrint
    {
        // Digital-only sessions and video captures both produce no print.
        get { return SessionMode == BoothMode.DigitalOnly || CaptureModes.IsVideo(SelectedCapture); }
    }

    public IReadOnlyList<byte[]> CapturedPhotos
    {
        get { return PhotosSoFar(); }
    }

    private byte[][] PhotosSoFar()
    {
        lock (_photoLock)
        {
            return _capturedPhotos.ToArray();
        }
    }

    private int PhotoCountSoFar()
    {
        lock (_photoLock)
        {
            return _capturedPhotos.Count;
        }
    }

    /// <summary>
    /// The captured photos, each replaced by its AI result where one came back.
    /// </summary>
    private byte[][] PhotosForOutput()
    {
        // This is a fresh array, so putting AI results in it leaves the captured photos untouched.
        // Results are matched to photos by index.
        byte[][] photos = PhotosSoFar();
        lock (_aiLock)
        {
            if (_aiOutputs.Count == 0)
            {
                return photos;
            }

            for (int i = 0; i < photos.Length; i++)
            {
                if (_aiOutputs.TryGetValue(i, out byte[] transformed))
                {
                    photos[i] = transformed;
                }
            }
        }

        return photos;
    }

    public IReadOnlyList<byte[]> OutputPhotos
    {
        get { return PhotosForOutput(); }
    }

    private int WantedShots
    {
        // This is kept between 1 and MaxPhotosPerSession. A frame count of 0 still takes one shot,
        // and 250 is cut to 100.
        get { return Math.Clamp(CurrentCapture.FrameCount, 1, MaxPhotosPerSession); }
    }

    private int PhotoNumberNow
    {
        // A number set for the current pass takes precedence over the count taken so far.
        get { return _passPhotoNumber ?? PhotoCountSoFar(); }
    }

    /// <summary>
    /// What the rules of the profile test against at this instant.
    /// </summary>
    public RuleFacts RuleFactsNow()
    {
        DateTime now = Clock();
        RuleFacts facts = new RuleFacts
        {
            PhotoNumber = PhotoNumberNow,
            PhotosTaken = PhotoCountSoFar(),
            Kind = SelectedCapture,
            FilterId = SelectedFilterId,
            AiLookId = SelectedAiFilterId,
            StripDesignId = SelectedStripDesignId,
            PickedNumber = ChosenNumber,
            ValueOf = key =>
            {
                if (_values.TryGetValue(key, out string saved))
                {
                    return saved;
                }

                // Unlike ValueOf, rules see any form answer, typed or tapped, and the key is
                // matched exactly as given, without being cleaned first.
                string answer = _formAnswers.FirstOrDefault(a => SessionValueCatalog.CleanName(a.Key) == key).Value;
                if (answer is not null)
                {
                    return answer;
                }

                if (key == "number" && ChosenNumber is int number)
                {
                    return number.ToString(CultureInfo.InvariantCulture);
                }

                return null;
            },
            Paid = _approvalsThisVisit > 0,
            AmountAsked = AskedAmount,
        };

        if (!_sessionModePinned)
        {
            BoothMode scheduled = _profile.Activity.ModeAt(now);
            // Until the session pins its mode, a schedule that is closed is judged as print and
            // digital, so rules still have a mode to test.
            facts.Mode = EffectiveMode(scheduled == BoothMode.Closed ? BoothMode.PrintAndDigital : scheduled);
        }
        else
        {
            facts.Mode = SessionMode;
        }

        facts.Now = now;
        facts.EventName = _profile.Activity.EventAt(now)?.Name;
        facts.InternetUp = !InternetDownNow();
        facts.Recording = new RecordingState(IsSessionRecording, HasSessionRecording, SessionVideoSent);
        facts.RetakesUsed = _retakesThisVisit;
        facts.PrintsThisSession = _printsThisVisit;
        // Before a guest number is given out, rules see the number the next guest would get. With
        // no counter, this is null.
        facts.GuestNumberToday = _guestNumber ?? Guests?.Peek(now) + 1;
        facts.PaperLeft = PaperLeftPercent;
        // Reads as not ready until the host supplies the check.
        facts.PrinterReady = IsPrinterReady?.Invoke() ?? false;
        return facts;
    }

    /// <summary>
    /// How much of the roll in the session's printer is left, in percent, or null when unknown.
    /// </summary>
    private decimal? PaperLeftPercent()
    {
        Func<string, MediaRoll> paperIn = PaperIn;
        if (paperIn is null)
        {
            return null;
        }

        BoothPrinter printer = _profile.Printers.Resolve(PrinterForPrint(null));
        MediaRoll roll = paperIn(printer?.PrinterName ?? "");
        if (roll is null || !roll.IsConfigured)
        {
            return null;
        }

        // For example, 150 left on a roll of 600 gives 25%.
        return roll.Remaining * 100m / roll.RollSize;
    }

    private bool Holds(Rule rule)
    {
        return rule is null || RuleChecker.Holds(rule, RuleFactsNow());
    }

    private int NextPhotoNumber()
    {
        lock (_photoLock)
        {
            // One-based. An open retake slot comes before appending, so with slots {1, 3} open the
            // next shot is numbered 2. With none open and 4 photos taken, it is 5.
            return (_retakeSlots.Count > 0 ? _retakeSlots.Min : _capturedPhotos.Count) + 1;
        }
    }

    /// <summary>
    /// Runs the screen's steps from one index up to another, skipping those whose branch does
    /// not hold. Stops early when a step says so or the walk moved on.
    /// </summary>
    private async Task<bool> RunOnEnterAsync(Screen screen, int from, int to, int walk, CancellationToken ct)
    {
        // Counted so IsRunningScreenSteps can tell the host a chain is under way. The finally
        // block always undoes this and clears the payment-chain flag, even when a step throws or
        // the chain stops early.
        Interlocked.Increment(ref _enterChainsRunning);
        try
        {
            BranchWalk branches = new BranchWalk();
            for (int i = from; i < to; i++)
            {
                var action = screen.OnEnterActions[i];
                if (!branches.Admit(action, Holds))
                {
                    continue;
                }

                // Set before each step runs, so the step can tell whether it sits inside a branch.
                _nextStepInBranch = branches.InBranch;
                if (!await RunActionAsync(action, ct))
                {
                    return false;
                }

                // Checked after every step: once the customer has left the session, the rest of
                // this screen's steps must not run against the new walk.
                if (walk != CurrentWalk)
                {
                    return false;
                }
            }

            return true;
        }
        finally
        {
            _inPaymentChain = false;
            Interlocked.Decrement(ref _enterChainsRunning);
        }
    }

    public bool IsRunningScreenSteps
    {
        get { return Volatile.Read(ref _enterChainsRunning) > 0; }
    }

    private bool BeginRetake(BoothAction action)
    {
        IReadOnlyList<int> slots = PhotoSelection.SlotsFor(action.Target, PhotoCountSoFar());
        if (slots.Count == 0)
        {
            return false;
        }

        // A zero, negative or missing limit means unlimited. The use is counted only after slots
        // were found, so a retake with nothing to retake costs nothing.
        if (action.MaxUsesPerSession is int max && max > 0)
        {
            _actionUses.TryGetValue(action, out int used);
            if (used >= max)
            {
                return false;
            }

            _actionUses[action] = used + 1;
        }

        // The slots are marked under the lock before the photos are discarded, so a shot placed in
        // between goes into a retake slot instead of being appended.
        lock (_photoLock)
        {
            foreach (int slot in slots)
            {
                _retakeSlots.Add(slot);
            }
        }

        foreach (int slot in slots)
        {
            DiscardPhotoAt(slot);
        }

        IsFirstShotOfRetake = true;
        // Null sends the retake along the normal flow. Otherwise it comes back to the screen that
        // started it.
        _retakeReturnScreenId = action.ReturnHere ? CurrentScreen?.Id : null;
        return true;
    }

    private int ShotsOutstanding(int wanted)
    {
        lock (_photoLock)
        {
            // Retaken slots keep their place in the list, so they are added on top of the
            // shortfall. For example, wanted 4 with 4 taken and slots {0, 2} open gives 0 + 2 = 2
            // shots still to take.
            return Math.Max(0, wanted - _capturedPhotos.Count) + _retakeSlots.Count;
        }
    }

    private bool IsRetaking
    {
        get
        {
            lock (_photoLock)
            {
                return _retakeSlots.Count > 0;
            }
        }
    }

    private bool IsFirstShotOfRetake { get; set; }

    /// <summary>
    /// Puts a new shot into the first slot a retake left open, or after the others. Returns its index.
    /// </summary>
    private int PlacePhoto(byte[] photo)
    {
        // The cached composite and animation are dropped before the list changes, so neither is
        // built from the old photo again.
        _composedSessionImage = null;
        _composedAnimation = null;
        int index;
        lock (_photoLock)
        {
            // A retake fills its slot in place and returns early, so the discount use below is
            // counted only for a shot that grows the list.
            if (_retakeSlots.Count > 0)
            {
                int slot = _retakeSlots.Min;
                _retakeSlots.Remove(slot);
                _capturedPhotos[slot] = photo;
                return slot;
            }

            _capturedPhotos.Add(photo);
            index = _capturedPhotos.Count - 1;
        }

        CountDiscountUseIfDue();
        return index;
    }

    /// <summary>
    /// Lets go of what a retaken slot held: its AI source, result and job are dropped and its
    /// generation moves on, so a job still running for the old photo keeps its result to itself.
    /// The slot's file is set aside in _discardedPaths, where the retake's save picks it up.
    /// </summary>
    private void DiscardPhotoAt(int index)
    {
        lock (_aiLock)
        {
            _aiGeneration[index] = _aiGeneration.GetValueOrDefault(index) + 1;
            _aiSources.Remove(index);
            _aiOutputs.Remove(index);
            _aiJobs.Remove(index);
            _aiOutcomes.Remove(index);
            if (_photoPaths.Remove(index, out string path)) _discardedPaths[index] = path;
        }
        _composedSessionImage = null;
        _composedAnimation = null;
    }

    private void ForgetPhotos()
    {
        lock (_photoLock)
        {
            // Retake slots are cleared together with the photos, so no slot can point past an
            // emptied list.
            _capturedPhotos.Clear();
            _retakeSlots.Clear();
        }

        _retakeReturnScreenId = null;
        _actionUses.Clear();
        _captureRetries = 0;
        _nextSequenceByDirectory.Clear();
    }

    public Func<bool> IsInternetDown { get; set; }

    public bool JalleDorFeatures { get; set; }

    public bool CustomCodeAllowed { get; set; }

    public bool PhotoCameraReplaced { get; set; }

    private CaptureFraming FramingNow
    {
        // Once the photo camera has been replaced, default framing and adjustments apply instead
        // of those tuned for the profile's camera.
        get { return PhotoCameraReplaced ? new CaptureFraming() : _profile.Framing; }
    }

    private ImageAdjustments AdjustmentsNow
    {
        get { return PhotoCameraReplaced ? new ImageAdjustments() : _profile.CameraTuning.Adjustments; }
    }

    /// <summary>
    /// The background replacement the next session uses - the capture mode's
    /// own where the settings carry one, the profile's otherwise.
    /// </summary>
    public BackgroundReplacement BackgroundNow
    {
        get { return CurrentCapture.BackgroundReplacement ?? _profile.BackgroundReplacement; }
    }

    /// <summary>
    /// Replaces the background of a picture on a pooled thread, or hands the picture back as it
    /// was when replacement is off, has no image for this visit, or fails.
    /// </summary>
    private async Task<byte[]> ReplaceBackgroundAsync(byte[] photo, CancellationToken ct)
    {
        BackgroundReplacement replacement = BackgroundNow;
        string image =
            _backgroundReplacer is null || !replacement.IsOn
                ? null
                : replacement.ImageForVisit(Visit);
        if (image is null)
        {
            return photo;
        }

        // A relative name sits beside the profile's own directory rather than beside whatever
        // directory the booth happens to be running from.
        string path = Path.IsPathRooted(image) || _profile.SourceDirectory is null
            ? image
            : Path.Combine(_profile.SourceDirectory, image);

        try
        {
            // Cancellation propagates to the caller. Any other failure is reported and falls back
            // to the unchanged photo.
            return await Task.Run(() => _backgroundReplacer.Apply(photo, replacement, path), ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "", "The background could not be replaced: " + ex.Message));
            return photo;
        }
    }

    /// <summary>
    /// Tells whether the printer is ready; null until the host supplies it.
    /// </summary>
    public Func<bool> IsPrinterReady { get; set; }

    public GuestCounter Guests { get; set; }

    /// <summary>
    /// Prints taken on the current visit, so a configured per-session cap is enforced across
    /// back-to-back sessions of the same visit.
    /// </summary>
    private int _printsThisVisit;
    private System.Nullable<int> PrintsLeft {
        get {
            // Zero or below means no cap, and then there is no count left to report. Otherwise the
            // count never goes below 0.
            if (_profile.PrintOptions.MaxPrintsPerSession <= 0) {
                return null;
            }

            return System.Math.Max(0, _profile.PrintOptions.MaxPrintsPerSession - _printsThisVisit);
        }
    }

    /// <summary>
    /// Caps a number screen's own top end to what is still printable for this customer
    /// and visit, so a print cannot be asked for only to be refused.
    /// The prompt is returned as it was given whenever there is no cap,
    /// or the cap lies above the ask and has nothing to say.
    /// </summary>
    public NumberPrompt AsOffered(NumberPrompt prompt) {
        // Only a number-to-print prompt whose top end lies above the prints left is changed.
        if (!((prompt.Meaning == NumberMeaning.PrintCount) && (PrintsLeft is int left && left < prompt.SafeRange().Max)))
        {
            return prompt;
        }

        NumberPrompt offered = prompt.Clone();
        // The top end never drops below the prompt's own minimum. For example, with a range of
        // 1..10, 3 left gives 1..3, and 0 left gives 1..1.
        offered.Maximum = System.Math.Max(prompt.SafeRange().Min, left);
        return offered;
    }

    /// <summary>
    /// The host tells the machine the internet dropped out while it is waiting for a card, so a
    /// screen that has been set to be skipped when offline takes the customer onward rather
    /// than holding them there. The pending charge is withdrawn first.
    /// </summary>
    public async Task InternetWentDownAsync(CancellationToken ct = default)
    {
        // This applies only while a card is being asked for on a paywall screen that is set to be
        // skipped offline and has somewhere to skip to.
        if (!_paymentArmed || _paywallScreen is not { } paywall)
        {
            return;
        }

        if (!ScreenGraph.SkipsWhenOffline(_profile, paywall) ||
            ScreenGraph.OfflineSkipTargetOf(_profile, paywall) is not { } target)
        {
            return;
        }

        // The charge is withdrawn before moving, so no card answer can arrive for a screen that
        // has already been left.
        await WithdrawAllPaymentAsync("the internet went down", ct);

        ForgetInterruption();
        MoveReason = "the internet went down while " + ScreenName(paywall) + " waited for a card, so it was skipped";
        await GoToScreenAsync(target, ct);
    }

    private static string ScreenName(Screen s) {
        // Falls back to the id when the screen has no name.
        return "'" + (string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name) + "'";
    }

    private bool InternetDownNow()
    {
        // A probe that throws counts as online, so a faulty check cannot push the flow onto its
        // offline paths.
        try { return IsInternetDown?.Invoke() ?? false; }
        catch (Exception) { return false; }
    }

    private void RaiseScreenChanged(Screen screen)
    {
        // A screen that shows a QR code gets it made off the thread.
        if (screen.ShowQrCode) {
            // The walk is captured now, so QR work that finishes after the customer has left can
            // be recognised as stale.
            int walk = CurrentWalk;
            _ = Task.Run(() => MakeScreenQrAsync(screen, walk, CancellationToken.None));
        }

        // A host screen changed handler that throws must not abort the walk; it is
        // reported as a fault in words of its own instead.
        try
        {
            ScreenChanged?.Invoke(this, screen);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(
                this,
                new BoothFault(
                    BoothComponent.Storage,
                    "",
                    $"The booth is on '{screen.Id}' but something went wrong showing it: {ex.GetType().Name}: {ex.Message}"));
        }
    }
    public event EventHandler<Screen> ScreenChanged;
    public event EventHandler<BoothSession> SessionStarted;
    public event EventHandler<BoothSession> SessionEnded;
    public event EventHandler<byte[]> PhotoCaptured;
    public event EventHandler<CountdownTick> CountdownTicked;
    public event EventHandler<RecordingTick> RecordingProgressed;
    public event EventHandler<decimal> PaymentRequested;
    public event EventHandler<decimal> PaymentApproved;
    public event EventHandler PaymentDeclined;
    public event EventHandler<PrintTicket> PrintTriggered;
    public event EventHandler<IReadOnlyDictionary<string, string>> FormSubmitted;
    public event EventHandler<string> OverlayChanged;
    public event EventHandler<string> FilterSelected;
}
