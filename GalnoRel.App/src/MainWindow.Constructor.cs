/*
 * Builds and wires the kiosk window in one pass. It sizes the window to the chosen booth monitor,
 * loads the profile and creates the payment, camera, print, delivery, AI, cloud and phone-link
 * services from it. It hands them to a BoothStateMachine whose events are mostly marshalled onto
 * the dispatcher. Timers, the keyboard lock, camera connection and the machine's start are
 * deferred to Loaded handlers, which run in the order they are added here. One Closed handler
 * stops the timers and releases the media, devices and services, with the photo server disposed
 * before the phone link and cloud.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Editor;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Delivery;
using GalnoRel.Printing.Audio;
using GalnoRel.Payment;
using GalnoRel.Printing;
using GalnoRel.Ai;
using GalnoRel.App.Cloud;
using GalnoRel.App.CustomCode;
using GalnoRel.App.Updates;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Updates;
using Cursors = System.Windows.Input.Cursors;

namespace GalnoRel.App;

/// <summary>
/// The kiosk's main window. Constructed after the single-instance mutex
/// and the setup/command-line parsing in <see cref="App"/>; takes the
/// resolved profile directory and demo flag as arguments.
/// </summary>
public partial class MainWindow
{
    private MainWindow(string profileDirectory, bool demo)
    {
        InitializeComponent();
        // The tick handlers are attached here, but nothing in this constructor starts these two
        // timers.
        _videoKick.Tick += (_, _) => KickBackgroundVideo();
        _coverLift.Tick += (_, _) => LiftVideoCover();
        // The lambda reads _profile when a font is resolved, not now, so it picks up the profile
        // assigned further down.
        StyledInlines.ResolveFont = name => AppFonts.Resolve(_profile, name);
        _demo = demo;
        if (demo) _testing = TestingSettings.ForDemo();
        // A null result from BoundsFor falls back to the primary screen at the origin. The bounds
        // have to be set before _profile exists, because the decode width below is derived from
        // Width.
        var monitorBounds = BoothMonitors.BoundsFor(EditorPreferences.Load().BoothMonitor);
        Left =   monitorBounds?.X      ?? 0;
        Top =    monitorBounds?.Y      ?? 0;
        Width =  monitorBounds?.Width  ?? SystemParameters.PrimaryScreenWidth;
        Height = monitorBounds?.Height ?? SystemParameters.PrimaryScreenHeight;
        _profile = ProfileLoader.Load(profileDirectory);
        // Demo mode sizes the window as a device. Otherwise PanelSizeView fits the root grid to
        // the profile's display.
        if (demo) SizeAsDevice();
        else PanelSizeView.Apply(this, RootGrid, _profile.Display,
            EditorPreferences.Load().ShowAtPanelSize);
        // A framing width of 0.5 gives a scale of 2, so a 1920-wide window decodes live frames at
        // 3840. A width of 0.1 would give 10 and is clamped to 4. Widths of 1 or more clamp up to
        // 1, and a zero width is first raised to 0.05, giving 20 and then 4.
        var renderScale = Math.Clamp(1 / Math.Max(0.05, _profile.Framing.Width), 1, 4);
        _liveViewDecodeWidth = (int)(Width * renderScale);
        // The current decode width starts equal to the full one. The frame handler reads it with
        // Volatile.Read.
        _liveViewDecodeWidthNow = _liveViewDecodeWidth;
        RenderOptions.SetBitmapScalingMode(LiveViewImage, BitmapScalingMode.LowQuality);
        ApplyDesignQuality();
        ApplyLiveViewFraming();
        // GuardedAsync wraps each timer tick, so a failing check is reported under the given label
        // instead of escaping the event handler.
        _inactivityTimer.Tick += async (_, _) =>
            await GuardedAsync(InactivityTimer_Tick, "Inactivity timeout");
        // The timer is only started when some timeout is positive. The pattern "is > 0" treats a
        // screen with no idle timeout (null) as having none.
        if (_profile.Session.InactivityTimeoutSeconds > 0 ||
            _profile.Screens.Any(s => s.IdleTimeoutSeconds is > 0))
        {
            Loaded += (_, _) => _inactivityTimer.Start();
        }
        // Any interaction counts, so walking up and pressing the screen does
        // not get you thrown straight back out.
        PreviewMouseDown += (_, _) =>
        {
            _lastActivityAt = DateTime.UtcNow;
            // Both mouse and touch also ask the camera to warm up live view, so the preview is
            // ready by the time the guest needs it.
            _cameraProvider?.WarmUpLiveView();
        };
        PreviewTouchDown += (_, _) =>
        {
            _lastActivityAt = DateTime.UtcNow;
            _cameraProvider?.WarmUpLiveView();
        };
        _faultBannerTimer.Tick += (_, _) => HideFaultBanner();
        if (_profile.Activity.Enabled)
        {
            // The window only steps in when the printed opening hours say the
            // shop is shut.
            _scheduleTimer.Tick += async (_, _) =>
                await GuardedAsync(ApplySchedule, "Trading schedule");
            Loaded += (_, _) => _scheduleTimer.Start();
        }
        // The rule timer only runs when at least one screen has element rules.
        if (_profile.Screens.Any(s => s.ElementRules.Count > 0))
        {
            // A rule follows things that can change on their own - how many
            // photos are left, which way a background is flipped - so it is
            // looked at again while the guest is still.
            _ruleTimer.Tick += (_, _) => RecheckShowRules();
            Loaded += (_, _) => _ruleTimer.Start();
        }
        StyledInlines.SetStyled(OutOfServiceHeadline, _profile.Monitoring.OutOfServiceMessage);
        if (_profile.Monitoring.HealthCheckIntervalSeconds > 0)
        {
            // The interval comes straight from the profile. A value of zero or less leaves the
            // health timer unconfigured and never started.
            _healthTimer.Interval = TimeSpan.FromSeconds(_profile.Monitoring.HealthCheckIntervalSeconds);
            _healthTimer.Tick += async (_, _) =>
                await GuardedAsync(RunHealthCheckAsync, "Health check");
            Loaded += (_, _) => _healthTimer.Start();
        }

        // Demo mode never watches for updates.
        if (!demo) Loaded += (_, _) => BeginUpdateWatch();

        // Set up only once there is a window to install a hook into - a
        // MessageBox before then, with no owner, would be a window of its own.
        Loaded += (_, _) =>
        {
            // Demo mode skips the lock, so _keyboardLock stays null and the Closed disposal below
            // does nothing.
            if (_demo) return;
            _keyboardLock = new KioskKeyboardLock();
            // Failing to install the lock is logged as an error but does not stop the booth.
            if (!_keyboardLock.Active)
                _eventLogger.Log(_profile.Id, "Error",
                    "The kiosk keyboard lock could not be installed; system shortcuts stay open.");
        };
        Closed += (_, _) => _keyboardLock?.Dispose();
        Closed += (_, _) => _customCode?.Dispose();

        // Both providers are built from _testing, which demo mode replaced above, so mocks are
        // decided before any device is created.
        _paymentProvider = CreatePaymentProvider(_profile, _testing);
        _sessionRecordingUnlocked = App.SessionRecordingUnlocked;
        _cameraProvider = CreateCameraProvider(_profile, _testing);
        // The backup camera goes behind the main one here.
        if (_sessionRecordingUnlocked && _cameraProvider is { } main)
            if (BackupCamera.Create(_profile, _testing) is { } backupCamera)
            {
                var failover = new FailoverCameraProvider(main, backupCamera,
                    message => _eventLogger.Log(_profile.Id, "BackupCamera", message));
                // Switched is marshalled with BeginInvoke, so OnCameraSwitched runs on the UI
                // thread whichever thread raises it.
                failover.Switched += (_, onBackup) =>
                    Dispatcher.BeginInvoke(new Action(() => OnCameraSwitched(failover, onBackup)));
                _cameraProvider = failover;
            }

        // A second camera that records the whole visit rather than taking a
        // photograph, and never becomes the main one.
        _recordingCamera = _sessionRecordingUnlocked
            ? RecordingCamera.Create(_profile, _testing) : null;

        // ApplyMirror and the watermark and test-mode visuals follow, once the print provider and
        // testing settings are known.
        _printProvider = CreatePrintProvider(_profile, _testing);
        ApplyMirror();
        ApplyTrialWatermarkOverlay();
        ShowTestModeBadge();
        _deliveryProviders = CreateDeliveryProviders(_profile.DeliveryChannels);
        _aiUsage = AiUsage.Load();
        _aiTransformer = AiProviders.Create(_profile.Ai, _testing);
        // The photo store is bounded before the first session can add to it.
        ApplyGuestDataLimit();

        // In demo mode the callback always answers false. Otherwise it is true while the licence
        // is not watermarked, and it is read on each call, so licence changes are picked up.
        _cloud = new CloudCoordinator(_profile, BoothIdentity.Load(), (evt, detail) =>
            _eventLogger.Log(_profile.Id, evt, detail), demo ? () => false : () => !App.License.State.IsWatermarked, _testing);

        // Phone commands run here, not on the machine's own thread.
        _phones = new PhoneLinkRunner(_cloud.BoothId, () => _cloud.Monitoring, PhonePluginKey,
            (evt, detail) => _eventLogger.Log(_profile.Id, evt, detail),
            monitorKey: () => _profile.Cloud.MonitorKey,
            boothName: () => BoothIdentity.Load().Name is { Length: > 0 } name ? name : _profile.Name,
            openHours: OpeningHours);
        // Each arriving command is queued on the dispatcher and the operation is discarded. It is
        // delivered only when PhonePluginAsync returns true.
        _phones.CommandArrived += (command, phone) =>
            _ = Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if (await PhonePluginAsync(command, phone)) await _phones.DeliverAsync(command, phone);
            }));
        // The cloud and the phone runner point at each other, so both are fully built before these
        // two assignments.
        _cloud.PhonePush = _phones.Push;
        _phones.Run = RunPhoneCommandAsync;
        Loaded += (_, _) => _phones.EnsureRunning();

        Loaded += (_, _) => SettleProfileSwitch();

        _cloud.Alert("booth-started");

        // The repost checkbox's audit notes survive a restart (they are rows in
        // the local day file), but the monitor's in-memory ticker does not - so
        // reload the last few reposts for the monitor.
        try
        {
            // Up to 19 reposts from the last seven days are added in the reverse of the order the
            // logger returns them. Each one is stamped with its end time, or its start time when
            // it has none.
            foreach (var repost in _eventLogger
                         .GetRepostSessions(_profile.Id, DateTime.UtcNow.AddDays(-7), 19).AsEnumerable().Reverse())
                _cloud.Events.Add("repost", RepostCheckbox.MonitorNote(repost.Code),
                    repost.EndedUtc ?? repost.StartedUtc);
        }
        catch (Exception ex)
        {
            // A failure here is logged and start-up carries on without the notes.
            _eventLogger.Log(_profile.Id, "Error",
                $"Could not reload the repost notes for the monitor: {ex.Message}");
        }

        // The composer and watermarker take delegates, so the strip layout, watermark text and
        // licence state are read when a session is composed, not now.
        _stateMachine = new BoothStateMachine(_profile, _paymentProvider, _cameraProvider, _printProvider, _deliveryProviders,
            new SessionImageComposer(() => CurrentStripLayout,
                path => ProfileLoader.ResolveAsset(_profile, path), _profile.PrintOptions.SharpenAmount,
                () => TrialWatermarkText),
            new TrialWatermarker(() => App.License.State.IsWatermarked),
            new GdiPhotoFilter(),
            new GdiSessionAnimator(),
            new GdiPhotoAdjuster(),
            _aiTransformer, _aiUsage,
            new GdiPhotoFramer(),
            _cameraProvider is null ? null
                : new MediaFoundationVideoRecorder(_cameraProvider, message =>
                    _eventLogger.Log(_profile.Id, "Video", message, sessionCode: SessionCodeOrNull)),
            (_sessionRecordingUnlocked ? (_recordingCamera ?? _cameraProvider) : null) is { } recordingSource
                ? new MediaFoundationVideoRecorder(recordingSource, message =>
                    _eventLogger.Log(_profile.Id, "SessionRecording", message, sessionCode: SessionCodeOrNull))
                : null,
            new WaveOutPlayer(() => _profile.Audio.Speaker),
            new WavRecorder(),
            new GdiBackgroundReplacer());

        // Say why the session recording line never appears, somewhere an
        // attendant looks when a guest asks.
        if (!_sessionRecordingUnlocked)
            _stateMachine.SessionRecorderProblem = "the Session recording plugin is not on this booth";
        // Both flags are set once at construction, from values read here.
        _stateMachine.JalleDorFeatures = _sessionRecordingUnlocked;
        _stateMachine.CustomCodeAllowed = CustomCodeSwitchedOn;
        WatchTheInternet();

        _stateMachine.ScreenChanged += (_, screen) => _eventLogger.Log(_profile.Id, "ScreenChanged",
            $"{screen.Id} - {_stateMachine.MoveReason}", sessionCode: SessionCodeOrNull);
        // ScreenChanged handlers run in the order they are added: log, then a blocking render on
        // the UI thread, then a queued second-screen update, then the idle bookkeeping added
        // further down.
        _stateMachine.ScreenChanged += (_, screen) => Dispatcher.Invoke(() => RenderScreen(screen));
        _stateMachine.ScreenChanged += (_, _) =>
            Dispatcher.BeginInvoke(new Action(UpdateSecondScreen));
        _stateMachine.PhotoCaptured += (_, photo) => Dispatcher.BeginInvoke(new Action(() => OnPhotoCaptured(photo)));
        _stateMachine.CountdownTicked += (_, tick) => Dispatcher.BeginInvoke(new Action(() => ShowCountdown(tick)));
        _stateMachine.RecordingProgressed += (_, tick) => Dispatcher.BeginInvoke(new Action(() => ShowRecording(tick)));
        _stateMachine.SessionStarted += (_, session) => Dispatcher.BeginInvoke(new Action(() => OnSessionStarted(session)));
        // SessionEnded uses Invoke rather than BeginInvoke, so the raising thread waits until
        // OnSessionEnded has finished.
        _stateMachine.SessionEnded += (_, session) => Dispatcher.Invoke(new Action(() => OnSessionEnded(session)));
        _stateMachine.AiPhotoReady += (_, _) => Dispatcher.BeginInvoke(new Action(OnAiPhotoReady));
        _stateMachine.ValuesChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshScreenTexts();
            RecheckShowRules();
        }));
        _stateMachine.AiFilterSelected += (_, id) =>
        {
            if (id is not null) _eventLogger.Log(_profile.Id, "AiFilterSelected", id, sessionCode: SessionCodeOrNull);
        };
        _stateMachine.AiPhotoFinished += (_, report) => Dispatcher.BeginInvoke(new Action(() => OnAiPhotoFinished(report)));
        _stateMachine.AiSessionUpdated += (_, code) => Dispatcher.BeginInvoke(new Action(() => OnAiSessionUpdated(code)));
        _stateMachine.SessionRecordingChanged += (_, change) =>
        {
            _eventLogger.Log(_profile.Id, change.Kind, change.Detail, sessionCode: SessionCodeOrNull);
            Dispatcher.BeginInvoke(new Action(OnSessionRecordingChanged));
        };
        _stateMachine.ScreenChanged += (_, screen) =>
        {
            _screenSinceUtc = DateTime.UtcNow;
            // Returning to the start screen is what marks the cloud session as inactive and tells
            // it the booth is idle.
            if (screen.Id == _profile.StartScreenId)
            {
                _cloud.SessionActive = false;
                _cloud.OnIdle();
            }
        };
        _stateMachine.PaymentRequested += (_, amount) => Dispatcher.BeginInvoke(new Action(() =>
        {
            ShowWaitingForCard(amount);
            ShowPaymentQr();
            UpdateSecondScreen();
        }));
        // Every question the state machine sends runs on the dispatcher if it
        // is not already there.
        _stateMachine.PaymentAnswerDispatcher = work =>
        {
            // A false return means the caller is already on the UI thread and runs the work
            // itself. A true return means the work was queued.
            if (Dispatcher.CheckAccess()) return false;
            Dispatcher.BeginInvoke(work);
            return true;
        };

        _waitTimer.Tick += async (_, _) =>
        {
            // The timer is stopped first so one start produces only one give-up attempt.
            _waitTimer.Stop();
            await GuardedAsync(GiveUpWaitingForCardAsync, "Giving up on the card");
        };

        // Card-presence and notice events are only available from providers that implement
        // IPaymentProgress.
        if (_paymentProvider is IPaymentProgress presenceProgress)
        {
            presenceProgress.CardPresented += (_, _) =>
                Dispatcher.BeginInvoke(new Action(OnCardPresented));
            presenceProgress.Notice += notice => Dispatcher.BeginInvoke(new Action(() =>
                _eventLogger.Log(_profile.Id, "PaymentNotice", notice, sessionCode: _stateMachine.CurrentSession?.Code)));
        }

        if (_paymentProvider is StripeQrPaymentProvider qrProvider)
            qrProvider.PaymentLinkReady += url => Dispatcher.BeginInvoke(new Action(() => OnPaymentLinkReady(url)));

        _stateMachine.PaymentApproved += (_, amount) =>
        {
            // Logging and hiding the card prompt are queued separately, in that order.
            Dispatcher.BeginInvoke(new Action(() => OnPaymentApprovedLogged(amount)));
            Dispatcher.BeginInvoke(new Action(HideWaitingForCard));
        };
        _stateMachine.GuestNotice += (_, text) => Dispatcher.BeginInvoke(new Action(() => ShowGuestNotice(text)));
        _stateMachine.DiscountApplied += (_, d) =>
        {
            _eventLogger.Log(_profile.Id, "DiscountApplied",
                $"{d.Code}: ${SessionValueNumbers.Money(d.Before)} to ${SessionValueNumbers.Money(d.After)}",
                sessionCode: SessionCodeOrNull);
            // Phone pushes for discount codes and declines are only sent while the licence is not
            // watermarked. The event log entry is written either way.
            if (!App.License.State.IsWatermarked)
                _phones.Push("codes", $"{_cloud.BoothName}: Code {d.Code}",
                    $"${SessionValueNumbers.Money(d.Before)} became ${SessionValueNumbers.Money(d.After)}.");
        };
        _stateMachine.PaymentDeclined += (_, _) =>
        {
            _eventLogger.Log(_profile.Id, "PaymentDeclined");
            _cloud.Alert("payment-declined");
            if (!App.License.State.IsWatermarked)
                _phones.Push("declines", $"{_cloud.BoothName}: Card declined", "A guest's card was declined.");
            Dispatcher.BeginInvoke(new Action(HideWaitingForCard));
        };
        _stateMachine.PrintTriggered += (_, ticket) => Dispatcher.Invoke(new Action(() => OnPrintTriggeredLogged(ticket)));
        // The paper check runs synchronously on the UI thread, because _media is read there, and
        // its answer is returned to the state machine.
        _stateMachine.PaperIn = name => Dispatcher.Invoke(() => _media.Peek(name));
        _stateMachine.FormSubmitted += (_, _) => Dispatcher.Invoke(new Action(() =>
        {
            // The form is saved only when a session record currently exists.
            if (_sessionRecord is { } record) PersistSession(record);
        }));
        _stateMachine.OverlayChanged += (_, id) =>
            Dispatcher.BeginInvoke(new Action(() => RenderOverlay(_stateMachine.CurrentScreen, id)));
        _stateMachine.FilterSelected += (_, id) =>
            Dispatcher.BeginInvoke(new Action(() => ApplyLiveFilter(id)));

        _stateMachine.CaptureKindSelected += (_, _) =>
            Dispatcher.BeginInvoke(new Action(() => RenderScreen(_stateMachine.CurrentScreen)));

        _stateMachine.DeliveryTriggered += (_, channel) => Dispatcher.Invoke(new Action(() =>
            _eventLogger.Log(_profile.Id, "DeliveryTriggered", channel, sessionCode: SessionCodeOrNull)));
        _stateMachine.ErrorOccurred += (_, fault) => Dispatcher.BeginInvoke(new Action(() => OnFault(fault)));
        // The state machine asks the window for every guest decision (print confirmation, count,
        // review, numbers, recipients, discount codes) through these delegates.
        _stateMachine.PrintConfirmationHandler = (timeoutSeconds, ct) => RequestPrintConfirmationAsync(timeoutSeconds, ct);
        _stateMachine.PrintCountHandler = (maximum, suggested, ct) => RequestPrintCountAsync(maximum, suggested, ct);
        _stateMachine.PhotoReviewHandler = (photo, durationMs, ct) => ShowPhotoReviewAsync(photo, durationMs, ct);
        _stateMachine.NumberPromptHandler = (prompt, ct) => RequestNumberAsync(prompt, ct);
        _stateMachine.RecipientHandler = (channel, ct) => RequestRecipientAsync(channel, ct);
        _stateMachine.DiscountCodeHandler = ct => RequestDiscountCodeAsync(ct);
        // The state machine checks the driver but not the paper - only the
        // window knows what the tray has said on the live monitor.
        _printerReady = _printProvider is not null;
        // The flag starts true only if a print provider exists. The delegate reads the field on
        // each call, so later changes to _printerReady take effect.
        _stateMachine.IsPrinterReady = () => _printerReady;
        // The mocked demo tallies nothing.
        _stateMachine.Guests = new GuestCounter(
            _testing.AnyMockActive
                ? null
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalnoRel", "guest-count.json"),
            at => _profile.Activity.OpenedAt(at) ?? GuestCounter.DayOf(at));
        _stateMachine.DiscountUses = new DiscountUses(
            _testing.AnyMockActive ? null : DiscountUses.DefaultPath);
        _stateMachine.FormSubmitHandler = ct => SubmitFormFromButtonAsync(ct);
        _stateMachine.ScreenFlashHandler = (color, durationMs, ct) => ShowCaptureFlashAsync(color, durationMs, ct);
        // Every route that leaves the current screen releases its videos.
        _stateMachine.ReleaseSessionVideo = () =>
        {
            // The release may be requested from any thread. Off the UI thread it blocks on Invoke
            // until both videos are stopped.
            if (Dispatcher.CheckAccess())
            {
                StopPreviewVideo();
                StopSessionVideo();
            }
            else Dispatcher.Invoke(() => { StopPreviewVideo(); StopSessionVideo(); });
        };
        if (_cameraProvider is not null)
        {
            // Decoded one frame at a time, and dropping any the screen is
            // still busy with.
            _liveFrames = new LiveFrameDecoder(Dispatcher, ShowLiveFrame, "Live view decoder");
            _cameraProvider.LiveFrameAvailable += (_, jpeg) =>
            {
                // A frame is decoded only while live view is shown or outside live is on, using
                // the decode width current at that moment. The Volatile reads keep these values
                // fresh whichever thread raises the event.
                if ((Volatile.Read(ref _liveViewShown) |
                     Volatile.Read(ref _outsideLive)) != 0)
                    _liveFrames.Offer(jpeg, Volatile.Read(ref _liveViewDecodeWidthNow));
                // Custom code is offered every frame, whether or not it was decoded for the
                // screen.
                _customCode?.OfferFrame(jpeg);
            };
        }

        // Only QR delivery providers raise QrCodeReady. Any others are left alone here.
        foreach (var qr in _deliveryProviders.OfType<QrDeliveryProvider>())
            qr.QrCodeReady += (_, png) => Dispatcher.BeginInvoke(new Action(() => ShowQrCode(png)));

        // This handler is added after the others, so the timers, update watch, keyboard lock,
        // phone runner and profile settling have already run when it starts.
        Loaded += async (_, _) =>
        {
            Activate();
            StartSecondScreen();
            WarmUpPaymentReader();
            if (_cameraProvider is not null)
            {
                try
                {
                    // The camera is connected and tuned before the state machine starts. A failure
                    // raises a camera fault but start-up continues.
                    await _cameraProvider.ConnectAsync();
                    ApplyCameraTuning();
                }
                catch (Exception ex)
                {
                    OnFault(new BoothFault(BoothComponent.Camera,
                        "The camera is not responding. Please tell an attendant.",
                        $"Camera connect failed: {ex.Message}"));
                }
            }
            if (_recordingCamera is not null)
            {
                // A recording camera that fails only disables visit recording, and the reason is
                // stored where the state machine reports it.
                try { await _recordingCamera.ConnectAsync(); }
                catch (Exception ex)
                {
                    _eventLogger.Log(_profile.Id, "RecordingFailed",
                        $"The recording camera did not connect, so visits will not be recorded: {ex.Message}");
                    _stateMachine.SessionRecorderProblem =
                        $"the recording camera did not connect ({ex.Message})";
                }
            }
            // The schedule and health check run once immediately after start, instead of waiting
            // for their first timer tick.
            await GuardedAsync(() => _stateMachine.StartAsync(), "Starting the booth");
            await GuardedAsync(ApplySchedule, "Trading schedule");
            await GuardedAsync(RunHealthCheckAsync, "Health check");
        };

        Closed += (_, _) =>
        {
            // Anything a phone sent that was still waiting for the guest to
            // finish has not been made, and that has to be findable.
            if (_pendingPrices is { } lostPrices)
                _eventLogger.Log(_profile.Id, "RemoteCommand",
                    $"{lostPrices.Command.Command}: not made - the booth closed before the guest finished. Send it again.");
            if (_pendingSwap is { } lostSwap)
                _eventLogger.Log(_profile.Id, "RemoteCommand",
                    $"{lostSwap.Command.Command}: not made - the booth closed before the guest finished. Send it again.");
            // Every timer is stopped before media and devices are released, so no tick runs
            // against something already disposed.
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
            // A shared Qibixx provider is released rather than disposed. Any other disposable
            // provider is disposed.
            if (_paymentProvider is QibixxPaymentProvider { IsShared: true } worldline)
                worldline.Release();
            else
                (_paymentProvider as IDisposable)?.Dispose();
            foreach (var d in _deliveryProviders.OfType<IDisposable>()) d.Dispose();
            // The server's receiver thread also reads files the close below
            // is getting ready to let go of - close it first.
            try { _photoServer?.Dispose(); } catch (Exception ex) { App.LogHandled(ex, "Photo server shutdown"); }
            // The field is cleared even if Dispose threw, and the phone link and cloud coordinator
            // are disposed last.
            _photoServer = null;
            _phones.Dispose();
            _cloud.Dispose();
        };
    }
}
