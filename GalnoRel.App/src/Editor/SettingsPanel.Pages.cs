/*
 * Builds six settings pages by stacking cards onto the category panel, each field bound by a
 * setter lambda that writes straight into the open profile. Most fields whose value decides what
 * else is shown call RefreshCurrentCategory, which rebuilds the current page from the profile, so
 * a page builder runs again on every such change and must read all of its state fresh. Sub-pages
 * are picked with OnTab, and the Session page keeps its chosen kind in _sessionTab so a rebuild
 * returns to it. The booth monitor choice is the exception to profile storage: it goes to
 * EditorPreferences on this PC, loaded again at each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Payment;

namespace GalnoRel.App.Editor;

/// <summary>
/// The pages made of the cards in the other files: Session, Session Recording, Display &amp;
/// Booth, Payment, Delivery and Security.
/// </summary>
public partial class SettingsPanel
{
    // The payment terminals the booth can run, as the profile names them, and their labels.
    private static readonly (string Provider, string Label)[] PaymentReaders =
    {
        ("", "None. Every session is free"),
        ("Qibixx", "Card reader on a Qibixx MDB bridge"),
        ("MDB Board", "Card reader on an MDB board"),
        ("Stripe QR", "Stripe QR code on the screen"),
    };

    /// <summary>
    /// What a guest can make: a tab per kind, each with its own run, which one a guest gets
    /// without choosing, and the countdown's picture.
    /// </summary>
    private void BuildSession()
    {
        // The kind modes are edited in place, so the tab fields below write into the same object
        // the booth reads.
        var modes = _profile.CaptureModes;
        // An older profile is moved onto the kinds first, so the page edits what the booth runs.
        modes.MigrateFrom(_profile.Session);
        // A tab the user picked survives the rebuild that its own click triggers; before any pick,
        // the page opens on the default kind.
        var kind = _sessionTab ?? modes.EffectiveDefault;

        var host = AddCard("What a guest can make",
            "Photos for the strip, a GIF, a boomerang or a video clip. Each kind the booth offers has its own run.");
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var each in CaptureModes.AllKinds)
        {
            // Each tab is labelled with whether that kind is offered, and a kind that is off is
            // still reachable so it can be switched on.
            var mode = modes.For(each);
            tabs.Children.Add(Tab(CaptureModes.NameOf(each), mode.Enabled ? "offered" : "off", each == kind, mode.Enabled, () =>
            {
                // The tab is only remembered here; the whole page is then rebuilt around it.
                _sessionTab = each;
                RefreshCurrentCategory();
            }));
        }
        host.Children.Add(tabs);
        var fields = new StackPanel();
        // The top-left corner is left square so the frame joins the row of tabs above it.
        host.Children.Add(new Border
        {
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0, 8, 8, 8),
            Padding = new Thickness(18, 14, 18, 16),
            Background = (Brush)ThemeResources.Res(this, "Brush.Background"),
            Child = fields,
        });
        // Only the selected kind's fields are built; the other kinds' settings stay in the profile
        // untouched.
        BuildCaptureModeTab(fields, kind, modes.For(kind));

        // With one kind or none offered there is nothing to choose between, so the default card is
        // left out.
        var offered = modes.EnabledKinds.ToList();
        if (offered.Count > 1)
        {
            var choice = AddGrid(AddCard("Without a choice", "A \"Pick photos, GIF, boomerang or video\" button lets the guest choose. Without one, the booth makes this."));
            // The combo works in display names, and the setter maps the picked name back to its
            // kind by searching the offered list, so two kinds with the same display name would
            // resolve to the first one.
            AddComboField(choice, "Default kind", offered.Select(CaptureModes.NameOf).ToArray(), CaptureModes.NameOf(modes.EffectiveDefault),
                v => modes.Default = offered.First(k => CaptureModes.NameOf(k) == v));
        }

        BuildCountdownArtworkField(AddCard("Countdown", "What the guest watches before each shot."), _profile.Session);

        // The timeout has a limit from ProfileLimits; zero is shown to the user as never returning
        // to the start.
        AddIntField(AddGrid(AddCard("Between guests")), "Return to the start after", _profile.Session.InactivityTimeoutSeconds,
            v => _profile.Session.InactivityTimeoutSeconds = v, "With nothing tapped for this long, the booth goes back to its start screen. A screen's own timer goes first.",
            "s (0 = never)", ProfileLimits.InactivitySeconds);
    }

    /// <summary>
    /// The JalleDor Features page: the visit recorded as video, the webcam that stands in for a
    /// failed camera, and the price and strip controls on the monitor page.
    /// </summary>
    private void BuildSessionRecording()
    {
        // The index of the first card this page adds, so the gated case can hand exactly these
        // cards to GreyOut at the end.
        int first = CategoryPanel.Children.Count;
        if (!PluginGates.JalleDor)
        {
            AddNotice(AddCard(PluginGates.JalleDorLabel), Warning, "This booth has no JalleDor Features key.",
                "These settings are kept with the profile, but the booth does none of them here. Enter a key under Plugins.");
            // Moved past the notice card, so the notice itself is left out of the range passed to
            // GreyOut.
            first = CategoryPanel.Children.Count;
        }

        // The default sub-page, reached when neither named tab is open, is session recording.
        if (OnTab("Backup camera")) BuildBackupCamera();
        else if (OnTab("Monitor controls"))
        {
            BuildRemotePrices();
            BuildRemoteStrips();
        }
        else
        {
            var rec = _profile.SessionRecording;
            var card = AddCard("Session recording",
                "Records the whole visit, from the first tap to the goodbye, as one video kept with the session's photos.");
            // Switching recording on or off rebuilds the page, which is what shows or hides the
            // detailed fields below.
            AddCheckField(card, "Record the visit", rec.Enabled, v => { rec.Enabled = v; RefreshCurrentCategory(); },
                "Off: nothing is recorded, and the steps that send the recording have nothing to send.");
            if (rec.Enabled)
            {
                var grid = AddGrid(card);
                // The first shape choice stands for vertical; any other choice is stored as
                // landscape.
                AddComboField(grid, "Shape", ShapeChoices, rec.Shape == VideoShape.Vertical ? ShapeChoices[0] : ShapeChoices[1],
                    v => { rec.Shape = v == ShapeChoices[0] ? VideoShape.Vertical : VideoShape.Landscape; RefreshCurrentCategory(); });
                // The size is written and parsed with the invariant culture, so the text in the
                // list and the stored number always round-trip the same way.
                AddComboField(grid, "Size", SizeChoices, rec.Size.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    v => { rec.Size = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); RefreshCurrentCategory(); },
                    "The short side, in pixels.");
                // These fields pass RefreshCurrentCategory as a callback, so the cost hint built
                // below is computed again from the new values.
                AddIntField(grid, "Frames a second", rec.FramesPerSecond, v => rec.FramesPerSecond = v, null, "fps", ProfileLimits.VideoFps, RefreshCurrentCategory);
                AddIntField(grid, "Longest recording", rec.MaxMinutes, v => rec.MaxMinutes = v,
                    "A visit longer than this stops recording, and the booth carries on.", "min", ProfileLimits.RecordingMinutes, RefreshCurrentCategory);
                AddCheckField(grid, "Record sound", rec.RecordSound, v => { rec.RecordSound = v; RefreshCurrentCategory(); });
                if (rec.RecordSound)
                {
                    // The default entry is stored as an empty string: picking it saves "", and a
                    // blank or whitespace-only stored name shows it again.
                    var microphones = new List<string> { DefaultMicrophoneChoice };
                    microphones.AddRange(GalnoRel.Printing.Microphones.Names());
                    AddComboField(grid, "Microphone", microphones.ToArray(),
                        string.IsNullOrWhiteSpace(rec.Microphone) ? DefaultMicrophoneChoice : rec.Microphone,
                        v => rec.Microphone = v == DefaultMicrophoneChoice ? "" : v);
                    // Only offered while sound is recorded, because the check box is built inside
                    // that branch.
                    AddCheckField(grid, "Include sound in the guest's video", rec.IncludeAudioForGuests, v => rec.IncludeAudioForGuests = v,
                        "Off: the copy a guest is sent is silent. The kept copy has the sound.");
                }
                AddCheckField(grid, "Show a REC dot while recording", rec.ShowRecDot, v => rec.ShowRecDot = v);
                AddCheckField(grid, "Follow the guest's filter", rec.FollowFilter, v => rec.FollowFilter = v);
                // This one refreshes the page too, so the hint lines below are drawn again with
                // the new value.
                AddCheckField(grid, "Delete videos that were never uploaded or sent", rec.DeleteIfNeverSent, v => { rec.DeleteIfNeverSent = v; RefreshCurrentCategory(); });
                // Both hints are computed once per build from the current settings, which is why
                // the fields above refresh the page.
                AddHint(card, CostLine(rec));
                AddHint(card, DeliveryStatus());
                BuildRecordingCameraCard(rec);
            }
        }
        if (!PluginGates.JalleDor) GreyOut(first);
    }

    /// <summary>
    /// The booth's screen: its size for the designs, which monitor the booth opens on, and the
    /// second screen outside.
    /// </summary>
    private void BuildDisplay()
    {
        // Width, height, diagonal and surround each refresh the page, so the summary hint below
        // always reflects the values just typed.
        var d = _profile.Display;
        var size = AddCard("The booth's screen", "The designs are made for this size. The preview uses the diagonal to show them at real size.");
        var grid = AddGrid(size);
        AddIntField(grid, "Resolution width", d.ResolutionWidth, v => d.ResolutionWidth = v, null, "px", ProfileLimits.ResolutionPixels, RefreshCurrentCategory);
        AddIntField(grid, "Resolution height", d.ResolutionHeight, v => d.ResolutionHeight = v, null, "px", ProfileLimits.ResolutionPixels, RefreshCurrentCategory);
        AddDoubleField(grid, "Diagonal", d.DiagonalInches, v => d.DiagonalInches = v, "Measured corner to corner on the panel.", "in", ProfileLimits.DiagonalInches, RefreshCurrentCategory);
        AddDoubleField(grid, "Surround per side", d.SurroundInches, v => d.SurroundInches = v, "The frame around the panel on each side.", "in", ProfileLimits.SurroundInches, RefreshCurrentCategory);
        AddComboField(grid, "Design quality", Enum.GetNames<DesignQuality>(), d.Quality.ToString(), v => d.Quality = Enum.Parse<DesignQuality>(v),
            "Fast draws quickest. Exact is pixel for pixel, for a screen made at exactly this size.");
        // For 1080 by 1920 this reads portrait; the size in inches is added only when a positive
        // pixel density can be derived, so a zero diagonal leaves it out.
        AddHint(size, $"{d.ResolutionWidth}x{d.ResolutionHeight}, {d.AspectRatio}, {(d.IsPortrait ? "portrait" : "landscape")}."
            + (d.PixelsPerInch > 0 ? $" The booth is about {d.BoothWidthInches:0.#} x {d.BoothHeightInches:0.#} in with its border." : ""));

        // The monitor list is read once per build; a monitor plugged in later appears after the
        // page is rebuilt.
        var monitors = BoothMonitors.All();
        var card = AddCard("Monitors", "Which monitor the booth opens on. Kept on this PC, not in the profile.");
        var picker = new ComboBox { MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left };
        var saved = EditorPreferences.Load();
        string current = saved.BoothMonitor;
        // An empty tag stands for the main monitor, matching an empty saved preference.
        picker.Items.Add(new ComboBoxItem { Content = "The main monitor", Tag = "" });
        for (int i = 0; i < monitors.Count; i++)
            picker.Items.Add(new ComboBoxItem { Content = BoothMonitors.Describe(monitors[i], i + 1), Tag = monitors[i].DeviceName });
        // The saved device name is matched without regard to case; a saved monitor that is no
        // longer attached shows as the main monitor, while the stored preference stays as it was
        // until a new pick.
        picker.SelectedItem = picker.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string)i.Tag, current, StringComparison.OrdinalIgnoreCase)) ?? picker.Items[0];
        // The handler is attached after the starting selection is set, so building the page never
        // writes the preference.
        picker.SelectionChanged += (_, _) =>
        {
            // Ignores a selection that is not one of these items or carries no text tag.
            if (picker.SelectedItem is not ComboBoxItem { Tag: string device }) return;
            // Loaded again at the change, so other preferences saved since the page was built stay.
            var prefs = EditorPreferences.Load();
            prefs.BoothMonitor = device;
            prefs.Save();
            SetStatus(device.Length == 0 ? "The booth opens on the main monitor." : "The booth opens on that monitor on this PC.");
        };
        AddLabel(card, "Open the booth on");
        Place(card, picker);
        // Read from the same preferences loaded for the picker; changes go through
        // SetShowAtPanelSize.
        var real = new CheckBox { Content = "Show the booth at the panel's real size on this PC", IsChecked = saved.ShowAtPanelSize, Margin = new Thickness(0, 8, 0, 4) };
        real.Checked += (_, _) => SetShowAtPanelSize(true);
        real.Unchecked += (_, _) => SetShowAtPanelSize(false);
        Place(card, real, fullWidth: true);
        BuildSecondScreenFields(AddCard("Second screen"), d, monitors);
    }

    /// <summary>The payment page, one tab at a time: the reader, the prices, discount codes and the bypass.</summary>
    private void BuildPayment()
    {
        // Each branch builds one sub-page; with no named tab open the page shows the reader
        // settings.
        if (OnTab("Prices"))
        {
            BuildPrices();
            BuildCustomPrices();
            BuildWaitingPanel();
            BuildPricesInDesigns();
        }
        else if (OnTab("Discount codes")) BuildDiscountCodes();
        else if (OnTab("Bypass")) BuildBypassPayment();
        else
        {
            AddDeviceStatusCard("Payment");
            BuildReaderCard();
            BuildPaymentBehaviour();
        }
    }

    /// <summary>
    /// Which terminal takes the money, and what it needs: the serial port and reader make of a
    /// card reader, or the restricted key of Stripe's QR code.
    /// </summary>
    private void BuildReaderCard()
    {
        var payment = _profile.Payment;
        var options = _profile.PaymentOptions;
        var card = AddCard("Reader", "The terminal that takes the money. Test mode's stand-in reader is switched on under Testing.");
        // Charging on or off rebuilds the page.
        AddCheckField(card, "This booth charges for a session", options.Enabled, v => { options.Enabled = v; RefreshCurrentCategory(); },
            "Off: a button that asks for payment lets the guest through free.");
        var grid = AddGrid(card);
        // When the profile names a provider missing from the table, FirstOrDefault yields a tuple
        // whose label is null.
        var current = PaymentReaders.FirstOrDefault(r => string.Equals(r.Provider, payment.Provider, StringComparison.OrdinalIgnoreCase));
        // That null label falls back to the raw provider name, so an unknown provider is still
        // shown rather than a blank choice.
        AddComboField(grid, "Reader", PaymentReaders.Select(r => r.Label).ToArray(), current.Label ?? payment.Provider, v =>
        {
            // Labels in the table are distinct, so First finds exactly the picked reader; the
            // rebuild then shows that reader's own fields.
            payment.Provider = PaymentReaders.First(r => r.Label == v).Provider;
            RefreshCurrentCategory();
        });

        // The Stripe branch ends in a return, so none of the serial port, cash or bridge cards are
        // built for it.
        if (string.Equals(payment.Provider, "Stripe QR", StringComparison.OrdinalIgnoreCase))
        {
            var key = payment.Settings.GetValueOrDefault(StripeQrPaymentProvider.SecretKeyKey, "");
            // The key is trimmed as it is stored, so a pasted key with stray spaces is saved
            // without them.
            AddSecretField(grid, "Stripe restricted key", key, v => payment.Settings[StripeQrPaymentProvider.SecretKeyKey] = v.Trim(),
                "A restricted key (rk_live_ or rk_test_) with write access to Checkout Sessions only. Never the secret key.");
            AddTextField(grid, "Currency", payment.Settings.GetValueOrDefault(StripeQrPaymentProvider.CurrencyKey, ""),
                v => payment.Settings[StripeQrPaymentProvider.CurrencyKey] = v.Trim(), "Three letters, like usd. Empty is usd.");
            AddTextField(grid, "On the Stripe page", payment.Settings.GetValueOrDefault(StripeQrPaymentProvider.ItemNameKey, ""),
                v => payment.Settings[StripeQrPaymentProvider.ItemNameKey] = v, "What the guest's receipt says. Empty is \"" + StripeQrPaymentProvider.DefaultItemName + "\".");
            AddTextField(grid, "After paying, open", payment.Settings.GetValueOrDefault(StripeQrPaymentProvider.AfterPayingUrlKey, ""),
                v => payment.Settings[StripeQrPaymentProvider.AfterPayingUrlKey] = v.Trim(), "The page the guest's phone shows once Stripe has the card, like https://example.com/thanks. Empty is a placeholder page.");
            var (test, result) = AddTestRow(card, "Test the key");
            test.Click += (_, _) =>
            {
                // The key is read from the settings at click time, so the test covers what was
                // last typed, not what the page was built with.
                var problem = StripeQrPaymentProvider.KeyProblem(payment.Settings.GetValueOrDefault(StripeQrPaymentProvider.SecretKeyKey, ""));
                // With no problem found, the message says whether the key is a test key or a live
                // one.
                result.Text = problem ?? (StripeQrPaymentProvider.IsTestKey(payment.Settings[StripeQrPaymentProvider.SecretKeyKey])
                    ? "A test-mode key. No real money is taken." : "A live restricted key. Guests are charged.");
                result.Foreground = (Brush)ThemeResources.Res(this, problem is null ? "Brush.Success" : "Brush.Danger");
            };
            return;
        }
        // An empty provider is the "None" entry: no further cards are built.
        if (payment.Provider.Length == 0) return;

        // A card reader hangs off a serial bridge: its port, and which make of reader is on it.
        var ports = SerialPorts.Names().ToList();
        var port = payment.Settings.GetValueOrDefault(QibixxPaymentProvider.PortKey, "");
        // A saved port that is not attached now, say COM5 with the bridge unplugged, is added to
        // the list so it still shows as chosen.
        if (port.Length > 0 && !ports.Contains(port, StringComparer.OrdinalIgnoreCase)) ports.Add(port);
        AddComboField(grid, "Serial port", ports.ToArray(), port, v => payment.Settings[QibixxPaymentProvider.PortKey] = v,
            "The bridge's USB cable shows up as a COM port. Unplug it and look again to see which one it is.");
        // The message points the user to a Find reader control elsewhere on the page.
        if (ports.Count == 0) AddHint(grid, "This PC has no serial port now. Plug the bridge in, then press Find reader above.");
        string[] makes = { "Most card readers", "Castles" };
        // Only "castles" is stored for that make; the other choice stores an empty string, and any
        // other stored text shows as the first choice.
        AddComboField(grid, "Card reader", makes,
            string.Equals(payment.Settings.GetValueOrDefault(QibixxPaymentProvider.ReaderKey, ""), "castles", StringComparison.OrdinalIgnoreCase) ? makes[1] : makes[0],
            v => payment.Settings[QibixxPaymentProvider.ReaderKey] = v == makes[1] ? "castles" : "",
            $"A Castles reader waits up to {CastlesCardWaitSeconds} s for the card after it wakes.");
        string[] levels = { "As the bridge is set", "2", "3" };
        var level = payment.Settings.GetValueOrDefault(QibixxPaymentProvider.MdbLevelKey, "");
        // A stored level that is empty or not one of the two numbers shows as the first entry;
        // choosing that entry stores "".
        AddComboField(grid, "MDB level", levels, levels.Contains(level) && level.Length > 0 ? level : levels[0],
            v => payment.Settings[QibixxPaymentProvider.MdbLevelKey] = v == levels[0] ? "" : v,
            "Only when the reader's maker asks for one.");
        AddSiteLink(card, PaymentTutorial);

        // A bill acceptor on the same MDB bus pays towards the price as cash.
        var cash = AddGrid(AddCard("Cash", "A bill acceptor on the same MDB bus. The bills count towards the price."));
        // Only the stored text "on" counts as checked; a missing key or any other value shows
        // unchecked.
        AddCheckField(cash, "Take bills", string.Equals(payment.Settings.GetValueOrDefault(QibixxPaymentProvider.BillsKey, ""), "on", StringComparison.OrdinalIgnoreCase),
            v => payment.Settings[QibixxPaymentProvider.BillsKey] = v ? "on" : "off");
        // A missing or unreadable stored value shows as 20; the new value is written as
        // invariant-culture text.
        AddIntField(cash, "Largest bill", int.TryParse(payment.Settings.GetValueOrDefault(QibixxPaymentProvider.LargestBillKey, "20"), out var largest) ? largest : 20,
            v => payment.Settings[QibixxPaymentProvider.LargestBillKey] = v.ToString(System.Globalization.CultureInfo.InvariantCulture), "Larger bills are refused. Zero or less is 20.");
        string[] overpay = { "Give it back", "Keep it" };
        // Only "keep" shows as keeping the money; anything else, including a missing key, shows as
        // giving it back.
        AddComboField(cash, "Bill over the price", overpay,
            string.Equals(payment.Settings.GetValueOrDefault(QibixxPaymentProvider.OverpayKey, ""), "keep", StringComparison.OrdinalIgnoreCase) ? overpay[1] : overpay[0],
            v => payment.Settings[QibixxPaymentProvider.OverpayKey] = v == overpay[1] ? "keep" : "give-back", "Keep it: the booth gives no change.");
        // The card title follows the chosen provider; the fields are the same for both.
        var bridge = AddGrid(AddCard(string.Equals(payment.Provider, "Qibixx", StringComparison.OrdinalIgnoreCase) ? "Bridge details" : "Board details"));
        AddTextField(bridge, "Product number", payment.Settings.GetValueOrDefault(QibixxPaymentProvider.ProductKey, "1"),
            v => payment.Settings[QibixxPaymentProvider.ProductKey] = v.Trim(), "Sent with each sale. Empty is 1.");
        AddTextField(bridge, "Master mode", payment.Settings.GetValueOrDefault(QibixxPaymentProvider.ModeKey, "2"),
            v => payment.Settings[QibixxPaymentProvider.ModeKey] = v.Trim(), "The mode the bridge is put in when the booth connects. Empty is 2.");
    }

    /// <summary>How guests get their photos: the messages, each channel's service, and the buttons that use them.</summary>
    private void BuildDelivery()
    {
        BuildMessagesCard();
        foreach (var (provider, label) in DeliveryProviders)
        {
            var card = AddCard(label, "The service that sends it, and the account it sends from.");
            // A provider with no channel in the profile gets a set-up button instead of its
            // editor.
            var channel = FindChannel(provider);
            if (channel is null)
            {
                var add = new Button { Content = "Set up " + label.ToLowerInvariant(), Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left };
                add.Click += (_, _) =>
                {
                    // The new channel is given the default service for its provider before it is
                    // added and the page rebuilt.
                    var made = new ProviderConfig { Provider = provider };
                    DeliveryServices.Choose(made, DeliveryServices.DefaultFor(provider));
                    _profile.DeliveryChannels.Add(made);
                    ProfileEdited?.Invoke(this, EventArgs.Empty);
                    RefreshCurrentCategory();
                };
                Place(card, add, fullWidth: true);
                AddHint(card, "Not set up. A button that sends by " + DeliveryServices.ChannelLabel(provider) + " stays hidden on the booth.");
                continue;
            }
            AddHideKeysToggle(card);
            BuildDeliveryEditor(card, channel);
            var remove = new Button { Content = "Stop sending by " + DeliveryServices.ChannelLabel(provider), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            remove.Click += (_, _) =>
            {
                // Removing needs a Yes, because the channel's keys go with it.
                if (MessageBox.Show(Window.GetWindow(this), "Remove this channel and its keys from the profile?", label,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The channel captured for this card is removed by reference, then the page is
                // rebuilt without it.
                _profile.DeliveryChannels.Remove(channel);
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
            };
            Place(card, remove, fullWidth: true);
        }
        AddCopyFromProfile(AddCard("From another profile"), new[] { ProfileIntegrations.Sms, ProfileIntegrations.Email, ProfileIntegrations.Qr }, "text, email or QR delivery");
        BuildDeliveryButtons();

        var guests = AddCard("Guest data", "The names, emails and phone numbers guests typed, as the booth's log keeps them on this PC. The photos stay.");
        AddIntField(AddGrid(guests), "Delete guest details after", _profile.GuestData.DeleteAfterMonths, v => _profile.GuestData.DeleteAfterMonths = v,
            "Older details are deleted each time the booth starts.", "months (0 = never)", ProfileLimits.GuestDataMonths);
        var wipe = new Button { Content = "Delete from this PC", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        wipe.Click += (_, _) =>
        {
            if (MessageBox.Show(Window.GetWindow(this), "Delete the details guests typed from this profile's sessions in the booth's log on this PC? This cannot be undone.", "Guest data",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The whole time range is passed, so every logged session of this profile is blanked;
            // the count returned is shown in the status line, and a failure is logged and reported
            // there instead.
            try { SetStatus($"Deleted guest details from {new EventLogger().BlankGuestDetails(DateTime.MinValue, DateTime.MaxValue, profileId: _profile.Id)} sessions."); }
            catch (Exception ex) { App.LogHandled(ex, "Delete guest data"); SetStatus("Could not delete guest details: " + ex.Message); }
        };
        Place(guests, wipe, fullWidth: true);
    }

    /// <summary>
    /// The attendant password: whether it is asked for, what it guards, and the exit button on
    /// the guest screens.
    /// </summary>
    private void BuildSecurity()
    {
        var security = _profile.Security;
        var card = AddCard("Admin password", "Asked for before the booth can be left or its settings opened. Stored only as a hash.");
        // Turning the password on or off rebuilds the page, which shows or hides the fields below.
        AddCheckField(card, "Use an admin password on this profile", security.UsePassword, v => { security.UsePassword = v; RefreshCurrentCategory(); },
            "Off: anyone at the booth can leave it or open Studio.");
        if (security.UsePassword)
        {
            var grid = AddGrid(card);
            // The box never shows the stored password; typing in it sets a new one.
            AddLabel(grid, security.HasPassword ? "New password" : "Password",
                security.HasPassword ? "Leave it blank to keep the current password." : "At least four characters.");
            var box = new PasswordBox { Width = TextFieldWidth, HorizontalAlignment = HorizontalAlignment.Left };
            // The new password is taken when the box loses focus; an empty box keeps the stored
            // hash.
            box.LostFocus += (_, _) =>
            {
                if (box.Password.Length == 0) return;
                // A short password is refused with a status message and nothing is stored.
                if (box.Password.Length < 4) { SetStatus("A password has at least four characters."); return; }
                // Only the hash is kept; the box is then cleared and the page rebuilt, so the
                // label turns to "New password" and the missing-password notice goes away.
                security.AdminPasswordHash = GalnoRel.Core.Security.PasswordHasher.Hash(box.Password);
                box.Clear();
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                SetStatus("Password set. Press Save to keep it.");
                RefreshCurrentCategory();
            };
            Place(grid, box);
            AddCheckField(grid, "Require the password to leave kiosk mode", security.RequirePasswordToExit, v => security.RequirePasswordToExit = v,
                "The exit button, or its spot, asks for the password.");
            AddCheckField(grid, "Require the password to open Studio", security.RequirePasswordForStudio, v => security.RequirePasswordForStudio = v,
                "Asked when this profile is opened from the list of profiles.");
            // Checked against the stored hash, so the notice shows until a password has been
            // accepted above.
            if (!security.HasPassword)
                AddNotice(card, Warning, "No password is set yet.", "Until one is, nothing is asked for.");
        }

        var exit = AddCard("Exit button", "The red button in the corner of the guest screens.");
        // Hiding the button leaves its corner spot working, so this only changes what guests see.
        AddCheckField(exit, "Show the red exit button on the screens", security.ShowExitButton, v => security.ShowExitButton = v,
            "Hidden, its spot in the corner still works for an attendant who knows it.");
    }
}
