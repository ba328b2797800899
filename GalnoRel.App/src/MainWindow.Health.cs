using System.Diagnostics;
using System.Windows;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;

namespace GalnoRel.App;

/// <summary>
/// The health timer's round: the devices asked how they are, faults acted on, the status the
/// monitor page and the phones read, the day's summary, the monitor page's files and the
/// commands sent from it. Also the gate phone commands pass.
/// </summary>
public partial class MainWindow
{
    private static readonly DateTime StartedUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();

    /// <summary>
    /// One health check: camera, printer and card reader asked in turn, and what they say
    /// acted on and reported.
    /// </summary>
    private async Task RunHealthCheckAsync()
    {
        var faults = new List<string>();
        ScreenTrigger? trigger = null;

        DeviceReadiness? camera = _cameraProvider is null ? null : await SafeCheckAsync(_cameraProvider.CheckReadinessAsync);
        if (camera is { IsReady: false } cameraDown)
        {
            faults.Add("Camera: " + cameraDown.Message);
            trigger = ScreenTrigger.CameraDisconnected;
            if (_profile.Monitoring.AutoReconnectCamera)
            {
                _eventLogger.Log(_profile.Id, "CameraReconnectAttempt", cameraDown.Message);
                try { await _cameraProvider!.ReconnectAsync(); }
                catch (Exception ex) { _eventLogger.Log(_profile.Id, "CameraReconnectFailed", ex.Message); }
            }
        }

        DeviceReadiness? printer = _printProvider is null ? null : await SafeCheckAsync(_printProvider.CheckReadinessAsync);
        if (printer is { IsReady: false } printerDown)
        {
            faults.Add(DescribePrinters() + ": " + printerDown.Message);
            trigger ??= ScreenTrigger.PrinterDisconnected;
        }
        // The driver may be fine with the roll counted out: only this window knows that.
        _printerReady = printer is { IsReady: true } && DefaultRoll is not { IsConfigured: true, Remaining: 0 };

        var charging = _profile.PaymentOptions.Enabled;
        var reader = charging ? await SafeCheckAsync(_paymentProvider.CheckReadinessAsync) : DeviceReadiness.Ready;
        if (!reader.IsReady) faults.Add("Card reader: " + reader.Message);

        await ApplyHealthAsync(faults, trigger);
        var detail = faults.Count == 0 ? null : string.Join("  ·  ", faults);
        var hardware = new HardwareReading(camera?.IsReady, camera is { IsReady: false } ? camera.Value.Message : null,
            printer?.IsReady, charging ? reader.IsReady : null);
        _lastHealth = (faults.Count == 0, reader.IsReady, hardware, detail);
        if (faults.Count == 0) _cloud.CheckedHealthy();

        if (_cloud.WouldPushStatus(force: _statusPushOwed))
        {
            _cloud.PushStatus(BuildStatus(faults.Count == 0, reader.IsReady, hardware, detail), force: _statusPushOwed);
            _statusPushOwed = false;
        }
        // Uploads that waited, or failed, go again while nobody is in the booth.
        if (IsIdle) _cloud.OnIdle();
        SendDailySummaryIfDue();
        PublishMonitorFiles();
        if (_cloud.RemoteServer is not null) await RunRemoteCommandsAsync();
        _phones.EnsureRunning();
    }

    /// <summary>
    /// The booth's status as the monitor page and the phones show it, from the last health
    /// reading and the booth as it stands now.
    /// </summary>
    private BoothStatus BuildStatus(bool ready, bool canPay, HardwareReading hardware, string? detail)
    {
        var now = DateTime.UtcNow;
        var session = _stateMachine.CurrentSession;
        var screen = _stateMachine.CurrentScreen;
        var roll = DefaultRoll;
        var today = TotalsSince(DateTime.Today);
        var options = _profile.PaymentOptions;
        return new BoothStatus
        {
            BoothId = _cloud.BoothId,
            Name = _cloud.BoothName,
            UpdatedUtc = now,
            Screen = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name,
            ScreenSinceUtc = _screenSinceUtc,
            ActiveOverlay = CurrentOverlayName(),
            Profile = _profile.Name,
            AppVersion = UpdatesControl.CurrentVersion,
            UptimeSeconds = (long)(now - StartedUtc).TotalSeconds,
            License = App.License.State.Headline,
            CameraOk = hardware.CameraOk,
            CameraName = _cameraProvider is null ? null
                : DescribeDevice(_profile.Camera, "DeviceName", "Camera", _testing.Enabled && _testing.MockCamera),
            CameraNote = hardware.CameraNote,
            PrinterOk = hardware.PrinterOk,
            PrinterName = _printProvider is null ? null : DescribePrinters(),
            ReaderOk = hardware.ReaderOk,
            ReaderName = options.Enabled
                ? DescribeDevice(_profile.Payment, "Port", "Card reader", _testing.Enabled && _testing.MockPayment)
                : null,
            ClockProblem = CurrentClockProblem(),
            LastError = detail,
            LastErrorUtc = FaultSince(detail),
            OutOfService = OutOfServiceOverlay.Visibility == Visibility.Visible || (!ready && _deviceStatusShown),
            PrintsToday = today?.Prints,
            PrintsRemaining = roll is { IsConfigured: true } ? roll.Remaining : null,
            RollSize = roll is { IsConfigured: true } ? roll.RollSize : null,
            CurrentSession = session?.Code,
            SessionStartedUtc = session?.StartedUtc,
            Events = _cloud.Events.Recent,
            LastSessionUtc = _eventLogger.GetRecentSessions(1).FirstOrDefault()?.StartedUtc,
            Today = today,
            Month = TotalsSince(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), reposts: false),
            Hours = OpeningHours(),
            Paused = _remotePaused,
            RemoteServer = _cloud.RemoteServer,
            LastCommand = _cloud.LastCommand,
            Acks = _cloud.Acks.Reverse().ToList(),
            JalleDor = _sessionRecordingUnlocked
                ? new JalleDorStatus(PriceSlots.Of(_profile), PricesBlocked(), PriceSlots.FixedPriceTexts(_profile),
                    _pendingPrices is not null, OverlaySwaps.Designs(_profile).Select(WithTemplate).ToList(),
                    StripsBlocked(), _pendingSwap is not null)
                : null,
            Payment = new PaymentPanelStatus(options.DiscountCodesEnabled,
                options.DiscountCodes.Select(DiscountStatusOf).ToList(), DiscountsBlocked(),
                _stateMachine.IsAskingForPayment,
                options.Enabled ? PaymentSigningBlocked() : "Charging is off on this booth."),
            Profiles = ProfilesForStatus(),
            History = _monitorHistorySent,
            Contacts = _monitorContacts,
            RecentSessions = _stateMachine.RecentSessions(12).Select(s => s.Code).ToList(),
        };
    }

    /// <summary>
    /// A paired phone's command is let through only on a booth that carries the phone app: its
    /// own licence, or the Session Recording plugin. The runner then delivers it to
    /// <see cref="RunPhoneCommandAsync"/>.
    /// </summary>
    private Task<bool> PhonePluginAsync(RemoteCommand command, PairedPhone phone)
    {
        if (PhonePluginKey() is not null) return Task.FromResult(true);
        _eventLogger.Log(_profile.Id, "RemoteCommand",
            $"{command.Command} from {phone.Name}: refused - this booth has no licence or plugin for the phone app");
        return Task.FromResult(false);
    }
}
