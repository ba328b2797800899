/*
 * Builds the settings cards for the session-recording camera, price tokens, price changes from the
 * monitor page, the backup camera and strip swaps, plus a line about video delivery. Each card is
 * made with AddCard. Its field handlers write straight into _profile or the passed
 * SessionRecordingSettings and then call RefreshCurrentCategory, so the card is rebuilt and its
 * notices checked again. Camera lists are read fresh from CameraDevices.All on every build. The
 * put-back buttons raise ProfileEdited and ask the user to press Save. The five-second test
 * recording uses the shared _recordingTestRunning flag so only one runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel
{
    /// <summary>
    /// Lists the photo camera first, then each attached device by name. Picking a device stores it
    /// as a "webcam" ProviderConfig whose settings come from CameraDevices.Remember. When the card
    /// has its own camera, at most one of three things follows it: a not-plugged-in warning, a hint
    /// that it is the photo camera's own webcam, or the Try it button. Each earlier case returns
    /// before the later ones.
    /// </summary>
    private void BuildRecordingCameraCard(SessionRecordingSettings rec)
    {
        var card = AddCard("Camera", "The photo camera, or its own USB webcam. A DSLR's live view pauses for every photo, and that shows in the video. A webcam records straight through.");
        // What is there now, each time the designer opens, so the list never
        // holds a camera that has since been unplugged.
        var attached = Camera.CameraDevices.All();
        var choices = new List<string> { PhotoCameraChoice };
        // Names are made distinct, and choosing one takes the first attached device with that
        // name.
        choices.AddRange(attached.Select(d => d.Name).Distinct());
        // A saved camera that is no longer attached still shows by its description.
        var current = rec.HasOwnCamera && rec.Camera is { } own
            ? Camera.CameraDevices.Resolve(own.Settings, attached)?.Name
              ?? Camera.CameraDevices.Describe(own.Settings)
            : PhotoCameraChoice;
        var grid = AddGrid(card);
        AddComboField(grid, "Records from", choices.ToArray(), current, v =>
        {
            // A value that matches neither the photo-camera choice nor an attached device leaves
            // rec.Camera as it was. The card is still refreshed.
            if (v == PhotoCameraChoice)
            {
                rec.Camera = null;
            }
            else if (attached.FirstOrDefault(d => d.Name == v) is { } device)
            {
                var settings = new Dictionary<string, string>();
                Camera.CameraDevices.Remember(settings, device);
                rec.Camera = new ProviderConfig { Provider = "webcam", Settings = settings };
            }
            // Rebuilding the card brings the tethered warning and the own-camera checks up to date
            // with the new choice.
            RefreshCurrentCategory();
        },
            "The webcam opens at 1920x1080 for vertical video and 1280x720 for landscape.");

        // A tethered camera's live view stops while it takes each photo, and
        // a guest sees the video pause for that long.
        bool tethered = !string.IsNullOrWhiteSpace(_profile.Camera.Provider) &&
            !string.Equals(_profile.Camera.Provider, "webcam", StringComparison.OrdinalIgnoreCase);
        // The pause warning only shows when recording borrows the photo camera and that camera is
        // tethered, meaning any provider set other than "webcam".
        if (!rec.HasOwnCamera && tethered)
        {
            AddNotice(card, Warning, "The video will pause for every photo",
                "A tethered camera's live view stops while it takes each photo. Choose a webcam of its own to record straight through.");
        }

        if (rec.HasOwnCamera && rec.Camera is { } ownCamera)
        {
            // Resolve matches the saved device settings against the attached list. Null means the
            // saved camera is not attached now.
            if (Camera.CameraDevices.Resolve(ownCamera.Settings, attached) is null)
            {
                AddNotice(card, Warning, Camera.CameraDevices.Describe(ownCamera.Settings) + " is not plugged in",
                    "Visits are not recorded until it is. The booth still runs and takes photos. Plug it in, or choose another camera.");
                return;
            }
            // When the photo camera is itself a webcam and the chosen recording camera is that
            // same device, no separate test is offered.
            if (string.Equals(_profile.Camera.Provider, "webcam", StringComparison.OrdinalIgnoreCase) &&
                CameraSelection.SameDevice(_profile.Camera, ownCamera))
            {
                AddHint(card, "That is the photo camera's own webcam, so it records from the photo camera.");
                return;
            }
            // Actually records a five-second clip from the chosen camera, and
            // opens it, rather than saying whether the name happens to match.
            var tryIt = new Button { Content = "Try it: record 5 seconds", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            var result = new TextBlock { Style = (Style)ThemeResources.Res(this, "Text.Hint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            // The handler awaits the test inside a lambda. TryRecordingCameraAsync catches its own
            // exceptions, so a failed test only shows in the result text.
            tryIt.Click += async (_, _) => await TryRecordingCameraAsync(rec, tryIt, result);
            card.Children.Add(tryIt);
            card.Children.Add(result);
        }
    }

    // Records five seconds from the chosen webcam and opens the clip.
    private async Task TryRecordingCameraAsync(
        SessionRecordingSettings rec, Button button, TextBlock result)
    {
        // A second click during a running test does nothing. The flag is cleared again in the
        // finally block.
        if (_recordingTestRunning) return;
        _recordingTestRunning = true;
        button.IsEnabled = false;
        result.Text = "Recording 5 seconds. Wave at the camera...";
        Camera.WebcamProvider? camera = null;
        try
        {
            // Sweep clips a killed test left behind, before making a new one.
            foreach (var old in Directory.EnumerateFiles(Path.GetTempPath(), "GalnoRel-recording-test-*.mp4"))
            {
                // A clip that is still open in a player cannot be deleted. It is skipped and tried
                // again on the next test.
                try { File.Delete(old); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            // The same device settings the booth records with.
            camera = new Camera.WebcamProvider(
                Kiosk.RecordingCamera.PinnedSettings(rec), 15, _profile.LiveView.JpegQuality);
            await camera.ConnectAsync();
            // The clip goes to the temp folder with the time of day in its name, and the sweep
            // above removes it on a later test.
            var path = Path.Combine(Path.GetTempPath(),
                $"GalnoRel-recording-test-{DateTime.Now:HHmmss}.mp4");
            var clip = await new Printing.MediaFoundationVideoRecorder(camera).RecordAsync(
                new GalnoRel.Core.Abstractions.VideoRecordingRequest(path, 5,
                    rec.MaxWidth,
                    (int)ProfileLimits.VideoFps.Clamp(rec.FramesPerSecond),
                    rec.RecordSound,
                    new CaptureFraming(),
                    new ImageAdjustments(),
                    null,
                    false,
                    default,
                    null,
                    rec.Shape,
                    rec.Microphone,
                    null));
            // The frame rate shown is measured, not the one asked for. For example, 75 frames over
            // 5.0 seconds shows 15. Math.Max keeps a zero duration from dividing by zero, because
            // it divides by 0.1 instead.
            result.Text = $"Recorded {clip.Width}x{clip.Height}, {clip.FrameCount / Math.Max(0.1, clip.Duration.TotalSeconds):0} frames a second" +
                          $"{(clip.HasSound ? ", with sound" : ", no sound")}. Opening it.";
            // UseShellExecute hands the .mp4 to whatever program Windows opens it with.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The extra sentence is added only when the message mentions "busy", as it does when
            // the webcam is already open elsewhere.
            result.Text = "That did not work: " + ex.Message +
                (ex.Message.Contains("busy", StringComparison.OrdinalIgnoreCase)
                    ? " Another program, or the booth, has the webcam open."
                    : "");
        }
        finally
        {
            // These run on success and failure alike, so the webcam is released and the button can
            // be used again.
            camera?.Dispose();
            button.IsEnabled = true;
            _recordingTestRunning = false;
        }
    }


    /// <summary>
    /// Estimates storage from the size and shape. The short side is Size and the long side is
    /// Size*16/9. w*h*fps/10 is clamped between 1,000,000 and 8,000,000 and divided by 8 as bits to
    /// bytes. Example: Size 1080 at 30 fps gives 1920x1080, so 6,220,800 bits a second. That is
    /// 777,600 bytes, about 44 MB a minute. A 5-minute visit is then about 222 MB, and 150 visits
    /// about 32.6 GB.
    /// </summary>
    private static string CostLine(SessionRecordingSettings rec)
    {
        int w = rec.Shape == VideoShape.Vertical ? rec.Size : rec.Size * 16 / 9;
        int h = rec.Shape == VideoShape.Vertical ? rec.Size * 16 / 9 : rec.Size;
        var bytesPerSecond = Math.Clamp((long)w * h * rec.FramesPerSecond / 10, 1_000_000L, 8_000_000L) / 8.0;
        var megabytesPerMinute = bytesPerSecond * 60 / 1_048_576.0;
        return $"About {megabytesPerMinute:0} MB a minute. A {rec.MaxMinutes}-minute visit is up to about {megabytesPerMinute * rec.MaxMinutes:0} MB, " +
            $"and 150 visits about {megabytesPerMinute * rec.MaxMinutes * 150 / 1024.0:0.#} GB. Kept as long as Media on this PC keeps photos.";
    }

    // Lists every price token for the designer, with its current value in
    // this profile.
    private void BuildPricesInDesigns()
    {
        var card = AddCard("Prices in your designs", "Put these in any text on a screen or the strip to show the booth's current price. Change the price and every design follows. Write the $ yourself: \"Only ${price}\".");
        var current = new Dictionary<string, string>();
        // Fills current with each token's value in this profile. A token that is missing or empty
        // shows as "not set".
        PriceTokens.AddTo(current, _profile);

        AddHint(card, "{price}: On a screen: its price, like 8.00 - or 8.00-12.00 while the guest still has a choice to make - and once asked, the amount asked. On the strip and in messages: the amount asked. Write $ in front yourself.");
        foreach (var (token, meaning) in PriceTokens.All)
        {
            // The tripled braces print the token wrapped in literal braces, as in {price}.
            AddHint(card, $"{{{token}}}: {meaning}. Now: {(current.TryGetValue(token, out var s) && s.Length > 0 ? s : "not set")}.");
        }
    }

    /// <summary>
    /// The switch controls whether the monitor page may change prices. The history and its put-back
    /// buttons below show even when the switch is off.
    /// </summary>
    private void BuildRemotePrices()
    {
        var jalleDor = _profile.JalleDor;
        var card = AddCard("Change price from the monitor page", "A Change price button on the monitor page's control panel lists every price the booth keeps and sets new ones. The booth applies the change between guests and saves it to this profile, and every {price} in your designs follows. If Studio has the profile open, Save warns before writing over it.");
        AddCheckField(card, "Let the monitor page change prices", jalleDor.RemotePrices,
            v => { jalleDor.RemotePrices = v; RefreshCurrentCategory(); },
            "Off: the monitor page offers no Change price, and the booth refuses one sent anyway.");
        if (jalleDor.RemotePrices)
        {
            AddSigningNotices(card, "Change price");
            // Only prices that are set are counted, which matches what the page lists.
            int count = PriceSlots.Of(_profile).Count;
            if (count == 0)
            {
                AddNotice(card, Warning, "No prices are set yet.",
                    "The page only lists prices that are set. Set them under Payment, under Bookings, or on an Ask for payment action.");
            }
            else AddHint(card, $"The page will list {count} price{(count == 1 ? "" : "s")}.");

            // These are texts with a fixed amount typed in, which do not follow a price change.
            var fixedNames = PriceSlots.FixedPriceTexts(_profile);
            if (fixedNames is { Count: > 0 })
            {
                AddNotice(card, Warning, "Some texts have a price typed in.",
                    "They keep saying it after a change. Use {price} instead: " + string.Join(", ", fixedNames) + ".");
            }
        }

        // With no history the card ends after the switch and its notices.
        if (jalleDor.PriceChanges.Count == 0) return;
        AddHint(card, "Changed from the monitor page, newest first:");
        var now = PriceSlots.Of(_profile).ToDictionary(s => s.Id, s => s.Value);
        // Only a price still at what the change set it to can be put back:
        // putting back over a user edit would silently undo that edit too.
        var lastChangeOfSlot = jalleDor.PriceChanges.GroupBy(c => c.Slot).Select(g => g.Last()).ToHashSet();
        // Shows at most the ten newest entries, newest first. ToList takes a copy so that a
        // put-back, which removes an entry, does not change the sequence being shown.
        foreach (var change in Enumerable.Reverse(jalleDor.PriceChanges).Take(10).ToList())
        {
            // The button docks right, so the description wraps beside it.
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var text = new TextBlock
            {
                Text = $"{change.Utc.ToLocalTime():MMM d, h:mm tt} · {change.What} ({change.Where}): " +
                       $"${SessionValueNumbers.Money(change.From)} to ${SessionValueNumbers.Money(change.To)}",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A put-back is offered only when this entry is the newest for its slot and the slot
            // still holds the value it set. Example: a change from 8.00 to 10.00 offers "Put back
            // $8.00". If the price has since been edited to 12.00, no button shows.
            if (lastChangeOfSlot.Contains(change) && now.TryGetValue(change.Slot, out var cur) && cur == change.To)
            {
                // Back through Apply, not by writing the slot.
                var undo = new Button
                {
                    Content = "Put back $" + SessionValueNumbers.Money(change.From),
                    Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3),
                };
                // The button's text alone does not say which price it puts back.
                AutomationProperties.SetName(undo, "Put back " + change.What + " to " + SessionValueNumbers.Money(change.From));
                undo.Click += (_, _) =>
                {
                    // Applies the reverse change, from To back to From. A null result is taken as
                    // success. On any other result the history entry stays and the card is simply
                    // rebuilt.
                    if (PriceSlots.Apply(_profile, new[] { new PriceChange(change.Slot, change.To, change.From) }) is null)
                    {
                        // Dropping the entry stops the same change from being offered for put-back
                        // again.
                        jalleDor.PriceChanges.Remove(change);
                        ProfileEdited?.Invoke(this, EventArgs.Empty);
                        SetStatus("Put back. Press Save to keep it.");
                    }
                    RefreshCurrentCategory();
                };
                // The button docks right and is added before the text. The text, as the
                // DockPanel's last child, then fills the space left and wraps beside it.
                DockPanel.SetDock(undo, Dock.Right);
                row.Children.Add(undo);
            }
            row.Children.Add(text);
            Place(card, row, true);
        }
    }

    /// <summary>
    /// The camera choices only appear once the switch is on. After a camera is chosen, the checks
    /// run in order and the first that fails ends the card with its warning: none chosen,
    /// collision, not plugged in. Otherwise a hint explains how to test the switch.
    /// </summary>
    private void BuildBackupCamera()
    {
        var jalleDor = _profile.JalleDor;
        var card = AddCard("Backup camera", "A webcam that takes over when the photo camera stops answering and its reconnect fails. The booth keeps trading on it instead of going out of service, and goes back to the photo camera when it answers again. You get an alert either way, and the monitor page says which camera is in use.");
        AddCheckField(card, "Switch to a backup camera when the photo camera fails", jalleDor.BackupCameraEnabled,
            v => { jalleDor.BackupCameraEnabled = v; RefreshCurrentCategory(); },
            "Off: a camera that fails takes the booth out of service, as before.");
        if (!jalleDor.BackupCameraEnabled) return;

        var camerasNow = Camera.CameraDevices.All();
        var choices = new List<string> { "Not chosen" };
        choices.AddRange(camerasNow.Select(d => d.Name).Distinct());
        // The chosen camera keeps its place in the list even when it is not
        // attached right now.
        var chosen = jalleDor.BackupCamera is { } bc
            ? Camera.CameraDevices.Resolve(bc.Settings, camerasNow)?.Name
              ?? Camera.CameraDevices.Describe(bc.Settings)
            : "Not chosen";
        // Adding the description makes the combo show the saved camera even when it is unplugged
        // and so not among the attached names.
        if (!choices.Contains(chosen)) choices.Add(chosen);

        var fields = AddGrid(card);
        AddComboField(fields, "Backup camera", choices.ToArray(), chosen, v =>
        {
            // Choosing the description of an unplugged camera matches neither branch, so the saved
            // backup camera stays as it was.
            if (camerasNow.FirstOrDefault(d => d.Name == v) is { } device)
            {
                var settings = new Dictionary<string, string>();
                Camera.CameraDevices.Remember(settings, device);
                jalleDor.BackupCamera = new ProviderConfig { Provider = "webcam", Settings = settings };
            }
            else if (v == "Not chosen")
            {
                jalleDor.BackupCamera = null;
            }
            RefreshCurrentCategory();
        }, "Opens at 1920x1080 and takes the whole frame, as it sees: the framing and color correction set for the photo camera are set aside while it stands in, because it looks through its own hole.");

        if (jalleDor.BackupCamera is null)
        {
            AddNotice(card, Warning, "No backup camera is chosen.", "Nothing takes over until one is. Plug the webcam in and choose it here.");
            return;
        }
        // A webcam that cannot stand in says why.
        if (Kiosk.BackupCamera.Collision(_profile) is { } problem)
        {
            // Collision returns the reason as text, and that text is shown as it is.
            AddNotice(card, Warning, "That camera cannot stand in.", problem);
            return;
        }
        // A chosen camera that is not plugged in would be missing the moment
        // it is needed.
        if (Camera.CameraDevices.Resolve(jalleDor.BackupCamera.Settings, camerasNow) is null)
        {
            // The device description is used because there is no attached name to show.
            AddNotice(card, Warning, Camera.CameraDevices.Describe(jalleDor.BackupCamera.Settings) + " is not plugged in.",
                "Nothing takes over until it is. The booth still runs on the photo camera.");
            return;
        }
        AddHint(card, "The switch happens on the health check, within \"Health check every\" under Monitoring. To see it without unplugging anything: under Testing, check \"Use a stand-in camera\" and \"Simulate a disconnected camera\".");
    }

    // What both monitor-page buttons say when they cannot work, for the warning
    // notice. `button` is the button itself, "Swap strip" or "Change price".
    private void AddSigningNotices(Panel card, string button)
    {
        string pin = _profile.Monitor.RemoteControlPin;
        if (App.License.State.IsWatermarked)
        {
            AddNotice(card, Warning, "The control panel needs a licensed booth.",
                "This PC is on the trial, so its monitor page has no control panel.");
        }
        // An unusable PIN means the control panel is not active, so neither button exists on the
        // page.
        if (!Core.Cloud.RemoteControl.PinIsUsable(pin))
        {
            AddNotice(card, Warning, "The control panel is not on the monitor page.",
                "Check \"Activate control panel\" under Monitoring. " + button + " is one of its buttons.");
        }
        else if (!Core.Cloud.RemoteControl.CanSign(pin))
        {
            AddNotice(card, Warning, $"The control PIN is shorter than {8} characters.",
                "Changes are signed with it, and a short PIN is easy to guess. Change it under Monitoring.");
        }
        // Booths that share a PIN can all be changed from any one page, so say
        // so where the PIN matters.
        AddHint(card, "Use a long, random control PIN of 12 characters or more. Booths that share a PIN can be run from one page, and anyone who learns it can change every one of them.");
    }

    /// <summary>
    /// Past swaps are listed whether or not the switch is on, so an overlay sent earlier can still
    /// be put back after swapping is turned off.
    /// </summary>
    private void BuildRemoteStrips()
    {
        var jalleDor = _profile.JalleDor;
        var card = AddCard("Swap the strip from the monitor page", "A Swap strip button on the monitor page's control panel uploads a new overlay for any design: a PNG the strip's size, transparent where the photos go. The booth checks it fits and prints it over the design between guests. The design's own overlay is kept and can always be put back.");
        AddCheckField(card, "Let the monitor page swap the strip", jalleDor.RemoteStrips,
            v => { jalleDor.RemoteStrips = v; RefreshCurrentCategory(); },
            "Off: the monitor page offers no Swap strip, and the booth refuses one sent anyway.");
        if (jalleDor.RemoteStrips)
        {
            AddSigningNotices(card, "Swap strip");
            // With strips off the overlay is never put on anything, so the page
            // would offer a swap that nothing on the strip uses.
            if (!_profile.StripLayout.Enabled)
            {
                AddNotice(card, Warning, "Strip printing is off.",
                    "The page has nothing to swap. Check \"Print sessions as photo strip designs\" under Photo Strip.");
            }
        }
        AddSwappedDesigns(card);
    }

    // What the booth has been sent, with one button per design to put its own
    // overlay back. Empty until somebody uses the monitor page's Swap strip.
    private void AddSwappedDesigns(Panel panel)
    {
        // Only designs that currently print with a swapped overlay get a row.
        foreach (var design in OverlaySwaps.Designs(_profile).Where(d => d.SwappedFile != null))
        {
            var row = new DockPanel();
            var revert = new Button
            {
                Content = "Put back the original",
                Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(revert, "Put back the original " + design.Label);
            revert.Click += (_, _) =>
            {
                // Setting the swap to null returns the design to its own overlay, which was kept.
                OverlaySwaps.Set(_profile, design.Name, null);
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                SetStatus("Put back. Press Save to keep it.");
                RefreshCurrentCategory();
            };
            DockPanel.SetDock(revert, Dock.Right);
            row.Children.Add(revert);
            row.Children.Add(new TextBlock
            {
                Text = $"{design.Label} prints with {design.SwappedFile} as its overlay, " +
                       $"sent from the monitor page {design.SwappedUtc?.ToLocalTime():MMM d, h:mm tt}. Its own overlay is kept.",
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            });

            // Each swap sits in a warning-coloured border, so an overlay that differs from the
            // design stands out.
            var card = new Border
            {
                Child = row,
                Background = (Brush)ThemeResources.Res(this, "Brush.WarningSoft"),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Warning"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 8, 0, 0),
            };
            Place(panel, card, true);
        }
    }

    /// <summary>
    /// The cloud wins when it is connected. Otherwise any delivery channel whose provider is "Qr",
    /// in any case, counts. With neither, the text says nothing can send a video yet.
    /// </summary>
    private string DeliveryStatus()
    {
        // The cloud when it is set up, otherwise a QR delivery channel.
        var cloud = _profile.Cloud.IsConnected;
        var qr = _profile.DeliveryChannels.Any(c => string.Equals(c.Provider, "Qr", StringComparison.OrdinalIgnoreCase));
        if (cloud) return "This booth: the cloud is set up, so \"Upload session video to cloud\" puts it on the guest's page with their photos.";
        if (qr) return "This booth: no cloud. Use \"Send the photos\" set to the session video, by QR. It works while the guest's phone is on the venue's Wi-Fi.";
        return "This booth: nothing can send a video yet. Set up the cloud, or a QR channel under Delivery.";
    }
}
