/*
 * RunActionAsync carries out one booth action from a screen's action list. It returns true to go
 * on to the next action and false to stop the walk. It first reads and clears the one-shot branch
 * flag, passes over step markers and actions whose condition does not hold, and then switches on
 * the action type: recording and sound, payment, looks, capture, printing, guest prompts,
 * delivery, choice of capture kind, and the full reset back to idle. Many cases save CurrentWalk,
 * or Visit and CurrentScreen, before an await and stop if the value changed meanwhile, so a walk
 * that has been replaced does not act on stale state. RecordOneAsync records one video clip for
 * the capture case, moves it into the session folder and keeps its poster frame as the session's
 * photo. Both methods share per-visit fields with the rest of the partial class, such as
 * _approvalsThisVisit, _discountArmed, _deliveryInFlight and _returningToIdle.
 */
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

public sealed partial class BoothStateMachine
{
    /// <summary>
    /// Returns false when the walk must stop here: payments are held, a payment or print cannot go
    /// ahead, the guest dismissed or failed a prompt, this action moved to another screen itself,
    /// or the walk changed during an await. A case that only reports a problem through
    /// ErrorOccurred and then breaks still returns true.
    /// </summary>
    private async Task<bool> RunActionAsync(BoothAction action, CancellationToken ct)
    {
        // _nextStepInBranch is read and cleared first, whatever this action's
        // own condition says, so it applies to the next action only.
        bool conditional = _nextStepInBranch || action.When != null;
        _nextStepInBranch = false;

        // Markers do no work of their own. This check comes after the branch flag has already been
        // cleared.
        if (StepBlocks.IsMarker(action.Type))
        {
            return true;
        }

        // A condition that did not match skips this action and carries on.
        if (!Holds(action.When))
        {
            return true;
        }

        // Each case that ends with break falls through to the final return true, so the walk goes
        // on with the next action.
        switch (action.Type)
        {
            // ------------------------------------------------------------
            // Acts that need nothing from the guest.
            // ------------------------------------------------------------
            case ActionType.StartRecording:
                StartSessionRecording();
                break;
            case ActionType.StopRecording:
                await StopSessionRecordingAsync();
                break;
            case ActionType.UploadSessionVideo:
                await UploadSessionVideoAsync();
                break;
            case ActionType.AskForDiscountCode:
                // The discount prompt's own result decides whether the walk goes on.
                return await AskForDiscountCodeAsync(ct);

            case ActionType.PlaySound:
                PlaySound(action);
                break;
            case ActionType.StopSound:
                StopSound();
                break;
            case ActionType.RecordAudio:
                StartAudioRecording(action);
                break;
            case ActionType.StopAudioRecording:
                await StopAudioRecordingAsync();
                break;

            case ActionType.GoToScreen:
                // A blank target is ignored and the walk stays on this screen.
                if (!string.IsNullOrWhiteSpace(action.Target))
                {
                    // Unlike the offline, number and payment moves below, this move ends in break,
                    // so the method still returns true after changing screen.
                    await GoToScreenAsync(action.Target, ct);
                }
                break;

            // ------------------------------------------------------------
            // Money.
            // ------------------------------------------------------------
            case ActionType.BeginPaymentSession:
                // While payments are held, the walk stops here without charging anyone or moving
                // anywhere.
                if (PaymentsHeld)
                {
                    return false;
                }
                // A screen that is skipped when the internet is down sends the
                // guest on to its replacement screen without asking for a card.
                if (ScreenGraph.SkipsWhenOffline(_profile, CurrentScreen))
                {
                    string? fallback = ScreenGraph.OfflineSkipTargetOf(_profile, CurrentScreen);
                    // The offline skip needs both a named fallback screen and a dead connection at
                    // this moment. Otherwise the normal payment path runs, even on a screen that
                    // is marked to be skipped when offline.
                    if (fallback != null && InternetDownNow())
                    {
                        MoveReason = "the internet went down before the guest paid on " +
                            ScreenName(CurrentScreen) + ", so it was skipped";
                        await GoToScreenAsync(fallback, ct);
                        return false;
                    }
                }
                if (!_profile.PaymentOptions.Enabled)
                {
                    // Paying is switched off for this whole booth: a free
                    // session, leaving for the approval screen if one is named.
                    EnsureSession();
                    if (CurrentScreen.OnPaymentApprovedScreenId is { } approvedScreenId)
                    {
                        MoveReason = "charging is off, so the payment request was skipped";
                        await GoToScreenAsync(approvedScreenId, ct);
                    }
                    break;
                }
                // A second payment in the same visit keeps the session's mode.
                bool againThisSession = _approvalsThisVisit > 0;
                // On the first payment of a visit (_approvalsThisVisit is 0), the mode comes from
                // the activity schedule at Clock(). Later payments reuse SessionMode, so a
                // schedule change in the middle of a visit does not switch the mode.
                BoothMode mode = againThisSession ? SessionMode : _profile.Activity.ModeAt(Clock());
                PaymentQuote quote = PaymentQuotes.For(action, _profile, mode,
                    againThisSession, SelectedCapture, ValueOf);
                decimal? price = quote.Amount;
                string? problem = quote.Problem;
                string? priceSource = quote.PricedFrom;
                // The pattern only matches a non-null amount, so a null Amount keeps whatever
                // Problem the quote gave. For example, Amount 0 becomes null, and the $0.00
                // message is used only if the quote had no problem of its own (??=).
                if (price is <= 0m)
                {
                    // Zero is not a price — it is nothing to charge.
                    price = null;
                    problem ??= "Its price is $0.00, and a card reader cannot be asked for nothing.";
                }
                // Missing a card reader or a price stops the walk.
                if (_paymentProvider == null || price is null)
                {
                    // A missing reader takes precedence in the message. After that comes the
                    // quote's problem if it has one, and otherwise a missing price for the
                    // selected capture kind.
                    ErrorOccurred?.Invoke(this, new BoothFault(
                        BoothComponent.Payment, "Card payment is unavailable right now.",
                        _paymentProvider == null
                            ? $"'{CurrentScreen.Id}' asks for payment, but no card reader is set up. " +
                              "Choose one under Payment, or turn charging off."
                            : problem is not null
                                ? $"'{CurrentScreen.Id}' asks for payment, but its price could not be worked out. {problem}"
                                : $"'{CurrentScreen.Id}' asks for payment, but no price is set for " +
                                  $"{CaptureModes.NameOf(SelectedCapture)} sessions. Set one under Payment."));
                    return false;
                }
                // price cannot be null here after the check above, so this always binds booked.
                if (price is decimal booked)
                {
                    // Only the first payment of the visit pins the session mode. A repeat payment
                    // leaves SessionMode as it was.
                    if (!againThisSession)
                    {
                        SessionMode = EffectiveMode(mode);
                        _sessionModePinned = true;
                    }
                    // The discount is worked from the full price when the quote gives one. For
                    // example, Price 10 and a code giving 8 arm the discount (no free pass, the
                    // price changed, _discount set), and DiscountApplied reports 10 and 8.
                    decimal fullPrice = quote.Price ?? booked;
                    decimal discounted = DiscountedPrice(action, fullPrice);
                    _discountArmed = !_freePass && discounted != fullPrice && _discount != null;
                    if (_discountArmed)
                    {
                        DiscountApplied?.Invoke(this, new DiscountApplied(
                            DiscountCodeRules.Normalize(_discount!.Code), fullPrice, discounted));
                    }
                    // A price discounted to zero or less is approved without a charge. The reason
                    // given is BypassReason for a free pass, or otherwise the normalized code. The
                    // discount's payment is marked as gone through only when the discount was
                    // armed.
                    if (discounted <= 0m)
                    {
                        if (_discountArmed)
                        {
                            DiscountPaymentWentThrough();
                        }
                        await ApproveWithoutChargeAsync(CurrentScreen,
                            _freePass ? BypassReason
                                      : "the discount code " +
                                        $"{DiscountCodeRules.Normalize(_discount?.Code)} made it free",
                            ct);
                    }
                    else
                    {
                        // From here on, price is the discounted amount that is actually asked for.
                        // _laterPaymentArmed records whether this is a repeat payment within the
                        // visit.
                        price = discounted;
                        _laterPaymentArmed = againThisSession;
                        try
                        {
                            // AskedAmount is set only once the amount is
                            // known to be positive.
                            AskedAmount = price;
                            _armedPriceFrom = priceSource;
                            ValuesChanged?.Invoke(this, EventArgs.Empty);
                            PaymentRequested?.Invoke(this, price.Value);
                            await BeginPaymentSessionAsync(price.Value, CurrentScreen, ct);
                        }
                        catch (Exception ex)
                        {
                            // On failure the asked amount and price source are cleared again and
                            // listeners are told. The case then breaks, so the walk goes on after
                            // the error is reported.
                            AskedAmount = null;
                            _armedPriceFrom = null;
                            ValuesChanged?.Invoke(this, EventArgs.Empty);
                            ErrorOccurred?.Invoke(this, new BoothFault(
                                BoothComponent.Payment,
                                "Card payment is unavailable right now.",
                                $"Opening a payment session failed: {ex.Message}"));
                        }
                    }
                }
                break;

            case ActionType.ConfirmVend:
                // With no reader configured, a vend confirmation does nothing. A failure is
                // reported with an empty guest-facing message.
                if (_paymentProvider != null)
                {
                    try
                    {
                        await ConfirmVendOnceAsync(ct);
                    }
                    catch (Exception ex)
                    {
                        ErrorOccurred?.Invoke(this, new BoothFault(
                            BoothComponent.Payment, "",
                            $"Confirming the vend failed: {ex.Message}"));
                    }
                }
                break;

            case ActionType.CloseSession:
                // The text passed here is the reason recorded for withdrawing the payment.
                await WithdrawAllPaymentAsync("a Close the payment session action", ct);
                break;

            // ------------------------------------------------------------
            // Looks.
            // ------------------------------------------------------------
            case ActionType.SelectFilter:
                // A null target clears the filter, and the event carries the same value.
                SelectedFilterId = action.Target;
                FilterSelected?.Invoke(this, SelectedFilterId);
                break;
            case ActionType.ShowOverlay:
                // A target that names no overlay on this screen is reported and
                // clears the overlay.
                string? overlayId = string.IsNullOrWhiteSpace(action.Target) ? null : action.Target;
                // The overlay id must exactly match one of the current screen's overlays. Other
                // screens' overlays do not count.
                if (overlayId is not null && !CurrentScreen.Overlays.Any(o => o.Id == overlayId))
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                        $"A button on '{CurrentScreen.Id}' shows asset overlay '{overlayId}', " +
                        "which that screen does not have."));
                    overlayId = null;
                }
                CurrentOverlayId = overlayId;
                OverlayChanged?.Invoke(this, overlayId);
                break;

            case ActionType.Wait:
                // The wait is held between 0 and 60 seconds: WaitMs -5 waits 0 ms, and 90,000
                // waits 60,000 ms. Cancelling ct throws out of the method instead of returning.
                await Task.Delay(Math.Clamp(action.WaitMs, 0, 60_000), ct);
                break;

            case ActionType.SelectStripDesign:
                SelectedStripDesignId = action.Target;
                // The composed image and animation are dropped so that neither is reused with the
                // design that came before.
                _composedSessionImage = null;
                _composedAnimation = null;
                RestartAiIfFilterChanged();
                break;

            case ActionType.SelectAiFilter:
                // An empty target clears the AI filter. A name this profile
                // does not have is reported and changes nothing.
                string? aiFilter = string.IsNullOrWhiteSpace(action.Target) ? null : action.Target;
                // An unknown AI filter is reported and leaves SelectedAiFilterId unchanged. A
                // known filter while AI is not ready is reported but still selected.
                if (aiFilter is not null && _profile.FindAiFilter(aiFilter) == null)
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                        $"A button on '{CurrentScreen.Id}' picks the AI filter '{aiFilter}', " +
                        "which is not in this profile."));
                }
                else
                {
                    if (aiFilter is not null && !AiReady)
                    {
                        ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                            $"A button on '{CurrentScreen.Id}' picks the AI filter '{aiFilter}', but AI Setup " +
                            "is off or has no key, so photos will not be transformed."));
                    }
                    SelectedAiFilterId = aiFilter;
                    AiFilterSelected?.Invoke(this, aiFilter);
                    RestartAiIfFilterChanged();
                }
                break;

            case ActionType.WaitForAi:
                // A walk that moved on while waiting ends here.
                int aiWalk = CurrentWalk;
                await AwaitAiAsync(ct);
                if (aiWalk != CurrentWalk)
                {
                    return false;
                }
                break;

            case ActionType.RetakePhotos:
                // A retake that cannot begin stops the walk, and only a successful one is counted
                // for the visit.
                if (!BeginRetake(action))
                {
                    return false;
                }
                _retakesThisVisit++;
                break;

            // ------------------------------------------------------------
            // Taking the pictures.
            // ------------------------------------------------------------
            case ActionType.StartCountdown:
                // The countdown runs only while shots are still wanted. The first-shot delay is
                // used for the very first photo or the first shot of a retake; every other shot
                // uses the between-shots delay.
                if (ShotsOutstanding(WantedShots) > 0)
                {
                    int delay = PhotoCountSoFar() == 0 || IsFirstShotOfRetake
                        ? CurrentCapture.DelayBeforeFirstMs
                        : CurrentCapture.DelayBetweenMs;
                    await RunCountdownAsync(delay, ct);
                }
                break;

            case ActionType.TriggerCapture:
                // With no camera or no outstanding shots, nothing is captured and the walk goes
                // on.
                if (_cameraProvider != null && ShotsOutstanding(WantedShots) > 0)
                {
                    if (CaptureModes.IsVideo(SelectedCapture))
                    {
                        await RecordOneAsync(ct);
                    }
                    else
                    {
                        // A burst takes every outstanding shot after one countdown.
                        int burst = CurrentCapture.CaptureMode == CaptureMode.OneCountdownThenBurst
                            ? ShotsOutstanding(WantedShots)
                            : 1;
                        for (int frame = 0; frame < burst; frame++)
                        {
                            if (frame > 0)
                            {
                                // The pause between burst frames never goes below
                                // MaxImmediateAdvances, even when BurstIntervalMs is smaller.
                                await Task.Delay(Math.Max(MaxImmediateAdvances, CurrentCapture.BurstIntervalMs), ct);
                            }
                            await CaptureOneAsync(
                                burst == 1 || frame == burst - 1, ct);
                        }
                        // Only the stills path prepares sending early; the video path above does
                        // not.
                        PrepareSendEarly();
                    }
                }
                break;

            // ------------------------------------------------------------
            // Paper.
            // ------------------------------------------------------------
            case ActionType.TriggerPrint:
                if (!NothingWillPrint)
                {
                    // A count given on the action is set before the print is
                    // asked for; "{name}" reads it from a saved value.
                    string? count = action.Value?.Trim();
                    if (count is { Length: > 0 })
                    {
                        // For example, "{copies}" passes the cleaned name "copies", while a plain
                        // "3" passes an empty name. The trimmed text is passed in both cases.
                        SetPrintAmount(
                            count.StartsWith('{') && count.EndsWith('}')
                                ? SessionValueCatalog.CleanName(count[1..^1])
                                : "", count, action.PrintUnit);
                    }
                    // A print that does not go ahead stops the walk.
                    if (!await PrintNowAsync(action.Target, confirmFirst: true, ct))
                    {
                        return false;
                    }
                }
                break;

            case ActionType.SubmitForm:
                // A screen without a form is reported and the walk goes on. With no submit handler
                // set, nothing is done.
                if (CurrentScreen.Form == null)
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                        $"A button on '{CurrentScreen.Id}' submits a form, but this screen has none."));
                }
                else if (FormSubmitHandler != null)
                {
                    // What the price rested on before the guest answered.
                    string answeredBefore = ArmedPriceSource;
                    if (!await FormSubmitHandler(ct))
                    {
                        return false;
                    }
                    // If the guest's answers changed what the price rests on, this call compares
                    // the new source with the one saved before.
                    await WithdrawIfPriceSourceChangedAsync(answeredBefore, ct);
                }
                break;

            // ------------------------------------------------------------
            // Values the guest gives, and the choices taken from them.
            // ------------------------------------------------------------
            case ActionType.AskToConfirm:
                if (NumberPromptHandler != null)
                {
                    // A copy, so forcing Confirm on cannot reach the profile.
                    NumberPrompt question = (action.Number ?? new NumberPrompt()).Clone();
                    question.Confirm = true;
                    question.Minimum = question.Start = question.Maximum = 1;
                    question.Routes.Clear();
                    int walk = CurrentWalk;
                    int? answer;
                    try
                    {
                        answer = await NumberPromptHandler(question, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is passed on to the caller; any other failure is reported
                        // and stops the walk.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                            $"Asking the guest to confirm failed: {ex.Message}"));
                        return false;
                    }
                    // A dismissed question, or a walk that changed while the guest was deciding,
                    // stops the walk.
                    if (answer is null || walk != CurrentWalk)
                    {
                        return false;
                    }
                }
                break;

            case ActionType.AskForNumber:
                NumberPrompt prompt = AsOffered(action.Number ?? new NumberPrompt());
                // A print-count question is skipped entirely when nothing will print, and the walk
                // goes on.
                if (prompt.Meaning != NumberMeaning.PrintCount || !NothingWillPrint)
                {
                    // PrintsLeft of null does not match 0, so an unlimited count lets the question
                    // through; exactly 0 left stops the walk.
                    if (prompt.Meaning == NumberMeaning.PrintCount &&
                        PrintsLeft is 0)
                    {
                        return false;
                    }
                    // Read the price's source before the question is asked.
                    string pricedBefore = ArmedPriceSource;
                    int walk = CurrentWalk;
                    int? chosen;
                    if (NumberPromptHandler is null)
                    {
                        // With no handler to ask the guest, the prompt's safe starting value is
                        // taken as the answer.
                        chosen = prompt.SafeStart();
                    }
                    else
                    {
                        try { chosen = await NumberPromptHandler(prompt, ct); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                                $"Asking the guest for a number failed: {ex.Message}"));
                            return false;
                        }
                    }
                    // null: not answered.
                    if (chosen is null)
                    {
                        return false;
                    }
                    if (walk != CurrentWalk)
                    {
                        return false;
                    }
                    // The answer is snapped to what the prompt allows before it is kept, checked
                    // against the saved price source, announced, and used to choose a route.
                    int number = prompt.Snap(chosen.Value);
                    KeepNumber(prompt, number);
                    await WithdrawIfPriceSourceChangedAsync(pricedBefore, ct);
                    NumberChosen?.Invoke(this, number);
                    // A route for the chosen number moves to that screen and stops this walk. With
                    // no route, the walk goes on.
                    if (prompt.RouteFor(number) is { } next)
                    {
                        MoveReason = $"the guest picked {number}";
                        await GoToScreenAsync(next, ct);
                        return false;
                    }
                }
                break;

            case ActionType.SaveValue:
                // A name that cleans to nothing skips the save. A missing value is saved as an
                // empty string, and any other value is trimmed.
                if (SessionValueCatalog.CleanName(action.Target) is { Length: > 0 } valueName)
                {
                    await SaveValueAsync(valueName, action.Value?.Trim() ?? "", ct);
                }
                break;

            case ActionType.SetPrintAmount:
                // Unlike TriggerPrint, the value is passed here untrimmed, and a blank target
                // still calls SetPrintAmount with its cleaned name.
                SetPrintAmount(
                    SessionValueCatalog.CleanName(action.Target),
                    action.Value, action.PrintUnit);
                break;

            case ActionType.ChoosePrintCount:
                if (!NothingWillPrint)
                {
                    // With no copies handler, the print runs with the count already set and asks
                    // for confirmation first.
                    if (PrintCountHandler == null)
                    {
                        // No choice to offer: print as set.
                        if (!await PrintNowAsync(action.Target, confirmFirst: true, ct))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (PrintsLeft is 0)
                        {
                            return false;
                        }
                        // For example, MaxCopies 5 with 3 prints left gives a maximum of 3, and
                        // Copies 4 is then preselected as 3. MaxCopies 0 still allows 1, and
                        // Copies 0 preselects 1. An unlimited PrintsLeft leaves the ceiling alone.
                        int ceiling = Math.Max(1, _profile.PrintOptions.MaxCopies);
                        // No more copies than prints left.
                        int maximum = Math.Min(ceiling, PrintsLeft ?? int.MaxValue);
                        int preselected = Math.Clamp(
                            Math.Max(1, _profile.PrintOptions.Copies), 1, maximum);
                        int? chosen = await PrintCountHandler(maximum, preselected, ct);
                        // A null answer or anything below 1 counts as dismissed.
                        if (chosen is not { } copies || copies < 1)
                        {
                            // Dismissed.
                            return false;
                        }
                        RequestedCopies = Math.Min(copies, maximum);
                        // The guest answered the copies question; a count from an
                        // earlier print's button must not outlive it.
                        _printAmount = null;
                        // No further confirmation is asked for, because the guest has just chosen
                        // the count.
                        if (!await PrintNowAsync(action.Target, confirmFirst: false, ct))
                        {
                            return false;
                        }
                    }
                }
                break;

            case ActionType.TriggerDelivery:
                // A null target passes this check. With no channel, nothing is sent below and the
                // walk goes on.
                if (action.Target != null && !_deliveryProviders.ContainsKey(action.Target))
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(
                        BoothComponent.Delivery,
                        "That option isn't set up on this booth. Please try another.",
                        $"Delivery channel '{action.Target}' has not been told which service to use. " +
                        "Check its settings under Delivery."));
                    return false;
                }

                // The guest's own address is taken before anything is sent.
                if (conditional && RecipientHandler is { } askForReply &&
                    action.Target is { } replyChannel &&
                    (replyChannel.Equals("Sms", StringComparison.OrdinalIgnoreCase) ||
                     replyChannel.Equals("Email", StringComparison.OrdinalIgnoreCase)))
                {
                    // A visit may end while the guest is typing; an answer that
                    // arrives after that is dropped.
                    Screen askedOn = CurrentScreen;
                    // The reply address is asked only for a conditional action, only when a
                    // recipient handler exists, and only for Sms or Email in any letter case. A
                    // blank answer, a replaced screen (compared by reference) or a changed Visit
                    // stops the walk; Visit changes when ReturnToIdle runs.
                    int askedVisit = Visit;
                    string? typed = await askForReply(replyChannel, ct);
                    if (string.IsNullOrWhiteSpace(typed) ||
                        !ReferenceEquals(CurrentScreen, askedOn) || Visit != askedVisit)
                    {
                        return false;
                    }
                    SetDeliveryRecipient(typed.Trim());
                }

                // Session video goes its own way and returns its sender's result. It has no
                // photo-count check and no in-flight guard here.
                if (action.Send == DeliveryContent.SessionVideo)
                {
                    if (action.Target is { } videoChannel &&
                        _deliveryProviders.TryGetValue(videoChannel, out var videoProvider))
                    {
                        return await SendSessionVideoAsync(videoChannel, videoProvider, ct);
                    }
                }
                else if (action.Target is { } channel
                         && _deliveryProviders.TryGetValue(channel, out var deliveryProvider)
                         && PhotoCountSoFar() > 0)
                {
                    // At most one delivery at a time.
                    if (Interlocked.CompareExchange(ref _deliveryInFlight, 1, 0) != 0)
                    {
                        // CompareExchange sets the flag only when it is 0. A second delivery while
                        // one is running stops the walk without sending, and it never reaches the
                        // finally, so only the owner clears the flag.
                        return false;
                    }
                    int walkId = CurrentWalk;
                    try
                    {
                        // AI work is awaited first, and the walk is checked again because it may
                        // have been replaced during that wait.
                        await AwaitAiAsync(ct);
                        if (walkId != CurrentWalk)
                        {
                            return false;
                        }
                        // The payload is built on the thread pool. A missing recipient is sent as
                        // an empty string.
                        byte[] bytes = await Task.Run(() => DeliveryPayload(action.Send), ct);
                        await deliveryProvider.SendAsync(DeliveryRecipient ?? "", bytes, ct);
                        DeliveryTriggered?.Invoke(this, channel);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates, and the finally still releases the in-flight
                        // flag.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ErrorOccurred?.Invoke(this, new BoothFault(
                            BoothComponent.Delivery,
                            "We couldn't send that photo. Please try another option.",
                            $"Delivery via '{channel}' failed: {ex.Message}"));
                        return false;
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _deliveryInFlight, 0);
                    }
                }
                break;

            // ------------------------------------------------------------
            // Decisions the guest makes.
            // ------------------------------------------------------------
            case ActionType.SelectCaptureMode:
                // The parse ignores case, so "gif" matches. A null target fails the parse and is
                // reported, and the walk then goes on.
                if (!Enum.TryParse<SessionKind>(action.Target, ignoreCase: true, out var kind))
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                        $"A button on '{CurrentScreen.Id}' picks a session kind '{action.Target}', " +
                        "which is not one of Stills, Gif, Boomerang or Video."));
                }
                else
                {
                    // A kind that is switched off stops the walk after the error is reported.
                    if (!_profile.CaptureModes.Resolve(kind, _profile.Session).Enabled)
                    {
                        ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage,
                            "That option isn't available on this booth. Please pick another.",
                            $"A button on '{CurrentScreen.Id}' offers {CaptureModes.NameOf(kind)}, which is off under Session."));
                        return false;
                    }
                    // Picking the same kind again after photos were taken passes this check; only
                    // a real change is refused.
                    if (kind != SelectedCapture && PhotoCountSoFar() > 0)
                    {
                        // A kind change after pictures were taken is refused.
                        ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                            $"A button on '{CurrentScreen.Id}' switches this session to {CaptureModes.NameOf(kind)} " +
                            $"after it has already been taken as {CaptureModes.NameOf(SelectedCapture)}. " +
                            "Offer the choice before the capture screen."));
                        return false;
                    }
                    // A running session recording is stopped before a video kind is taken up.
                    if (CaptureModes.IsVideo(kind) && IsSessionRecording)
                    {
                        await StopSessionRecordingAsync();
                    }
                    _pickedCapture = kind;
                    _composedSessionImage = null;
                    _composedAnimation = null;
                    CaptureKindSelected?.Invoke(this, kind);
                    // ValuesChanged is raised here only when JalleDorFeatures is set.
                    if (JalleDorFeatures)
                    {
                        ValuesChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                break;

            case ActionType.ReturnToIdle:
            {
                // One at a time: a second caller returns without resetting.
                if (Interlocked.Exchange(ref _returningToIdle, 1) == 1)
                {
                    return false;
                }
                try
                {
                NextWalk();
                // A sale still awaiting its charge is confirmed when the
                // session produced something.
                if (_saleAwaitingCharge && (PhotoCountSoFar() > 0 || _recordedVideoPath != null))
                {
                    try
                    {
                        await ConfirmVendOnceAsync(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Payment,
                            "", $"Charging the card at the end of the session failed: {ex.Message}"));
                    }
                }
                // The pending-sale flag is cleared whether or not the confirmation succeeded.
                _saleAwaitingCharge = false;
                await WithdrawPaymentAsync("returning to the start", ct);
                await EndSessionRecordingAsync();
                await EndSoundAsync();
                await EndSessionAsync();
                ForgetPhotos();
                ForgetAi();
                _composedSessionImage = null;
                _composedAnimation = null;
                _recordedVideoPath = null;
                _recordedVideoBytes = null;
                // The mode goes back to the default print-and-digital mode and is unpinned, so the
                // next visit's first payment sets it afresh.
                SessionMode = EffectiveMode(BoothMode.PrintAndDigital);
                _sessionModePinned = false;
                _approvalsThisVisit = 0;
                _retakesThisVisit = 0;
                _printsThisVisit = 0;
                _laterPaymentArmed = false;
                ForgetInterruption();
                // No choice carries into the next guest.
                SelectedFilterId = null;
                FilterSelected?.Invoke(this, null);
                SelectedAiFilterId = null;
                AiFilterSelected?.Invoke(this, null);
                SelectedStripDesignId = null;
                DeliveryRecipient = null;
                _formAnswers.Clear();
                // Raising Visit makes any reply address still being typed from the old visit be
                // dropped by the TriggerDelivery check.
                Visit++;
                ForgetSavedValues();
                ForgetDiscount();
                _pickedCapture = null;
                IsFirstShotOfRetake = false;
                }
                finally
                {
                    // The guard is released even if a step above throws, and before the screen
                    // change below, so the screen change runs outside the guard.
                    Volatile.Write(ref _returningToIdle, 0);
                }
                // A status screen, when configured, is shown instead of the start.
                if (_statusScreen is { } status)
                {
                    CurrentScreen = status;
                    CurrentOverlayId = status.DefaultOverlayId;
                    RaiseScreenChanged(status);
                }
                else
                {
                // If the named start screen is missing, the first screen of the profile is used. A
                // profile with no screens only reports the error and leaves the current screen as
                // it is.
                var start = _profile.FindScreen(_profile.StartScreenId)
                            ?? _profile.Screens.FirstOrDefault();
                if (start == null)
                {
                    ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                        "This profile has no screens to return to."));
                }
                else
                {
                    if (_profile.FindScreen(_profile.StartScreenId) == null)
                    {
                        ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Storage, "",
                            $"The start screen '{_profile.StartScreenId}' is not in this profile, " +
                            $"so the booth returned to '{start.Id}' instead. Choose the start screen under Screens."));
                    }
                    await EnterScreenAsync(start, ct);
                }
                }
                break;
            }
        }
        // Any case that reached break lands here, so the walk goes on with the next action.
        return true;
    }

    /// <summary>
    /// Records one clip. It needs a video recorder, holds the length within the profile limits,
    /// sweeps stale partial files, and reports progress ticks that always end with a Finished tick.
    /// A take that comes back after the walk changed is deleted. Otherwise it is moved into the
    /// session folder, and its poster is placed as a photo, replacing the slot when retaking.
    /// </summary>
    private async Task RecordOneAsync(CancellationToken ct)
    {
        if (_videoRecorder == null)
        {
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Camera, "Video isn't available on this booth right now.",
                "A video session reached the capture screen, but this booth has no video recorder."));
            return;
        }

        CaptureModeSettings capture = CurrentCapture;
        // The clip length is held between ProfileLimits.ClipSeconds.Min and Max before it becomes
        // a TimeSpan for the progress ticks.
        int seconds = (int)Math.Clamp(capture.ClipSeconds,
            ProfileLimits.ClipSeconds.Min, ProfileLimits.ClipSeconds.Max);
        TimeSpan length = TimeSpan.FromSeconds(seconds);

        // The walk is saved before recording so a late take can be recognized afterwards.
        int walkId = CurrentWalk;
        try
        {
            // Partial files older than a day are torn writes and are swept.
            string scratch = Path.Combine(Path.GetTempPath(), "GalnoRel-recording");
            Directory.CreateDirectory(scratch);
            foreach (string torn in Directory.EnumerateFiles(scratch, "*.partial"))
            {
                try
                {
                    // Only .partial files whose last write was more than a day ago (UTC) are
                    // deleted. A file that cannot be deleted is left for a later sweep.
                    if (File.GetLastWriteTimeUtc(torn) < DateTime.UtcNow.AddDays(-1))
                    {
                        File.Delete(torn);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Still held by the writer, or already gone: not this sweep's.
                }
            }
            // Each take writes to a fresh name made from a GUID in "N" form, ending in
            // .mp4.partial. The watermark flag is on only when a watermarker exists and is active.
            var request = new VideoRecordingRequest(
                Path.Combine(scratch, Guid.NewGuid().ToString("N") + ".mp4.partial"),
                seconds,
                capture.VideoWidth,
                capture.VideoFps,
                capture.RecordSound,
                FramingNow,
                AdjustmentsNow,
                SelectedFilterId,
                _watermarker != null && _watermarker.IsActive,
                default,
                null,
                VideoShape.Landscape,
                null,
                _profile.CustomFilters);

            // A zero tick is sent first so the progress display shows before any frames arrive.
            RecordingProgressed?.Invoke(this, new RecordingTick(TimeSpan.Zero, length, Finished: false));

            RecordedVideo clip;
            try
            {
                clip = await _videoRecorder.RecordAsync(
                    request,
                    elapsed => RecordingProgressed?.Invoke(this,
                        new RecordingTick(elapsed, length, Finished: false)),
                    ct);
            }
            finally
            {
                // The progress display is taken down on every path.
                RecordingProgressed?.Invoke(this, new RecordingTick(length, length, Finished: true));
            }

            // A take that arrives after the walk has ended is a file nobody
            // will ever place.
            if (walkId != CurrentWalk)
            {
                // A file that is already gone, or cannot be deleted, is ignored, and the method
                // returns without placing anything.
                try { File.Delete(clip.Path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Already gone: nothing left to clean up.
                }
                return;
            }

            EnsureSession();
            string videoDirectory = SessionDirectory(CurrentSession);
            Directory.CreateDirectory(videoDirectory);
            string videoPath = Path.Combine(videoDirectory, "session.mp4");
            // The clip is always stored as session.mp4 with overwrite, so a later take in the same
            // session replaces the earlier file. Any cached bytes belonged to the old file and are
            // dropped.
            File.Move(clip.Path, videoPath, overwrite: true);
            _recordedVideoPath = videoPath;
            _recordedVideoBytes = null;
            // The poster is kept as the session's photo; a retake replaces
            // the photo in the same slot.
            bool retaking = IsRetaking;
            // IsRetaking is read before PlacePhoto runs. When retaking, the slot's earlier path is
            // handed to SavePhotoToDisk and the earlier photo is discarded.
            int slot = PlacePhoto(clip.PosterJpeg);
            string? previous = retaking ? PathOfSlot(slot) : null;
            if (retaking)
            {
                DiscardPhotoAt(slot);
                IsFirstShotOfRetake = false;
            }
            string? path = SavePhotoToDisk(clip.PosterJpeg, previous);
            if (path != null)
            {
                lock (_aiLock)
                {
                    // The saved path is recorded under _aiLock and only when saving returned a
                    // path.
                    _photoPaths[slot] = path;
                }
            }
            PhotoCaptured?.Invoke(this, clip.PosterJpeg); // The poster the guest sees.
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; any other failure is reported as a camera
            // fault, and the method returns normally.
            throw;
        }
        catch (Exception ex)
        {
            // A fault here must not strand the walk.
            ErrorOccurred?.Invoke(this, new BoothFault(BoothComponent.Camera, "The camera isn't responding right now.", $"Video recording failed: {ex.Message}"));
        }
    }
}
