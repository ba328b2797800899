/*
 * Guest prompts and session bookkeeping for the booth window. Number prompts use an in-window
 * overlay: RequestNumberAsync stores a TaskCompletionSource in _pendingNumber, and the picker
 * buttons complete it. Only one number prompt can be open at a time, and ShowQrPopup reuses the
 * same overlay without awaiting anything. Text entry runs in modal TouchKeyboardWindow panels
 * through ShowPanel, which records open counts and close times for JustClosedAPanel. A
 * SessionRecord is created in OnSessionStarted, refreshed by the payment and print handlers
 * through PersistSession, and finalized, cached and queued for the cloud in OnSessionEnded.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;
using WpfApplication = System.Windows.Application;
using WpfImage = System.Windows.Controls.Image;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace GalnoRel.App;

public partial class MainWindow
{
    internal string ProfileDirectory => _profile.SourceDirectory;

    /// <summary>
    /// Builds a confirm-only prompt whose range is 1..1, so confirming always yields 1 and HasValue
    /// means yes. Cancel, or cancellation of ct, yields null and therefore false. Because
    /// TimeoutSeconds is at least 1 here, the explicit timeout always wins in RequestNumberAsync,
    /// and the screen idle time is never borrowed.
    /// </summary>
    private async Task<bool> RequestPrintConfirmationAsync(int timeoutSeconds, CancellationToken ct)
    {
        PrintOptions options = _profile.PrintOptions;
        NumberPrompt prompt = new()
        {
            Confirm = true,
            Minimum = 1,
            Maximum = 1,
            Title = string.IsNullOrWhiteSpace(options.ConfirmTitle) ? "Print your photo?" : options.ConfirmTitle,
            Subtitle = options.ConfirmSubtitle,
            ConfirmText = string.IsNullOrWhiteSpace(options.ConfirmYesText) ? "Yes, print" : options.ConfirmYesText,
            CancelText = string.IsNullOrWhiteSpace(options.ConfirmNoText) ? "Cancel" : options.ConfirmNoText,
            TimeoutSeconds = Math.Max(1, timeoutSeconds)
        };
        int? answer = await RequestNumberAsync(prompt, ct, "Confirm print");
        return answer.HasValue;
    }

    /// <summary>
    /// Runs the modal keyboard on the dispatcher thread. The result is null when the panel does not
    /// close with a true result or the text is blank; otherwise it is the trimmed text.
    /// </summary>
    private Task<string?> RequestDiscountCodeAsync(CancellationToken ct)
    {
        return Dispatcher.InvokeAsync(delegate
        {
            TouchKeyboardWindow keyboard = GuestKeyboard("Enter your discount code", TouchKeyboardMode.Text);
            return (!ShowPanel(keyboard) || string.IsNullOrWhiteSpace(keyboard.Result)) ? null : keyboard.Result.Trim();
        }).Task;
    }

    /// <summary>
    /// A channel of "Sms" in any letter case opens the numeric keyboard with the phone country and
    /// repost checkbox. Every other channel opens the email keyboard.
    /// </summary>
    private Task<string?> RequestRecipientAsync(string channel, CancellationToken ct)
    {
        return Dispatcher.InvokeAsync(delegate
        {
            bool phone = channel.Equals("Sms", StringComparison.OrdinalIgnoreCase);
            // The screen and visit are captured before the modal opens, so a repost answer can be
            // tied to the visit in which it was asked.
            Screen askedOn = _stateMachine.CurrentScreen;
            int visit = _stateMachine.Visit;
            TouchKeyboardWindow panel = GuestKeyboard(phone ? "Enter your phone number" : "Enter your email address", phone ? TouchKeyboardMode.Numeric : TouchKeyboardMode.Email);
            if (phone)
            {
                panel.WithPhoneCountry(_profile.Messaging.PhoneCountry).WithRepostCheckbox(_profile.Messaging.Repost);
            }

            if (!ShowPanel(panel) || string.IsNullOrWhiteSpace(panel.Result))
            {
                return null;
            }

            // The repost answer is recorded only when the checkbox produced a value and the guest
            // is still on the same screen object after the panel closes.
            if (panel.RepostAgreed is bool agreed && ReferenceEquals(_stateMachine.CurrentScreen, askedOn))
            {
                RecordRepostAnswer(agreed, visit);
            }

            return panel.Result.Trim();
        }).Task;
    }

    private void RecordRepostAnswer(bool agreed, int askedInVisit)
    {
        // The cloud note is sent only when the state machine accepts the answer for that visit and
        // the answer is yes.
        if (_stateMachine.RecordRepostAnswer(agreed, askedInVisit) && agreed)
        {
            _cloud.Note("repost", RepostCheckbox.MonitorNote(SessionCodeOrNull));
        }
    }

    private async Task<int?> RequestNumberAsync(NumberPrompt prompt, CancellationToken ct)
    {
        // Chooses the popup name from the prompt kind so that confirm prompts and pickers are
        // labelled differently.
        return await RequestNumberAsync(prompt, ct, prompt.Confirm ? "Confirm" : "Number picker");
    }

    private Task<int?> RequestNumberAsync(NumberPrompt prompt, CancellationToken ct, string name)
    {
        return Dispatcher.InvokeAsync<Task<int?>>(async delegate
        {
            // If another number prompt is still pending, this one returns null at once instead of
            // replacing the open overlay.
            if (_pendingNumber is not null)
            {
                return null;
            }

            _numberPrompt = prompt.Clone();
            _numberValue = prompt.Start;
            _numberConfirmed = false;
            // The bounds come from the prompt's offered range. Example: Minimum 1, Maximum 5,
            // HighestOffered 3 gives low 1 and high 3. If HighestOffered is 0, low and high are
            // both 0. Start is used as given and is not clamped here.
            _numberLow = Math.Max(0, Math.Min(prompt.Minimum, prompt.HighestOffered()));
            _numberHigh = Math.Min(prompt.Maximum, Math.Max(_numberLow, prompt.HighestOffered()));
            _popupName = name;
            StyleNumberPicker(prompt);
            RefreshNumberPicker();
            NumberPickerScrim.Visibility = Visibility.Visible;
            // An explicit timeout wins. Otherwise a confirm prompt borrows the screen's idle
            // seconds, but only when the screen has an idle timeout. Every other case passes 0.
            int limit = prompt.TimeoutSeconds > 0
                ? prompt.TimeoutSeconds
                : (prompt.Confirm && _stateMachine.CurrentScreen.IdleTimeoutSeconds is > 0 and var idle
                    ? idle
                    : 0);
            // Starts the popup timer with the limit just computed and picks the labels by prompt
            // kind.
            BeginTimedPopup(limit, prompt.Confirm ? "Print X?" : "Pick X?", prompt.Confirm ? "Cancel" : "Done");
            // RunContinuationsAsynchronously keeps the finally block below from running inline
            // inside the button click that completes the task. Cancelling ct resolves the prompt
            // with null, and the registration is disposed when the delegate ends. Because
            // TrySetResult is used, a second completion, such as a cancel arriving after a
            // confirm, is ignored.
            TaskCompletionSource<int?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
            using CancellationTokenRegistration registration = ct.Register(() => answer.TrySetResult(null));
            _pendingNumber = answer;
            try
            {
                return await answer.Task;
            }
            finally
            {
                // Runs for every outcome, whether confirm, cancel or token cancellation. It clears
                // the pending slot so the next prompt and the Cancel button see no pending number.
                _pendingNumber = null;
                NumberPickerScrim.Visibility = Visibility.Collapsed;
                EndTimedPopup();
                _popupName = null;
            }
        }).Task.Unwrap();
    }

    /// <summary>
    /// Applies the current screen's picker look, using hard-coded fallback colors for any blank or
    /// unparsable value.
    /// </summary>
    private void StyleNumberPicker(NumberPrompt prompt)
    {
        Screen screen = _stateMachine.CurrentScreen;
        NumberPickerLook look = NumberPickerLook.For(screen, _profile.LookAndFeel);
        NumberPickerScrim.Background = BrushFromHex(look.ScrimBackground, "#CC0B0E14");
        NumberPickerPanelFill.Color = ColorFromHex(look.PanelBackground, "#FF232936");
        NumberPickerPanel.BorderBrush = BrushFromHex(look.BorderColor, "#3A4256");
        NumberPickerPanel.BorderThickness = new Thickness(Math.Max(0, look.BorderThickness));
        NumberPickerPanel.CornerRadius = new CornerRadius(Math.Max(0, look.CornerRadius));
        LayoutRegion? box = screen.NumberPickerRegion;
        // With a layout region, the panel is placed absolutely using fractions of RootGrid's size.
        // Example: X 0.25 and Width 0.5 on a grid 1920 wide give a left margin of 480 and a width
        // of 960. Width has a floor of 160 and height a floor of 120.
        if (box is not null)
        {
            LayoutRegion where = ScreenElements.KeptOnScreen(box);
            NumberPickerPanel.HorizontalAlignment = HorizontalAlignment.Left;
            NumberPickerPanel.VerticalAlignment = VerticalAlignment.Top;
            NumberPickerPanel.Width = Math.Max(160, where.Width * RootGrid.ActualWidth);
            NumberPickerPanel.Height = Math.Max(120, where.Height * RootGrid.ActualHeight);
            NumberPickerPanel.Margin = new Thickness(where.X * RootGrid.ActualWidth, where.Y * RootGrid.ActualHeight, 0, 0);
        }
        else
        {
            // Without a region, the panel is centered with a width of at least 280, and a NaN
            // height lets it size to its content.
            NumberPickerPanel.HorizontalAlignment = HorizontalAlignment.Center;
            NumberPickerPanel.VerticalAlignment = VerticalAlignment.Center;
            NumberPickerPanel.Width = Math.Max(280, look.Width);
            NumberPickerPanel.Height = double.NaN;
            NumberPickerPanel.Margin = new Thickness(0);
        }

        System.Windows.Media.FontFamily face = FontFamilyOrDefault(look.Font);
        foreach (Control control in new Control[] { NumberPickerMinus, NumberPickerPlus, NumberPickerConfirm, NumberPickerCancel })
        {
            control.FontFamily = face;
        }

        foreach (TextBlock block in new TextBlock[] { NumberPickerTitle, NumberPickerSubtitle, NumberPickerValue })
        {
            block.FontFamily = face;
        }

        // These visibilities are reset on every call because ShowQrPopup changes them on the same
        // overlay.
        NumberPickerStepper.Visibility = prompt.Confirm ? Visibility.Collapsed : Visibility.Visible;
        PopupQrBorder.Visibility = Visibility.Collapsed;
        NumberPickerConfirm.Visibility = Visibility.Visible;
        StyledInlines.SetStyled(NumberPickerTitle, prompt.TitleOrDefault());
        NumberPickerTitle.Foreground = BrushFromHex(look.TitleColor, "#FFFFFF");
        NumberPickerTitle.FontSize = Math.Max(10, look.TitleFontSize);
        StyledInlines.SetStyled(NumberPickerSubtitle, prompt.Subtitle);
        NumberPickerSubtitle.Foreground = BrushFromHex(look.SubtitleColor, "#C7CCDA");
        NumberPickerSubtitle.FontSize = Math.Max(8, look.SubtitleFontSize);
        NumberPickerSubtitle.Visibility = string.IsNullOrWhiteSpace(prompt.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        NumberPickerValue.Foreground = BrushFromHex(look.NumberColor, "#FFFFFF");
        NumberPickerValue.FontSize = Math.Max(16, look.NumberFontSize);
        foreach (Button button in new Button[] { NumberPickerMinus, NumberPickerPlus })
        {
            button.Width = Math.Max(48, look.StepSize);
            button.Height = Math.Max(48, look.StepSize);
            button.Background = BrushFromHex(look.StepBackground, "#FFFFFF");
            button.Foreground = BrushFromHex(look.StepTextColor, "#1E2330");
        }

        NumberPickerConfirm.Background = BrushFromHex(look.ConfirmBackground, "#C4126B");
        NumberPickerConfirm.Foreground = BrushFromHex(look.ConfirmTextColor, "#FFFFFF");
        NumberPickerCancel.Background = BrushFromHex(look.CancelBackground, "#00000000");
        NumberPickerCancel.Foreground = BrushFromHex(look.CancelTextColor, "#C7CCDA");
        NumberPickerCancel.Content = string.IsNullOrWhiteSpace(prompt.CancelText) ? "Cancel" : StyledText.Plain(prompt.CancelText);
        foreach (Button button in new Button[] { NumberPickerConfirm, NumberPickerCancel })
        {
            button.FontSize = Math.Max(10, look.ButtonFontSize);
        }

        // The backdrop is collapsed first so an image from an earlier look does not linger. A
        // failed load is swallowed and leaves it collapsed.
        NumberPickerBackdrop.Visibility = Visibility.Collapsed;
        if (!string.IsNullOrWhiteSpace(look.BackgroundImage))
        {
            try
            {
                NumberPickerBackdrop.Source = LoadImage(ProfileLoader.ResolveAsset(_profile, look.BackgroundImage));
                NumberPickerBackdrop.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
            }
        }
    }

    private void RefreshNumberPicker()
    {
        NumberPickerValue.Text = _numberValue.ToString();
        // Minus is enabled above _numberLow. Plus is enabled below the prompt's HighestOffered,
        // and the confirm label follows the current value.
        NumberPickerMinus.IsEnabled = _numberValue > _numberLow;
        NumberPickerPlus.IsEnabled = _numberValue < _numberPrompt.HighestOffered();
        NumberPickerConfirm.Content = StyledText.Plain(_numberPrompt.ConfirmTextFor(_numberValue));
    }

    private void NumberPickerMinus_Click(object sender, RoutedEventArgs e)
    {
        // Each picker button stamps _lastActivityAt before acting. Stepping goes through the
        // prompt's Previous and Next rather than plus or minus one.
        _lastActivityAt = DateTime.UtcNow;
        _numberValue = _numberPrompt.Previous(_numberValue);
        RefreshNumberPicker();
    }

    private void NumberPickerPlus_Click(object sender, RoutedEventArgs e)
    {
        _lastActivityAt = DateTime.UtcNow;
        _numberValue = _numberPrompt.Next(_numberValue);
        RefreshNumberPicker();
    }

    private void NumberPickerConfirm_Click(object sender, RoutedEventArgs e)
    {
        _lastActivityAt = DateTime.UtcNow;
        // When no number prompt is pending, this does nothing.
        _pendingNumber?.TrySetResult(_numberValue);
    }

    private void NumberPickerCancel_Click(object sender, RoutedEventArgs e)
    {
        _lastActivityAt = DateTime.UtcNow;
        // Cancel is shared with the QR popup. With a pending number prompt it resolves that prompt
        // as null; otherwise it closes the QR popup.
        if (_pendingNumber is not null)
        {
            _pendingNumber.TrySetResult(null);
        }
        else
        {
            CloseQrPopup();
        }
    }

    private void ShowQrPopup(NumberPrompt popup, System.Windows.Media.ImageSource code)
    {
        // The QR popup is never shown over a pending number prompt, because both use one overlay.
        if (_pendingNumber is not null)
        {
            return;
        }

        NumberPrompt prompt = popup.Clone();
        // Confirm is set to true so StyleNumberPicker hides the stepper. A blank or "Cancel"
        // cancel label becomes "Done".
        prompt.Confirm = true;
        if (string.IsNullOrWhiteSpace(prompt.Title)) prompt.Title = "Scan to get your photos";
        if (string.IsNullOrWhiteSpace(prompt.CancelText) || prompt.CancelText == "Cancel") prompt.CancelText = "Done";
        StyleNumberPicker(prompt);
        // Styling makes the confirm button visible, so it is hidden again afterwards. With no
        // _pendingNumber set, only the Cancel button or CloseQrPopup dismisses this popup.
        NumberPickerConfirm.Visibility = Visibility.Collapsed;
        PopupQrImage.Source = code;
        PopupQrBorder.Visibility = Visibility.Visible;
        _popupName = "QR code";
        NumberPickerScrim.Visibility = Visibility.Visible;
    }

    private void CloseQrPopup()
    {
        // Closing is skipped while a number prompt owns the overlay, or when the QR border is not
        // showing, so this cannot hide a number prompt.
        if (_pendingNumber is not null || PopupQrBorder.Visibility != Visibility.Visible)
        {
            return;
        }

        NumberPickerScrim.Visibility = Visibility.Collapsed;
        PopupQrBorder.Visibility = Visibility.Collapsed;
        PopupQrImage.Source = null;
        _popupName = null;
    }

    private Task<int?> RequestPrintCountAsync(int maximum, int suggested, CancellationToken ct)
    {
        // The maximum is raised to at least 1 and the timeout to at least 30 seconds, even if
        // ConfirmTimeoutSeconds is lower. The suggested start is passed through unclamped.
        return RequestNumberAsync(new NumberPrompt
        {
            Minimum = 1,
            Maximum = Math.Max(1, maximum),
            Start = suggested,
            Meaning = NumberMeaning.PrintCount,
            TimeoutSeconds = Math.Max(30, _profile.PrintOptions.ConfirmTimeoutSeconds)
        }, ct);
    }

    private TouchKeyboardWindow GuestKeyboard(string prompt, TouchKeyboardMode mode)
    {
        // Passes ActualWidth once the window has been laid out, falling back to Width before that,
        // and positions the keyboard over this window.
        TouchKeyboardWindow board = new TouchKeyboardWindow(prompt, mode, _profile.LookAndFeel.Keyboard, (string path) => ProfileLoader.ResolveAsset(_profile, path), GuestNoticeFor(mode), ActualWidth > 0 ? ActualWidth : Width);
        board.PlaceOver(this);
        return board;
    }

    /// <summary>
    /// True while any panel is open, or within TapsIgnoredAfterAPanel of the most recent close.
    /// </summary>
    private bool JustClosedAPanel => _panelsOpen > 0 || DateTime.UtcNow - _panelClosedAt < TapsIgnoredAfterAPanel;

    /// <summary>
    /// Shows the panel modally and returns true only when its dialog result is true. The open
    /// count, the label and the close time are restored or stamped in finally, so an exception from
    /// ShowDialog still leaves them consistent.
    /// </summary>
    private bool ShowPanel(Window panel, string? label = null)
    {
        panel.Closing += MarkPanelClosing;
        panel.Closed += MarkPanelClosed;
        _eventLogger.Log(_profile.Id, "PanelOpened", panel.GetType().Name);
        _panelsOpen++;
        string earlier = _panelLabel;
        // Only a non-empty label replaces the current one. The earlier label is restored
        // afterwards, so nested panels give back the outer panel's label.
        if (label is not null && label.Length > 0)
        {
            _panelLabel = label;
        }

        try
        {
            return panel.ShowDialog() == true;
        }
        finally
        {
            _panelsOpen = Math.Max(0, _panelsOpen - 1);
            _panelLabel = earlier;
            // The Closing and Closed handlers stamp the time while the panel is closing, and this
            // stamp marks the moment ShowDialog actually returned.
            _panelClosedAt = DateTime.UtcNow;
            _eventLogger.Log(_profile.Id, "PanelClosed", panel.GetType().Name);
            panel.Closing -= MarkPanelClosing;
            panel.Closed -= MarkPanelClosed;
        }
    }

    private void MarkPanelClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _panelClosedAt = DateTime.UtcNow;
    }

    private void MarkPanelClosed(object? sender, EventArgs e)
    {
        _panelClosedAt = DateTime.UtcNow;
    }

    private async Task ShowCaptureFlashAsync(string color, int durationMs, CancellationToken ct)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            CaptureFlashOverlay.Background = BrushFromHex(color, "#FFFFFF");
            CaptureFlashOverlay.Visibility = Visibility.Visible;
            // Any earlier flash timer is stopped, so its tick cannot hide this newer flash early.
            // The duration is at least 1 ms.
            _flashTimer?.Stop();
            _flashTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(1, durationMs))
            };
            _flashTimer.Tick += (_, __) =>
            {
                _flashTimer?.Stop();
                _flashTimer = null;
                CaptureFlashOverlay.Visibility = Visibility.Collapsed;
            };
            _flashTimer.Start();
        });
        // WPF runs Loaded priority below Render, so awaiting this empty call returns only after
        // the overlay has had a chance to render.
        await Dispatcher.InvokeAsync(delegate
        {
        }, System.Windows.Threading.DispatcherPriority.Loaded).Task;
    }

    private static WpfSolidColorBrush BrushFromHex(string hex, string fallback)
    {
        WpfSolidColorBrush brush = new(ColorFromHex(hex, fallback));
        // Freezing makes the brush immutable, which allows it to be shared and used from other
        // threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Accepts any string ColorConverter understands, such as "#CC0B0E14" or a named color. A blank
    /// or unparsable value falls back, and the fallback must itself parse or the call throws.
    /// </summary>
    private static WpfColor ColorFromHex(string hex, string fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex))
            {
                return (System.Windows.Media.Color)WpfColorConverter.ConvertFromString(hex);
            }
        }
        catch (Exception)
        {
        }

        return (System.Windows.Media.Color)WpfColorConverter.ConvertFromString(fallback);
    }

    private System.Windows.Media.FontFamily FontFamilyOrDefault(string name)
    {
        // A blank name keeps the window's own font family.
        return string.IsNullOrWhiteSpace(name) ? FontFamily : new System.Windows.Media.FontFamily(name);
    }

    private async Task ApplySchedule()
    {
        ActivitySchedule hours = _profile.Activity;
        // Does nothing unless schedule-based activity is enabled.
        if (!hours.Enabled)
        {
            return;
        }

        DateTime instant = DateTime.Now;
        BoothMode mode = hours.ModeAt(instant);
        bool wantClosed = mode == BoothMode.Closed;
        // The schedule is applied only while a status screen is up, or while the start screen
        // shows with no captured photos, so a guest mid-visit is not interrupted. Otherwise
        // _closedForSchedule stays unchanged, and a later call retries the transition.
        if (_stateMachine.IsShowingStatus || (_stateMachine.CurrentScreen.Id == _profile.StartScreenId && _stateMachine.CapturedPhotos.Count == 0))
        {
            // Acts only when the wanted state differs from the recorded one, so repeated calls
            // with no change do nothing.
            if (wantClosed != _closedForSchedule)
            {
                _closedForSchedule = wantClosed;
                if (wantClosed)
                {
                    // The profile's BoothClosed status screen is used if it defines one; otherwise
                    // the built-in closed overlay is filled in.
                    Screen? closedScreen = StatusScreenFor(ScreenTrigger.BoothClosed);
                    if (closedScreen is not null)
                    {
                        await _stateMachine.ShowStatusAsync(closedScreen, hours.DescribeClosed(instant));
                    }
                    else
                    {
                        ClosedHeadline.Text = hours.ClosedHeadline;
                        ClosedDetail.Text = hours.DescribeClosed(instant);
                        ClosedOverlay.Visibility = Visibility.Visible;
                    }

                    _eventLogger.Log(_profile.Id, "BoothClosed", hours.DescribeClosed(instant));
                    await _stateMachine.WithdrawAllPaymentAsync("the booth closed for the day");
                }
                else
                {
                    ClosedOverlay.Visibility = Visibility.Collapsed;
                    _eventLogger.Log(_profile.Id, "BoothOpened", hours.CurrentWindow(instant)?.Name ?? "");
                    // On reopening, the screen is left alone while a device status is shown, so a
                    // device fault screen stays visible.
                    if (!_deviceStatusShown)
                    {
                        if (_stateMachine.IsShowingStatus)
                        {
                            await _stateMachine.ClearStatusAsync();
                        }
                        else
                        {
                            await _stateMachine.ForceReturnToIdleAsync();
                        }
                    }
                }
            }
        }
    }

    private Screen? StatusScreenFor(ScreenTrigger trigger)
    {
        // Picks the first screen for the trigger that is neither hidden nor on the second screen,
        // or null if none matches.
        return _profile.Screens.FirstOrDefault((Screen screen) => screen.ShowsFor(trigger) && !screen.Hidden && !screen.SecondScreen);
    }

    private void OnSessionStarted(BoothSession session)
    {
        _clipWouldNotPlay = false;
        // An update banner still showing is hidden, and its shown flag is cleared along with it.
        if (UpdateBanner.Visibility == Visibility.Visible)
        {
            HideUpdateBanner();
            _updateOfferShown = false;
        }

        _cloud.SessionActive = true;
        // The record is created and stored right away, so later payment and print handlers have a
        // row to update.
        _sessionRecord = SessionRecord.From(session);
        _eventLogger.UpsertSession(_sessionRecord);
        _eventLogger.Log(_profile.Id, "SessionStarted", session.Code, null, session.Code);
    }

    private void OnSessionEnded(BoothSession session)
    {
        // The phone push is skipped under a watermarked license.
        if (!App.License.State.IsWatermarked)
        {
            _phones.Push("sessions", _cloud.BoothName + ": Session done", "Session #" + session.Code + " finished.");
        }

        ApplyPendingRemoteChanges(visitEnding: true);
        _monitorFilesDue = true;
        // Each deferred action clears its flag first and then acts only if still relevant. A pause
        // needs _remotePaused, and a fault needs _activeFaultDetail to be non-null. The detail is
        // copied to a local before the lambda runs.
        if (_pauseDeferred)
        {
            _pauseDeferred = false;
            if (_remotePaused)
            {
                GuardedAsync(() => EnterOutOfServiceAsync(PausedDetail, alert: false), "Pausing after the session");
            }
        }

        if (_outOfServiceDeferred)
        {
            _outOfServiceDeferred = false;
            string? faultDetail = _activeFaultDetail;
            if (faultDetail is not null)
            {
                GuardedAsync(() => EnterOutOfServiceAsync(faultDetail, alert: true), "Going out of service after the session");
            }
        }

        if (_statusScreenDeferred is { } shortageFault)
        {
            _statusScreenDeferred = null;
            string? faultDetail = _activeFaultDetail;
            if (faultDetail is not null)
            {
                Screen? faultScreen = StatusScreenFor(shortageFault);
                if (faultScreen is not null)
                {
                    GuardedAsync(async () =>
                    {
                        _deviceStatusShown = true;
                        OutOfServiceOverlay.Visibility = Visibility.Collapsed;
                        HideFaultBanner();
                        // Payments are held before the fault screen is shown, and any payment
                        // already taken is withdrawn afterwards.
                        _stateMachine.PaymentsHeld = true;
                        await _stateMachine.ShowStatusAsync(faultScreen, faultDetail);
                        await _stateMachine.WithdrawAllPaymentAsync("showing a fault screen after the session");
                    }, "Showing the fault screen after the session");
                }
            }
        }

        SessionRecord? record = _sessionRecord;
        // The deferred actions above run even when no record exists; only the record finalization
        // is skipped.
        if (record is null)
        {
            return;
        }

        // Sets the end time and refreshes the fields before saving, then caches the record and
        // queues it for the cloud, and finally clears the field.
        record.EndedUtc = DateTime.UtcNow;
        PersistSession(record);
        _eventLogger.Log(_profile.Id, "SessionEnded", $"{record.PhotoCount} photos", null, session.Code);
        RememberRecord(session.Code, record);
        QueueSessionForCloud(session.Code, record);
        _sessionRecord = null;
    }

    private void RememberRecord(string code, SessionRecord record)
    {
        _recentRecords[code] = record;
        // Keeps at most 50 records by removing the first Count−50 keys in enumeration order. For
        // example, 52 entries lose the first 2.
        if (_recentRecords.Count > 50)
        {
            foreach (string stale in _recentRecords.Keys.Take(_recentRecords.Count - 50).ToList())
            {
                _recentRecords.Remove(stale);
            }
        }
    }

    private void QueueSessionForCloud(string code, SessionRecord record)
    {
        // Nothing is queued when the cloud is inactive or the archive has no session for the code.
        // The photo count comes from the archive's paths, not from the record.
        if (!_cloud.Active)
        {
            return;
        }

        try
        {
            ArchivedSession? session = SessionArchive.Find(_profile.Id, code);
            if (session is null)
            {
                return;
            }

            SessionFacts facts = new SessionFacts
            {
                Code = code,
                WhenUtc = session.WhenUtc,
                ProfileName = _profile.Name,
                Kind = record.Kind,
                Mode = record.Mode,
                PhotoCount = session.PhotoPaths.Count,
                PrintCount = record.PrintCount,
                HasStrip = session.StripPath is not null,
                HasAnimation = session.AnimationPath is not null,
                HasVideo = session.IsVideo,
                HasAi = session.HasAi,
                HasRecording = session.RecordingSent,
                Answers = session.Answers,
                Contact = record.DeliveryRecipient
            };
            _cloud.EnqueueSession(session, facts);
        }
        catch (Exception ex)
        {
            // Failures are logged, so a cloud queuing problem never escapes the session-end
            // handler.
            App.LogHandled(ex, "QueueSessionForCloud");
        }
    }

    private void OnPaymentApprovedLogged(decimal amount)
    {
        SessionRecord? record = _sessionRecord;
        if (record is not null)
        {
            // A null AmountPaid counts as 0, so the first payment sets it and later payments add
            // to it.
            record.AmountPaid = (record.AmountPaid ?? 0m) + amount;
            PersistSession(record);
        }

        // Detail text is written only from the second payment in a visit onward, e.g. "Payment 2
        // this visit".
        string? more = _stateMachine.PaymentsThisVisit > 1 ? $"Payment {_stateMachine.PaymentsThisVisit} this visit" : null;
        _eventLogger.Log(_profile.Id, "PaymentApproved", more, amount, SessionCodeOrNull);
        if (amount > 0m && !App.License.State.IsWatermarked)
        {
            _phones.Push("sales", _cloud.BoothName + ": Sale", "$" + SessionValueNumbers.Money(amount) + " paid" + (more is null ? "." : ". " + more + "."));
        }
    }

    private void OnPrintTriggeredLogged(PrintTicket ticket)
    {
        // Copies are floored at 1 for counting. The log text is null only for exactly one copy
        // with no printer choice. For example, 2 copies on a printer named Left give "2 copies on
        // Left", and Copies 0 gives "1 copy".
        int copies = Math.Max(1, ticket.Copies);
        SessionRecord? record = _sessionRecord;
        if (record is not null)
        {
            record.PrintCount += copies;
            PersistSession(record);
        }

        string where = _profile.Printers.HasChoice ? " on " + ticket.DisplayName : "";
        string? words = ((ticket.Copies != 1 || where.Length != 0) ? $"{copies} cop{(copies == 1 ? "y" : "ies")}{where}".TrimStart() : null);
        _eventLogger.Log(_profile.Id, "PrintTriggered", words, null, SessionCodeOrNull);
        _printsThisRun += copies;
        CountMediaUsed(ticket);
    }

    /// <summary>
    /// Counts paper per printer roll, mirrors the default printer's count, and saves, logging
    /// rather than throwing on failure.
    /// </summary>
    private void CountMediaUsed(PrintTicket ticket)
    {
        try
        {
            int copies = Math.Max(1, ticket.Copies);
            var roll = _media.For(ticket.WindowsPrinterName);
            string where = _profile.Printers.HasChoice ? " in " + ticket.DisplayName : "";
            // Remaining is read before recording, so alerts fire only when a threshold is crossed.
            int before = roll.Remaining;
            roll.RecordPrinted(copies);
            _media.MirrorDefault(DefaultWindowsPrinterName);
            _media.SaveQuietly();
            if (roll.IsConfigured)
            {
                // The low mark is a tenth of the roll with a floor of 1. Example: roll 400 gives
                // mark 40, and going from 42 to 39 sends paper-low. Dropping straight to 0 skips
                // paper-low, because Remaining must stay above 0, and takes the paper-out branch
                // instead.
                int lowMark = Math.Max(1, roll.RollSize / 10);
                if (before > lowMark && roll.Remaining <= lowMark && roll.Remaining > 0)
                {
                    _cloud.Alert("paper-low", $"Paper running low: about {roll.Remaining} prints left on the roll{where}.");
                }
                else if (before > 0 && roll.Remaining == 0)
                {
                    _cloud.Alert("paper-out", "The roll" + where + " is used up by the count. Load paper and reset the count.");
                }
            }

            if (roll.IsConfigured)
            {
                _eventLogger.Log(_profile.Id, "MediaRemaining", where.Length == 0 ? roll.Describe() : ticket.DisplayName + ": " + roll.Describe(), roll.Remaining, SessionCodeOrNull);
            }
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "Media counter");
        }
    }

    private void PersistSession(SessionRecord record)
    {
        try
        {
            // Fields are refreshed from the state machine before every upsert. Answers become
            // JSON, or null when there are none.
            record.PhotoCount = _stateMachine.CapturedPhotos.Count;
            record.Mode = _stateMachine.SessionMode.ToString();
            record.DeliveryRecipient = _stateMachine.DeliveryRecipient;
            record.Answers = _stateMachine.FormAnswers.Count == 0 ? null : JsonSerializer.Serialize(_stateMachine.FormAnswers);
            record.Kind = _stateMachine.SelectedCapture.ToString();
            _eventLogger.UpsertSession(record);
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "PersistSession");
        }
    }

    internal void ReportUnexpectedError(Exception exception, string crashLogPath)
    {
        // Unexpected exceptions are routed through the normal fault path with a guest-facing
        // message and technical detail that names the crash log path.
        OnFault(new BoothFault(BoothComponent.Computer, "Something went wrong. Please tell an attendant.", $"{exception.GetType().Name}: {exception.Message}. Full details in {crashLogPath}."));
    }
}
