/*
 * Turns booth faults into log entries, cloud alerts and timed banners. It also answers remote
 * commands by switching on the command name, and each handler returns an ok flag and a message for
 * the sender. Polls for commands run one at a time behind a semaphore. Price, strip and profile
 * changes are applied at once or parked while a guest is in the booth, and
 * ApplyPendingRemoteChanges applies them afterwards. Publishing the monitor page's files copies
 * profile values on the UI thread, then uploads on a pool task, with the due and busy flags
 * allowing only one run at a time.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Licensing;
using GalnoRel.Core.Models;
using GalnoRel.Camera;
using GalnoRel.Delivery;
using GalnoRel.Delivery.S3;
using GalnoRel.Printing;
using GalnoRel.Payment;
using GalnoRel.Data;
using GalnoRel.App.Cloud;
using GalnoRel.App.Kiosk;
using IOPath = System.IO.Path;

namespace GalnoRel.App;

public partial class MainWindow : Window
{
    // Fault and notice banners, the daily summary, remote commands from the monitor page and
    // phones, the guest data limit, and the monitor page's files. Part of MainWindow.

    private void OnFault(BoothFault fault)
    {
        // Every fault is logged first, with the current session code when there is one, before any
        // other handling.
        _eventLogger.Log(_profile.Id, "Error", fault.ToString(), null, SessionCodeOrNull);
        // A payment fault while the card-tap overlay is up closes that overlay, so the screen does
        // not keep asking for a tap.
        if (fault.Component == BoothComponent.Payment && WaitingOverlay.Visibility == Visibility.Visible)
            HideWaitingForCard();
        if (fault.Component == BoothComponent.Delivery)
            _cloud.Alert("delivery-failed", fault.Detail);
        // A fault with no guest message is logged and alerted but never shown on screen.
        if (!string.IsNullOrEmpty(fault.GuestMessage))
            ShowFaultBanner(fault.GuestMessage);
    }

    private void ShowGuestNotice(string message) => ShowBanner(message, NoticeBannerBrush);

    private void ShowFaultBanner(string message) => ShowBanner(message, FaultBannerBrush);

    /// <summary>
    /// Notices and faults share one banner and one timer, so a new message replaces the one showing
    /// and restarts the countdown.
    /// </summary>
    private void ShowBanner(string message, Brush background)
    {
        FaultBanner.Background = background;
        StyledInlines.SetStyled(FaultBannerText, message, null);
        FaultBanner.Visibility = Visibility.Visible;
        // Stopping before the interval is set makes each message get the full duration, not what
        // was left of the last one.
        _faultBannerTimer.Stop();
        // A setting of 0 or less still shows the banner for 1 second.
        _faultBannerTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, _profile.Monitoring.FaultMessageDurationSeconds));
        _faultBannerTimer.Start();
    }

    private void HideFaultBanner()
    {
        // The timer is stopped as well, so no countdown keeps running for a banner that is already
        // hidden.
        _faultBannerTimer.Stop();
        FaultBanner.Visibility = Visibility.Collapsed;
    }

    // Once a day, from 11 pm, send today's totals to every paired phone. Skipped on a
    // watermarked booth and when phones are off. "Today" is the local day, not UTC.
    private void SendDailySummaryIfDue()
    {
        var now = DateTime.Now;
        // Any call from 23:00 to midnight qualifies, and holding today's date in _summarySent
        // makes later calls that day return here.
        if (now.Hour < 23 || _summarySent == DateOnly.FromDateTime(now) || App.License.State.IsWatermarked || !_phones.On) return;
        // The day is marked sent before totals are read, so if they fail and come back null, no
        // retry happens that day.
        _summarySent = DateOnly.FromDateTime(now);
        var totals = TotalsSince(DateTime.Today);
        if (totals is null) return;
        // With 1 session, 3 prints and 1 payment this reads "1 session, 3 prints, $… from 1
        // payment." A null revenue counts as 0, and the declined part appears only when there are
        // declines.
        _phones.Push("summary", _cloud.BoothName + ": Today",
            $"{totals.Sessions} session{(totals.Sessions == 1 ? "" : "s")}, {totals.Prints} print{(totals.Prints == 1 ? "" : "s")}, ${SessionValueNumbers.Money(totals.Revenue.GetValueOrDefault())} from {totals.Paid} payment{(totals.Paid == 1 ? "" : "s")}"
            + (totals.Declines > 0 ? $", {totals.Declines} declined." : "."));
    }

    private string CurrentOverlayName()
    {
        // The checks run in priority order: the update prompt outranks everything, and the
        // keyboard counts only when nothing above it is showing. Null means none of these is up.
        if (UpdateBanner.Visibility == Visibility.Visible) return "Update prompt";
        if (!string.IsNullOrEmpty(_panelLabel)) return _panelLabel;
        if (SessionViewerOverlay.Visibility == Visibility.Visible) return "Guest viewing photos";
        if (NumberPickerScrim.Visibility == Visibility.Visible) return _popupName ?? "Pop-up";
        if (WaitingOverlay.Visibility == Visibility.Visible) return "Payment tap";
        if (_panelsOpen > 0) return "On-screen keyboard";
        return null;
    }

    // The clock problem now, logged and noted to the cloud only when it appears or clears.
    private string? CurrentClockProblem()
    {
        var problem = BoothClock.ProblemNow(R2Storage.ClockSkew);
        // Only a switch between no problem and some problem counts as a change. Going from one
        // problem text to another is neither logged nor sent.
        var changed = (problem is null) != (_clockProblem is null);
        _clockProblem = problem;
        if (!changed) return problem;
        var detail = problem ?? "The booth PC's clock is right again.";
        _eventLogger.Log(_profile.Id, problem is null ? "DeviceRecovered" : "DeviceFault", detail, null, null);
        _cloud.Note(problem is null ? "recovered" : "fault", detail);
        return problem;
    }

    private DayTotals? TotalsSince(DateTime localMidnight, bool reposts = true)
    {
        try
        {
            // Local midnight becomes UTC here because the day totals are queried by UTC time.
            var sinceUtc = localMidnight.ToUniversalTime();
            var (sessions, prints, paid, revenue, declines) = _eventLogger.GetDayTotals(_profile.Id, sinceUtc);
            string? currency = null;
            // RegionInfo.CurrentRegion can throw ArgumentException; then currency stays null and
            // the totals are still returned.
            try { currency = System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol; }
            catch (ArgumentException) { }
            // With reposts on, int.MaxValue fetches every repost session since midnight just to
            // count them. With it off, the count is 0.
            return new DayTotals(sinceUtc, sessions, prints, paid, revenue, declines, currency,
                reposts ? _eventLogger.GetRepostSessions(_profile.Id, sinceUtc, int.MaxValue).Count : 0);
        }
        catch (Exception ex)
        {
            // Any other failure is logged and turned into null, which callers must handle.
            App.LogHandled(ex, "TotalsSince");
            return null;
        }
    }

    // Opening hours, worked out again at most every half hour.
    private IReadOnlyList<OpenSpan> OpeningHours()
    {
        // The cache age is measured in UTC, while the spans themselves are computed from local
        // time.
        if (DateTime.UtcNow - _hoursCachedUtc > TimeSpan.FromMinutes(30))
        {
            _hoursCache = OpeningSpans.Compute(_profile.Activity, DateTime.Now);
            _hoursCachedUtc = DateTime.UtcNow;
        }
        return _hoursCache;
    }

    private async Task<(bool, bool)> RunRemoteCommandsAsync()
    {
        // _commandGate lets only one poll run at a time, and releasing it in finally keeps a
        // failed poll from holding it forever.
        await _commandGate.WaitAsync();
        try
        {
            return await PollRemoteCommandsAsync();
        }
        finally
        {
            _commandGate.Release();
        }
    }

    private async Task<(bool Ok, string Message)> RunRemoteCommandAsync(RemoteCommand command)
    {
        // Each case returns whether the command worked and a message for whoever sent it. Names
        // not listed here fail as unknown.
        switch (command.Command)
        {
            case "reset-paper":
                // The paper count is kept for the default Windows printer. It is reloaded to the
                // full roll size, mirrored to the default and saved.
                var roll = _media.For(DefaultWindowsPrinterName);
                if (!roll.IsConfigured) return (false, "No roll size is set on this booth. Nothing to reset.");
                roll.Reload(roll.RollSize);
                _media.MirrorDefault(DefaultWindowsPrinterName);
                _media.SaveQuietly();
                return (true, $"Paper count reset to a full roll of {roll.RollSize}.");
            case "pause":
                // Pausing twice is harmless and reports success.
                if (_remotePaused) return (true, "Already paused.");
                _remotePaused = true;
                // During a session the pause is only marked deferred, and _remotePaused is already
                // true so new sessions are refused.
                if (_stateMachine.CurrentSession is not null)
                {
                    _pauseDeferred = true;
                    return (true, "Pausing once the guest finishes.");
                }
                // If the out-of-service screen is already up, for example for a fault, it is left
                // as it is.
                if (OutOfServiceOverlay.Visibility != Visibility.Visible)
                    await EnterOutOfServiceAsync(PausedDetail, false);
                return (true, "Paused. The booth takes no sessions.");
            case "resume":
                if (!_remotePaused) return (true, "The booth was not paused.");
                _remotePaused = false;
                _pauseDeferred = false;
                // Resuming clears both pause flags but does not hide out of service while a fault
                // is still active, and the reply names that fault.
                if (_activeFaultDetail is not null)
                    return (true, "Unpaused, but still out of service: " + _activeFaultDetail);
                await LeaveOutOfServiceAsync();
                return (true, "Resumed. Taking sessions again.");
            case "restart":
                // A restart is refused while a session is running rather than cutting off the
                // guest.
                if (_stateMachine.CurrentSession is not null)
                    return (false, "Not restarted. A guest is using the booth. Try again in a minute.");
                // A false return from RestartOnRequest is reported as too many recent restarts.
                if (Application.Current is App app && app.RestartOnRequest(this))
                    return (true, "Restarting.");
                return (false, "Could not restart. It has restarted too often in the last few minutes.");
            case "refresh":
                // Refresh changes nothing here and only returns a success message.
                return (true, "Status refreshed.");
            case "update-restart":
                if (_stateMachine.CurrentSession is not null)
                    return (false, "Not updated. A guest is using the booth. Try again in a minute.");
                return await UpdateAndRestartAsync();
            case "set-prices":
                return SetPricesFromPage(command);
            case "set-discounts":
                return SetDiscountsFromPage(command);
            case "bypass-payment":
                return await BypassPaymentFromPageAsync(command);
            case "swap-overlay":
                return await SwapOverlayFromPageAsync(command);
            case "switch-profile":
                return SwitchProfileFromPhone(command);
            case "upload-profile":
                return await UploadProfileFromPhoneAsync(command);
            case "delete-guests":
                return DeleteGuestsFromPhone(command);
            default:
                return (false, "Unknown command.");
        }
    }

    private bool PhonesOn => _phones.On;

    // The key a phone plugin checks against: the booth licence when the booth is licensed,
    // otherwise the stored Session Recording unlock. Null when there is no key.
    private static (string LicenseId, string InstanceId, string Fingerprint)? PhonePluginKey()
    {
        // A licensed booth uses its own licence. A watermarked booth falls back to a stored
        // licence that unlocks the "session-recording" plugin. The fingerprint is always this
        // booth's.
        if (!App.License.State.IsWatermarked && App.License.State.License is { } booth)
            return (booth.LicenseId, booth.InstanceId, App.License.Fingerprint);
        var stored = App.Plugins.Licenses.FirstOrDefault(l => l.Unlocks && l.Plugin.Id == "session-recording");
        return stored is not null
            ? (stored.Payload.LicenseId, stored.Payload.InstanceId, App.License.Fingerprint)
            : null;
    }

    // Pushes the last health status now. With no status yet it is owed; while the monitor page
    // is not listening, it is tried again a few times.
    private void PushStatusNow(int tries = 6)
    {
        // The deconstruction fails when _lastHealth holds no value, so the push is marked owed
        // instead of being sent.
        if (_lastHealth is not var (ready, canPay, hardware, detail))
        {
            _statusPushOwed = true;
            return;
        }
        // When the cloud would take a forced push, the status is built from the last health values
        // and sent at once.
        if (_cloud.WouldPushStatus(force: true)) { _cloud.PushStatus(BuildStatus(ready, canPay, hardware, detail), force: true); return; }
        // Otherwise, while monitoring is on, it retries every 1.5 seconds on the dispatcher. The
        // default 6 tries gives up after about 9 seconds.
        if (tries > 0 && _cloud.Monitoring)
            Dispatcher.BeginInvoke(async () => { await Task.Delay(1500); PushStatusNow(tries - 1); });
    }

    private void ApplyGuestDataLimit()
    {
        // DeleteAfterMonths of 0 or less turns the limit off.
        var months = _profile.GuestData.DeleteAfterMonths;
        if (months <= 0) return;
        try
        {
            // With 6 months, sessions older than six months before now have their guest details
            // blanked, for this profile only, and a log line is written only when any were
            // cleared.
            var cutoff = DateTime.UtcNow.AddMonths(-months);
            var cleared = _eventLogger.BlankGuestDetails(DateTime.MinValue, cutoff, profileId: _profile.Id);
            if (cleared > 0)
                _eventLogger.Log(_profile.Id, "GuestDataDeleted", $"{cleared} sessions older than {months} months");
        }
        catch (Exception ex) { App.LogHandled(ex, "Guest data limit"); }
    }

    private (bool Ok, string Message) DeleteGuestsFromPhone(RemoteCommand command)
    {
        var request = GuestList.ParseDelete(command.Args);
        if (request is null) return (false, "Nothing deleted. The request could not be read.");
        // With no month, the whole time range is cleared. A month is turned into its start and end
        // in UTC from local time.
        var (from, to) = request.Month is null
            ? (DateTime.MinValue, DateTime.MaxValue)
            : GuestList.MonthUtc(request.Month, TimeZoneInfo.Local);
        // Unlike ApplyGuestDataLimit, no profile id is passed, and the log line is written even
        // when nothing was cleared.
        var cleared = _eventLogger.BlankGuestDetails(from, to, code: request.Code);
        _eventLogger.Log(_profile.Id, "GuestDataDeleted", $"{cleared} sessions, from {command.Device ?? "a phone"}");
        return (true, $"Deleted guest details from {cleared} sessions.");
    }

    private static string MonitorFilesStatePath => IOPath.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "monitor-files.json");

    private static MonitorFilesState? LoadMonitorFilesState()
    {
        // A missing file, or an unreadable or unparseable one, gives null. Other exceptions reach
        // the caller.
        try { return File.Exists(MonitorFilesStatePath)
                ? System.Text.Json.JsonSerializer.Deserialize<MonitorFilesState>(File.ReadAllText(MonitorFilesStatePath))
                : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    private static void SaveMonitorFilesState(MonitorFilesState state)
    {
        // The folder is created first, since WriteAllText does not create it. Write failures are
        // logged and not thrown.
        try { Directory.CreateDirectory(IOPath.GetDirectoryName(MonitorFilesStatePath)!); File.WriteAllText(MonitorFilesStatePath, System.Text.Json.JsonSerializer.Serialize(state)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.LogHandled(ex, "Monitor files state"); }
    }

    // Publish the monitor page's files from the profile as it stands now. Never while a guest is
    // in the booth or a session is active; the files stay due until then.
    private void PublishMonitorFiles()
    {
        // A new day makes the files due again.
        var today = DateTime.Now.Date;
        // A new local day marks the files due, even if they were sent earlier in the day.
        if (today != _monitorFilesDay) _monitorFilesDue = true;
        if (!_monitorFilesDue || _monitorFilesBusy || !_cloud.Monitoring || GuestInBooth || _cloud.SessionActive) return;
        // Due is cleared and busy set before the work starts. A failed run is logged, and this
        // method only marks the files due again on a new day.
        _monitorFilesDue = false;
        _monitorFilesBusy = true;
        _monitorFilesDay = DateTime.Now.Date;
        // Everything the upload needs is copied here, on the UI thread, because the upload itself
        // runs on a pool thread.
        var profileId = _profile.Id;
        var cloud = _profile.Cloud;
        var monitor = _profile.Monitor;
        var pin = monitor.RemoteControlPin;
        var boothId = _cloud.BoothId;
        var monitorKey = cloud.MonitorKey;
        var profilesRoot = IOPath.GetDirectoryName(_profile.SourceDirectory ?? "");
        // Email and phone fields from every screen's form are collected, labelled by plain label
        // text or by id when the label is blank, and kept once per id.
        var formContacts = _profile.Screens.Where(s => s.Form is not null)
            .SelectMany(s => s.Form!.Fields).Where(f => f.Kind is FormFieldKind.Email or FormFieldKind.Phone)
            .Select(f => (f.Id, string.IsNullOrWhiteSpace(f.Label) ? f.Id : StyledText.Plain(f.Label)))
            .DistinctBy(f => f.Id).ToList();
        // One strip per overlay design, for the monitor page's overlay picker. Empty when nothing
        // would read it: no phones, and no strip swapping from the monitor page.
        var strips = (PhonesOn || (_sessionRecordingUnlocked && _profile.JalleDor.RemoteStrips && _cloud.RemoteServer is not null))
            ? OverlaySwaps.Designs(_profile).Select(design => (design.Name, OverlaySwaps.LayoutOf(_profile, design.Name))).ToList()
            : [];
        var tokens = TextTokens.Sample(_profile, DateTime.Now, screen: null, showPremiumText: false);
        Func<string, string?> resolve = ResolveAsset;

        // The contacts key counts only while it was made for this PIN, monitor key and booth.
        (string Pin, string MonitorKey, string BoothId, byte[] SealKey, string FileName)? keyed =
            _contactsKey is { } contactsKey && contactsKey.Pin == pin && contactsKey.MonitorKey == monitorKey && contactsKey.BoothId == boothId
                ? contactsKey
                : null;
        // The saved state is reused only if it was made for the current monitor key. Otherwise a
        // fresh, empty state is used.
        var sentBefore = _contactsSent;
        var state = LoadMonitorFilesState() is { } loaded && loaded.MonitorKey == monitorKey ? loaded
            : new MonitorFilesState(monitorKey, null, [], null);
        // The task is not awaited. Its finally block clears busy through Dispatcher.Invoke, so the
        // flag is only changed on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await PublishMonitorHistory(profileId, cloud, monitor, pin, boothId, monitorKey, profilesRoot,
                    formContacts, strips, tokens, resolve, keyed, sentBefore, state);
            }
            catch (Exception ex) { App.LogHandled(ex, "Monitor files"); }
            finally { Dispatcher.Invoke(() => _monitorFilesBusy = false); }
        });
    }

    // Each profile folder's contact upload and masking switches, and its name, by profile id.
    private static Dictionary<string, (bool Upload, bool Mask, string Name)> ContactSettingsByProfile(string? profilesRoot)
    {
        // Ids match without regard to case, so a later folder with the same id replaces an earlier
        // one.
        var byId = new Dictionary<string, (bool, bool, string)>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(profilesRoot) || !Directory.Exists(profilesRoot)) return byId;
        foreach (var dir in Directory.EnumerateDirectories(profilesRoot))
        {
            try
            {
                var file = IOPath.Combine(dir, "profile.json");
                if (!File.Exists(file)) continue;
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                // A flag counts only when Cloud.name is a JSON true or false. A missing value, a
                // string or a number gives the fallback.
                bool Flag(string name, bool fallback) => root.TryGetProperty("Cloud", out var c)
                    && c.TryGetProperty(name, out var v)
                    && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                    ? v.GetBoolean() : fallback;
                var id = root.TryGetProperty("Id", out var a) ? a.GetString() : null;
                // A folder whose profile has no Id, or an empty one, is left out.
                if (string.IsNullOrEmpty(id)) continue;
                var name = root.TryGetProperty("Name", out var n) ? n.GetString() ?? id : id;
                // MaskContacts defaults on when absent.
                byId[id] = (Flag("UploadContacts", false), Flag("MaskContacts", true), name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            { /* an unreadable folder is skipped */ }
        }
        return byId;
    }

    // One field's answer from a JSON object of form answers, trimmed; null when missing or not text.
    private static string? AnswerOf(string? answers, string field)
    {
        // For {"q1":" yes "} and field "q1" this gives "yes". A number, a missing field or
        // malformed JSON gives null.
        if (string.IsNullOrWhiteSpace(answers)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(answers);
            return doc.RootElement.TryGetProperty(field, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()?.Trim()
                : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // Changes from the monitor page that waited for the guest. When the visit is ending, a
    // waiting profile switch runs after the current work on the dispatcher.
    private void ApplyPendingRemoteChanges(bool visitEnding = false)
    {
        // With a guest in the booth nothing is applied, unless the visit is ending, which goes
        // ahead even though the guest is still counted.
        if (!visitEnding && GuestInBooth) return;
        try
        {
            // Prices and the strip swap are applied first. A profile switch comes last because it
            // replaces the profile they read.
            ApplyPendingPrices();
            ApplyPendingSwap();
            if (!visitEnding)
                ApplyPendingProfile();
            else if (_pendingProfile.Waiting is not null)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try { ApplyPendingProfile(); }
                    catch (Exception ex) { App.LogHandled(ex, "Profile switch after the guest"); }
                }));
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "Remote changes after the guest");
            // The monitor page is told only that a waiting change failed. The details are in the
            // booth's log.
            _cloud.Note("fault", "From the monitor page: a change that waited for the guest could not be made. See the booth's log.");
        }
    }

    private string? PricesBlocked()
    {
        // The booth's own switch is checked first, then the signing checks shared with strip
        // swaps.
        if (!_profile.JalleDor.RemotePrices)
            return "Off on this booth. Check \"Let the monitor page change prices\" under JalleDor Features.";
        return SigningBlocked();
    }

    private string? StripsBlocked()
    {
        if (!_profile.JalleDor.RemoteStrips)
            return "Off on this booth. Check \"Let the monitor page swap the strip\" under JalleDor Features.";
        return SigningBlocked();
    }

    private string? SigningBlocked()
    {
        // A booth whose PIN cannot sign is refused before any PIN is compared.
        if (!RemoteControl.CanSign(_profile.Monitor.RemoteControlPin))
            return "Not set up for signed changes yet. See JalleDor Features in Studio.";
        if (_signedGuard.LockedOut(DateTime.UtcNow))
            return $"Locked for {SignedCommandGuard.LockFor.TotalMinutes:0} minutes after 5 wrong PINs.";
        return null;
    }

    // A command from a paired phone carries its device; one from the monitor page is checked
    // against the PIN. While a guest is in the booth, one change waits for the visit to end.
    private (bool Ok, string Message) SetPricesFromPage(RemoteCommand command)
    {
        // Commands from a paired phone skip the unlock and PIN checks. Only monitor-page commands
        // need JalleDor Features on the licence.
        if (!_sessionRecordingUnlocked && command.Device is null)
            return (false, "Prices not changed. JalleDor Features is not on this booth's license.");
        if (command.Device is null)
        {
            var blocked = PricesBlocked();
            if (blocked is not null) return (false, "Prices not changed. " + blocked);
            if (!RemoteControl.Verify(_profile.Monitor.RemoteControlPin, _profile.Cloud.MonitorKey, _cloud.BoothId, command))
            {
                // A failed check is counted against the guard, which is what can lead to the
                // lockout in SigningBlocked.
                _signedGuard.Bad(DateTime.UtcNow);
                return (false, "Prices not changed. The PIN did not match this booth.");
            }
            _signedGuard.Good();
        }
        // Changes are parsed and checked against the profile before any waiting, so a parked
        // change has already passed the check.
        var changes = PriceSlots.ParseChanges(command.Args);
        if (changes is null) return (false, "Prices not changed. The request could not be read.");
        var problem = PriceSlots.Check(_profile, changes);
        if (problem is not null) return (false, "Prices not changed: " + problem);
        if (GuestInBooth)
        {
            // There is only one waiting slot, and a second change is refused rather than replacing
            // the first.
            if (_pendingPrices.HasValue)
                return (false, "Prices not changed. A change is already waiting for the guest to finish. Send this one after it.");
            _pendingPrices = (command, changes);
            return (true, "New prices are set when the guest finishes.");
        }
        return ApplyPrices(changes);
    }
}
