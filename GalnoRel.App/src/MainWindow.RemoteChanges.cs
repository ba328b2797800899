using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.App.Cloud;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.App.Kiosk;
using GalnoRel.Camera;
using GalnoRel.Data;
using GalnoRel.Printing;

namespace GalnoRel.App;

/// <summary>
/// The kiosk window for one booth running one profile.
///
/// This file is the glue.  BoothStateMachine decides what should happen; the screen XAML
/// decides what it looks like; everything in between lives here and in the Kiosk helpers
/// so the rules stay testable away from WPF.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Writes price changes into the saved profile and the running one, recording each
    /// change with what the slot sold and where.  The screens are redrawn afterwards so
    /// the new prices show at once.
    /// </summary>
    private (bool Applied, string Detail) ApplyPrices(IReadOnlyList<PriceChange> changes)
    {
        if (_profile.SourceDirectory is not { } dir)
            return (false, "Prices not changed. This booth's profile has no folder to save to.");

        // Snapshot of the running slots by id, taken before either profile changes, so the records
        // and the reply name what each slot sold and where it was before the change. Every changed
        // slot must be in it.
        var before = PriceSlots.Of(_profile).ToDictionary(s => s.Id);
        try
        {
            // The profile is reloaded from its folder and changed there, so edits saved since the
            // booth started are kept. A non-null result from Apply is the reason the saved profile
            // no longer matches, and nothing is written then.
            var fromDisk = ProfileLoader.Load(dir);
            if (PriceSlots.Apply(fromDisk, changes) is { } stale)
                return (false, "Prices not changed. The saved profile differs: " + stale);
            var now = DateTime.UtcNow;
            fromDisk.JalleDor.Record(changes.Select(c => new PriceChangeRecord
            {
                Utc = now,
                Slot = c.Slot,
                Where = before[c.Slot].Where,
                What = before[c.Slot].What,
                From = c.From,
                To = c.To,
            }));
            ProfileLoader.Save(fromDisk, dir);
            // Only the change log is copied across here. The running prices change below, and only
            // after the save has gone through.
            _profile.JalleDor.PriceChanges = fromDisk.JalleDor.PriceChanges;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            App.LogHandled(ex, "SetPrices");
            return (false, "Prices not changed. The profile could not be saved. See the booth's log.");
        }
        // Disk first, then the running profile. If the running profile refuses the change, the
        // prices end up saved but not in use, and the reply says so, rather than in use but
        // unsaved.
        if (PriceSlots.Apply(_profile, changes) is { } kept)
            return (false, "Prices saved, but the running booth kept the old ones (" + kept + "). Restart the booth to use them.");
        RefreshScreenTexts();
        return (true, "Prices changed: " + string.Join("; ", changes.Select(c =>
            $"{before[c.Slot].What} ${SessionValueNumbers.Money(c.From)} to ${SessionValueNumbers.Money(c.To)}")) + ".");
    }

    private string? PaymentSigningBlocked()
    {
        if (!RemoteControl.CanSign(_profile.Monitor.RemoteControlPin)) return "Needs a control PIN of 8 or more characters under Monitoring.";
        // Checked before Verify, so no PIN is tested during a lockout and guesses made then count
        // for nothing.
        if (_signedGuard.LockedOut(DateTime.UtcNow)) return $"Locked for {SignedCommandGuard.LockFor.TotalMinutes:0} minutes after 5 wrong PINs.";
        return null;
    }

    private string? DiscountsBlocked()
    {
        if (!_profile.PaymentOptions.DiscountCodesEnabled) return "Off on this booth. Check \"Accept discount codes\" under Payment.";
        return PaymentSigningBlocked();
    }

    /// <summary>
    /// Replaces the booth's discount codes from the monitor page.  The page sends the
    /// whole list each time, so the PIN check covers exactly what gets saved; a command
    /// from a paired phone is trusted by its link.
    /// </summary>
    private (bool Applied, string Detail) SetDiscountsFromPage(RemoteCommand command)
    {
        // A phone skips the PIN block below, so the discount switch is checked here on its own.
        // The page gets the same check inside DiscountsBlocked.
        if (command.Device != null && !_profile.PaymentOptions.DiscountCodesEnabled)
            return (false, "Codes not changed. Off on this booth. Check \"Accept discount codes\" under Payment.");
        if (command.Device == null)
        {
            if (DiscountsBlocked() is { } blocked) return (false, "Codes not changed. " + blocked);
            // The PIN, the cloud monitor key and this booth's id are checked together against the
            // command.
            if (!RemoteControl.Verify(_profile.Monitor.RemoteControlPin, _profile.Cloud.MonitorKey, _cloud.BoothId, command))
            {
                // Every failed check counts toward the lockout. A success is reported too.
                _signedGuard.Bad(DateTime.UtcNow);
                return (false, "Codes not changed. The PIN did not match this booth.");
            }
            _signedGuard.Good();
        }

        // Null means the arguments could not be read. An empty list is valid and clears every
        // code.
        if (DiscountCodeRules.Parse(command.Args) is not { } codes)
            return (false, "Codes not changed. The request could not be read.");
        if (DiscountCodeRules.Check(codes) is { } wrong)
            return (false, "Codes not changed: " + wrong);

        if (_profile.SourceDirectory is not { } dir)
            return (false, "Codes not changed. This booth's profile has no folder to save to.");
        try
        {
            var fromDisk = ProfileLoader.Load(dir);
            // Applied to the reloaded copy first. The running profile changes only after the save
            // succeeds.
            if (DiscountCodeRules.Apply(fromDisk, codes) is { } stale) return (false, "Codes not changed: " + stale);
            ProfileLoader.Save(fromDisk, dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            App.LogHandled(ex, "SetDiscounts");
            return (false, "Codes not changed. The profile could not be saved. See the booth's log.");
        }
        DiscountCodeRules.Apply(_profile, codes);
        // An empty list means every code was removed.
        return (true, codes.Count == 0 ? "Discount codes cleared."
                                       : "Discount codes set: " + DiscountCodeRules.Summarize(codes) + ".");
    }

    /// <summary>
    /// Skips the card for the guest at the machine.  Nothing is charged.
    /// </summary>
    private async Task<(bool Applied, string Detail)> BypassPaymentFromPageAsync(RemoteCommand command)
    {
        if (!_profile.PaymentOptions.Enabled) return (false, "Nothing to bypass. Charging is off on this booth.");
        if (command.Device == null)
        {
            if (PaymentSigningBlocked() is { } blocked) return (false, "Not bypassed. " + blocked);
            if (!RemoteControl.Verify(_profile.Monitor.RemoteControlPin, _profile.Cloud.MonitorKey, _cloud.BoothId, command))
            {
                _signedGuard.Bad(DateTime.UtcNow);
                return (false, "Not bypassed. The PIN did not match this booth.");
            }
            _signedGuard.Good();
        }
        // A booth that is out of service or paused has nobody to let through.
        if (OutOfServiceOverlay.Visibility == Visibility.Visible) return (false, "Not bypassed. The booth is out of service or paused.");
        // False when there is nothing to waive, so the page hears why rather than seeing success.
        if (!await _stateMachine.BypassPaymentAsync()) return (false, "Not bypassed. This guest has already paid, the booth is closed, or no screen asks for payment.");
        HideWaitingForCard(); // a settled stub must not outlive the charge it showed
        _eventLogger.Log(_profile.Id, nameof(BoothEvent.PaymentBypassed), "From the monitor page", sessionCode: SessionCodeOrNull);
        return (true, "Payment bypassed. This guest pays nothing.");
    }

    /// <summary>
    /// Prints one design with a file the proprietor sent, leaving every other design and
    /// the default strip as they are.  The file is checked against the design it is for
    /// before it is written under the profile.
    /// </summary>
    private async Task<(bool Applied, string Detail)> SwapOverlayFromPageAsync(RemoteCommand command)
    {
        // A hard no: the job is acknowledged, but the event log says why nothing changed,
        // so the proprietor who sent it is not left wondering.
        if (!_sessionRecordingUnlocked && command.Device == null)
            return (false, "Strip not swapped. JalleDor Features is not on this booth's license.");

        // Only page commands take the one-at-a-time guard and the PIN check. A phone command goes
        // straight on.
        if (command.Device == null)
        {
            // The booth refuses a second swap while the first is not yet in use.  The guard
            // is taken before this command's own awaits (DownloadAsync among them), so two
            // writes can never overlap.
            if (_swappedThisCheck) return (false, "Strip not swapped. One swap at a time. Send it again in a minute.");
            _swappedThisCheck = true;  // the guard taken at once, before the first await below
            if (StripsBlocked() is { } blocked) return (false, "Strip not swapped. " + blocked);
            if (!RemoteControl.Verify(_profile.Monitor.RemoteControlPin, _profile.Cloud.MonitorKey, _cloud.BoothId, command))
            {
                _signedGuard.Bad(DateTime.UtcNow);
                return (false, "Strip not swapped. The PIN did not match this booth.");
            }
            _signedGuard.Good();
        }
        if (OverlaySwaps.Parse(command.Args) is not { } request)
            return (false, "Strip not swapped. The request could not be read.");
        if (!_profile.StripLayout.Enabled)
            return (false, "Strip not swapped. This booth prints plain photos, not strip designs.");
        if (OverlaySwaps.Designs(_profile).FirstOrDefault(d => d.Name == request.Design) is not { } design)
            return (false, $"Strip not swapped. This booth has no strip design called '{request.Design}'.");

        byte[]? file = null;
        if (!request.Revert)
        {
            // Unsealed here, before the file is looked at: the overlay check loads the
            // bytes as an image, and ciphertext can never name a format.
            if (!OverlaySwaps.UrlAllowed(request.Url, command.Device == null ? _cloud.RemoteServer : _phones.Settings.Server))
                return (false, "Strip not swapped. The file is not on this booth's command server.");
            // Capped at 15 × 1024 × 1024 = 15,728,640 bytes. A null result means nothing usable
            // arrived.
            file = await GalnoRel.Delivery.Ntfy.NtfyNotifier.DownloadAsync(request.Url, OverlaySwaps.MaxBytes);
            if (file == null) return (false, "Strip not swapped. The file could not be downloaded. Files last 3 hours. Send it again.");
            // A phone's file is opened with the command key before anything reads it. With no key
            // in the phone settings, the bytes are used as downloaded.
            if (command.Device != null && _phones.Settings.CommandKeyBytes is { } commandKey &&
                (file = PhoneLink.OpenBytes(file, commandKey)) == null)
                return (false, "Strip not swapped. The file wasn't sealed for this booth.");
            // The file itself must be what the signed request described.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(file)), request.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, "Strip not swapped. The file that arrived is not the one sent.");
            // Checked against what this design must be, so a swapped file cannot strip
            // print areas out of the booth's own strip.
            var layout = request.Design.Length == 0 ? _profile.StripLayout : _profile.StripDesigns[request.Design];
            // The bytes are copied to a local that is never reassigned, so the image check on the
            // thread pool reads exactly the bytes that passed the hash test above.
            var fetched = file;
            if (await Task.Run(() => OverlayCheck.Problem(fetched, layout)) is { } wrong)
                return (false, $"Strip not swapped. {design.Label}: {wrong}");
        }

        // While a guest is in the booth the swap waits for them to finish; the file is
        // kept with the request.
        if (GuestInBooth)
        {
            // Only one swap waits at a time. A second one is refused rather than replacing the
            // first.
            if (_pendingSwap is not null)
                return (false, "Strip not swapped. A swap is already waiting for the guest to finish. Send this one after it.");
            // The downloaded, checked bytes stay in memory. Nothing is written under the profile
            // until ApplyPendingSwap runs.
            _pendingSwap = (command, request, file);
            return (true, "The strip is swapped when the guest finishes.");
        }
        return ApplySwap(request, file);
    }

    /// <summary>
    /// Writes one design's swap into the saved profile and the running one.  A remote
    /// swap keeps its file in assets/remote/, named from the clock; the file of an
    /// earlier remote swap is deleted once it is replaced.
    /// </summary>
    private (bool Applied, string Detail) ApplySwap(OverlaySwapRequest request, byte[]? file)
    {
        if (_profile.SourceDirectory is not { } dir)
            return (false, "Strip not swapped. This booth's profile has no folder to save to.");

        var label = request.Design.Length == 0 ? "Default print" : $"'{request.Design}'";
        StripOverlaySwap? swap = null;
        string? replaced;
        try
        {
            if (file is not null)
            {
                // A UTC stamp to the second plus 6 hex characters of a new Guid, so two swaps
                // within the same second still get different names.
                var relative = $"assets/remote/swap-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.png";
                var path = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The file is written before the profile is saved, so the saved profile never
                // names a file that is not yet on disk.
                File.WriteAllBytes(path, file);
                swap = new StripOverlaySwap { Path = relative, FileName = request.FileName ?? "overlay.png", Utc = DateTime.UtcNow };
            }
            var fromDisk = ProfileLoader.Load(dir);
            // A design missing from the saved profile gives null here, and Set then reports false.
            var layout = request.Design.Length == 0 ? fromDisk.StripLayout : fromDisk.StripDesigns.GetValueOrDefault(request.Design);
            // Read from the saved profile before Set replaces it, so the old remote file can be
            // deleted once nothing names it.
            replaced = layout?.OverlaySwap?.Path;
            if (!OverlaySwaps.Set(fromDisk, request.Design, swap))
                return (false, $"Strip not swapped. The saved profile has no design called '{request.Design}'.");
            ProfileLoader.Save(fromDisk, dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            App.LogHandled(ex, "SwapOverlay");
            return (false, "Strip not swapped. The profile could not be saved. See the booth's log.");
        }
        // The running profile follows only after the saved one is written.
        OverlaySwaps.Set(_profile, request.Design, swap);
        _monitorFilesDue = true;   // the next gap is the proprietor's moment, like any other screen
        if (OverlaySwaps.IsRemoteFile(replaced))
        {
            // An earlier remote overlay that nothing names any more.
            try { File.Delete(Path.Combine(dir, replaced!.Replace('/', Path.DirectorySeparatorChar))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.LogHandled(ex, "SwapOverlay tidy"); }
        }
        // A null swap means the design went back to its own overlay.
        return (true, swap is null ? $"{label} prints as it was designed again."
                                   : $"{label} now prints with {swap.FileName} as its overlay. Restore the original from this page or in Studio.");
    }

    /// <summary>Same job for an overlay swap that arrived mid-session: applied when the
    /// guest's screens are put back, so the saved file cannot change mid-print.</summary>
    private void ApplyPendingSwap()
    {
        if (_pendingSwap is not { } pending) return;
        // Cleared before applying, so a swap that fails is not tried again at the next put-back.
        _pendingSwap = null;
        var (applied, detail) = ApplySwap(pending.Request, pending.File);
        _eventLogger.Log(_profile.Id, nameof(BoothEvent.RemoteCommand), $"{pending.Command.Command}: {detail}");
        _cloud.Note(applied ? "info" : "fault", "From the monitor page: " + detail);
        _cloud.LastCommand = new RemoteCommandAck(pending.Command.Id, pending.Command.Command, applied, detail, DateTime.UtcNow);
    }

    /// <summary>Same job for price changes that arrived mid-session: applied when the
    /// guest's screens are put back, so the calculations behind them do not move.</summary>
    private void ApplyPendingPrices()
    {
        if (_pendingPrices is not { } pending) return;
        _pendingPrices = null;
        // Checked again against the running profile, since it may have changed while these waited.
        var (applied, detail) = PriceSlots.Check(_profile, pending.Changes) is { } stale
            ? (false, "Prices not changed: " + stale)
            : ApplyPrices(pending.Changes);
        _eventLogger.Log(_profile.Id, nameof(BoothEvent.RemoteCommand), $"{pending.Command.Command}: {detail}");
        _cloud.Note(applied ? "info" : "fault", "From the monitor page: " + detail);
        _cloud.LastCommand = new RemoteCommandAck(pending.Command.Id, pending.Command.Command, applied, detail, DateTime.UtcNow);
    }

    /// <summary>When the fault in effect now began: keyed on the fault's text, so a fault
    /// that stops and comes back reads as new, and a fault that merely changes its numbers
    /// as one spell.  Null while the booth is healthy.</summary>
    private DateTime? FaultSince(string? fault)
    {
        if (fault is null) { _statusFaultText = null; _statusFaultSinceUtc = null; return null; }
        // Any difference in the text, even one digit, restarts the clock. Only identical text
        // keeps the first start time.
        if (!string.Equals(fault, _statusFaultText, StringComparison.Ordinal))
        { _statusFaultText = fault; _statusFaultSinceUtc = DateTime.UtcNow; }
        return _statusFaultSinceUtc;
    }

    /// <summary>The Windows printer the booth's default printer names, or "" for none.</summary>
    private string DefaultWindowsPrinterName => _profile.Printers.Default?.PrinterName ?? "";

    /// <summary>The paper stock remaining for that default printer.</summary>
    private MediaRoll? DefaultRoll => _media.Peek(DefaultWindowsPrinterName);

    // The noticeboard's "Printers" box: the booth's printers, named from the profile
    // (or the test settings while a mock printer stands in).
    private string DescribePrinters()
    {
        // A mock printer stands in, so no profile name applies.
        if (_testing.Enabled && _testing.MockPrinter) return "Printer (test mode)";
        var active = _profile.Printers.Active;
        var defaultPrinter = _profile.Printers.Default;
        // With active printers the default's name leads and the rest are counted, for example
        // three active reads "Name +2".
        if (defaultPrinter != null && active.Count > 0)
        {
            var name = string.IsNullOrWhiteSpace(defaultPrinter.PrinterName) ? "Windows default printer" : defaultPrinter.PrinterName;
            return active.Count == 1 ? name : $"{name} +{active.Count - 1}";
        }
        return DescribeDevice(_profile.Print, "PrinterName", "Printer", false);
    }

    /// <summary>
    /// Names the device a provider config points at, in the words a proprietor uses:
    /// the device name saved in its settings, else the provider's own name — and in
    /// test mode, the simulated stand-in.
    /// </summary>
    private static string DescribeDevice(ProviderConfig config, string nameKey, string fallback, bool mocked)
    {
        if (mocked) return fallback + " (test mode)";
        // A configured device name names the device outright.
        if (config.Settings.TryGetValue(nameKey, out var named) && !string.IsNullOrWhiteSpace(named))
            return config.Provider.ToLowerInvariant() is "qibixx" or "mdb board"
                ? "MDB reader on " + named : named;
        // Matched in lower case. An unknown provider is shown as its lower-cased name.
        return config.Provider.ToLowerInvariant() switch
        {
            "canonedsdk" => "Canon",
            "sonycrsdk" => "Sony",
            "nikonsdk" => "Nikon",
            "webcam" => "Webcam",
            "windows" => "Windows printer",
            "mdb board" or "qibixx" => "MDB reader",
            "stripe qr" => "Stripe QR",
            "" => fallback,
            var other => other,
        };
    }

    /// <summary>A readiness probe that reports a failed check as not ready rather than throwing.</summary>
    private static async Task<DeviceReadiness> SafeCheckAsync(Func<CancellationToken, Task<DeviceReadiness>> check)
    {
        // Every exception, cancellation included, becomes a not-ready result with its message.
        try { return await check(CancellationToken.None); }
        catch (Exception ex) { return DeviceReadiness.NotReady("health check failed: " + ex.Message); }
    }

    /// <summary>Acts on the outstanding device problems: the trigger's status screen when
    /// it has one, else the out-of-service page or a banner as the profile says; and puts
    /// things back when they clear.</summary>
    private async Task ApplyHealthAsync(List<string> faults, ScreenTrigger? trigger = null)
    {
        // A standing fault is reported once; only a change in it is news.
        var fault = faults.Count == 0 ? null : string.Join("  ·  ", faults);
        // Compared as joined text, so the same faults reported in another order count as a change
        // and are reported again.
        if (fault == _activeFaultDetail) return;     // unchanged; already reported
        // Read before the field is overwritten on the next line. Recovery is only announced after
        // a real fault.
        var wasHealthy = _activeFaultDetail is null;
        _activeFaultDetail = fault;

        if (fault is not null)
        {
            _eventLogger.Log(_profile.Id, nameof(BoothEvent.DeviceFault), fault);
            // This goes to the proprietor's computer too, whether or not a guest is there.
            _cloud.Alert("device-fault", fault);
            // A fault with a screen of its own wins over the generic banner and out-of-
            // service page.  Mid-session it waits for the session to end and a banner
            // shows meanwhile; otherwise it comes up at once and payment stops being
            // offered.
            if (trigger is { } triggered && StatusScreenFor(triggered) is { } specific && _stateMachine.CurrentSession is not null)
            {
                // Shown once the session ends. Payments are not held meanwhile, so the guest can
                // finish.
                _statusScreenDeferred = triggered;
                ShowFaultBanner(_profile.Monitoring.OutOfServiceMessage);
            }
            else if (trigger is { } triggeredNow && StatusScreenFor(triggeredNow) is { } statusScreen)
            {
                _deviceStatusShown = true;
                // Hidden so the status screen is the only fault message shown.
                OutOfServiceOverlay.Visibility = Visibility.Collapsed;   // the status screen IS the out-of-service message
                HideFaultBanner();
                // Payments are held before the two awaits, so no new charge can start while the
                // screen changes and requests are withdrawn.
                _stateMachine.PaymentsHeld = true;
                await _stateMachine.ShowStatusAsync(statusScreen, fault);
                await _stateMachine.WithdrawAllPaymentAsync("showing a fault screen");
            }
            else if (_profile.Monitoring.TakeOutOfServiceOnFault)
            {
                // Mid-session only a banner shows. The deferred flag brings the page up after the
                // guest leaves.
                if (_stateMachine.CurrentSession is not null) { _outOfServiceDeferred = true; ShowFaultBanner(_profile.Monitoring.OutOfServiceMessage); }
                else await EnterOutOfServiceAsync(fault);
            }
            else
            {
                ShowFaultBanner(_profile.Monitoring.OutOfServiceMessage);
            }
        }
        else if (!wasHealthy)
        {
            _eventLogger.Log(_profile.Id, nameof(BoothEvent.DeviceRecovered));
            _cloud.Alert("device-recovered", null);
            // Stands the status screen down only if a fault put it up.
            if (_deviceStatusShown)
            {
                _deviceStatusShown = false;
                // Released only here, where a fault put the status screen up.
                _stateMachine.PaymentsHeld = false;
                // Back to the informative screen after a fault only when that is
                // where the booth should be: a scheduled close is still in force.
                if (_closedForSchedule
                    && StatusScreenFor(ScreenTrigger.BoothClosed) is { } closedScreen)
                    await _stateMachine.ShowStatusAsync(closedScreen, _profile.Activity.DescribeClosed(DateTime.Now));
                else await _stateMachine.ClearStatusAsync();
            }
            else await LeaveOutOfServiceAsync();
        }
    }

    /// <summary>
    /// Takes the booth down to a message on every screen, holds payments and withdraws
    /// any request in progress.  <paramref name="alert"/> false keeps the proprietor from
    /// being alerted about a thing they did themselves.
    /// </summary>
    private async Task EnterOutOfServiceAsync(string detail, bool alert = true)
    {
        if (alert) _cloud.Alert("out-of-service", detail);
        StyledInlines.SetStyled(OutOfServiceHeadline, _profile.Monitoring.OutOfServiceMessage, null); // hand-typed <b> around a word is drawn as one
        OutOfServiceDetail.Text = detail;
        // Shown before payments are withdrawn, so the guest sees why the request went away.
        OutOfServiceOverlay.Visibility = Visibility.Visible;
        HideFaultBanner();   // the full-screen message is the fault; no second notice behind it
        // Charge nobody new while it is up, and withdraw what is being asked for.
        _stateMachine.PaymentsHeld = true;
        await _stateMachine.WithdrawAllPaymentAsync("going out of service");
    }

    /// <summary>Puts the booth back to work and returns it to the idle screen — unless the
    /// monitor page paused it, in which case it stays down.</summary>
    private async Task LeaveOutOfServiceAsync()
    {
        if (_remotePaused)
        {
            // Paused from the monitor page: a device coming back must not bring the
            // booth up.  The screen keeps saying so.
            if (OutOfServiceOverlay.Visibility == Visibility.Visible) OutOfServiceDetail.Text = PausedDetail;
            else await EnterOutOfServiceAsync(PausedDetail, alert: false);
            // Paused from the monitor page, the booth stays down whatever the devices do.
            return;
        }
        var wasShowingMessage = OutOfServiceOverlay.Visibility == Visibility.Visible;
        if (wasShowingMessage) _cloud.Alert("back-in-service", null);
        // Only a banner or a deferred page was pending. Clear them without an alert and without
        // sending the screens back to idle.
        if (!wasShowingMessage) { HideFaultBanner(); _outOfServiceDeferred = false; _stateMachine.PaymentsHeld = false; return; }
        OutOfServiceOverlay.Visibility = Visibility.Collapsed;
        OutOfServiceDetail.Text = "";
        _stateMachine.PaymentsHeld = false;
        _outOfServiceDeferred = false;
        // Any session in progress was withdrawn when the booth went down, so the booth starts
        // again from idle.
        await _stateMachine.ForceReturnToIdleAsync();
    }

    /// <summary>Moves the booth on when nobody has touched it for the current screen's
    /// timeout, withdrawing a payment request first if one is open.</summary>
    private async Task InactivityTimer_Tick()
    {
        var screen = _stateMachine.CurrentScreen;

        // Chosen per moment: mid-booking, or mid-payment.
        var timeout = ScreenTimeout.For(_profile, screen, _stateMachine.IsAskingForPayment);
        // A null timeout means this screen never moves on by itself.
        if (timeout is null) return;

        // While the booth is waiting on a human, the clock does not count.
        var hasOwnTimeout = screen.IdleTimeoutSeconds is > 0;
        if (IsAskingTheGuestSomething) return;
        // A card tap being handled is somebody talking to the booth: hold the countdown.
        if (_cardBeingProcessed) return;
        // Compared in seconds since the last touch against the timeout chosen for this moment.
        if ((DateTime.UtcNow - _lastActivityAt).TotalSeconds < timeout.Seconds) return;

        if (_stateMachine.IsAskingForPayment)
        {
            _eventLogger.Log(_profile.Id, nameof(BoothEvent.PaymentTimedOut),
                $"Nobody touched the booth for {timeout.Seconds} s while it was asking for a card; the request was withdrawn.");
            // The guest has walked off with the booth on a request screen: withdraw it and
            // go on, rather than leaving a stranger looking at it.
            HideWaitingForCard();
            // A screen with its own idle timeout goes to its timeout screen. Otherwise the card
            // request is given up.
            if (hasOwnTimeout) await GuardedAsync(() => _stateMachine.TimeOutToAsync(timeout.ScreenId), "Withdrawing the payment request");
            else await GuardedAsync(() => _stateMachine.GiveUpOnCardAsync("the booth reset itself"), "Withdrawing the payment request");
            _lastActivityAt = DateTime.UtcNow;
            return;
        }

        await _stateMachine.TimeOutToAsync(timeout.ScreenId);
        // Restarted after moving on, so the next screen gets its full timeout.
        _lastActivityAt = DateTime.UtcNow;
    }

    /// <summary>True while the booth is waiting on a human: a question open for them to
    /// answer, a panel they are looking at, or a recording under way.  Moving the screen
    /// on then interrupts them rather than helping.</summary>
    private bool IsAskingTheGuestSomething =>
        _pendingNumber is not null || _panelsOpen > 0 || RecordingBadge.Visibility == Visibility.Visible;
}
