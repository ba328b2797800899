using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QRCoder;
using GalnoRel.Camera;
using GalnoRel.App.Editor;
using GalnoRel.App.Kiosk;
using GalnoRel.Data;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Payment;
using GalnoRel.Printing;
using GalnoRel.Ai;

namespace GalnoRel.App
{
    /// <summary>
    /// Main kiosk window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan CardAnswerLimit = TimeSpan.FromSeconds(60);
        // A tap that lands right after a panel appears is taken for a mistaken double tap.
        private static readonly TimeSpan TapsIgnoredAfterAPanel = TimeSpan.FromMilliseconds(400);
        // These never change, so they are built once instead of once per UI update.
        private static readonly Brush FaultBannerBrush =
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6B42318"));
        private static readonly Brush NoticeBannerBrush =
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6107C41"));

        private void OnBackgroundVideoTick(object? sender, EventArgs e) => KickBackgroundVideo();

        private void OnVideoCoverTimerTick(object? sender, EventArgs e) => LiftVideoCover();

        /// <summary>
        /// The profile's display font as the media face.
        /// </summary>
        private System.Windows.Media.FontFamily Face(string? name) => AppFonts.Resolve(_profile, name);

        private async void OnInactivityTimerTick(object? sender, EventArgs e)
        {
            // Event handlers must be async void. The work goes through GuardedAsync with a label
            // for the log.
            await GuardedAsync(InactivityTimer_Tick, "Inactivity timeout");
        }

        private void OnAnyKioskInput(object sender, RoutedEventArgs e) => _inactivityTimer.Start();

        private void OnPreviewMouseDown(object? sender, MouseButtonEventArgs e)
        {
            // UTC, so idle spans are not thrown off by daylight saving or time zone changes.
            _lastActivityAt = DateTime.UtcNow;
            // A guest who touches the booth is about to start. Warm up the live view now
            // so the first frame is ready sooner.
            _cameraProvider?.WarmUpLiveView();
        }

        private void OnPreviewTouchDown(object? sender, TouchEventArgs e)
        {
            _lastActivityAt = DateTime.UtcNow;
            _cameraProvider?.WarmUpLiveView();
        }

        private void OnFaultBannerTimerTick(object? sender, EventArgs e)
        {
            HideFaultBanner();
        }

        private async void OnClockTimerTick(object? sender, EventArgs e)
        {
            await GuardedAsync(ApplySchedule, "Trading schedule");
        }

        private void OnClockTimerStart(object? sender, RoutedEventArgs e)
        {
            _scheduleTimer.Start();
        }

        private void OnStartRuleTimerTick(object? sender, EventArgs e)
        {
            RecheckShowRules();
        }

        private void OnStartRuleTimerStart(object? sender, RoutedEventArgs e)
        {
            _ruleTimer.Start();
        }

        private async void OnHealthTimerTick(object? sender, EventArgs e)
        {
            await GuardedAsync(RunHealthCheckAsync, "Health check");
        }

        private void OnHealthTimerStart(object? sender, RoutedEventArgs e)
        {
            _healthTimer.Start();
        }

        private void OnLoadedBeginUpdateWatch(object? sender, RoutedEventArgs e)
        {
            BeginUpdateWatch();
        }

        /// <summary>
        /// Hooks the keyboard filter once the window exists. A demo session skips it.
        /// </summary>
        private void OnLoadedInstallKioskLock(object? sender, RoutedEventArgs e)
        {
            // The lock is for unattended booths. A demo is a person's own computer,
            // and the seller standing there needs the desktop.
            if (_demo) return;
            _keyboardLock = new KioskKeyboardLock();
            // A failed hook does not stop the booth. It keeps running with system shortcuts open,
            // and only an error line records it.
            if (!_keyboardLock.Active)
            {
                _eventLogger.Log(_profile.Id, "Error",
                    "The kiosk keyboard lock could not be installed; system shortcuts stay open.",
                    null, null);
            }
        }

        private void OnClosedDisposeKeyboardLock(object? sender, EventArgs e)
        {
            // Null in demo mode, where no lock is created.
            _keyboardLock?.Dispose();
        }

        private void OnClosedDisposeCustomCode(object? sender, EventArgs e)
        {
            _customCode?.Dispose();
        }

        /// <summary>One recovery log line for the backup camera module.</summary>
        private void OnBackupCameraLog(string message)
        {
            _eventLogger.Log(_profile.Id, "BackupCamera", message);
        }

        /// <summary>
        /// Kiosk events are written to the local event log.
        /// </summary>
        private void LogEvent(string evt, string detail)
        {
            _eventLogger.Log(_profile.Id, evt, detail);
        }

        /// <summary>
        /// Whether health monitoring is switched on.
        /// </summary>
        private bool MonitoringEnabled() => _cloud.Monitoring;

        private void LogHealthEvent(string evt, string detail)
        {
            _eventLogger.Log(_profile.Id, evt, detail);
        }

        /// <summary>The monitor key configured for this booth.</summary>
        private string HandbackKey() => _profile.Cloud.MonitorKey;

        /// <summary>Booth label sent in the handback request.</summary>
        private string HandbackName()
        {
            string name = GalnoRel.Core.Cloud.BoothIdentity.Load().Name;
            // A null or empty booth identity name falls back to the profile name.
            return string.IsNullOrEmpty(name) ? _profile.Name : name;
        }

        /// <summary>Brings the companion phone server up after startup without delaying the booth.</summary>
        private void OnCompanionActivatedStart(object? sender, RoutedEventArgs e)
        {
            _phones.EnsureRunning();
        }

        private void OnLoadedSettleProfileSwitch(object? sender, RoutedEventArgs e)
            => SettleProfileSwitch();

        /// <summary>
        /// The strip the screen currently paints.
        /// </summary>
        private StripLayout? PreviewStrip() => CurrentStripLayout;

        /// <summary>
        /// Resolves an asset the profile shares across screens, such as stickers.
        /// </summary>
        private string? ResolveAsset(string? relativePath)
            => ProfileLoader.ResolveAsset(_profile, relativePath);

        /// <summary>One video log line, tagged with the current session.</summary>
        private void OnVideoLog(string message)
        {
            _eventLogger.Log(_profile.Id, "Video", message, sessionCode: SessionCodeOrNull);
        }

        /// <summary>One session recording log line, tagged with the current session.</summary>
        private void OnSessionRecordingLog(string message)
        {
            _eventLogger.Log(_profile.Id, "SessionRecording", message, sessionCode: SessionCodeOrNull);
        }

        /// <summary>
        /// The speaker the profile asks for.
        /// </summary>
        private string SpeakerName() => _profile.Audio.Speaker;

        // ──────────────────────────────────────────────────────────────
        //  Events
        // ──────────────────────────────────────────────────────────────

        private void OnScreenChanged(object? sender, Screen screen)
        {
            // Durable breadcrumb so a restart shows where the guest was.
            _eventLogger.Log(_profile.Id, "ScreenChanged",
                screen.Id + " - " + _stateMachine.MoveReason,
                sessionCode: SessionCodeOrNull);
        }

        private void OnScreenChangedRender(object? sender, Screen screen)
        {
            // Invoke, not BeginInvoke: the thread that raised the change waits until the screen
            // has been rendered on the UI thread before it goes on.
            base.Dispatcher.Invoke(() => RenderScreen(screen));
        }

        private void OnSecondScreenChanged(object? sender, Screen screen)
        {
            base.Dispatcher.BeginInvoke(new Action(UpdateSecondScreen));
        }

        private void OnPhotoCaptured(object? sender, byte[] photo)
        {
            // Calls the one-argument overload on the UI thread, not this handler again. The other
            // relays below that pass a value work the same way.
            base.Dispatcher.BeginInvoke(new Action(() => OnPhotoCaptured(photo)));
        }

        private void OnCountdownTick(object? sender, CountdownTick tick)
        {
            base.Dispatcher.BeginInvoke(new Action(() => ShowCountdown(tick)));
        }

        private void OnRecordingTick(object? sender, RecordingTick tick)
        {
            base.Dispatcher.BeginInvoke(new Action(() => ShowRecording(tick)));
        }

        private void OnSessionStarted(object? sender, BoothSession session)
        {
            base.Dispatcher.BeginInvoke(new Action(() => OnSessionStarted(session)));
        }

        private void OnSessionEnded(object? sender, BoothSession session)
        {
            // Also synchronous, so the session-end handling has finished on the UI thread before
            // the raiser continues. It calls the one-argument overload, not this handler.
            base.Dispatcher.Invoke(new Action(() => OnSessionEnded(session)));
        }

        private void OnPhotoAiReady(object? sender, int index)
        {
            // The index is dropped. The ready handler gets no index.
            base.Dispatcher.BeginInvoke(new Action(OnAiPhotoReady));
        }

        private void OnValuesChanged(object? sender, EventArgs e)
        {
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshScreenTexts();
                // Show rules are checked again along with the texts after the values change.
                RecheckShowRules();
            }));
        }

        private void OnAiFilterSelected(object? sender, string? id)
        {
            // A null id is not logged.
            if (id != null) _eventLogger.Log(_profile.Id, "AiFilterSelected", id, sessionCode: SessionCodeOrNull);
        }

        private void OnAiPhotoFinished(object? sender, AiPhotoReport report)
        {
            base.Dispatcher.BeginInvoke(new Action(() => OnAiPhotoFinished(report)));
        }

        private void OnAiSessionUpdated(object? sender, string code)
        {
            base.Dispatcher.BeginInvoke(new Action(() => OnAiSessionUpdated(code)));
        }

        private void OnSessionRecordingChanged(object? sender, SessionRecordingEvent change)
        {
            // This log line is written on the raising thread, before the screen update is queued.
            _eventLogger.Log(_profile.Id, change.Kind, change.Detail, sessionCode: SessionCodeOrNull);
            base.Dispatcher.BeginInvoke(new Action(OnSessionRecordingChanged));
        }

        private void StampScreenEntry(object? sender, Screen screen)
        {
            _screenSinceUtc = DateTime.UtcNow;
            // Back on the start screen means the session is over and the booth is idle.
            if (screen.Id == _profile.StartScreenId)
            {
                // Cleared before OnIdle runs.
                _cloud.SessionActive = false;
                _cloud.OnIdle();
            }
        }

        private void OnWaitingForCard(object? sender, decimal amount)
        {
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowWaitingForCard(amount);
                // The amount panel is shown first, then the payment QR, then the second screen is
                // updated.
                ShowPaymentQr();
                UpdateSecondScreen();
            }));
        }

        /// <summary>
        /// True when the caller is not the UI thread and the work was posted there instead.
        /// </summary>
        private bool DeferIfOffBoothThread(Action work)
        {
            // False means the caller is already on the UI thread and should do the work itself.
            // True means the work is queued and the caller should return without doing it.
            if (base.Dispatcher.CheckAccess()) return false;
            base.Dispatcher.BeginInvoke(work);
            return true;
        }

        private async void OnCardWaitTimedOut(object? sender, EventArgs e)
        {
            // Stopped before the await, so the give-up runs only once even if it takes longer than
            // the timer's interval.
            _waitTimer.Stop();
            await GuardedAsync(GiveUpWaitingForCardAsync, "Giving up on the card");
        }

        private void OnCardPresented(object? sender, EventArgs e)
        {
            base.Dispatcher.BeginInvoke(new Action(OnCardPresented));
        }

        private void OnPaymentNotice(string notice)
        {
            // Logged on the UI thread like every other event log call.
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The session code is read when the queued work runs, not when the notice arrived,
                // so a session that ends in between logs no code.
                _eventLogger.Log(_profile.Id, "PaymentNotice", notice,
                    sessionCode: _stateMachine.CurrentSession?.Code);
            }));
        }

        /// <summary>
        /// Logging runs on the UI thread like every other LogEvent call.
        /// </summary>
        private void OnPaymentApprovedQueued(object? sender, decimal amount)
        {
            // Both items are queued at the same dispatcher priority, so they run in order: the
            // approval is logged before the waiting panel is hidden.
            base.Dispatcher.BeginInvoke(new Action(() => OnPaymentApprovedLogged(amount)));
            base.Dispatcher.BeginInvoke(new Action(HideWaitingForCard));
        }

        private void OnGuestNotice(object? sender, string text)
        {
            base.Dispatcher.BeginInvoke(new Action(() => ShowGuestNotice(text)));
        }
    }
}
