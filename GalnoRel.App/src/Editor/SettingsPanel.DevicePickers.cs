/*
 * Builds the device sections of the settings panel: the camera type, a status page for each
 * tethered camera kind, the attached-camera picker with its capture size and frame rate pickers,
 * and the printer picker with a paper-size check. Each builder reads current values from _profile,
 * adds controls to the panel it is given, and writes a choice straight back into the profile's
 * camera or print settings. Most change handlers then call RefreshCurrentCategory, which rebuilds
 * the page from the updated profile so dependent hints and warnings follow the new value. The
 * device picker hands its resolved device to BuildResolutionPicker, which hands the applied size
 * on to BuildFrameRatePicker, so the frame rate choices depend on the size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl
{
    /// <summary>
    /// Lists every offered camera type plus any stored one that is no longer offered, selects the
    /// stored one, and warns when the stored type cannot be opened by this build.
    /// </summary>
    private void AddCameraTypeField(StackPanel body)
    {
        // The raw id saved in the profile. It is compared to each item's Tag by exact,
        // case-sensitive string equality, so an id that matches no item leaves the picker with
        // nothing selected.
        var stored = _profile.Camera.Provider;
        var choices = CameraVendors.Offered.ToList();
        var current = CameraVendors.Resolve(stored);
        if (current is not null && !current.Offered)
        {
            // Keep a previously-saved legacy entry visible so it can be changed away.
            choices.Add(current);
        }

        AddLabel(body, "Camera type",
            "Nearly every booth uses a webcam or a capture card. A tethered Canon or Sony needs that maker's SDK on this PC. " +
            "Tethered Sony is in beta.");
        var picker = new ComboBox { Width = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var vendor in choices)
        {
            // The Tag carries the vendor id, so the change handler can write it back without
            // looking the vendor up again.
            picker.Items.Add(new ComboBoxItem { Content = vendor.Name, Tag = vendor.Id });
        }
        // The selection is set before the handler is attached, so building the page does not
        // itself write to the profile or trigger a rebuild.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => (string)item.Tag! == stored);
        // After storing the new id the page is rebuilt, and this method runs again, so the hint
        // and the not-usable warning below reflect the new type.
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is ComboBoxItem { Tag: string id })
            {
                _profile.Camera.Provider = id;
                RefreshCurrentCategory();
            }
        };
        body.Children.Add(picker);

        // Resolves the stored id, not the picker's selection; the two agree because any change
        // rebuilds the page.
        var chosen = CameraVendors.Resolve(stored);
        if (chosen is not null)
        {
            AddHint(body, chosen.Detail);
        }

        // A blank stored id gets no warning even though it is not usable; only a named but
        // unusable type is reported.
        if (!CameraVendors.IsUsable(stored) && !string.IsNullOrWhiteSpace(stored))
        {
            AddNotice(body, Warning,
                $"This build cannot open {CameraVendors.NameOf(stored)}.",
                "The booth will report no camera and stay out of service. Choose a camera type above.");
        }
    }

    /// <summary>
    /// Shows whether the SDK is present, the name of the connected body with an option to pin the
    /// profile to it, and the image-quality advice.
    /// </summary>
    private void BuildCanonStatus(StackPanel body)
    {
        // InstalledIn gives the location the SDK was found in, which is shown in the notice, or
        // null when it is absent.
        var sdk = Camera.CanonSdk.InstalledIn(_profile.Camera.Settings);
        if (sdk is not null)
        {
            AddNotice(body, Muted, $"Canon's SDK is installed.",
                $"Found in {sdk}. Connect the camera by USB, switch it on, and leave it in a stills shooting mode, " +
                $"not playback or Wi-Fi. Close EOS Utility and EOS Webcam Utility first. Only one program can hold the camera at a time.");
        }
        else
        {
            AddNotice(body, Warning, "Canon's SDK is not installed.",
                "Apply for the free EOS Digital SDK at https://www.usa.canon.com/support/sdk, then copy EDSDK.dll and " +
                "EdsImage.dll from its Windows x64 folder to sit beside GalnoRel.exe. Until then, choose Webcam. " +
                "A Canon in EOS Webcam Utility mode appears as a webcam, but gives a live-view frame rather than a full-resolution photo.");
        }

        // Only a provider that has actually opened a Canon can vouch for which one it is.
        var connected = (_liveCamera as Camera.CanonEdsdkProvider)?.DeviceName;
        // The fallback and the null-coalesce together turn both a missing key and a stored null
        // into an empty string.
        var pinned = _profile.Camera.Settings.GetValueOrDefault("DeviceName", "") ?? "";

        // Three cases: a connected body shows its name and the pin checkbox; no connected body but
        // a pin shows a warning; neither shows nothing here.
        if (!string.IsNullOrWhiteSpace(connected))
        {
            AddLabel(body, "Connected camera");
            body.Children.Add(new TextBlock
            {
                Text = connected,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 2, 0, 6),
            });

            // The box starts ticked whenever any name is pinned, even one that differs from the
            // connected body; ticking stores the connected name, replacing an older pin, and
            // unticking removes the key entirely.
            AddCheckField(body, "Only ever use this camera", !string.IsNullOrWhiteSpace(pinned), pin =>
            {
                if (pin) _profile.Camera.Settings["DeviceName"] = connected;
                else _profile.Camera.Settings.Remove("DeviceName");
            },
                $"Ties the profile to '{connected}', so the booth will not start on any other body. Only " +
                "useful when two Canons are attached to this PC. Off: the booth uses whichever Canon is plugged in.");
        }
        else if (!string.IsNullOrWhiteSpace(pinned))
        {
            AddNotice(body, Warning, $"This profile is tied to '{pinned}'.",
                "The booth will not start on a different Canon body. Connect that camera, or uncheck " +
                "\"Only ever use this camera\" once it is connected.");
        }

        // Shown on every outcome above, since the quality setting matters whichever body is used.
        AddHint(body, "The photo comes at the camera's own image-quality setting. Medium JPEG is plenty for a 2x6 strip. " +
            "Large is worth it for 4x6 prints. RAW cannot be used and the shot will fail.");
    }

    /// <summary>
    /// Follows the same pattern as BuildCanonStatus and adds autofocus and live view quality
    /// settings that only this provider reads here.
    /// </summary>
    private void BuildSonyStatus(StackPanel body)
    {
        AddNotice(body, Warning, "Tethered Sony is in beta.",
            "It is built against Sony's own SDK, but no Sony body has been tested on a cable yet. For a paid event, keep a capture card set up as a fallback.");

        var sdk = Camera.SonySdk.InstalledIn(_profile.Camera.Settings);
        if (sdk is not null)
        {
            // The driver folder is expected beside the application. When it exists the hint gives
            // its full path, otherwise it falls back to a general description.
            var driver = Path.Combine(AppContext.BaseDirectory, "SonyDriver");
            var driverHint = Directory.Exists(driver)
                ? $"Point Have Disk at {driver}."
                : "Point Have Disk at the SonyDriver folder beside GalnoRel.exe.";

            AddNotice(body, Muted, "Sony's camera support is installed.",
                "Two things to do once, per camera. On the camera: Setup > USB > USB Connection Mode = PC Remote. On this PC: " +
                "Device Manager > the camera > Update driver > Browse > Let me pick > Have Disk > srcameradriver.inf > Install anyway. " +
                $"{driverHint} Windows will warn that the driver is unsigned. That is expected. " +
                "Without this step Windows keeps its own driver and GalnoRel finds nothing. " +
                "Close Imaging Edge and Remote Camera Tool before running the booth. Only one program can hold the camera at a time.");
        }
        else
        {
            AddNotice(body, Warning, "This copy of GalnoRel was built without Sony camera support.",
                "Reinstall from the latest download. If that does not fix it, email support@photokiosk.example. " +
                "Meanwhile, choose Webcam and use the camera's USB streaming mode or its HDMI output into a capture stick. " +
                "That gives a live-view frame rather than a full-resolution photo.");
        }

        // Uses the same "DeviceName" settings key as the Canon page, so a pin made on one page
        // stays in the profile when the camera type is switched.
        var connected = (_liveCamera as Camera.Sony.SonyCameraProvider)?.DeviceName;
        var pinned = _profile.Camera.Settings.GetValueOrDefault("DeviceName", "") ?? "";

        if (!string.IsNullOrWhiteSpace(connected))
        {
            AddLabel(body, "Connected camera");
            body.Children.Add(new TextBlock
            {
                Text = connected,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 2, 0, 6),
            });

            AddCheckField(body, "Only ever use this camera", !string.IsNullOrWhiteSpace(pinned), pin =>
            {
                if (pin) _profile.Camera.Settings["DeviceName"] = connected;
                else _profile.Camera.Settings.Remove("DeviceName");
            },
                $"Ties the profile to '{connected}', so the booth will not start on any other body. Only " +
                "useful when two Sony bodies are attached to this PC. Off: the booth uses whichever Sony is plugged in.");
        }
        else if (!string.IsNullOrWhiteSpace(pinned))
        {
            AddNotice(body, Warning, $"This profile is tied to '{pinned}'.",
                "The booth will not start on a different Sony body. Connect that camera, or uncheck " +
                "\"Only ever use this camera\" once it is connected.");
        }

        // Autofocus defaults to on: a missing key reads as "true", and only the value "false", in
        // any casing, turns it off. Any other stored text, such as "no", counts as on.
        AddCheckField(body, "Half-press to focus before each shot",
            !string.Equals(_profile.Camera.Settings.GetValueOrDefault("ShutterAutofocus", "true"),
                "false", StringComparison.OrdinalIgnoreCase),
            value => _profile.Camera.Settings["ShutterAutofocus"] = value ? "true" : "false",
            "Asks the camera to focus before each shot and waits for it, usually a fraction of a second and never more " +
            "than three. Turn off for a lens on manual focus. The booth skips it on its own when the camera reports MF.");

        // Stored as the raw choice string, with "low" used when nothing has been saved.
        AddComboField(body, "Live view quality",
            new[] { "low", "high" },
            _profile.Camera.Settings.GetValueOrDefault("LiveViewQuality", "low"),
            value => _profile.Camera.Settings["LiveViewQuality"] = value,
            "Low is plenty for a countdown screen and leaves USB bandwidth for the photo. High is worth it only on a very large panel.");

        AddHint(body, "Set the camera to JPEG, Fine or Extra Fine. RAW+JPEG works and the booth keeps the JPEG. RAW only cannot be used and the shot will fail.");
    }

    /// <summary>
    /// Reports the camera modules found, shows the connected body's name, and gives the JPEG
    /// advice. Unlike the other two tether pages it offers no pinning and writes nothing to the
    /// profile.
    /// </summary>
    private void BuildNikonStatus(StackPanel body)
    {
        AddNotice(body, Warning, "Tethered Nikon is in beta.",
            "It is built against Nikon's own camera modules, but no Nikon body has been tested on a cable yet. For a paid event, keep a capture card set up as a fallback.");

        // Modules returns the module paths found for these settings; an empty list is treated as
        // support not being built in.
        var modules = Camera.NikonSdk.Modules(_profile.Camera.Settings);
        if (modules.Count > 0)
        {
            // Only file names are listed, not full paths. The title below pluralises on the count:
            // 1 gives "1 module", 3 gives "3 modules".
            var found = string.Join(", ", modules.Select(Path.GetFileName));
            AddNotice(body, Muted, $"Nikon camera support is installed ({modules.Count} module{(modules.Count == 1 ? "" : "s")}).",
                $"Found: {found}. On the camera, set the USB mode to PTP or PC connection, not Mass Storage, and leave it in a " +
                "stills shooting mode, not playback. Close NX Tether and Webcam Utility first. " +
                "Only one program can hold the camera at a time. The booth tries each module until one opens the camera.");
        }
        else
        {
            AddNotice(body, Warning, "This copy of GalnoRel was built without Nikon camera support.",
                "Reinstall from the latest download. If that does not fix it, email support@photokiosk.example. " +
                "Meanwhile, choose Webcam and use the camera's HDMI output into a capture stick. " +
                "That gives a live-view frame rather than a full-resolution photo.");
        }

        // Only a provider that has actually opened a Nikon can vouch for which one it is.
        var connected = (_liveCamera as Camera.Nikon.NikonCameraProvider)?.DeviceName;
        // Display only: the name is shown so the user can confirm which body opened.
        if (!string.IsNullOrWhiteSpace(connected))
        {
            AddLabel(body, "Connected camera");
            body.Children.Add(new TextBlock
            {
                Text = connected,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 2, 0, 6),
            });
        }

        AddHint(body, "Set the camera to JPEG. With RAW+JPEG the booth keeps the JPEG. RAW only cannot be used and the shot will fail. " +
            "The booth asks the camera to hold each picture for the PC instead of writing it to the card. " +
            "If the camera refuses, the shot times out and the message says so.");
    }

    /// <summary>
    /// Lists attached cameras, selects the one the profile resolves to, and below it adds a refresh
    /// button and, for a resolved camera, the capture size settings.
    /// </summary>
    private void BuildDevicePicker(StackPanel body)
    {
        // The device list is read afresh on every build, which is how the refresh button picks up
        // a newly plugged camera.
        var devices = Camera.CameraDevices.All();

        body.Children.Add(new TextBlock
        {
            Text = "Which camera",
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
            Margin = new Thickness(0, 12, 0, 4)
        });

        // With nothing attached there is no picker and no size section; the notice and the refresh
        // button are all that is shown.
        if (devices.Count == 0)
        {
            AddNotice(body, Warning, "No cameras are attached to this PC.",
                $"This profile is set to use {Camera.CameraDevices.Describe(_profile.Camera.Settings)}. " +
                "Plug a camera in and press \"Refresh the list\".");
            AddRefreshDevicesButton(body);
            return;
        }

        // Null means the camera stored in the profile is not among the attached ones; Resolve does
        // not substitute another device.
        var chosen = Camera.CameraDevices.Resolve(_profile.Camera.Settings, devices);
        var picker = new ComboBox();
        foreach (var device in devices)
        {
            // The whole device is kept as the Tag, so the handler can read its moniker directly.
            picker.Items.Add(new ComboBoxItem { Content = device.Name, Tag = device });
        }
        if (chosen is not null)
        {
            // An item matches if it is the same object as the resolved device, or if SameIdentity
            // accepts the two monikers.
            picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().First(item =>
                ReferenceEquals(item.Tag, chosen) || Camera.CameraDevices.SameIdentity(((Camera.CameraDevice)item.Tag!).Moniker, chosen.Moniker));
        }

        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is not ComboBoxItem { Tag: Camera.CameraDevice device })
            {
                return;
            }
            // The moniker is what gets stored, and the pinned resolution is cleared before the
            // rebuild, so the rebuilt size picker starts at Automatic.
            _profile.Camera.Settings[Camera.CameraDevices.DeviceKey] = device.Moniker;
            // A resolution belongs to one body, so it does not follow the profile across a camera swap.
            Camera.CameraDevices.RememberResolution(_profile.Camera.Settings, null);
            RefreshCurrentCategory();
        };
        body.Children.Add(picker);

        if (chosen is null)
        {
            // Say so plainly. Silently booting on a different camera is worse than not booting,
            // because the photos look finished while being of the wrong thing.
            AddNotice(body, Warning, $"{Camera.CameraDevices.Describe(_profile.Camera.Settings)} is not attached.",
                "The booth will not start until it is plugged back in or you pick another camera above. " +
                "It never switches to a different camera on its own.");
        }

        AddRefreshDevicesButton(body);

        // A camera that has not been chosen has no formats of its own to offer, and
        // showing one that is borrowed from a different body would be misleading.
        if (chosen is not null)
        {
            // The size settings go into the panel AddAdvanced returns, not directly under the
            // picker.
            BuildResolutionPicker(AddAdvanced(body), chosen);
        }
    }

    /// <summary>
    /// Lets the sizes the camera actually offers be picked directly, because a number typed by hand
    /// is only ever a guess at what the camera will accept.
    /// </summary>
    private void BuildResolutionPicker(Panel body, Camera.CameraDevice device)
    {
        // Without a list of sizes there is nothing to pick, and the frame rate picker is skipped
        // too, since it is only reached at the end of this method.
        var formats = Camera.CameraDevices.ResolutionsOf(device.Moniker);
        if (formats.Count == 0)
        {
            AddNotice(body, Muted, "This camera does not list the sizes it supports.",
                "It opens in its default format. Nothing to set here.");
            return;
        }

        // The size that Automatic will use. It can be null, in which case the first item reads
        // just "Automatic".
        var automatic = Camera.CameraDevices.PreferredResolution(formats);

        AddLabel(body, "Capture size",
            "One size serves the live view and the printed photo. Every preview frame is encoded at this size, so 4K runs hot for " +
            "detail a 2x6 strip cannot show. Automatic picks the largest size a booth PC can keep up with.");

        var picker = new ComboBox();
        // A null Tag stands for Automatic, both here and in the handler below.
        picker.Items.Add(new ComboBoxItem { Content = automatic is null ? "Automatic" : $"Automatic - {automatic}", Tag = null });
        foreach (var format in formats)
        {
            picker.Items.Add(new ComboBoxItem { Content = format.ToString(), Tag = format });
        }

        // What applies now, not necessarily what is pinned: a size can be pinned once and the
        // profile later moved onto a camera that cannot offer it.
        var pinned = Camera.CameraDevices.HasPinnedResolution(_profile.Camera.Settings)
            ? Camera.CameraDevices.PreferredResolution(formats, _profile.Camera.Settings)
            : null;
        // With no size pinned, pinned is null and the first item matches through
        // ReferenceEquals(null, null), so Automatic is selected. Otherwise SameSize matches by
        // size, and Automatic is used if nothing matches.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>()
                                    .FirstOrDefault(item => ReferenceEquals(item.Tag, pinned)
                                                         || Camera.CameraDevices.SameSize((Camera.CameraResolution?)item.Tag, pinned))
                              ?? picker.Items[0];

        picker.SelectionChanged += (_, _) =>
        {
            // Automatic fails this pattern because its Tag is null. That path clears the stored
            // size and returns before RefreshCurrentCategory, so the page is not rebuilt on it.
            if (picker.SelectedItem is not ComboBoxItem { Tag: Camera.CameraResolution format })
            {
                // Automatic: drop any earlier choice rather than leaving a stale size behind.
                Camera.CameraDevices.RememberResolution(_profile.Camera.Settings, null);
                return;
            }
            // The chosen size is stored and the page rebuilt, so the frame rate choices below are
            // recomputed for the new size.
            Camera.CameraDevices.RememberResolution(_profile.Camera.Settings, format);
            RefreshCurrentCategory();
        };
        body.Children.Add(picker);

        // Either dimension over 1080p triggers the warning: 2560×1440 warns, 1920×1080 does not,
        // and a portrait 1080×1920 warns because its height exceeds 1080.
        if (pinned is not null && (pinned.Width > 1920 || pinned.Height > 1080))
        {
            AddNotice(body, Warning, $"{pinned} is more than most booth PCs can encode.",
                "The preview falls behind and the PC runs hot all evening. Check the live view before taking this to a venue. " +
                "A 2x6 strip at 300 dpi is only 600 pixels wide.");
        }

        // The applied size if one is pinned, otherwise the automatic one. Both can be null, which
        // leaves the frame rate picker without a known top rate.
        BuildFrameRatePicker(body, pinned ?? automatic);
    }

    /// <summary>
    /// Offers frame rate caps below the size's own fastest rate, keeps any stored cap selectable,
    /// and compares the stored cap with what an open webcam actually settled on.
    /// </summary>
    private void BuildFrameRatePicker(Panel body, Camera.CameraResolution? format)
    {
        // Zero means the top rate is unknown, either because there is no size or because it
        // reports none.
        var fastest = format?.FrameRate ?? 0;
        var chosen = Camera.CameraDevices.ChosenFrameRate(_profile.Camera.Settings);

        // Nothing above what this size already gives, and nothing pinned: no choice to offer.
        var caps = Camera.CameraDevices.FrameRateChoices.Where(fps => fastest <= 0 || fps < fastest).ToList();
        // With an unknown top rate every standard choice is kept. Otherwise only strictly lower
        // ones are kept: with a top rate of 30, a choice of 30 is dropped because it would lower
        // nothing.
        if (caps.Count == 0 && chosen is null)
        {
            return;
        }

        AddLabel(body, "Frame rate",
            "Fewer frames means a cooler, quieter booth PC and a slightly less smooth live view. " +
            "Photos are the same either way. On a laptop or a small booth PC, 30 or less is usually better.");

        var picker = new ComboBox();
        // The Automatic item carries a null Tag; it names the top rate only when that rate is
        // known.
        picker.Items.Add(new ComboBoxItem
        {
            Content = fastest > 0 ? $"Automatic - the camera's fastest ({fastest} fps)" : "Automatic - the camera's fastest",
            Tag = null,
        });
        foreach (var fps in caps)
        {
            picker.Items.Add(new ComboBoxItem { Content = $"At most {fps} fps", Tag = fps });
        }
        // A stored cap that the filter removed is appended, so the selection below can still find
        // it.
        if (chosen is { } pinned && !caps.Contains(pinned))
        {
            // Keep a stored figure visible so it can be changed away from, even though it cannot
            // be produced at this capture size.
            picker.Items.Add(new ComboBoxItem { Content = $"At most {pinned} fps", Tag = pinned });
        }
        // Equals compares the boxed int with the stored value, and a null stored value matches the
        // Automatic item's null Tag.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>()
                                    .FirstOrDefault(item => Equals(item.Tag, chosen))
                              ?? picker.Items[0];

        picker.SelectionChanged += (_, _) =>
        {
            // Automatic removes the key rather than storing a value. A cap is written with the
            // invariant culture so the stored digits read the same under any locale.
            if (picker.SelectedItem is ComboBoxItem { Tag: null })
            {
                _profile.Camera.Settings.Remove(Camera.CameraDevices.FrameRateKey);
            }
            else if (picker.SelectedItem is ComboBoxItem { Tag: int fps })
            {
                _profile.Camera.Settings[Camera.CameraDevices.FrameRateKey] = fps.ToString(CultureInfo.InvariantCulture);
            }
            RefreshCurrentCategory();
        };
        body.Children.Add(picker);

        // Only a camera whose provider has actually opened it knows what the graph settled on.
        if (_liveCamera is Camera.WebcamProvider webcam && chosen is { } asked)
        {
            // A refusal message from the provider is shown as it is given.
            var refusal = webcam.FrameRateLimitProblem;
            if (refusal is not null)
            {
                AddNotice(body, Warning, "This camera refused the lower frame rate.", refusal);
            }
            else if (webcam.ActiveFrameRate is { } active && active > asked)
            {
                AddNotice(body, Muted, $"This camera's slowest at this size is {active} fps.",
                    "A smaller capture size may allow fewer frames.");
            }
        }
    }

    /// <summary>
    /// Lists installed printers after a system-default entry, keeps a saved printer that has gone
    /// missing, and then describes the paper sizes of the saved printer.
    /// </summary>
    private void AddPrinterPicker(StackPanel body)
    {
        // An unset printer reads as an empty string, which equals the default entry's Tag, so the
        // default entry is selected.
        var chosen = _profile.Print.Settings.GetValueOrDefault("PrinterName", "") ?? "";
        // The installed list is read on every build, so the refresh button re-reads it through a
        // rebuild.
        var installed = Printing.PrinterCatalog.InstalledPrinters();

        AddLabel(body, "Printer", "\"(system default)\" follows whatever Windows is set to, which on a booth PC is often a PDF writer. Choose the booth's own printer.");
        var picker = new ComboBox();
        picker.Items.Add(new ComboBoxItem { Content = "(system default)", Tag = "" });
        foreach (var name in installed)
        {
            picker.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        }
        // A saved printer that is gone still gets shown, so the account is not left pointed at an
        // empty string that silently falls back to the default on the booth PC.
        var missing = chosen.Length > 0 && !installed.Contains(chosen, StringComparer.OrdinalIgnoreCase);
        // Names are compared ignoring case, so a saved name that differs from an installed one
        // only in casing counts as installed.
        if (missing)
        {
            picker.Items.Add(new ComboBoxItem { Content = $"{chosen}  -  not installed on this PC", Tag = chosen });
        }
        // Also matched ignoring case; the first item, the system default, is the fallback.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>()
                                    .FirstOrDefault(item => string.Equals((string?)item.Tag, chosen, StringComparison.OrdinalIgnoreCase))
                              ?? picker.Items.Cast<ComboBoxItem>().First();

        // The profile is written through the wrapper Counted returns, not by assigning the setting
        // directly.
        var record = Counted<string>(value => _profile.Print.Settings["PrinterName"] = value);
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is ComboBoxItem { Tag: string value })
            {
                // Every item's Tag is a string, so each selection, including the system default,
                // is recorded.
                record(value);

                // Rebuild the page now, so a printer that cannot take the sheet is flagged
                // the moment it is picked.
                RefreshCurrentCategory();
            }
        };
        body.Children.Add(picker);

        // The picker has already been added above, so the saved or default entry stays visible;
        // returning here skips the paper-size description.
        if (installed.Count == 0)
        {
            AddNotice(body, Warning, "No printers are installed on this PC.",
                "The booth has nothing to print to. Install the printer's Windows driver, then press \"Refresh the list\".");
            AddRefreshPrintersButton(body);
            return;
        }

        if (missing)
        {
            AddNotice(body, Warning, $"'{chosen}' is not installed on this PC.",
                "Prints would go to the system default, which on a booth PC is often a PDF writer. " +
                "Pick an installed printer, or install this one's driver.");
        }

        // Described from the saved name at build time; a new pick rebuilds the page, which runs
        // this again with that name.
        DescribeStockedMedia(body, chosen);

        AddRefreshPrintersButton(body);
    }

    /// <summary>
    /// Says which paper sizes the chosen printer will actually hold, and flags the photo strip
    /// when the printer cannot take its whole sheet.
    /// </summary>
    private void DescribeStockedMedia(StackPanel body, string printerName)
    {
        // An empty list means the printer reports no sizes, so no sheet comparison can be made.
        var all = Printing.PrinterCatalog.MediaFor(printerName);
        if (all.Count == 0)
        {
            AddHint(body, "This printer does not report its paper sizes, so the photo strip cannot be checked against it. " +
                          "Prints use the driver's default size.");
            return;
        }

        // The strip layout supplies the sheet size the printer is checked against.
        var layout = _profile.StripLayout;

        // With the strip off there is no sheet to measure from, so only the first few sizes are shown.
        var shown = !layout.Enabled
            ? all.Take(5).ToList()
            : PrintMediaCatalog.Nearest(all, layout.SheetWidthInches, layout.SheetHeightInches, 5);

        // The count appears only when the list was cut short: with 12 sizes and 5 shown, the label
        // reads "(12 in total, nearest first)".
        AddLabel(body, all.Count == shown.Count
            ? "Sizes this printer holds"
            : $"Sizes this printer holds ({all.Count} in total, nearest first)");
        // Sizes are joined with three spaces, in the order the list above produced.
        AddWrapped(body, string.Join("   ", shown.Select(m => m.Describe())));

        // With the strip off there is no sheet to look for, so the check stops after the list.
        if (!layout.Enabled)
        {
            AddHint(body, "The photo strip is off, so the booth prints one photo per print. No size check is possible.");
            return;
        }

        // The "0.##" format drops trailing zeros, so a 2 by 6 sheet reads "2 × 6 in" and an 8.5
        // width reads "8.5".
        var wanted = $"{layout.SheetWidthInches:0.##} × {layout.SheetHeightInches:0.##} in";
        // Matched with a 0.25 tolerance. The result names the media and whether the sheet only
        // fits when turned.
        var match = PrintMediaCatalog.MatchSheet(all, layout, 0.25);

        if (match is not null)
        {
            AddHint(body, $"The photo strip's {wanted} sheet prints on {match.Media.DescribeWithName()}" +
                          $"{(match.Rotated ? ", turned sideways" : "")}.");
            return;
        }

        // On a mismatch the three closest sizes are named, so the user can see what is actually
        // loaded.
        var actual = PrintMediaCatalog.Nearest(all, layout.SheetWidthInches, layout.SheetHeightInches, 3);
        AddNotice(body, Warning, $"This printer does not hold a {wanted} sheet.",
                  "Every print would come out scaled or cropped, with the cut in the wrong place. " +
                  $"It holds {string.Join(", ", actual.Select(m => m.DescribeWithName()))}. " +
                  "Change the size under Photo Strip, or load matching paper.");
    }
}
