using System.Threading;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

public sealed partial class BoothStateMachine
{
    private async Task CaptureOneAsync(bool showReview, CancellationToken ct)
    {
        // The visit number is taken before any await. If a later check finds it has changed, the
        // guest has moved on, and the shot is dropped instead of landing in another visit.
        int walk = CurrentWalk;
        try
        {
            CaptureModeSettings mode = CurrentCapture;
            if (mode.FlashOnCapture && ScreenFlashHandler is not null)
            {
                try
                {
                    await ScreenFlashHandler(mode.FlashColor, Math.Max(1, mode.FlashDurationMs), ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that this catch-all cannot swallow it and carry
                    // on to the camera.
                    throw;
                }
                catch (Exception ex)
                {
                    // The guest flash runs on the guest's screen, and a booth can be driven with
                    // nothing listening. That is not worth losing the shot.
                    ErrorOccurred?.Invoke(this, new BoothFault(
                        BoothComponent.Storage, "", $"The capture flash failed to show: {ex.Message}"));
                }
            }

            byte[] captured = await _cameraProvider.CaptureAsync(ct);
            // The camera await can span the end of a visit, so the result is checked here before
            // any work is done on it.
            if (walk != CurrentWalk) return;
            byte[] framed = _photoFramer is not null ? _photoFramer.Apply(captured, FramingNow) : captured;
            byte[] corrected = _photoAdjuster is not null ? _photoAdjuster.Apply(framed, AdjustmentsNow) : framed;
            byte[] replaced = await ReplaceBackgroundAsync(corrected, ct);
            // Checked again because background replacement is a second await, and the visit can
            // end during it.
            if (walk != CurrentWalk) return;
            byte[] filtered = _photoFilter is not null
                ? _photoFilter.Apply(replaced, SelectedFilterId, _profile.CustomFilters)
                : replaced;
            byte[] converted = _watermarker is { IsActive: true } ? _watermarker.Apply(filtered) : filtered;

            EnsureSession();
            bool retaking = IsRetaking;
            int index = PlacePhoto(converted);
            // The slot's old path is read before DiscardPhotoAt runs. It is then handed to the
            // save below, so a retake goes with the file it replaces.
            string? retakePath = retaking ? PathOfSlot(index) : null;
            if (retaking)
            {
                DiscardPhotoAt(index);
                IsFirstShotOfRetake = false;
            }

            string? saved = SavePhotoToDisk(converted, retakePath);
            if (saved is not null)
                lock (_aiLock) _photoPaths[index] = saved;
            PhotoCaptured?.Invoke(this, converted);

            if (AiReady)
            {
                // Behind its lock like the photo paths: the background-edit task
                // can be running while the guest retakes.
                lock (_aiLock) _aiSources[index] = corrected;
                StartAiIfWanted(index);
            }

            int previewMs = CurrentCapture.PreviewDurationMs;
            if (showReview && previewMs > 0 && PhotoReviewHandler is not null)
            {
                await PhotoReviewHandler(converted, previewMs, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The count is raised with Interlocked because it is also read outside this method.
            // The guest's wording changes once two retries have been used.
            Interlocked.Increment(ref _captureFailures);
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Camera,
                _captureRetries < MaxCaptureRetries ? "Let's take that one again." : "The camera isn't responding right now.",
                $"Camera capture failed: {ex.Message}"));
        }
    }

    /// <summary>The file holding a photo slot's image now, or the one discarded from it.</summary>
    private string? PathOfSlot(int index)
    {
        lock (_aiLock)
        {
            if (_photoPaths.TryGetValue(index, out string? path)) return path;
            // Remove, not a lookup, so a discarded path is handed out at most once.
            if (_discardedPaths.Remove(index, out string? discarded)) return discarded;
            return null;
        }
    }

    private async Task<bool> PrintNowAsync(string? requestedPrinterId, bool confirmFirst, CancellationToken ct)
    {
        // No printer, or no photo yet, counts as done rather than as a failure.
        if (_printProvider is null || PhotoCountSoFar() == 0) return true;

        string? printerId = PrinterForPrint(requestedPrinterId);
        // Never two prints in flight: a double tap, or a confirm timeout landing over a
        // manual confirm, would queue the same photo more than once.
        if (Interlocked.CompareExchange(ref _printInFlight, 1, 0) != 0) return false;
        try
        {
            // This sits inside the try so the finally releases the in-flight flag. A null
            // PrintsLeft means there is no per-visit limit.
            if (PrintsLeft == 0) return false;

            if (_profile.Monitoring.PreflightPrinterBeforePrinting)
            {
                DeviceReadiness readiness = await _printProvider.CheckPrinterReadinessAsync(printerId, ct);
                if (!readiness.IsReady)
                    return await PrintDidNotWorkAsync("Printer not ready: " + readiness.Message, ct);
            }

            if (confirmFirst && _profile.PrintOptions.ConfirmBeforePrint && PrintConfirmationHandler is not null)
            {
                bool confirmed = await PrintConfirmationHandler(
                    _profile.PrintOptions.ConfirmTimeoutSeconds, ct);
                // A declined or timed-out confirm is not a failure, so it returns true.
                if (!confirmed) return true;
            }

            // The background edit can take long enough for the visit to end. A print for a visit
            // that has moved on is dropped.
            int printWalk = CurrentWalk;
            await AwaitAiAsync(ct);
            if (printWalk != CurrentWalk) return false;

            // How many the guest asked for wins, then a set print amount, and the organiser's
            // setting is the fallback. The booth's own ceiling wins over all of them.
            int maxCopies = Math.Max(1, _profile.PrintOptions.MaxCopies);
            // A set print amount is only looked at when the guest picked nothing, so the warning
            // below concerns only the set amount.
            int? sheets = RequestedCopies is null ? SheetsForPrintAmount() : null;
            // For example, with no guest choice, a set amount of 5 sheets and MaxCopies 3, this
            // gives 3 and the warning below fires. A zero or negative setting is raised to 1.
            int copies = Math.Clamp(RequestedCopies ?? sheets ?? _profile.PrintOptions.Copies, 1, maxCopies);
            if (sheets is > 0 and var asked && asked > maxCopies)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Storage, "",
                    $"A Set print amount asked for {sheets} sheets, but \"Maximum copies allowed\" under Printers is {maxCopies}, so {maxCopies} printed."));
            }
            // The per-visit limit is applied after the copy ceiling. For example, with 3 copies
            // and 2 prints left, 2 print.
            if (PrintsLeft is { } left && copies > left)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Storage, "",
                    $"This print asked for {copies} sheets, but \"Maximum prints per session\" under Printers is {_profile.PrintOptions.MaxPrintsPerSession} and {_printsThisVisit} already printed, so {left} printed."));
                copies = left;
            }

            await _printProvider.PrintAsync(PhotosForOutput(),
                new PrintJob(copies, PrintTokens, printerId), ct);
            // Counted only after PrintAsync returns, so a failed print uses up none of the visit's
            // allowance.
            _printsThisVisit += copies;
            PrintTriggered?.Invoke(this, TicketFor(copies, printerId));
            // These are cleared only on success, so a retried print keeps the guest's and the
            // screen's choice.
            RequestedCopies = null;
            _printAmount = null;
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled print is not reported and does not show the print-failed screen.
            return true;
        }
        catch (Exception ex)
        {
            return await PrintDidNotWorkAsync("Print failed: " + ex.Message, ct);
        }
        finally
        {
            // The flag is released on every path, early returns included. Otherwise the first
            // refusal would block every later print.
            Interlocked.Exchange(ref _printInFlight, 0);
        }
    }

    private async Task SaveValueAsync(string name, string value, CancellationToken ct)
    {
        // Read before the value is stored, so the check below can tell whether the priced choice
        // changed.
        string? before = ArmedPriceSource;
        _values[name] = value;
        ValuesChanged?.Invoke(this, EventArgs.Empty);
        await WithdrawIfPriceSourceChangedAsync(before, ct);
    }

    // The value the waiting payment was charged for, or null with nothing waiting.
    private string? ArmedPriceSource => _armedPriceFrom is { } from ? ValueOf(from) : null;

    // A waiting payment whose price came from a value is withdrawn when that value changes,
    // so the guest is never charged one price for a choice of another.
    private async Task WithdrawIfPriceSourceChangedAsync(string? before, CancellationToken ct)
    {
        // Compared ordinally, so a change in letter case alone also withdraws the payment.
        if (!_paymentArmed || _armedPriceFrom is null || string.Equals(ArmedPriceSource, before, StringComparison.Ordinal)) return;

        await WithdrawPaymentAsync("the choice its price came from changed", ct);
        AskedAmount = null;
        ValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ForgetSavedValues()
    {
        _printAmount = null;
        // The number the capture room picked is the guest's, and a guest with nothing set
        // prints the booth's usual number, like anyone else.
        RequestedCopies = null;
        ChosenNumber = null;
        // While a payment is waiting, AskedAmount is what it was charged for.
        if (!_paymentArmed) AskedAmount = null;
        _armedPriceFrom = null;
        // The event is raised only when there were values to clear.
        if (_values.Count == 0) return;

        _values.Clear();
        ValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetPrintAmount(string fromValue, string typed, PrintCountUnit unit)
    {
        // A named value wins over a typed number.
        string? raw = fromValue.Length > 0 ? ValueOf(fromValue) : typed;

        // Zero and negative counts are refused like text, and the booth falls back to the guest's
        // pick or the usual number.
        if (!SessionValueNumbers.TryParseWhole(raw, out int count) || count < 1)
        {
            // This also drops an amount set earlier in the visit.
            _printAmount = null;
            string usual = RequestedCopies is { } asked ? $"The {asked} the guest picked will print." : "The usual number will print.";
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage, "",
                fromValue.Length > 0
                    ? raw is null
                        ? $"'{CurrentScreen.Id}' sets the print amount from '{fromValue}', but '{fromValue}' has no value it can use this visit. Nothing saved it, or it is a question guests type into. {usual}"
                        : $"'{CurrentScreen.Id}' sets the print amount from '{fromValue}', but that is \"{raw}\", not a whole number of prints. {usual}"
                    : $"'{CurrentScreen.Id}' sets the print amount to \"{raw}\", which is not a whole number of prints. {usual}"));
            return;
        }

        _printAmount = (count, unit);
        // Cleared because a guest's pick would otherwise win over this amount when the print is
        // made.
        RequestedCopies = null;
    }

    private int? SheetsForPrintAmount()
    {
        if (_printAmount is not var (count, unit)) return null; // nothing was set
        if (unit == PrintCountUnit.Sheets) return count;
        // Strips are counted as the sheets that hold them, rounded up.
        StripLayout layout = _profile.ResolveStripLayout(SelectedStripDesignId, _profile.Activity.EventAt(Clock()));
        // Max guards the division below against a zero setting. With no strip layout, each strip
        // is its own sheet.
        int perSheet = layout.Enabled ? Math.Max(1, layout.StripsPerSheet) : 1;
        // Rounds up. For example, 5 strips at 2 per sheet gives 2 + 1 = 3 sheets, and 4 strips
        // gives 2.
        return count / perSheet + (count % perSheet == 0 ? 0 : 1);
    }

    // The printer a print goes to: the choice a button, or the step before it, passed; otherwise
    // the printer the photo's strip design names; otherwise none, which sends it to the first
    // printer there is.
    private string? PrinterForPrint(string? requestedPrinterId)
    {
        string? printerId = requestedPrinterId;
        if (string.IsNullOrWhiteSpace(printerId))
        {
            StripLayout layout = _profile.ResolveStripLayout(SelectedStripDesignId, _profile.Activity.EventAt(Clock()));
            printerId = string.IsNullOrWhiteSpace(layout.PrinterId) ? null : layout.PrinterId;
        }

        // With the loaded paper known, the printers may swap the choice for another.
        return PaperIn is { } paperIn ? _profile.Printers.SwapFor(printerId, paperIn) : printerId;
    }

    // The roll loaded in a printer, asked of the runtime. Null when nothing answers.
    public Func<string?, MediaRoll?>? PaperIn { get; set; }

    private PrintTicket TicketFor(int copies, string? printerId)
    {
        BoothPrinter? resolved = _profile.Printers.Resolve(printerId);
        return new PrintTicket(copies, resolved?.Id ?? printerId, resolved?.PrinterName ?? "",
            resolved?.DisplayName ?? "the printer");
    }

    // A print that could not run shows the print-failed interruption when there is one;
    // otherwise it is reported, with a message for the guest.
    private async Task<bool> PrintDidNotWorkAsync(string detail, CancellationToken ct)
    {
        Screen? screen = InterruptionFor(ScreenTrigger.PrintFailed);
        if (screen is not null)
        {
            await ShowInterruptionAsync(screen, detail, ct);
            // False when the interruption took over. True when the fault was only reported and the
            // flow can go on.
            return false;
        }

        ErrorOccurred?.Invoke(this, new BoothFault(
            BoothComponent.Printer, "Printing is unavailable right now. Your photo is still saved.", detail));
        return true;
    }

    // How a discount code is asked for. Null when the booth asks for none.
    public Func<CancellationToken, Task<string?>>? DiscountCodeHandler { get; set; }

    // The code a person entered, for the screens to show, or null with none entered.
    public DiscountCode? EnteredDiscount => _discount;

    public event EventHandler<DiscountApplied>? DiscountApplied;

    // A short notice for the guest.
    public event EventHandler<string>? GuestNotice;

    // Asks for a code the guest may have to hand, and keeps it when it is one the booth accepts.
    // False when one was asked for and not given.
    private async Task<bool> AskForDiscountCodeAsync(CancellationToken ct)
    {
        Func<CancellationToken, Task<string?>>? ask = DiscountCodeHandler;
        if (ask is null) return true;

        Screen askedOn = CurrentScreen;
        string? entered = await ask(ct);
        // If the screen changed while the guest was typing, the code is thrown away, even a valid
        // one.
        if (string.IsNullOrWhiteSpace(entered) || !ReferenceEquals(CurrentScreen, askedOn)) return false;

        DiscountCode? found = DiscountCodeRules.Find(_profile.PaymentOptions, entered);
        if (found is null)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Payment, "That code is not valid.",
                $"A guest typed the discount code '{DiscountCodeRules.Normalize(entered)}' on '{askedOn.Id}', which is not one of this booth's codes."));
            return false;
        }

        // A code can be time-limited, or stop after a set number of uses.
        string? refused = DiscountCodeRules.Refusal(found, DiscountUses.Of(_profile.Id, found.Code), Clock());
        if (refused is not null)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Payment, refused,
                $"A guest typed the discount code '{DiscountCodeRules.Normalize(found.Code)}' on '{askedOn.Id}', which was turned away: {refused}"));
            return false;
        }

        // A different code starts its own count; the same one typed twice counts once.
        if (!string.Equals(DiscountCodeRules.Normalize(_discount?.Code), DiscountCodeRules.Normalize(found.Code), StringComparison.Ordinal))
            _discountPaid = _discountCounted = false;

        _discount = found;
        _discountScreenId = askedOn.Id;
        MoveReason = $"the discount code {DiscountCodeRules.Normalize(found.Code)} was accepted";
        ValuesChanged?.Invoke(this, EventArgs.Empty);

        if (_profile.PaymentOptions.ShowDiscountAccepted && !string.IsNullOrWhiteSpace(_profile.PaymentOptions.DiscountAcceptedMessage))
            GuestNotice?.Invoke(this, TextTokens.Resolve(_profile.PaymentOptions.DiscountAcceptedMessage, ScreenTokens));

        return true;
    }

    // The price with the booth's accepted code off it. Only when the ask names the screen the
    // code was accepted on.
    private decimal DiscountedPrice(BoothAction ask, decimal price)
    {
        // A staff free pass makes every price zero, whether or not a code was accepted.
        if (_freePass) return 0m;
        DiscountCode? discount = _discount;
        // A code accepted on one screen does not lower a price asked with another screen named, or
        // with none.
        if (discount is null || string.IsNullOrWhiteSpace(ask.DiscountScreen)
            || !string.Equals(ask.DiscountScreen, _discountScreenId, StringComparison.Ordinal)) return price;
        return discount.Apply(price);
    }

    /// <summary>
    /// Lets the visit continue without payment. If the payment flow is armed it withdraws
    /// the invoice first and lets the guest through that paywall; otherwise it moves the guest
    /// to the configured bypass screen or past the nearest paywall, like an approval would.
    /// Returns true when it did something.
    /// </summary>
    public async Task<bool> BypassPaymentAsync()
    {
        if (_paymentArmed)
        {
            // A waiting payment means the guest is on its paywall right now: withdraw it and
            // let them through as if it had been approved.
            if (_paywallScreen is { } armedPaywall)
            {
                // The invoice is withdrawn before the guest is let through, so a late approval
                // cannot also move them. CancellationToken.None is used because this is a staff
                // action with no token of its own.
                await WithdrawPaymentAsync(BypassReason, CancellationToken.None);
                await ApproveWithoutChargeAsync(armedPaywall, BypassReason, CancellationToken.None);
                return true;
            }
        }

        // At most one approval per visit. Beyond that, and in digital-only mode, there is nothing
        // to let the guest through.
        if (_approvalsThisVisit > 0 || _profile.Activity.ModeAt(Clock()) == BoothMode.DigitalOnly)
            return false;

        // Away from the start screen the guest keeps going where they are, without paying.
        if (!string.Equals(CurrentScreen.Id, _profile.StartScreenId, StringComparison.Ordinal))
        {
            // The guest stays on the current screen. DiscountedPrice then returns zero for any
            // later ask this visit.
            _freePass = true;
            return true;
        }

        // A chosen screen is used without looking for a paywall of its own.
        string? destination = _profile.PaymentOptions.BypassScreenId;
        // A bypass screen that is the start screen itself is ignored, and the nearest paywall is
        // used instead.
        if (destination is not null && _profile.FindScreen(destination) is { } chosen
            && !string.Equals(chosen.Id, _profile.StartScreenId, StringComparison.Ordinal))
        {
            _freePass = true;
            MoveReason = BypassReason;
            await GoToScreenAsync(chosen.Id, CancellationToken.None);
            return true;
        }

        Screen? paywall = NearestPaywall();
        // A paywall with no approved destination is not used here, so the call reports that it did
        // nothing.
        if (paywall?.OnPaymentApprovedScreenId is null) return false;

        await ApproveWithoutChargeAsync(paywall, BypassReason, CancellationToken.None);
        return true;
    }

    private Screen? NearestPaywall()
    {
        Screen? start = _profile.FindScreen(_profile.StartScreenId);
        if (start is null) return null;

        bool free = PaymentQuotes.Effective(_profile, _profile.Activity.ModeAt(Clock()))
                    == BoothMode.DigitalOnly;
        // The first ask reachable from the start screen decides. The screen it sits on is then
        // found by reference.
        BoothAction? ask = PaymentQuotes.AsksFrom(_profile, start, free).FirstOrDefault().Ask;
        return ask is null ? null : _profile.Screens.FirstOrDefault(s =>
            PaymentQuotes.AsksOn(s, _profile).Any(a => ReferenceEquals(a.Ask, ask)));
    }

    private async Task ApproveWithoutChargeAsync(Screen paywall, string reason, CancellationToken ct)
    {
        EnsureSession();
        ForgetInterruption();
        _freePass = false;
        // After this, a later bypass in the same visit returns false unless a payment is waiting.
        _approvalsThisVisit++;
        if (paywall.OnPaymentApprovedScreenId is { } destination)
        {
            MoveReason = reason;
            await GoToScreenAsync(destination, ct);
        }
        else
        {
            // Without a destination the guest stays where they are, and the booth says why.
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Payment, "",
                $"'{paywall.Id}' let a guest through without paying, but has no screen set for " +
                "when a payment is approved. Set \"If the payment is approved, go to\" on that " +
                "screen's Flow tab."));
        }
    }

    // A payment came through, but nothing is counted against the code until there is a
    // photo for what was paid.
    private void DiscountPaymentWentThrough()
    {
        _discountArmed = false;
        _discountPaid = true;
        CountDiscountUseIfDue();
    }

    // Counted once a discount has both been paid for and delivered as a photo, so a visit
    // that buys with a code and takes none does not use it up.
    private void CountDiscountUseIfDue()
    {
        // All four must hold: paid, not yet counted, a code kept, and at least one photo.
        if (!_discountPaid || _discountCounted || _discount is null || PhotoCountSoFar() == 0) return;
        _discountCounted = true;
        DiscountUses.Count(_profile.Id, _discount.Code, Clock());
    }

    private void ForgetDiscount()
    {
        _discount = null;
        _discountScreenId = null;
        _freePass = false;
        _discountArmed = _discountPaid = _discountCounted = false;
    }

    // The discount tokens, empty when no code was accepted.
    private void AddDiscountTokens(IDictionary<string, string> tokens)
    {
        tokens.TryAdd("discount", _discount?.Describe() ?? "");
        tokens.TryAdd("discount_code", _discount is { } discount ? DiscountCodeRules.Normalize(discount.Code) : "");
    }

    // ----- session recording -----

    /// <summary>
    /// Why the session recorder is not usable right now, or null when it is. The runtimes
    /// set this, so the booth does not start a recording that cannot work.
    /// </summary>
    public string? SessionRecorderProblem { get; set; }

    public event EventHandler<SessionRecordingEvent>? SessionRecordingChanged;

    public bool IsSessionRecording { get { lock (_recordingLock) return _recordingTask is { IsCompleted: false }; } }

    public DateTime? SessionRecordingStartedUtc => IsSessionRecording ? _recordingStartedUtc : null;

    public bool HasSessionRecording
    {
        get
        {
            lock (_recordingLock)
                return _recordingFile is not null || _recordingTask is { IsCompleted: false }
                    || _recordingTask?.IsCompletedSuccessfully == true && _recordingTask.Result is not null;
        }
    }

    public bool SessionVideoSent => _recordingSent;

    public string? FinishedSessionRecordingPath
    {
        get
        {
            lock (_recordingLock)
                return _recordingTask is null or { IsCompleted: true } && _recordingFile is { } f && File.Exists(f)
                    ? f : null;
        }
    }

    public Action? ReleaseSessionVideo { get; set; }

    // Starts filming the visit into the staging folder. A second start does nothing: one
    // video per visit.
    private void StartSessionRecording()
    {
        SessionRecordingSettings settings = _profile.SessionRecording;
        if (!settings.Enabled)
        {
            Report("RecordingFailed", $"A button on '{CurrentScreen.Id}' starts a session recording, but Session Recording is off.");
            return;
        }
        if (SessionRecorderProblem is { } problem)
        {
            Report("RecordingFailed", "Not recording the visit: " + problem);
            return;
        }
        if (_sessionRecorder is null)
        {
            Report("RecordingFailed", "A session recording was asked for, but this booth has no recorder. Check the recording camera under JalleDor Features.");
            return;
        }
        // A video session records a clip of its own; filming the visit on top is not done.
        if (CaptureModes.IsVideo(SelectedCapture))
        {
            Report("RecordingFailed", "Not recording the visit: this guest picked a video session, which records a clip of its own.");
            return;
        }

        // Claimed under the same lock the recording flag is read under, so two calls
        // cannot both start a recording.
        lock (_recordingLock)
        {
            // The claim is never undone here, so a failed or stopped recording is not started
            // again in the same visit.
            if (_recordingUsed) return;
            _recordingUsed = true;
            _recordingFinish = new CancellationTokenSource();
            _recordingStartedUtc = DateTime.UtcNow;
        }

        // A recorder with its own camera gets none of the photo camera's framing or adjustments.
        bool ownCamera = settings.HasOwnCamera;
        string staging = RecordingStaging();
        string file = Path.Combine(staging, Guid.NewGuid().ToString("N") + ".mp4.partial");
        // Minutes are clamped, then turned into seconds. For example, 3 gives 180.
        int maxSeconds = (int)ProfileLimits.RecordingMinutes.Clamp(settings.MaxMinutes) * 60;
        int width = settings.MaxWidth;
        int fps = (int)ProfileLimits.VideoFps.Clamp(settings.FramesPerSecond);
        bool sound = settings.RecordSound;

        var framing = ownCamera ? new CaptureFraming() : FramingNow;
        var adjustments = ownCamera ? new ImageAdjustments() : AdjustmentsNow;
        bool watermark = _watermarker is { IsActive: true };
        CancellationToken stop = _recordingFinish.Token;
        var request = new VideoRecordingRequest(file, maxSeconds, width, fps, sound, framing, adjustments,
            FilterId: null, Watermark: watermark, Finish: stop,
            CurrentFilter: settings.FollowFilter ? () => SelectedFilterId : null,
            Shape: settings.Shape, Microphone: settings.Microphone,
            CustomFilters: _profile.CustomFilters);
        IVideoRecorder recorder = _sessionRecorder;
        // Errors are turned into a report and a null result, so the task never faults and t.Result
        // below does not throw.
        Task<RecordedVideo?> task = Task.Run(async () =>
        {
            try
            {
                return await recorder.RecordAsync(request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Report("RecordingFailed", "The session recording stopped: " + ex.Message);
                return null;
            }
        });
        // Swapped under the same lock the flag is read under, but only after the claim
        // above: the task must not exist until it has one to answer to.
        lock (_recordingLock) _recordingTask = task;
        Report("RecordingStarted", $"Recording the visit ({settings.Shape.ToString().ToLowerInvariant()}, {settings.Size}p, up to {settings.MaxMinutes} min).");
        task.ContinueWith(t =>
        {
            if (t.Result is { } finished)
                Report("RecordingStopped", $"Recorded {finished.Duration.TotalSeconds:0} s, {finished.Width}x{finished.Height}, {SizeOf(finished.Path)}.");
        }, TaskScheduler.Default);
    }

    // Waits for the filming to finish and hands back the file, or null with nothing filmed.
    private async Task<string?> FinishedSessionVideoAsync()
    {
        await StopSessionRecordingAsync();
        lock (_recordingLock) return _recordingFile is not null && File.Exists(_recordingFile) ? _recordingFile : null;
    }

    // Uploads the visit's video to this visit's cloud session. Waits for the filming
    // to finish first; a missing video is reported.
    private async Task UploadSessionVideoAsync()
    {
        int visit;
        // The visit is read before waiting for the filming to stop. The sent mark then goes to the
        // visit the upload began in.
        lock (_recordingLock) visit = _recordingVisit;

        if (!_profile.Cloud.IsConnected)
        {
            Report("RecordingFailed", $"'{CurrentScreen.Id}' uploads the session video, but the cloud isn't set up. Set it up under Cloud, or send the video with \"Send the photos\" instead.");
            return;
        }
        if (PhotoCountSoFar() == 0)
        {
            // The video goes on the guest page with the photos, so it needs one.
            Report("RecordingFailed", $"'{CurrentScreen.Id}' uploads the session video before any photo was taken. It goes on the guest page with the photos, so put the upload after the capture.");
            return;
        }

        // This waits for the recording to stop before the file is checked, so the upload never
        // takes a file still being written.
        if (await FinishedSessionVideoAsync() is null)
        {
            Report("RecordingFailed", $"'{CurrentScreen.Id}' uploads the session video, but this visit has none. Nothing started a recording, or it failed.");
            return;
        }
        MarkSessionVideoSent("cloud", visit);
    }

    // Ends the filming, if it runs, and waits up to RecordingStopTimeout for the recorder to
    // finish the file. The finished file loses its .partial ending and becomes the visit's video.
    private async Task StopSessionRecordingAsync()
    {
        Task<RecordedVideo> task;
        lock (_recordingLock)
        {
            task = _recordingTask;
            _recordingFinish?.Cancel();
        }
        if (task is null) return;
        RecordedVideo finished;
        try
        {
            finished = await task.WaitAsync(RecordingStopTimeout);
        }
        catch (TimeoutException)
        {
            Report("RecordingFailed", $"The session recording did not finish within {RecordingStopTimeout.TotalSeconds:0} s of being stopped.");
            return;
        }
        if (finished is null) return;
        // Finished under the lock, so a second stop racing this one finds the file already taken.
        // A reset since the wait began belongs to a newer visit, which this file is not.
        lock (_recordingLock)
        {
            if (!ReferenceEquals(_recordingTask, task) || _recordingFile is not null || !File.Exists(finished.Path)) return;
            string path = finished.Path;
            try
            {
                if (path.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                {
                    string done = path[..^".partial".Length];
                    File.Move(path, done, overwrite: true);
                    path = done;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Report("RecordingFailed", $"The session recording could not be finished: {e.Message}");
            }
            _recordingFile = path;
        }
    }

    // At the end of a visit: stops the filming, has the host let go of the video, files it in
    // the session's folder (with its sent marker when it was already sent) and clears the
    // recording for the next visit. A video still being sent is copied, since the send has it open.
    private async Task EndSessionRecordingAsync()
    {
        await StopSessionRecordingAsync();
        ReleaseSessionVideo?.Invoke();
        string file;
        bool sent, sending;
        lock (_recordingLock)
        {
            file = _recordingFile;
            sent = _recordingSent;
            sending = _recordingSending;
        }
        BoothSession session = CurrentSession;
        if (file is not null && session is not null && File.Exists(file))
        {
            try
            {
                string dir = SessionDirectory(session);
                Directory.CreateDirectory(dir);
                string filed = Path.Combine(dir, SessionArchive.RecordingFileName);
                if (sending) File.Copy(file, filed, overwrite: true);
                else File.Move(file, filed, overwrite: true);
                lock (_recordingLock)
                {
                    _recordingFile = filed;
                    _recordingFiled = true;
                }
                if (sent) WriteSentMarker(filed, "this visit");
                Report("RecordingFiled", $"The session video is kept with session {session.Code}.");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Report("RecordingFailed", $"Keeping the session video with the session failed: {e.Message}");
            }
        }
        ResetSessionRecording();
    }
}
