using System.Text.Json;

using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Walks a <see cref="Profile"/> screen by screen.
///
/// It never knows what WPF is. It raises events and waits; something else has to show the
/// screens, play the video, and find the photos to draw on. That is what keeps this class testable.
/// </summary>
public sealed partial class BoothStateMachine
{
    private async Task WalkFromAsync(Screen screen, CancellationToken ct)
    {
        int immediateAdvances = 0;
        int walk = NextWalk();
        bool nextPhoto = false;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // This is read before the digital redirect and the skip resolution. A walk that starts
            // at the start screen still resets the visit even if it is moved on to another screen.
            bool reenteringStart = string.Equals(screen.Id, _profile.StartScreenId, StringComparison.Ordinal);
            bool digitalOnly = NothingWillPrint;
            bool offline = InternetDownNow();
            // The screen being worked on when this is true is the one that owns this advance, since its
            // photo is not finished yet.
            Screen? repeating = nextPhoto ? screen : null;

            // In digital-only mode the redirect happens before skipping, and again after it,
            // because the resolved screen can have its own digital counterpart. The second
            // redirect is taken only when its target would not itself be skipped.
            if (digitalOnly && !OfflineSkippable(screen) && !DigitalSkippable(screen)
                && screen.DigitalScreenId is { } digitalStep
                && !string.Equals(digitalStep, screen.Id, StringComparison.Ordinal)
                && _profile.FindScreen(digitalStep) is { } digitalScreen)
            {
                screen = digitalScreen;
            }

            // The screens skipped on the way, kept so the reason for this move can name them.
            var skippedOffline = new List<Screen>();
            var skippedByRule = new List<Screen>();
            screen = ScreenGraph.Resolve(
                screen,
                _profile.FindScreen,
                ShouldSkip,
                SkipReason);
            string reasonForThisMove = MoveReason;
            // The rule reasons collapse with the offline ones too, since a screen can record both
            // and the one that actually happened is the only one worth reporting.
            var reasons = skippedOffline.Where(s => !skippedByRule.Contains(s))
                .Select(ScreenName).Distinct().ToList();
            if (reasons.Count > 0)
            {
                reasonForThisMove +=
                    "; " + string.Join(", ", reasons) + " skipped because the internet is down";
            }
            foreach (Screen s in skippedByRule.Where(s => !skippedOffline.Contains(s)).Distinct())
            {
                reasonForThisMove +=
                    "; " + $"{ScreenName(s)} skipped because {RuleText.Describe(s.SkipWhen, _profile).ToLowerInvariant()}";
            }

            if (digitalOnly && screen.DigitalScreenId is { } digitalPlace
                && !string.Equals(digitalPlace, screen.Id, StringComparison.Ordinal)
                && _profile.FindScreen(digitalPlace) is { } settled
                && !(OfflineSkippable(settled) || DigitalSkippable(settled)))
            {
                screen = settled;
            }

            // A screen that is interrupted, or one set to skip when the internet is down but with
            // nowhere to go, shows and does not move on by itself.
            bool skipFailed = InterruptedBy(screen) || OfflineSkippable(screen);
            if (OfflineSkippable(screen))
            {
                reasonForThisMove +=
                    "; " + $"{ScreenName(screen)} is set to skip when the internet is down, " +
                    "but has nowhere to go, so it shows";
            }

            if (reenteringStart || string.Equals(screen.Id, _profile.StartScreenId, StringComparison.Ordinal))
            {
                // This withdraw runs only while a payment is armed with a price guard.
                if (_paymentArmed && _armedPriceFrom != null)
                {
                    // The guest finished the session early. An armed paywall is disarmed so its
                    // price guard does not bind the next, unrelated visit.
                    await WithdrawPaymentAsync("back at the start screen", ct);
                }

                // A start-screen return, whether a new guest or a guest paid while between photos.
                if (CurrentSession is null)
                {
                    _formAnswers.Clear();
                    Visit++;
                }
                ForgetSavedValues();
                ForgetDiscount();
                _approvalsThisVisit = 0;
                // A repeat photo within the session keeps its counters.
                if (!nextPhoto)
                {
                    // The next photo of a guest keeps its count of a retake, but a new guest never
                    // inherits a count the one before her had used up.
                    _retakesThisVisit = 0;
                    _printsThisVisit = 0;
                    _guestNumber = null;
                }
                _laterPaymentArmed = false;
            }

            CurrentScreen = screen;
            // The next photo of a session picks up the overlay the previous one left running, that
            // being the guest's own choice of the look their session goes through.
            if (!nextPhoto)
            {
                CurrentOverlayId = screen.DefaultOverlayId;
            }
            // MoveReason holds this move's reason only while ScreenChanged is raised. The earlier
            // value is then put back, and the later steps of this pass overwrite it.
            string earlierReason = MoveReason;
            MoveReason = reasonForThisMove;
            if (!nextPhoto)
            {
                // This screen's own things to pick, less whatever the guest has done since, so a
                // screen they have been round before keeps what they chose rather than falling
                // back to its first.
                KeepPickerStart(screen);
            }
            RaiseScreenChanged(screen);
            MoveReason = earlierReason;


            // These counts are taken before the on-enter actions run. Comparing against them
            // afterwards tells whether this pass took a photo or had a capture fail.
            int photosBefore = PhotoCountSoFar();
            int outstandingBefore = ShotsOutstanding(WantedShots);
            int failuresBefore = Volatile.Read(ref _captureFailures);

            // A Loop repeats one action over the wanted photos, so its body belongs to every pass,
            // and each pass sees its own numbered photo through the picture behind it.
            (int Start, int End)? loop = PhotoLoop.Range(screen.OnEnterActions);
            // Each pass through a loop takes the next photo number. A screen without a loop has
            // none.
            _passPhotoNumber = loop.HasValue ? NextPhotoNumber() : null;
            int afterLoop = loop.HasValue ? loop.Value.End + 1 : screen.OnEnterActions.Count;
            // The ranges stop short of `afterLoop`. With seven actions and a loop over indices 2
            // to 4, the first pass runs 0 to 4, each further photo runs 2 to 4, and 5 to 6 run
            // once when no photos are outstanding.
            int from = nextPhoto && loop.HasValue ? loop.Value.Start : 0;
            nextPhoto = false;

            // A false result from the on-enter actions ends this walk where it is.
            if (!await RunOnEnterAsync(screen, from, afterLoop, walk, ct))
            {
                return;
            }

            // Whether this screen is meant to take a photo at all.
            bool screenTakesPhotos = screen.OnEnterActions.Any(a => a.Type == ActionType.TriggerCapture);

            // A pass counts as a photo if either the photo count rose or the number still
            // outstanding fell.
            bool tookPhotoThisPass = screenTakesPhotos
                && (PhotoCountSoFar() > photosBefore
                    || outstandingBefore > ShotsOutstanding(WantedShots));

            int wantedShots = WantedShots;
            if (tookPhotoThisPass)
            {
                _captureRetries = 0;
            }
            else if (screenTakesPhotos
                     && Volatile.Read(ref _captureFailures) != failuresBefore
                     && _captureRetries < MaxCaptureRetries
                     && ShotsOutstanding(wantedShots) > 0)
            {
                _captureRetries++;
                immediateAdvances = 0;
                MoveReason = "the camera did not take that photo, so it is taken again";
                // Same screen and same payment, only a fresh capture: the countdown runs
                // again and the photo that failed is not counted twice.
                nextPhoto = true;
                continue;
            }

            if (tookPhotoThisPass && ShotsOutstanding(wantedShots) > 0)
            {
                immediateAdvances = 0;
                MoveReason = "there are more photos to take in this session";
                nextPhoto = true;
                continue;
            }

            // A retake sends the guest back to the screen the retake was asked for from.
            if (tookPhotoThisPass && _retakeReturnScreenId is { Length: > 0 } returnTo
                && _profile.FindScreen(returnTo) is { } returnScreen)
            {
                // The return screen is used once and then forgotten.
                _retakeReturnScreenId = null;
                immediateAdvances = 0;
                MoveReason = "the retake is done, so back to where it was asked for";
                screen = returnScreen;
                continue;
            }

            // The actions after the loop run once the loop's photos are all taken.
            bool aborted = afterLoop < screen.OnEnterActions.Count
                && !await RunOnEnterAsync(screen, afterLoop, screen.OnEnterActions.Count, walk, ct);
            if (aborted)
            {
                return;
            }

            // An after-capture screen that is this same screen is ignored.
            if (tookPhotoThisPass
                && CurrentCapture.AfterCaptureScreenId is { Length: > 0 } afterCapture
                && !string.Equals(afterCapture, screen.Id, StringComparison.Ordinal)
                && _profile.FindScreen(afterCapture) is { } afterCaptureScreen)
            {
                immediateAdvances = 0;
                MoveReason = $"a {SelectedCapture} session goes to '{afterCaptureScreen.Id}' once it has its photos";
                screen = afterCaptureScreen;
                continue;
            }

            // A screen that declares nothing to move to stays where it is.
            if (skipFailed || screen.AutoAdvanceScreenId is not { Length: > 0 } next)
            {
                return;
            }

            Screen? nextScreen = _profile.FindScreen(next);
            if (nextScreen is null)
            {
                // A profile with an outgoing screen that cannot be found stops here. Continuing
                // the session on the wrong path would take a payment no one asked for.
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Storage,
                    "",
                    $"Screen '{screen.Id}' moves on to '{next}', which is not in this profile."));
                return;
            }

            MoveReason = screen.AutoAdvanceDelayMs is > 0 and var delayMs
                ? $"'{screen.Id}' is set to move on by itself after {delayMs}ms"
                : $"'{screen.Id}' is set to move on by itself with no delay";

            // After the delay, another walk may have started. The walk number is checked so that
            // only the newest walk moves the booth.
            if (screen.AutoAdvanceDelayMs is > 0 and var advanceDelay)
            {
                await Task.Delay(advanceDelay, ct);
                immediateAdvances = 0;
                if (walk != CurrentWalk)
                {
                    return;
                }
            }
            else if (++immediateAdvances > MaxImmediateAdvances)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Storage,
                    "",
                    "Screens advance into each other with no delay, stopped at " +
                    $"'{screen.Id}'. Give one of them a delay, or point it somewhere else."));
                return;
            }

            screen = nextScreen;

            // A screen set to skip when the internet is down, while it is. The start screen never is.
            bool OfflineSkippable(Screen s) => offline && ScreenGraph.SkipsWhenOffline(_profile, s);

            // A screen only part of the flow when a print is coming, on a night when none is. The
            // start screen always shows.
            bool DigitalSkippable(Screen s) => digitalOnly && s.PrintOnly
                && !string.Equals(s.Id, _profile.StartScreenId, StringComparison.Ordinal);

            // An interruption screen is shown by what it waits for, never walked through.
            bool InterruptedBy(Screen s) => s.IsInterruption;

            // Whether the walk passes over a screen: hidden, print-only on a digital night, offline,
            // or its skip rule holds. The screen whose photos are still being taken is never passed.
            bool ShouldSkip(Screen s)
            {
                if (ReferenceEquals(s, repeating)) return false;
                return s.Hidden || DigitalSkippable(s) || OfflineSkippable(s) || RuleSkips(s);
            }

            bool RuleSkips(Screen s) =>
                s.SkipWhen is { Checks.Count: > 0 } rule
                && !string.Equals(s.Id, _profile.StartScreenId, StringComparison.Ordinal)
                && RuleChecker.Holds(rule, RuleFactsNow());

            // Where a passed-over screen sends the guest, noting why it was passed so this move's
            // reason can name it.
            string? SkipReason(Screen s)
            {
                if (s.Hidden || DigitalSkippable(s)) return ScreenGraph.SkipTargetOf(s);
                if (OfflineSkippable(s))
                {
                    string? offlineTarget = ScreenGraph.OfflineSkipTargetOf(_profile, s);
                    if (offlineTarget is not null) skippedOffline.Add(s);
                    return offlineTarget;
                }
                string? ruleTarget = ScreenGraph.RuleSkipTargetOf(s);
                if (ruleTarget is not null) skippedByRule.Add(s);
                return ruleTarget;
            }
        }
    }

    /// <summary>
    /// This unsubscribes from whichever provider is current now. The fields are cleared only if a
    /// provider is present.
    /// </summary>
    private void DetachPaymentHandlers()
    {
        if (_paymentProvider is null)
        {
            return;
        }

        if (_onPaymentApproved is not null)
        {
            _paymentProvider.SessionApproved -= _onPaymentApproved;
        }
        if (_onPaymentDeclined is not null)
        {
            _paymentProvider.SessionDeclined -= _onPaymentDeclined;
        }

        _onPaymentApproved = null;
        _onPaymentDeclined = null;
    }

    private async Task BeginPaymentSessionAsync(

        decimal amount,
        Screen requestingScreen,
        CancellationToken ct)
    {
        // This screen's own provider, captured before anything can cancel the walk, so an
        // approval that belongs to the payment already under way is still the one routed.
        IPaymentProvider? paymentProvider = _paymentProvider;

        // A session whose handlers are still attached answers to another payment, and only the
        // one whose handlers are detached below is still allowed to move the session on.
        DetachPaymentHandlers();

        // This waits for a confirm already in flight, in 100ms steps, for up to 150 steps (15
        // seconds). It uses no token, so cancelling the walk does not cut the wait short. Past 15
        // seconds it goes on regardless.
        for (int waited = 0; Volatile.Read(ref _vendConfirming) && waited < 150; waited++)
        {
            await Task.Delay(100, CancellationToken.None);
        }

        // A card CAN be asked for a second sale while the reader still holds the first, and
        // some providers settle that by throwing the first one away, so the guest takes a refund
        // for a visit they did get. Settle it before a new one goes up, and only then say so.
        if ((_saleAwaitingCharge || _saleUnsettled) && paymentProvider is not null)
        {
            // The earlier sale is charged without the walk's token, so leaving the screen does not
            // interrupt it.
            try
            {
                await ConfirmVendOnceAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Payment,
                    "",
                    $"Charging an earlier sale before asking for the next payment failed: {ex.Message}"));
            }
        }

        // This is not settled by trying again, since another payment would start before it has
        // been closed, so the earlier one is closed by itself and logged as such.
        if (_saleUnsettled)
        {
            // A later payment in the same visit refuses to start rather than close a sale the
            // guest already paid for. The caller gets the exception.
            if (_laterPaymentArmed)
            {
                throw new InvalidOperationException(
                    "an earlier payment this visit could not be charged, and the card reader holds " +
                    "one sale at a time, so this payment was not asked for");
            }
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Payment,
                "",
                "An earlier sale could not be charged, so it was closed before the next " +
                "guest paid. The reader refunds a sale it still held, so check the " +
                "terminal's records."));
            try
            {
                await paymentProvider!.CloseSessionAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Payment,
                    "",
                    $"Closing that sale failed: {ex.Message}"));
            }
            // These are cleared even when the close above failed, so the next sale is not held up
            // by this one.
            _saleUnsettled = false;
            _saleAwaitingCharge = false;
        }

        EventHandler? onApproved = null;
        EventHandler? onDeclined = null;

        onApproved = (sender, e) =>
        {
            // A route of its own, when the payment provider is asked a second question before the
            // first has its answer: the terminal's answers rejoin where they were taken, whatever
            // else the reader is armed for by then.
            if (PaymentAnswerDispatcher?.Invoke(() =>
            {
                // The dispatched call re-enters this same handler, but only while it is still the
                // armed one. An answer for a payment that has since been replaced is dropped
                // there. The handler carries on past the dispatch only when the dispatcher is
                // absent or does not return true.
                if (ReferenceEquals(_onPaymentApproved, onApproved))
                {
                    onApproved?.Invoke(sender, e);
                }
            }) == true)
            {
                return;
            }

            // A handler that outlived the payment that raised it, since routing an answer already
            // asked and closed for is what has charged a guest for an activation that never
            // happened.
            paymentProvider!.SessionApproved -= onApproved;
            paymentProvider.SessionDeclined -= onDeclined;

            // The shared fields are cleared only if they still point at this pair. A newer payment
            // armed in the meantime keeps its own handlers.
            if (ReferenceEquals(_onPaymentApproved, onApproved))
            {
                _onPaymentApproved = null;
                _onPaymentDeclined = null;
            }

            _paymentArmed = false;

            // Whether the vending happens when the guest has paid for each, or only once, when
            // the whole session has finished.
            lock (_vendGate)
            {
                // The confirmed flag is reset under the gate, so the once-only confirm in
                // ConfirmVendOnceAsync applies to this new sale rather than to an earlier one.
                _vendConfirmed = false;
            }
            _approvalsThisVisit++;
            if (_discountArmed)
            {
                DiscountPaymentWentThrough();
            }
            // Every approved sale starts unsettled. It is awaiting a charge only when the profile
            // charges when the session finishes.
            _saleUnsettled = true;
            // The charge-on-finish flag decides whether a deadline charge is scheduled just below.
            _saleAwaitingCharge = _profile.PaymentOptions.ChargeOn == ChargeMoment.WhenTheSessionFinishes;
            // Each approval gets a new sale number. A deadline charge started for an earlier sale
            // sees the number has moved on and does nothing.
            int saleId = Interlocked.Increment(ref _saleNumber);
            if (_saleAwaitingCharge && paymentProvider is IPaymentProgress progress
                && progress.MaximumSaleHold is { } readerLimit)
            {
                // The profile's hold wins when it is above zero; otherwise the reader's own limit
                // is used. For example, SaleHoldSeconds 90 waits 90 seconds, and 0 waits
                // readerLimit.
                TimeSpan hold = _profile.PaymentOptions.SaleHoldSeconds > 0
                    ? TimeSpan.FromSeconds(_profile.PaymentOptions.SaleHoldSeconds) : readerLimit;
                RunDetached(ChargeByDeadlineAsync(saleId, hold), "charging the card before the terminal's deadline");
            }

            // The session is opened at the point of payment rather than when a guest first walks
            // onto a screen, so the code given at the end identifies a person who actually paid for
            // something. Idempotent, so a guest who approves more than one payment has only one.
            EnsureSession();
            ForgetInterruption();
            // The session exists before PaymentApproved is raised.
            PaymentApproved?.Invoke(this, amount);

            if (_profile.PaymentOptions.ChargeOn == ChargeMoment.AsSoonAsItIsApproved)
            {
                // A charge on approval is started detached, so routing onward below does not wait
                // for the reader.
                RunDetached(ConfirmVendOnceAsync(CancellationToken.None), "charging the card");
            }

            // Routed onward exactly as a "touch to pay" hotspot on the paywall is.
            if (requestingScreen.OnPaymentApprovedScreenId is { } approvedScreen)
            {
                MoveReason = "the payment went through";
                RunDetached(GoToScreenAsync(approvedScreen, CancellationToken.None), "moving on after payment");
            }
            else
            {
                // A screen that takes payment but names no screen to move on to stops the
                // session where it is, with nothing on screen to say anything.
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Payment,
                    "",
                    $"'{requestingScreen.Id}' took a payment but has no screen set for when it " +
                    $"is approved. Set \"If the payment is approved, go to\" on that screen's Flow tab."));

                if (IsInterrupted)
                {
                    RunDetached(DismissInterruptionAsync(CancellationToken.None, runEntryActions: false),
                        "leaving the waiting screen after payment");
                }
            }
        };

        onDeclined = (sender, e) =>
        {
            if (PaymentAnswerDispatcher?.Invoke(() =>
            {
                if (ReferenceEquals(_onPaymentDeclined, onDeclined))
                {
                    onDeclined?.Invoke(sender, e);
                }
            }) == true)
            {
                return;
            }

            paymentProvider!.SessionApproved -= onApproved;
            paymentProvider.SessionDeclined -= onDeclined;

            if (ReferenceEquals(_onPaymentDeclined, onDeclined))
            {
                _onPaymentApproved = null;
                _onPaymentDeclined = null;
            }

            _paymentArmed = false;
            PaymentDeclined?.Invoke(this, EventArgs.Empty);

            // The withdraw runs detached, so the declined screen is not held up waiting for the
            // reader to close.
            RunDetached(WithdrawPaymentAsync("the card was declined", CancellationToken.None),
                "standing the reader down after a decline");

            // The screen's own way to the declined screen wins, then the profile's one shared
            // screen for anything that can be declined, then the paywall itself as the last resort,
            // so touching "Pay here" again is still the way to pay.
            if ((requestingScreen.OnPaymentDeclinedScreenId
                ?? InterruptionFor(ScreenTrigger.PaymentDeclined)?.Id) is { } retryOrShowScreen)
            {
                ForgetInterruption();
                MoveReason = "the payment was declined";
                RunDetached(GoToScreenAsync(retryOrShowScreen, CancellationToken.None),
                    "showing the declined screen");
            }
            else
            {
                ForgetInterruption();
                MoveReason = "the payment was declined, so it is asked for again";
                RunDetached(GoToScreenAsync(requestingScreen.Id, CancellationToken.None),
                    "asking for payment again after a decline");
            }
        };

        // The handlers are attached and the fields set before BeginSessionAsync. An answer that
        // arrives straight away still finds a handler that counts as armed.
        paymentProvider!.SessionApproved += onApproved;
        paymentProvider.SessionDeclined += onDeclined;

        _onPaymentApproved = onApproved;
        _onPaymentDeclined = onDeclined;
        _paymentArmed = true;
        _paywallScreen = requestingScreen;
        _inPaymentChain = true;

        // The walk the arming belongs to, so the reader is not started for a session that a guest
        // has already moved off.
        int walk = CurrentWalk;

        try
        {
            await paymentProvider.BeginSessionAsync(amount, ct);
        }
        catch
        {
            DetachPaymentHandlers();
            _paymentArmed = false;
            _inPaymentChain = false;
            throw;
        }

        // A guest who reached for the card while this screen was still coming up has touched away,
        // and a reader left started then holds a sale nothing is going to close, whose approval
        // would land on whatever the booth is doing by then.
        if (walk != CurrentWalk && _paymentArmed && ReferenceEquals(_onPaymentApproved, onApproved))
        {
            // `_inPaymentChain` is cleared before the withdraw is awaited.
            _inPaymentChain = false;
            await WithdrawPaymentAsync("the guest left the paywall while the reader was starting", CancellationToken.None);
        }
    }

    private async Task ChargeByDeadlineAsync(int sale, TimeSpan hold)
    {
        // This delay takes no token, so it always runs the full hold. The checks after it decide
        // whether charging is still this sale's to do: it must still be awaiting a charge, still
        // be the latest sale, and still have a session open.
        await Task.Delay(hold);
        // Without an open session there is nothing to charge against, so the hold simply lapses.
        if (_saleAwaitingCharge && Volatile.Read(ref _saleNumber) == sale && CurrentSession is not null)
        {
            await ConfirmVendOnceAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Stops the session. Safe to call more than once.
    /// </summary>
    public async Task StopAsync()
    {
        // The order matters. Payments are held first. NextWalk makes any running walk see `walk !=
        // CurrentWalk` and stop. The card is withdrawn before the session ends, and the strip and
        // answers are saved last.
        PaymentsHeld = true;
        NextWalk();
        // A sale not yet confirmed must be withdrawn before the session ends, or the card
        // terminal keeps a hold that no one will ever close.
        _saleAwaitingCharge = false;
        await WithdrawPaymentAsync("closing the booth", CancellationToken.None);
        await EndSessionRecordingAsync();
        await EndSoundAsync();
        await EndSessionAsync();
    }

    /// <summary>
    /// Pauses new payments without ending the walk, for the moments when collecting a payment is
    /// not true any more. A sale already asked for is untouched.
    /// </summary>
    public bool PaymentsHeld { get; set; }

    /// <summary>
    /// Withdraws a payment whose answer truly did not come back, so the next one can be asked for.
    /// The walk stays where it is, so the guest is not moved anywhere by this, and the answer the
    /// terminal gives late is no longer welcome. A charge-on-vend sale not yet taken up this far
    /// is left with the card, which is the whole point of that option.
    /// </summary>
    public Task CancelPaymentRequestAsync(string why, CancellationToken ct = default)
    {
        // With nothing armed there is nothing to close. Unlike WithdrawAllPaymentAsync, this
        // leaves `_saleAwaitingCharge` as it is.
        if (!_paymentArmed)
        {
            return Task.CompletedTask;
        }
        return WithdrawPaymentAsync(why, ct);
    }

    /// <summary>
    /// Gives up on the card outright, including a charge-on-vend sale not yet charged.
    /// </summary>
    public Task WithdrawAllPaymentAsync(string why, CancellationToken ct = default)
    {
        // Clearing this also makes a pending ChargeByDeadlineAsync find nothing to charge.
        _saleAwaitingCharge = false;
        return WithdrawPaymentAsync(why, ct);
    }

    /// <summary>
    /// The guest did not follow the card through, and the screen offered them a way back that is
    /// not paying: whatever this profile routes a declined payment to, since that is where the
    /// card was.
    /// </summary>
    public async Task GiveUpOnCardAsync(string why, CancellationToken ct = default)
    {
        // The paywall and whether this is a later payment are read before the withdraw runs.
        Screen? paywall = _paywallScreen;
        bool laterPayment = _laterPaymentArmed && _approvalsThisVisit > 0;
        await WithdrawAllPaymentAsync(why, ct);

        string? away = paywall?.OnPaymentDeclinedScreenId
            ?? InterruptionFor(ScreenTrigger.PaymentDeclined)?.Id;
        ForgetInterruption();
        // A declined-payment screen that the profile names but does not contain is treated as no
        // away at all.
        if (away is not null && _profile.FindScreen(away) is not null)
        {
            MoveReason = "no card was presented";
            await GoToScreenAsync(away, ct);
            return;
        }

        // A screen further on that already has somewhere to go stands on its own, so what is being
        // stepped back from here is only the one the guest paid on.
        if (laterPayment && HasAWayOn(CurrentScreen))
        {
            return;
        }

        // Nothing declares an away in this profile, which is an accepted configuration, and the
        // payment screen has no way out of its own, since stopping at it left the guest stranded
        // with photos they never kept. The start screen is the only place guaranteed to have one.
        if (CurrentScreen.Id != _profile.StartScreenId)
        {
            await ForceReturnToIdleAsync(ct);
        }
    }

    /// <summary>
    /// True for a screen that already declares somewhere to move on from on its own, so backing
    /// out of the guest's payment from here does not strand them where nothing leaves the screen.
    /// </summary>
    private static bool HasAWayOn(Screen screen)
        => screen.Hotspots.Any(h => !h.Hidden && h.Actions.Count > 0)
           || screen.Form is not null
           || !string.IsNullOrWhiteSpace(screen.AutoAdvanceScreenId);

    /// <summary>
    /// True while the next payment is being asked for from the booth's own cue rather than from a
    /// screen's giving-up action, since that decides how the screen saying what it is shows.
    /// </summary>
    public bool IsAskingForLaterPayment => _paymentArmed && _laterPaymentArmed;

    /// <summary>
    /// How many payments this visit has asked for and had approved, for a screen that shows what
    /// the guest has paid rather than what they are about to.
    /// </summary>
    public int PaymentsThisVisit => _approvalsThisVisit;

    /// <summary>
    /// Closes an armed payment without it going through (the reader times out, is unplugged, or
    /// is swapped out), so the next guest can still pay.
    /// </summary>
    private async Task WithdrawPaymentAsync(string why, CancellationToken ct)
    {
        // The flags are cleared and the handlers detached before the close is awaited. An answer
        // the terminal raises while closing is then not routed anywhere.
        _paymentArmed = false;
        _armedPriceFrom = null;
        // The terminal is being stood down, so whatever it still held is no longer this
        // booth's to be holding: asking the next sale for it would be what charges a guest
        // for a payment that never happened.
        _saleUnsettled = false;
        DetachPaymentHandlers();
        if (_paymentProvider is null)
        {
            return;
        }
        try
        {
            await _paymentProvider.CloseSessionAsync(ct);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Payment,
                "",
                $"Closing the payment session while {why} failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Has the provider confirm this sale once, ever, whoever asks and however often. An ask that
    /// arrives while another is confirming returns at once. Recorded as confirmed only when the
    /// provider actually confirms.
    /// </summary>
    private async Task ConfirmVendOnceAsync(CancellationToken ct)
    {
        if (_paymentProvider is null || !_saleUnsettled)
        {
            return;
        }

        // The check and the claim happen under one lock, so two callers arriving together cannot
        // both reach ConfirmVendAsync.
        lock (_vendGate)
        {
            if (_vendConfirmed || _vendConfirming)
            {
                return;
            }
            _vendConfirming = true;
        }

        bool confirmed = false;
        bool answered = false;
        try
        {
            confirmed = await _paymentProvider.ConfirmVendAsync(ct);
            // This is set only when the provider returned. If ConfirmVendAsync throws,
            // `_saleUnsettled` stays true, the exception propagates past the fault below, and a
            // later confirm tries again.
            answered = true;
        }
        finally
        {
            lock (_vendGate)
            {
                _vendConfirming = false;
                if (confirmed)
                {
                    _vendConfirmed = true;
                }
            }
            if (confirmed)
            {
                _saleAwaitingCharge = false;
            }
            if (answered)
            {
                // Owned by the sale either way, charged or closed, so retrying it from a
                // later guest would charge them for an activation that never happened.
                _saleUnsettled = false;
            }
        }

        if (!confirmed)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Payment,
                "",
                "The card reader did not confirm the sale. The next confirm step in " +
                "this session will try again."));
        }
    }

    private void EnsureSession()
    {
        // The number is taken once, the moment the first payment goes up, since a guest who reaches
        // a payment they never make would otherwise be handed the next guest's place. A number
        // already taken this visit stays.
        _guestNumber ??= Guests?.Next(Clock());

        if (CurrentSession is not null)
        {
            // Idempotent: approving more than one payment in the same visit is how a profile
            // charges the same guest for more than one thing, and must not produce two sessions.
            return;
        }
        lock (_vendGate)
        {
            _vendConfirmed = false;
        }

        // A booth that reads as Closed when the session begins is treated as print-and-digital for
        // the session's mode.
        if (!_sessionModePinned)
        {
            // Read once, when the session for this guest first begins, so the session's photo count
            // reflects the time of day in effect when the guest started rather than whichever part
            // of the day they happen to finish in.
            BoothMode modeNow = _profile.Activity.ModeAt(Clock());
            SessionMode = EffectiveMode(modeNow == BoothMode.Closed ? BoothMode.PrintAndDigital : modeNow);
            _sessionModePinned = true;
        }

        CurrentSession = new BoothSession(
            Guid.NewGuid(), SessionCode.Generate(8),
            _profile.Id, DateTime.UtcNow);
        SessionStarted?.Invoke(this, CurrentSession);


    }

    /// <summary>
    /// Ends the session: saves the composited strip and the guest's answers to disk, then clears
    /// the session and the guest's number. Does nothing while no session is open.
    /// </summary>
    private async Task EndSessionAsync()
    {
        BoothSession? session = CurrentSession;
        if (session is null)
        {
            return;
        }

        // Only a session that took at least one photo writes any image files.
        if (PhotoCountSoFar() > 0)
        {
            // The image work runs off the calling thread. ConfigureAwait(true) brings
            // HandOverLateAi and the events back to the caller's context.
            await Task.Run(() =>
            {
                SaveSessionImageToDisk(session);
                SaveAnimationToDisk(session);
                SaveOriginalStripToDisk(session);
            }).ConfigureAwait(true);
            HandOverLateAi(session);
        }

        if (_formAnswers.Count > 0)
        {
            SaveAnswersToDisk(session);
        }
        SessionArchive.Invalidate();
        SessionEnded?.Invoke(this, session);
        // CurrentSession is cleared only after SessionEnded has been raised.
        CurrentSession = null;
        _guestNumber = null;

    }

    private void SaveAnswersToDisk(BoothSession session)
    {
        try
        {
            string dir = SessionDirectory(session);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            string json = JsonSerializer.Serialize(_formAnswers, new JsonSerializerOptions { WriteIndented = true });
            // Any answers.json already in the session folder is overwritten.
            File.WriteAllText(Path.Combine(dir, "answers.json"), json);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage,
                "",
                $"Saving the guest's answers failed: {ex.Message}"));
        }
    }

    private string SessionDirectory(BoothSession? session)
    {
        string dir = Path.Combine(CaptureLibrary.Root, _profile.Id);
        if (_profile.FileNaming.SeparateFolderByDate)
        {
            // The date folder follows the session's start in local time. A session started at
            // 23:50 is saved under that day even if it ends after midnight. With no session,
            // today's date is used.
            dir = Path.Combine(dir, (session?.StartedUtc.ToLocalTime() ?? DateTime.Now)
                .ToString("yyyy-MM-dd"));
        }
        // Without a session, this is the profile folder, or the profile's date folder, with no
        // session code added.
        return session is null ? dir : Path.Combine(dir, session.Code);
    }

    /// <summary>
    /// Draws the session's photo strip and writes it next to the session's other artefacts, as
    /// session.jpg, through <see cref="ComposeSessionImage"/>.
    /// </summary>
    private void SaveSessionImageToDisk(BoothSession session)
    {
        try
        {
            string dir = SessionDirectory(session);
            Directory.CreateDirectory(dir);
            // Composing is inside the try, so a failure to draw the strip is reported the same way
            // as a failure to write it.
            File.WriteAllBytes(Path.Combine(dir, "session.jpg"), ComposeSessionImage());
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage,
                "We couldn't save that photo strip.",
                $"Saving the session image to disk failed: {ex.Message}"));
        }
    }

    private void SaveOriginalStripToDisk(BoothSession session)
    {
        // Only worth writing when there is an AI look to have gone with it, either one that has
        // come back or one still being worked on.
        bool aiLook;
        lock (_aiLock)
        {
            // The AI outputs and jobs are read under their own lock.
            aiLook = _aiOutputs.Count > 0 || _aiJobs.Values.Any(j => !j.IsCompleted);
        }
        if (!aiLook || _sessionImageComposer is null)
        {
            return;
        }
        try
        {
            string dir = SessionDirectory(session);
            Directory.CreateDirectory(dir);
            byte[] strip = _sessionImageComposer.Compose(PhotosSoFar(), PrintTokens);
            File.WriteAllBytes(Path.Combine(dir, "session-original.jpg"), strip);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(
                BoothComponent.Storage,
                "",
                $"Saving the original strip failed: {ex.Message}"));
        }
    }

    private IReadOnlyList<byte[]>? AiReferences(AiFilter filter)
    {
        if (filter.ReferenceImages.Count == 0)
        {
            return null;
        }
        var bytes = new List<byte[]>();
        // Blank entries are skipped and at most four are read. For example, six entries with one
        // blank read the first four non-blank ones. Relative paths are taken from the profile's
        // own folder.
        foreach (string reference in filter.ReferenceImages.Where(r => !string.IsNullOrWhiteSpace(r)).Take(4))
        {
            string path = Path.IsPathRooted(reference) || _profile.SourceDirectory is null
                ? reference : Path.Combine(_profile.SourceDirectory, reference);
            try
            {
                bytes.Add(File.ReadAllBytes(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorOccurred?.Invoke(this, new BoothFault(
                    BoothComponent.Storage,
                    "",
                    $"AI look '{filter.Name}': reference picture '{reference}' could not be read ({ex.Message}). " +
                    "Sent without it."));
            }
        }
        // This is null only when no references are configured. When every read fails, an empty
        // list comes back.
        return bytes;
    }
}
