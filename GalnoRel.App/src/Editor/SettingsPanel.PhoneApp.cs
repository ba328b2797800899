/*
 * Builds the editor cards for three settings areas: the guest gallery screen, pairing the iPhone
 * monitoring app, and printing. Each Build method appends cards to the category panel through
 * shared helpers, and each field's callback writes straight into the profile. Toggles that change
 * which fields should appear call RefreshCurrentCategory so the category is built again from the
 * new values. Pairing state lives in the stored PhoneLinkSettings, changed only through
 * PhoneLinkSettings.Update, while a running pairing is tracked in _phoneSync and _pairWindow,
 * which SyncPhoneAsync sets when it starts and clears when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Cloud;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// The booth's rules, by category. Each category is a card of plain-speak fields bound straight
/// to the profile, so nothing needs a separate save step.
/// </summary>
public partial class SettingsPanel : UserControl
{
    void BuildGuestGallery()
    {
        // Captured by every field callback below, which write into it as the user edits.
        var g = _profile.GuestGallery;

        var header = AddCard("Guest gallery",
            "A ready-made screen: every strip this booth has taken, scrollable, and a tap opens one.");
        AddCheckField(header, "Offer a gallery screen", g.Enabled,
            v =>
            {
                g.Enabled = v;
                // Rebuilds the category so the hint, the preview button and the greyed-out section
                // follow the new on/off state.
                RefreshCurrentCategory();
            },
            "Adds a \"Photo gallery\" screen under Screens that a button can point at. " +
            "Its layout is fixed. Everything it shows is set here.");
        if (!g.Enabled)
        {
            AddHint(header, "The settings below apply once the gallery is on.");
        }

        // Disabled while the gallery is off, with a tooltip that says why; the state is fixed when
        // built and changes on the rebuild after the toggle.
        var preview = new Button
        {
            Content = "Preview the gallery",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = g.Enabled,
            ToolTip = g.Enabled
                ? "Opens the gallery full size with this booth's strips. Nothing is sent, printed or deleted."
                : "Turn the gallery on to preview it.",
        };
        // The preview opens through OpenGuestGalleryPreview, which reports any failure in the
        // status line.
        preview.Click += (_, _) => OpenGuestGalleryPreview();
        Place(header, preview, fullWidth: true);

        // Index of the first child added after the on/off card, so GreyOut below dims only the
        // settings that follow and leaves the gallery switch usable.
        var contentStart = CategoryPanel.Children.Count;

        var names = AddGrid(AddCard("Names", "What the screen is called, and what it says while empty."));
        AddTextField(names, "Screen name", g.Title, v => g.Title = v,
            "Shown in Studio and at the top of the gallery.");
        // The styled field takes the gallery's background and text colors as they are when the
        // panel is built.
        AddStyledTextField(names, "When there is nothing yet", g.EmptyMessage, v => g.EmptyMessage = v,
            background: g.Background, ink: g.TextColor);

        var which = AddGrid(AddCard("Which photos", "Whose photos the gallery shows."));
        AddCheckField(which, "Only the event that is running", g.CurrentEventOnly, v => g.CurrentEventOnly = v,
            "Shows only the booking that is running. With no event running, shows everything within " +
            "\"Only offer the last\" under Printers. Off: always shows everything within that window.");
        // ProfileLimits supplies the allowed range for each number field.
        AddIntField(which, "Most photos shown", g.MaxSessions, v => g.MaxSessions = v,
            "Newest first. Hundreds load slowly.", "sessions", ProfileLimits.GallerySessions);
        AddIntField(which, "Photo size in the grid", g.TileHeight, v => g.TileHeight = v,
            "How tall one strip is. Decides how many fit across.", "px", ProfileLimits.GalleryTile);

        var look = AddGrid(AddCard("How it looks"));
        // The picture field can report null for no picture; it is stored as an empty string.
        AddPictureField(look, "Background image", g.BackgroundImage, v => g.BackgroundImage = v ?? "",
            "Upload one or pick it from Media. Leave it empty for the plain color below.");
        AddColorField(look, "Background color", g.Background, v => g.Background = v,
            "Painted over the image. Keep it part-transparent to let the image show.", true);
        AddColorField(look, "Text color", g.TextColor, v => g.TextColor = v);

        var allow = AddCard("What a guest can do with a photo",
            "Buttons under an opened strip. A channel not set up under Delivery is left out, " +
            "whatever is checked here.");
        AddCheckField(allow, "Text it to me", g.AllowText, v => g.AllowText = v);
        AddCheckField(allow, "Email it to me", g.AllowEmail, v => g.AllowEmail = v);
        AddCheckField(allow, "Show a QR code", g.AllowQr, v => g.AllowQr = v);
        AddCheckField(allow, "Print it again", g.AllowReprint, v => g.AllowReprint = v,
            "Also needs \"Allow reprints\" under Printers. Every tap costs a sheet.");
        // Rebuilds on change so the password option below appears only while deleting is allowed.
        AddCheckField(allow, "Delete it", g.AllowDelete, v => { g.AllowDelete = v; RefreshCurrentCategory(); },
            "Removes the session from this booth for good. Anyone at the booth can tap it, " +
            "not only the person in the photos.");
        if (g.AllowDelete)
        {
            AddCheckField(allow, "Ask for the attendant password first", g.RequirePinToDelete,
                v => g.RequirePinToDelete = v,
                "Recommended. With no password under Security, deletes go through without asking.");

            // Warns only when a password is asked for but none is active under Security, because
            // then the option has no effect.
            if (!_profile.Security.PasswordActive && g.RequirePinToDelete)
            {
                AddHint(allow,
                    "No attendant password is set, so deletes go through without asking. " +
                    "Turn on \"Use an admin password on this profile\" under Security.");
            }
        }

        var nav = AddCard("The way out", "The gallery's Done button: what it says and where it goes.");
        AddTextField(nav, "Button text", g.CloseText, v => g.CloseText = v);
        AddScreenField(nav, "Goes to", g.CloseScreenId, v => g.CloseScreenId = v,
            "Leave as the start screen unless the gallery sits inside a flow.");

        // Greys out, rather than hides, the settings while the gallery is off, so they stay
        // visible.
        if (!g.Enabled)
        {
            GreyOut(contentStart);
        }
    }

    void OpenGuestGalleryPreview()
    {
        try
        {
            // Opened non-modal and owned by this panel's window, so it stays above the editor
            // without blocking it.
            new GuestGalleryPreviewWindow(_profile, _profileDirectory) { Owner = Window.GetWindow(this) }.Show();
        }
        catch (Exception ex)
        {
            // A failure while creating or showing the window goes to the status line instead of
            // ending the editor.
            SetStatus($"Could not open the preview: {ex.Message}");
        }
    }

    /// <summary>
    /// A dropdown of the booth's own screens by the name they carry, instead of asking for the id.
    /// </summary>
    void AddScreenField(Panel body, string label, string value, Action<string> onChange,
        string? info = null, string emptyLabel = "(the start screen)")
    {
        // Entry 0 is the empty label and stands for an empty id, which the field's wording treats
        // as the start screen.
        var names = new List<string> { emptyLabel };
        // Pre-configured screens are left out of the list.
        names.AddRange(_profile.Screens.Where(s => !s.PreConfigured).Select(ScreenName));

        var found = _profile.FindScreen(value);
        // When FindScreen returns nothing, the empty label is the one shown as selected.
        var current = found != null ? ScreenName(found) : names[0];

        AddComboField(body, label, names.ToArray(), current, chosen =>
        {
            // Picking the empty label stores an empty string, not a screen id.
            if (chosen == names[0])
            {
                onChange("");
                return;
            }

            // Chosen text is turned back into an id by an exact, ordinal match on the display
            // name; the first screen with that name wins.
            var screen = _profile.Screens.FirstOrDefault(s =>
                string.Equals(ScreenName(s), chosen, StringComparison.Ordinal));
            // If no screen matches the chosen name, an empty id is stored.
            onChange(screen?.Id ?? "");
        }, info);

        // A screen with a blank name is listed by its id.
        static string ScreenName(Screen s) => string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name;
    }

    void BuildPhoneApp()
    {
        var cloud = _profile.Cloud;
        var booth = BoothIdentity.Load();
        var settings = PhoneLinkSettings.Load();
        // The app can read the booth only when the cloud is connected, status upload is on, a
        // monitor key exists and a public address is filled in.
        var readable = cloud.IsConnected && cloud.UploadStatus && cloud.MonitorKey.Length > 0
            && !string.IsNullOrWhiteSpace(cloud.PublicBaseUrl);
        // Phones stored in the settings count as paired here only if the settings serve this
        // profile's monitor key; otherwise the notice below says they belong to another profile.
        var paired = settings.Phones.Count > 0 && settings.Serves(cloud.MonitorKey);

        var status = AddCard("Phone app",
            "GalnoRel Monitoring on iPhone shows this booth's status, sales and photos, sends alerts " +
            "(including when it goes offline), and runs it without the control PIN.");
        // The trial check comes first and the cloud check is an else-if, so at most one of these
        // warnings shows.
        if (App.License.State.IsWatermarked)
        {
            AddNotice(status, "Warning", "The phone app needs a licensed booth.",
                "This PC is on the trial, so it publishes no status for the app to read.");
        }
        else if (!readable)
        {
            AddNotice(status, "Warning", "The phone app needs the cloud.",
                "It reads the booth's status from your storage. " +
                "Set up the cloud, check \"The booth's live status (for monitoring)\" " +
                "and fill in \"Public address\" under Cloud.");
        }

        // Paired: list the phones. Not paired: show the numbered setup steps instead.
        if (paired)
        {
            Place(status, PairedPanel(settings), true);
        }
        else
        {
            if (settings.Phones.Count > 0)
            {
                AddNotice(status, "Warning", "These phones were paired on another profile.",
                    "They see that profile's status, so this profile sends them nothing and takes " +
                    "no commands from them. Pair them again to use them with this profile.");
            }

            Place(status, PairSteps(settings.HasPassword), true);
        }

        // A non-null _phoneSync means a pairing run is under way, so the same button becomes its
        // stop button.
        var syncing = _phoneSync != null;
        var (sync, note) = AddTestRow(status,
            syncing ? "Stop pairing" : paired ? "Pair another phone" : "Pair a phone");

        // The screen-reader name uses "Pair a phone" for both the first and a further pairing.
        AutomationProperties.SetName(sync, syncing ? "Stop pairing" : "Pair a phone");
        if (!paired && !syncing)
        {
            // The primary style marks the button as the next step only when nothing is paired and
            // no pairing is running.
            sync.SetResourceReference(FrameworkElement.StyleProperty, "Button.Primary");
        }

        // Enabled only with a saved pairing key, a readable cloud status and a licensed booth,
        // matching the warnings above.
        sync.IsEnabled = settings.HasPassword && readable && !App.License.State.IsWatermarked;
        // Kept so ShowSync can update this label while pairing; the text comes from
        // _phoneSyncMessage, so the last message survives a rebuild.
        _phoneSyncLabel = note;
        note.Text = settings.HasPassword
            ? _phoneSyncMessage
            : "Save a pairing ID and PIN below first.";

        // Pressing while a run is active cancels it; otherwise a run starts.
        sync.Click += (_, _) =>
        {
            if (_phoneSync != null)
            {
                // Cancelling lets the run's finally block clear the fields and rebuild the page.
                _phoneSync.Cancel();
                return;
            }

            // Not awaited. SyncPhoneAsync sets _phoneSync before its first await, so the rebuild
            // on the next line already shows "Stop pairing".
            SyncPhoneAsync(booth, settings);
            RefreshCurrentCategory();
        };

        BuildPairingIdCard(booth, settings);

        var remoting = _profile.Monitor;
        var profiles = AddCard("Profiles from the phone");
        // Rebuilds on change so the hint below appears only while remote profiles are allowed.
        AddCheckField(profiles, "Let Booth Monitor switch and upload profiles",
            remoting.RemoteProfiles, v => { remoting.RemoteProfiles = v; RefreshCurrentCategory(); },
            "Owner phones can switch this booth to another profile or send it a new one. Off: the app offers neither.");
        if (remoting.RemoteProfiles)
        {
            AddHint(profiles, "A switch waits for the guest, then restarts the booth. It goes back if the new profile does not open.");
        }
    }

    Border PairedPanel(PhoneLinkSettings settings)
    {
        var inner = new StackPanel();
        // Sets the headline's wording: one phone gives "Paired with 1 phone", three give "Paired
        // with 3 phones".
        var count = settings.Phones.Count;
        inner.Children.Add(new TextBlock
        {
            Text = "✓  Paired" + (count == 1 ? " with 1 phone" : $" with {count} phones"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.SuccessText"),
        });
        inner.Children.Add(new TextBlock
        {
            Text = "They see this booth live and get its alerts. Nothing else to set up.",
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 6),
            TextWrapping = TextWrapping.Wrap,
        });
        // Builds one row per phone from a copy of the list.
        foreach (var phone in settings.Phones.ToList())
        {
            inner.Children.Add(PhoneRow(phone));
        }

        return new Border
        {
            Background = (Brush)ThemeResources.Res(this, "Brush.SuccessSoft"),
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Success"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 6, 0, 0),
            Child = inner,
        };
    }

    DockPanel PhoneRow(PairedPhone phone)
    {
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var remove = new Button
        {
            Content = "Remove",
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        remove.SetResourceReference(FrameworkElement.StyleProperty, "Button.Ghost");
        AutomationProperties.SetName(remove, $"Remove {phone.Name}");
        remove.Click += (_, _) =>
        {
            // Any answer other than OK leaves the phone in place.
            if (MessageBox.Show(Window.GetWindow(this), $"Remove {phone.Name}? It can no longer see " +
                    "or run this booth until it is paired again.",
                    "Remove phone", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                // Update applies the change to the stored settings; a file error is reported and
                // the page is left as it was.
                PhoneLinkSettings.Update(s =>
                {
                    // Removes every entry with this phone's id.
                    s.Phones.RemoveAll(p => p.Id == phone.Id);
                    // A phone that had a view key has that key added to DroppedViews.
                    if (phone.ViewKey is { } dropped)
                    {
                        s.DroppedViews.Add(dropped);
                    }

                    // When the last phone goes, the topic and command key are cleared as well.
                    if (s.Phones.Count == 0)
                    {
                        s.Topic = "";
                        s.CommandKey = "";
                    }
                });
            }
            catch (IOException ex)
            {
                SetStatus($"Not removed: {ex.Message}");
                return;
            }

            SetStatus($"{phone.Name} removed.");
            // Rebuilds so the page reads the updated settings; with no phones left it returns to
            // the setup steps.
            RefreshCurrentCategory();
        };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);

        // Role line: a phone with no permission list is an Owner; one allowed "free" is a Partner
        // with its remaining free sessions, worked out by PhoneLink.FreeFor from the current UTC
        // time and the local time zone; any other is a Technician with its permissions listed, or
        // "status only" when the list is empty.
        var who = phone.Perms == null
            ? "Owner"
            : phone.May("free")
                ? $"Partner, {PhoneLink.FreeFor(phone, DateTime.UtcNow, TimeZoneInfo.Local).Left} free sessions left"
                : "Technician, " + (phone.Perms.Count == 0 ? "status only" : string.Join(", ", phone.Perms));

        var targets = phone.Targets.Count;
        // Counts the phone's notification targets: 0 gives "notifications off", 1 gives
        // "notifications on", and 3 gives "notifications on 3 phones".
        var alerts = targets switch
        {
            0 => "notifications off",
            1 => "notifications on",
            _ => $"notifications on {targets} phones",
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = phone.Name,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The pairing time is converted to local time and shown as a short month name and day.
        text.Children.Add(new TextBlock
        {
            Text = $"{who} · {alerts} · added {phone.PairedUtc.ToLocalTime():MMM d}",
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        row.Children.Add(text);
        return row;
    }

    StackPanel PairSteps(bool hasPin)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The second step gets a done mark once a pairing key is saved.
        var steps = new[]
        {
            "Install GalnoRel Monitoring from the App Store on your iPhone.",
            "Save a pairing ID and PIN below." + (hasPin ? "  ✓ Done" : ""),
            "Press Pair a phone and scan the code with the app.",
        };
        for (var i = 0; i < steps.Length; i++)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

            // Round number badge; the second badge turns to the success color once the PIN step is
            // done.
            var badge = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = (Brush)ThemeResources.Res(this, i == 1 && hasPin ? "Brush.Success" : "Brush.AccentSoft"),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            line.Children.Add(badge);
            line.Children.Add(new TextBlock
            {
                Text = steps[i],
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(line);
        }

        return panel;
    }

    void BuildPairingIdCard(BoothIdentity booth, PhoneLinkSettings settings)
    {
        var fields = AddGrid(AddCard("Pairing ID and PIN",
            settings.HasPassword
                ? "A PIN is set. Type a new one to change it. Phones already paired keep working."
                : "What a phone types if it can't scan the code. The PIN is only needed to pair."));

        AddLabel(fields, "Pairing ID", "What a phone types to pair, such as NSU-BOOTH-10101. Use one no other booth has.");
        // With no pairing ID saved, the box starts with the booth's own id.
        var idBox = new TextBox
        {
            Text = settings.PairId.Length > 0 ? settings.PairId : booth.Id,
            Width = 180,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(idBox, "Pairing ID");
        Place(fields, idBox);

        AddLabel(fields, "PIN", $"At least {4} digits or characters. Only needed to pair a phone.");
        var pinRow = new StackPanel { Orientation = Orientation.Horizontal };
        var pinBox = new PasswordBox { Width = 180, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(pinBox, "PIN");
        var set = new Button
        {
            Content = settings.HasPassword ? "Save new ID and PIN" : "Save ID and PIN",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 3, 10, 3),
        };
        set.Click += async (_, _) =>
        {
            // Surrounding spaces are trimmed before checking and saving.
            var pairId = idBox.Text.Trim();
            // PairIdIsUsable decides what is accepted; on failure nothing is saved and the button
            // stays enabled.
            if (!PhoneLink.PairIdIsUsable(pairId))
            {
                SetStatus("The pairing ID needs 4 to 32 letters, digits or dashes.");
                return;
            }

            if (!PhoneLink.PasswordIsUsable(pinBox.Password))
            {
                SetStatus($"Type the PIN, at least {4} digits or characters.");
                return;
            }

            // The password is read here because WPF controls may only be read on the window
            // thread, not inside Task.Run.
            var typed = pinBox.Password;
            // Disabled so a second click can't start another save while the key is derived; the
            // rebuild after a save replaces the button.
            set.IsEnabled = false;
            // Off the window thread, so nothing stalls.
            var key = await Task.Run(() => PhoneLink.DeriveKey(typed, pairId.ToLowerInvariant()));

            try
            {
                PhoneLinkSettings.Update(s =>
                {
                    // Only the derived key is stored, Base64-encoded, never the typed PIN. The ID
                    // is lowercased for the derivation, so "BOOTH-1" and "booth-1" give the same
                    // key.
                    s.PasswordKey = Convert.ToBase64String(key);
                    // The booth's own ID is the default, so it is stored as none rather than copied.
                    s.PairId = pairId.Equals(booth.Id, StringComparison.OrdinalIgnoreCase) ? "" : pairId;
                });
            }
            catch (IOException ex)
            {
                // The button is enabled again so the user can retry after a failed save.
                SetStatus($"The password was not saved: {ex.Message}");
                set.IsEnabled = true;
                return;
            }

            SetStatus("Pairing ID and PIN saved. Phones already paired keep working.");
            // Rebuilds so the card text, the setup steps and the pair button reflect the saved
            // key.
            RefreshCurrentCategory();
        };
        pinRow.Children.Add(pinBox);
        pinRow.Children.Add(set);
        Place(fields, pinRow);
    }

    /// <summary>True while the Phone app tab is what is on this panel.</summary>
    bool PhoneAppShowing =>
        StudioPages.Find(_currentCategory ?? "", OpenTab, true, false)?.Tab?.Name == "Phone app";

    /// <summary>
    /// The message is stored first so a page built later shows it, then written to the label if the
    /// page is showing one.
    /// </summary>
    void ShowSync(string message)
    {
        _phoneSyncMessage = message;
        if (_phoneSyncLabel != null)
        {
            _phoneSyncLabel.Text = message;
        }
    }

    /// <summary>
    /// Shows the pairing code and waits for a phone to pair, until it is canceled or the time runs out.
    /// </summary>
    async Task SyncPhoneAsync(BoothIdentity booth, PhoneLinkSettings settings)
    {
        // Cancels itself after PhoneLink.SyncFor. It is disposed when the method returns, which is
        // why the Canceled handler below catches ObjectDisposedException.
        using var cts = new CancellationTokenSource(PhoneLink.SyncFor);
        _phoneSync = cts;

        // Chooses the server: when phones are already paired and a server is stored, it keeps that
        // one; otherwise it uses the profile's remote server, trimmed and without a trailing
        // slash, or ntfy.sh when that is blank.
        var server = settings.Phones.Count > 0 && settings.Server.Length > 0
            ? settings.Server
            : string.IsNullOrWhiteSpace(_profile.Monitor.RemoteServer)
                ? "https://ntfy.sh"
                : _profile.Monitor.RemoteServer.Trim().TrimEnd('/');
        // The same default as the pairing card: the booth's id when no pairing ID is saved.
        var pairId = settings.PairId.Length > 0 ? settings.PairId : booth.Id;
        // A new secret for each run goes into the code and is passed to RunAsync as well.
        var secret = PhoneLink.NewQrSecret();

        byte[] qr;
        using (var generator = new QRCoder.QRCodeGenerator())
        using (var data = generator.CreateQrCode(
            PhoneLink.PairLink(pairId, secret, server), QRCoder.QRCodeGenerator.ECCLevel.M))
        {
            // PNG image at 10 pixels per module, built at medium error correction.
            qr = new QRCoder.PngByteQRCode(data).GetGraphic(10);
        }

        // Falls back to the main window as owner when this panel has no window.
        var window = new PairPhoneWindow(qr, pairId, booth.Name)
        {
            Owner = Window.GetWindow(this) ?? Application.Current.MainWindow,
        };
        window.Canceled += () =>
        {
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Closed after the pairing already returned.
            }
        };
        // Held only while the run lasts; the finally block clears it.
        _pairWindow = window;
        window.Show();

        var last = "";
        try
        {
            // Waits until a phone pairs, the token cancels or the run ends. It passes the decoded
            // pairing key, the cloud address and monitor key, and the settings file path, and
            // returns non-null when a phone was added.
            var added = await PhoneSync.RunAsync(server, new PhoneSync.Booth(
                    booth.Id, booth.Name, Convert.FromBase64String(settings.PasswordKey),
                    _profile.Cloud.PublicBaseUrl, _profile.Cloud.MonitorKey, pairId),
                PhoneLinkSettings.DefaultPath,
                message =>
                {
                    // The last message is kept for the closing summary in the window.
                    last = message;
                    ShowSync(message);
                    // "Waiting for a phone…" messages go only to the panel label; every other
                    // message also goes to the pairing window.
                    if (!message.StartsWith("Waiting for a phone", StringComparison.Ordinal))
                    {
                        window.Show(message);
                    }
                },
                cts.Token, secret, window.AskAsync);

            // Done is called only while the window is still loaded, not after the user has closed
            // it.
            if (window.IsLoaded)
            {
                window.Done(added != null, last);
            }
        }
        finally
        {
            // Runs on success, cancel, timeout or error, so the button always returns to a pair
            // button.
            _phoneSync = null;
            _pairWindow = null;
            // Rebuilds only if the Phone app tab is still showing, so another category the user
            // moved to is left alone.
            if (PhoneAppShowing)
            {
                RefreshCurrentCategory();
            }
        }
    }

    void BuildPrint()
    {
        if (OnTab("Printer"))
        {
            // The printer's status card appears only while printing is on.
            if (_profile.PrintOptions.Enabled)
            {
                AddDeviceStatusCard("Printer");
            }

            var print = AddCard("Prints", "Whether this booth prints at all.");
            AddCheckField(print, "This booth prints", _profile.PrintOptions.Enabled,
                v =>
                {
                    // Rebuilds so the page's contents follow the new on/off state.
                    _profile.PrintOptions.Enabled = v;
                    RefreshCurrentCategory();
                },
                "Off: every session is digital-only. Nothing prints, print-only screens are skipped, and " +
                "guests still get their photos by text, email or QR.");
            if (!_profile.PrintOptions.Enabled)
            {
                AddHint(print, "Prints are off. Nothing on this page applies until they are turned back on.");
                // Returning here ends BuildPrint, so nothing below is built for this page while
                // prints are off.
                return;
            }

            BuildPrinterList();
        }
        else if (!_profile.PrintOptions.Enabled)
        {
            var off = AddCard("Prints", "This booth does not print.");
            AddHint(off, "\"This booth prints\" is off, on the Printer tab. " +
                    "Nothing here applies until it is turned back on.");
            return;
        }

        if (OnTab("Printer swap"))
        {
            // Swap settings need a choice of printers; with only one, a card explains how to add a
            // second.
            if (_profile.Printers.HasChoice)
            {
                BuildPrinterSwap();
            }
            else
            {
                var swap = AddCard("Printer swap", "For two printers loaded with the same paper. " +
                    "When one runs low, the other takes over.");
                AddHint(swap, "This booth has one printer. Add a second one on the Printer tab " +
                    "and the swap can be set up here.");
            }
        }

        // Copies and reprints settings are built only on their own tab.
        if (OnTab("Copies & reprints"))
        {
            BuildCopiesAndReprints();
        }
    }
}
