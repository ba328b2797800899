/*
 * Builds one new screen from a chosen template, a name, an optional design file and either a
 * trigger or a screen that leads to it. Create_Click fills a Screen with the template's buttons,
 * regions and actions, then stores it in Created and closes the dialog. The caller then calls
 * ApplyTo, which adds the screen to a profile and links it in. Templates leave their Go actions
 * with no target on purpose: ApplyTo aims the leading screen's first empty Go here and points this
 * screen's empty Go actions at the start screen. ApplyTo does nothing until Create has run.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core;
using GalnoRel.Core.Models;


namespace GalnoRel.App.Editor;

/// <summary>
/// Makes a new screen: pick what the screen is for, give it a name and an
/// optional background, and Create hands the new screen back to be placed
/// in the profile.
/// </summary>
public partial class NewScreenWindow : Window
{
    /// <summary>A template on the New screen list: its key, the name shown,
    /// and a line on what sits on it.</summary>
    private sealed record Template(string Key, string Name, string Detail)
    {
        /// <summary>
        /// Returns Name, which is what an item control shows for an item when no template or
        /// display member is set.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// The keys here are the strings the constructor filters on and Create_Click switches on, so a
    /// renamed key must change in all three places.
    /// </summary>
    private static readonly Template[] Templates =
    {
        new("blank", "Blank", "Just the design"),
        new("start", "Start screen", "One tap-to-start button"),
        new("choice", "A choice", "Photos, GIF and boomerang buttons"),
        new("capture", "Take the photos", "Full-screen camera, countdown"),
        new("review", "Check the photos", "The strip, retake and continue"),
        new("send", "Send the photos", "Strip, QR code, text and email"),
        new("form", "Guest form", "Name and email, then continue"),
        new("signup", "Guest sign-up", "Email and phone, for the venue's guest list"),
        new("videooffer", "Sell the session video", "Plays it, Buy for $2.00 or No thanks"),
        new("videobought", "Video bought", "Uploads it to the guest's page"),
        new("interruption", "Interruption", "Closed, declined, fault…"),
        new("customcode", "Custom Code", "Your own web page runs the booth (experimental)")
    };

    /// <summary>
    /// The profile the window was opened with, used for id uniqueness, the media picker's folder
    /// and the start screen id.
    /// </summary>
    private readonly Profile _profile;

    /// <summary>The screen that was made — null if the window closed with nothing.</summary>
    public Screen? Created { get; private set; }

    /// <summary>The picture the owner chose, to copy in as the screen's background,
    /// or null for a screen without one.</summary>
    public string? DesignSource { get; private set; }

    /// <summary>The screen that leads to this one, or null for nowhere yet.</summary>
    public string? AfterScreenId { get; private set; }

    /// <summary>
    /// InitializeComponent must run before any of the named controls below are touched.
    /// </summary>
    public NewScreenWindow(Profile profile)
    {
        _profile = profile;
        InitializeComponent();
        GalnoRel.App.Studio.SnapshotHook.Attach(this);
        bool customCode = GalnoRel.Core.CustomCode.ExperimentalSettings.Load().CustomCode;
        // Without the session recording plugin the video templates leave the
        // list; the custom code template only shows with its experimental setting on.
        TemplateList.ItemsSource = Templates.Where(t =>
            GalnoRel.App.Studio.PluginGates.SessionRecording
                || (t.Key != "videooffer" && t.Key != "videobought"))
            .Where(t => customCode || t.Key != "customcode").ToArray();
        TemplateList.SelectedIndex = 0;
        // Normal is left out, so an interruption always gets one of the other triggers; each
        // item's Tag holds the enum value Create_Click reads back.
        foreach (var trigger in Enum.GetValues<ScreenTrigger>().Where(t => t != ScreenTrigger.Normal))
            TriggerCombo.Items.Add(new ComboBoxItem
            {
                Content = TriggerLabel(trigger),
                Tag = trigger
            });
        TriggerCombo.SelectedIndex = 0;
        // A null Tag here becomes a null AfterScreenId, so ApplyTo links nothing.
        AfterCombo.Items.Add(new ComboBoxItem { Content = "Nowhere yet", Tag = null });
        // Screens from every section are offered except preconfigured and second-screen ones,
        // shown by Id when their name is blank.
        foreach (var screen in ScreenGraph.Sections(profile).SelectMany(sec => sec.Screens)
            .Where(sc => !sc.PreConfigured && !sc.SecondScreen))
            AfterCombo.Items.Add(new ComboBoxItem
            {
                Content = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name,
                Tag = screen.Id
            });
        AfterCombo.SelectedIndex = 0;
        NameBox.SelectAll();
        NameBox.Focus();
        // Fills the id preview once at start; the handler ignores its arguments, so passing null
        // is harmless.
        NameBox_TextChanged(this, null!);
    }

    /// <summary>
    /// Trigger values without a label here fall back to the enum name.
    /// </summary>
    private static string TriggerLabel(ScreenTrigger trigger) => trigger switch
    {
        ScreenTrigger.BoothClosed => "The booth is closed",
        ScreenTrigger.CameraDisconnected => "The camera cannot be reached",
        ScreenTrigger.PrinterDisconnected => "The printer cannot be reached",
        ScreenTrigger.WaitingForPayment => "Waiting for a card",
        ScreenTrigger.PaymentDeclined => "A card is declined",
        ScreenTrigger.PrintFailed => "A print did not come out",
        _ => trigger.ToString()
    };

    /// <summary>
    /// Slugs the typed name, falls back to "screen" when the slug is blank, then appends -2, -3 and
    /// so on until no screen in _profile has that id, ignoring case. If the slug is "welcome" and
    /// the profile holds "welcome" and "Welcome-2", it returns "welcome-3". Create_Click calls this
    /// again, so the preview and the final id agree only while the profile's screens stay the same.
    /// </summary>
    private string IdFromName()
    {
        string baseId = ProfileLimits.SlugId(NameBox.Text);
        if (string.IsNullOrWhiteSpace(baseId)) baseId = "screen";
        string candidate = baseId;
        for (int n = 2; _profile.Screens.Any(sc => string.Equals(sc.Id, candidate, StringComparison.OrdinalIgnoreCase)); n++)
            candidate = baseId + "-" + n;
        return candidate;
    }

    private void NameBox_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The null checks let this run safely when it fires before the preview box or the profile
        // is set.
        if (IdPreview != null && _profile != null) IdPreview.Text = "id: " + IdFromName();
    }

    private void TemplateList_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Interruptions are reached by their trigger, so the trigger row shows and the leads-from
        // choice is turned off.
        string? key = (TemplateList.SelectedItem as Template)?.Key;
        // An interruption picks what brings it up; no screen leads to it.
        TriggerRow.Visibility = key == "interruption" ? Visibility.Visible : Visibility.Collapsed;
        AfterCombo.IsEnabled = key != "interruption";
        AfterNote.Text = key == "interruption"
            ? "The booth shows an interruption by itself. Nothing leads to it."
            : "Points that screen at this one, and this screen's Done button back to the start. Both show on the Screens page right away.";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // A null result means nothing was chosen, and the earlier choice stays.
        string? picked = MediaPicker.Pick(this, _profile, _profile.SourceDirectory,
            "Choose the screen's design",
            "Designs|*.jpg;*.jpeg;*.png;*.mp4;*.gif|All files|*.*");
        if (picked == null) return;
        DesignSource = picked;
        DesignBox.Text = picked;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the key is "blank"; "blank" and any unmatched key fall through the
        // switch and give a screen with only its id and name.
        string key = (TemplateList.SelectedItem as Template)?.Key ?? "blank";
        var screen = new Screen
        {
            Id = IdFromName(),
            Name = NameBox.Text.Trim().Length == 0 ? "New screen" : NameBox.Text.Trim()
        };
        // Only the send template uses this, for its auto-advance target.
        string backTo = _profile.StartScreenId;
        switch (key)
        {
            case "start":
                // Button arguments are x, y, width and height as fractions, so 0.30 plus 0.40
                // spans to 0.70, centred. Go(null) gets its target in ApplyTo.
                screen.Hotspots.Add(Button("start", "Tap to start", 0.30, 0.70, 0.40, 0.16, Go(null)));
                break;
            // Three 0.22-wide buttons at 0.10, 0.39 and 0.68 leave 0.07 between them and 0.10 at
            // each edge; each sets the capture mode before its Go runs.
            case "choice":
                screen.Hotspots.Add(Button("photos", "Photos", 0.10, 0.62, 0.22, 0.16,
                    new BoothAction { Type = ActionType.SelectCaptureMode, Target = "Stills" }, Go(null)));
                screen.Hotspots.Add(Button("gif", "GIF", 0.39, 0.62, 0.22, 0.16,
                    new BoothAction { Type = ActionType.SelectCaptureMode, Target = "Gif" }, Go(null)));
                screen.Hotspots.Add(Button("boomerang", "Boomerang", 0.68, 0.62, 0.22, 0.16,
                    new BoothAction { Type = ActionType.SelectCaptureMode, Target = "Boomerang" }, Go(null)));
                break;
            case "capture":
                screen.ShowLiveView = true;
                screen.LiveViewRegion = null;
                screen.DesignAboveLiveView = true;
                screen.CountdownRegion = ScreenElements.DefaultRegionFor(ScreenElementKind.Countdown);
                // Count down and take the photos as the screen appears.
                screen.OnEnterActions.Add(new BoothAction { Type = ActionType.StartCountdown });
                // The countdown action is added before the capture action, in that order.
                screen.OnEnterActions.Add(new BoothAction { Type = ActionType.TriggerCapture });
                break;
            case "review":
                screen.ShowStripPreview = true;
                // 0.38 plus 0.24 ends at 0.62, so the strip sits centred.
                screen.StripPreviewRegion = new LayoutRegion { X = 0.38, Y = 0.06, Width = 0.24, Height = 0.62 };
                screen.Hotspots.Add(Button("retake", "Take them again", 0.14, 0.76, 0.30, 0.14,
                    new BoothAction { Type = ActionType.RetakePhotos, Target = "all" }, Go(null)));
                screen.Hotspots.Add(Button("continue", "Looks good", 0.56, 0.76, 0.30, 0.14, Go(null)));
                break;
            case "send":
                screen.ShowStripPreview = true;
                screen.StripPreviewRegion = new LayoutRegion { X = 0.06, Y = 0.10, Width = 0.20, Height = 0.60 };
                screen.ShowQrCode = true;
                screen.QrRegion = new LayoutRegion { X = 0.66, Y = 0.14, Width = 0.22, Height = 0.38 };
                // The text and email buttons carry no Go, so the guest stays on this screen after
                // sending.
                screen.Hotspots.Add(Button("sendSms", "Text me", 0.32, 0.22, 0.28, 0.13,
                    new BoothAction { Type = ActionType.TriggerDelivery, Target = "Sms" }));
                screen.Hotspots.Add(Button("sendEmail", "Email me", 0.32, 0.40, 0.28, 0.13,
                    new BoothAction { Type = ActionType.TriggerDelivery, Target = "Email" }));
                screen.Hotspots.Add(Button("done", "Done", 0.36, 0.78, 0.28, 0.13,
                    new BoothAction { Type = ActionType.ReturnToIdle }));
                // Nobody pressing Done: after a minute the start screen takes over.
                screen.AutoAdvanceScreenId = string.IsNullOrWhiteSpace(backTo) ? null : backTo;
                screen.AutoAdvanceDelayMs = 60000;
                break;
            case "form":
                // Only the name is required; the submit Go is aimed by ApplyTo, which also walks
                // form submit actions.
                screen.Form = new GuestForm
                {
                    Fields =
                    {
                        new FormField { Id = "name", Label = "Your name", Kind = FormFieldKind.Text, Required = true },
                        new FormField { Id = "email", Label = "Email", Kind = FormFieldKind.Email }
                    },
                    OnSubmitActions = { Go(null) }
                };
                screen.FormRegion = ScreenElements.DefaultRegionFor(ScreenElementKind.Form);
                break;
            case "signup":
                screen.Form = GuestConsent.SignUpForm();
                // The Go is appended after whatever submit actions the sign-up form already has.
                screen.Form.OnSubmitActions.Add(Go(null));
                screen.FormRegion = ScreenElements.DefaultRegionFor(ScreenElementKind.Form);
                break;
            case "videooffer":
                screen.ShowSessionVideo = true;
                screen.SessionVideoRegion = new LayoutRegion { X = 0.06, Y = 0.08, Width = 0.40, Height = 0.80 };
                screen.Hotspots.Add(Button("buy", "Buy the session video", 0.56, 0.38, 0.34, 0.16,
                    new BoothAction { Type = ActionType.BeginPaymentSession, Amount = 2.00m }));
                // The condition is keyed by "button:" plus the hotspot id, so renaming the buy
                // button's id means changing this key. The 2.00 amount and the "$2.00" in the
                // template line must change together.
                screen.ElementConditions["button:buy"] = ShowWhen.HasRecordingOnly;
                screen.Hotspots.Add(Button("nothanks", "No thanks", 0.56, 0.62, 0.34, 0.12, Go(null)));
                screen.SkipWhenOffline = true;
                break;
            case "videobought":
                screen.OnEnterActions.Add(new BoothAction { Type = ActionType.UploadSessionVideo });
                screen.Hotspots.Add(Button("continue", "Continue", 0.36, 0.76, 0.28, 0.13, Go(null)));
                break;
            case "customcode":
                // The page path is relative to the profile directory and built from the id, so
                // ApplyTo writes the starter page to code/<id>.html.
                screen.CustomCode = new CustomCodePage { File = "code/" + screen.Id + ".html" };
                screen.IdleTimeoutSeconds = 90;
                break;
            case "interruption":
                // With no trigger item selected, the interruption falls back to PaymentDeclined.
                screen.ShowsWhen = TriggerCombo.SelectedItem is ComboBoxItem it
                    && it.Tag is ScreenTrigger t ? t : ScreenTrigger.PaymentDeclined;
                screen.Hotspots.Add(Button("back", "Back to the start", 0.30, 0.72, 0.40, 0.15,
                    new BoothAction { Type = ActionType.ReturnToIdle }));
                break;
        }

        // An interruption never gets a leading screen, even if the combo still holds a selection
        // from before it was disabled.
        AfterScreenId = key == "interruption"
            ? null
            : (AfterCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        Created = screen;
        // Setting DialogResult closes a window shown with ShowDialog, which then returns true.
        DialogResult = true;
    }

    /// <summary>Puts <see cref="Created"/> into the profile — after the
    /// screen it leads from — and copies in the chosen design.</summary>
    public void ApplyTo(Profile profile, string profileDirectory,
        Action<Screen, string>? attachDesign = null)
    {
        var screen = Created;
        // Returns at once when the window closed without Create.
        if (screen == null) return;
        profile.Screens.Add(screen);

        string? after = AfterScreenId;
        if (after != null)
        {
            // If the chosen screen is no longer in the profile, no link is made and nothing is
            // reported.
            var source = profile.FindScreen(after);
            if (source != null)
            {
                // The source screen's first Go that points nowhere now points here.
                var go = source.Hotspots.SelectMany(h => h.Actions)
                    .FirstOrDefault(a => a.Type == ActionType.GoToScreen
                        && string.IsNullOrWhiteSpace(a.Target));
                if (go != null) go.Target = screen.Id;
                // Without one, the source screen moves on to this one by itself,
                // unless it already moves on somewhere.
                else if (string.IsNullOrWhiteSpace(source.AutoAdvanceScreenId))
                {
                    source.AutoAdvanceScreenId = screen.Id;
                    // An existing delay is kept; only a missing one becomes 5000 ms.
                    source.AutoAdvanceDelayMs ??= 5000;
                }
            }
        }
        // Every hotspot action and form submit action that still
        // points nowhere points back to the start screen.
        foreach (var action in screen.Hotspots.SelectMany(h => h.Actions)
            .Concat(screen.Form?.OnSubmitActions ?? new System.Collections.Generic.List<BoothAction>()))
            if (action.Type == ActionType.GoToScreen && string.IsNullOrWhiteSpace(action.Target))
                action.Target = profile.StartScreenId;

        // A custom code screen gets the starter page when its file is not there yet.
        if (screen.CustomCode != null)
        {
            string path = Path.Combine(profileDirectory, screen.CustomCode.File);
            try
            {
                // An existing page at that path is kept as it is.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using var from = Kiosk.CustomCodeHost.Resource("CustomCode.starter-page.html");
                    using var to = File.Create(path);
                    from.CopyTo(to);
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves the screen in the profile; only the page is missing.
                MessageBox.Show("The screen was made, but its sample page could not be written: " + ex.Message,
                    "Custom Code");
            }
        }

        // The picked file is checked again here because it may have gone since it was chosen.
        if (DesignSource != null && File.Exists(DesignSource))
        {
            try
            {
                // A caller-given attachDesign takes over entirely; otherwise the file is copied
                // into the profile's "screens" folder and set as the background.
                if (attachDesign != null) attachDesign(screen, DesignSource);
                else screen.BackgroundImage = ProfileAssets.CopyInto(profileDirectory, "screens", DesignSource);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The screen was made, but its design could not be copied in: " + ex.Message,
                    "Design");
            }
        }
    }

    /// <summary>
    /// A null target marks a Go that ApplyTo aims later.
    /// </summary>
    private static BoothAction Go(string? target) => new()
    {
        Type = ActionType.GoToScreen,
        Target = target
    };

    /// <summary>
    /// Actions run in the order given; calling it with none leaves the button with an empty action
    /// list.
    /// </summary>
    private static Hotspot Button(string id, string label, double x, double y, double w, double h,
        params BoothAction[] actions) => new()
        {
            Id = id,
            Label = label,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Actions = actions.ToList()
        };
}
