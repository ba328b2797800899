/*
 * Routes booth events into the window and runs its startup and shutdown. Most handlers move work
 * onto the WPF dispatcher: Invoke blocks the raising thread for print tickets, media peeks,
 * session saving, delivery logging and stopping videos from another thread, while BeginInvoke only
 * queues screen redraws, overlays, filters, faults and QR display. Live camera frames skip the
 * dispatcher and read shared flags with Volatile.Read. OnLoaded connects the cameras, then starts
 * the state machine, the trading schedule and a health check in that order. StopAll logs
 * unfinished remote commands, then stops timers and media and disposes devices and services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Payment;

namespace GalnoRel.App;

public partial class MainWindow
{
    private void OnDiscountApplied(object? sender, DiscountApplied d)
    {
        _eventLogger.Log(_profile.Id, "DiscountApplied",
            $"{d.Code}: ${SessionValueNumbers.Money(d.Before)} to ${SessionValueNumbers.Money(d.After)}", null, SessionCodeOrNull);
        // Phone pushes go out only when the license is not watermarked; the event log entry is
        // written either way.
        if (!App.License.State.IsWatermarked)
            _phones.Push("codes", _cloud.BoothName + ": Code " + d.Code,
                $"${SessionValueNumbers.Money(d.Before)} became ${SessionValueNumbers.Money(d.After)}.");
    }

    private void OnPaymentDeclined(object? sender, EventArgs e)
    {
        _eventLogger.Log(_profile.Id, "PaymentDeclined", null, null, null);
        _cloud.Alert("payment-declined", null);
        if (!App.License.State.IsWatermarked)
            _phones.Push("declines", _cloud.BoothName + ": Card declined",
                "A guest's card was declined.");
        // BeginInvoke only queues HideWaitingForCard on the UI thread, so the thread that raised
        // the decline is not held up.
        Dispatcher.BeginInvoke(new Action(HideWaitingForCard));
    }

    private void HandlePrintTriggered(object? sender, PrintTicket ticket)
    {
        // Invoke blocks the raising thread until the print ticket has been handled on the UI
        // thread.
        Dispatcher.Invoke(() => OnPrintTriggeredLogged(ticket));
    }

    private MediaRoll PeekMedia(string name)
    {
        // The peeked roll is computed on the UI thread and handed back to the calling thread,
        // which waits for it.
        return Dispatcher.Invoke(() => _media.Peek(name));
    }

    private void OnSessionFieldsChanged(object? sender, IReadOnlyDictionary<string, string> fields)
    {
        Dispatcher.Invoke(() =>
        {
            // The changed fields themselves are not used; the whole session record is saved, and
            // nothing happens when no record is open.
            if (_sessionRecord is { } record)
                PersistSession(record);
        });
    }

    private void OnOverlayChanged(object? sender, string id)
    {
        Dispatcher.BeginInvoke(() => RenderOverlay(_stateMachine.CurrentScreen, id));
    }

    private void OnLiveFilterChanged(object? sender, string id)
    {
        Dispatcher.BeginInvoke(() => ApplyLiveFilter(id));
    }

    private void OnCaptureKindSelected(object? sender, SessionKind kind)
    {
        Dispatcher.BeginInvoke(() => RenderScreen(_stateMachine.CurrentScreen));
    }

    private void OnDeliveryTriggered(object? sender, string channel)
    {
        Dispatcher.Invoke(()
            => _eventLogger.Log(_profile.Id, "DeliveryTriggered", channel, null, SessionCodeOrNull));
    }

    private void OnFaultRaised(object? sender, BoothFault fault)
    {
        Dispatcher.BeginInvoke(() => OnFault(fault));
    }

    private bool IsPrinterReady()
    {
        return _printerReady;
    }

    private DateTime OpeningDayFor(DateTime at)
    {
        // When the activity log has no opening for this time, the calendar day from GuestCounter
        // is used instead.
        return _profile.Activity.OpenedAt(at) ?? GuestCounter.DayOf(at);
    }

    private void StopVideos()
    {
        // CheckAccess avoids a blocking Invoke when already on the UI thread; both paths stop the
        // same two videos.
        if (Dispatcher.CheckAccess())
        {
            StopPreviewVideo();
            StopSessionVideo();
            return;
        }
        Dispatcher.Invoke(() =>
        {
            StopPreviewVideo();
            StopSessionVideo();
        });
    }

    private void OnLiveFrame(object? sender, byte[] jpeg)
    {
        // The two flags are combined with a bitwise OR, so a frame is decoded when either live
        // view or outside live is on, at the decode width current at that moment.
        if ((Volatile.Read(ref _liveViewShown) | Volatile.Read(ref _outsideLive)) != 0)
            _liveFrames.Offer(jpeg, Volatile.Read(ref _liveViewDecodeWidthNow));
        // The custom code reader, when present, receives every frame, whether or not live view is
        // showing.
        _customCode?.OfferFrame(jpeg);
    }

    private void OnQrCode(object? sender, byte[] png)
    {
        Dispatcher.BeginInvoke(() => ShowQrCode(png));
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Activate();
        StartSecondScreen();
        WarmUpPaymentReader();
        if (_cameraProvider != null)
        {
            try
            {
                await _cameraProvider.ConnectAsync(default);
                ApplyCameraTuning();
            }
            catch (Exception ex)
            {
                // A camera that fails to connect becomes a fault with a guest message and a log
                // detail; startup still carries on.
                OnFault(new BoothFault(BoothComponent.Camera,
                    "The camera is not responding. Please tell an attendant.",
                    "Camera connect failed: " + ex.Message));
            }
        }
        if (_recordingCamera != null)
        {
            try
            {
                await _recordingCamera.ConnectAsync(default);
            }
            catch (Exception ex)
            {
                // A failed recording camera is not a fault: it is logged and stored on the state
                // machine as the recorder problem.
                _eventLogger.Log(_profile.Id, "RecordingFailed",
                    "The recording camera did not connect, so visits will not be recorded: " + ex.Message, null, null);
                _stateMachine.SessionRecorderProblem = "the recording camera did not connect (" + ex.Message + ")";
            }
        }
        // Each step is awaited before the next starts, and each runs under its own label.
        await GuardedAsync(() => _stateMachine.StartAsync(default), "Starting the booth");
        await GuardedAsync(ApplySchedule, "Trading schedule");
        await GuardedAsync(RunHealthCheckAsync, "Health check");
    }

    private void StopAll(object? sender, EventArgs e)
    {
        // Remote commands still waiting on a guest are dropped at shutdown and logged so the
        // operator knows to send them again.
        if (_pendingPrices is { } prices)
            _eventLogger.Log(_profile.Id, "RemoteCommand",
                prices.Item1.Command + ": not made - the booth closed before the guest finished. Send it again.", null, null);
        if (_pendingSwap is { } swap)
            _eventLogger.Log(_profile.Id, "RemoteCommand",
                swap.Item1.Command + ": not made - the booth closed before the guest finished. Send it again.", null, null);

        // All timers are stopped before the players and devices below are disposed.
        _inactivityTimer.Stop();
        _waitTimer.Stop();
        _outsideTimer.Stop();
        _outside?.Close();
        _healthTimer.Stop();
        _scheduleTimer.Stop();
        _ruleTimer.Stop();
        _faultBannerTimer.Stop();
        _updateTimer.Stop();
        StopAiTicker();
        StopBackgroundMedia();
        StopOverlayMedia();
        _animationPlayer?.Dispose();
        _viewerAnimation?.Dispose();
        StopPreviewVideo();
        StopSessionVideo();
        StopViewerVideo();
        _gifPlayer?.Dispose();
        _overlayGifPlayer?.Dispose();
        StopCountdownGif();
        _liveFrames?.Dispose();
        StopRecTicker();
        (_cameraProvider as IDisposable)?.Dispose();
        (_recordingCamera as IDisposable)?.Dispose();
        // A shared reader may still hold a card for another booth - leave that
        // one to it.
        if (_paymentProvider is QibixxPaymentProvider q && q.IsShared)
            q.Release();
        else
            (_paymentProvider as IDisposable)?.Dispose();
        // Only delivery providers that implement IDisposable are disposed.
        foreach (var p in _deliveryProviders.OfType<IDisposable>()) p.Dispose();
        // A failure while disposing the photo server is logged and does not stop the rest of
        // shutdown; the field is cleared either way.
        try { _photoServer?.Dispose(); }
        catch (Exception ex) { App.LogHandled(ex, "Photo server shutdown"); }
        _photoServer = null;
        _phones.Dispose();
        _cloud.Dispose();
    }

    private DiscountCodeStatus DiscountStatusOf(DiscountCode c)
    {
        // The status combines the code with how many times it has been used for this profile.
        return DiscountCodeStatus.Of(c, _stateMachine.DiscountUses.Of(_profile.Id, c.Code));
    }

    private OverlayDesign WithTemplate(OverlayDesign d)
    {
        // The template is looked up by design name and becomes the default value when no template
        // has that name.
        return d with { Template = _templates.GetValueOrDefault(d.Name) };
    }

    private static string ContactForLog(string contact, bool mask)
    {
        // Without masking the contact is only trimmed.
        if (!mask)
            return contact.Trim();
        return ContactMask.Apply(contact);
    }

    private sealed record PendingProfileSwitch(RemoteCommand Command, string Directory, string Name);

    private sealed record MonitorFilesState(string MonitorKey, string ContactsFile, List<string> Templates,
        List<string>? PhoneFiles = null);
}
