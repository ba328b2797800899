/*
 * Builds the WPF controls in the profile editor's right-hand panel, and each one writes straight
 * into the loaded profile's model objects from its own event handler. A handler stores the new
 * value, calls any change callback it was given, and then calls MarkEdited. ShowElementProperties
 * rebuilds the whole panel for the selected element. It sends each element kind to its own
 * settings builder, then adds the show-when picker and a remove button. Controls that change what
 * the panel should contain take a reselect callback that rebuilds the panel. Small helpers check
 * or normalise typed input before storing it, fold cards open and closed, and rotate by quarter
 * turns.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using QRCoder;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;

namespace GalnoRel.App.Editor;

/// <summary>
/// Edits the current profile with the operator's own controls.
/// </summary>
public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// Builds the look card for the countdown number.
    /// </summary>
    private void BuildCountdownLook(StackPanel body, Action? changed = null)
    {
        // Without a loaded profile the builder adds nothing, and the body is left as it was.
        if (_profile is null)
        {
            return;
        }
        // The handlers below capture this settings object and write into it directly, so every
        // edit lands in the profile as it happens.
        var look = _profile.Session;
        body.Children.Add(Label("While counting (optional, above the numbers)"));
        var lead = new TextBox { Text = look.CountdownLeadText };
        // Each keystroke stores the text and reports the change, and the same pattern repeats for
        // every field in this card.
        lead.TextChanged += (_, _) => { look.CountdownLeadText = lead.Text; changed?.Invoke(); MarkEdited(); };
        body.Children.Add(lead);

        body.Children.Add(Label("When the shot is taken"));
        var smile = new TextBox { Text = look.CountdownText };
        smile.TextChanged += (_, _) => { look.CountdownText = smile.Text; changed?.Invoke(); MarkEdited(); };
        body.Children.Add(smile);

        // The artwork builder reports edits only through the callback passed here, so that
        // callback bundles the caller's changed with MarkEdited.
        BuildCountdownArtworkFields(body, look, () => { changed?.Invoke(); MarkEdited(); });

        body.Children.Add(Label("Style"));
        var style = new ComboBox();
        style.Items.Add(new ComboBoxItem { Content = "Plain numbers", Tag = CountdownStyle.Plain });
        style.Items.Add(new ComboBoxItem { Content = "Number in a circle", Tag = CountdownStyle.Circle });
        style.Items.Add(new ComboBoxItem { Content = "Numbers that pop", Tag = CountdownStyle.Pulse });
        // A stored style that matches none of the three items falls back to the first one, Plain,
        // on screen only. The model is not rewritten until the operator picks an item.
        style.SelectedItem = style.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (CountdownStyle)i.Tag == look.CountdownStyle)
                             ?? style.Items.Cast<ComboBoxItem>().First();
        style.SelectionChanged += (_, _) =>
        {
            if (style.SelectedItem is ComboBoxItem item) { look.CountdownStyle = (CountdownStyle)item.Tag; changed?.Invoke(); MarkEdited(); }
        };
        body.Children.Add(style);

        body.Children.Add(Label("Font"));
        body.Children.Add(FontPicker.Create(
            _profile,
            look.CountdownFont,
            name => { look.CountdownFont = name; changed?.Invoke(); MarkEdited(); },
            width: 240));

        body.Children.Add(Label("Size"));
        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The slider shows the stored size clamped into 24–240, but the label shows the raw stored
        // value, and the model only changes once the slider moves.
        var slider = new Slider { Minimum = 24, Maximum = 240, Value = Math.Clamp(look.CountdownFontSize, 24, 240), Width = 220, VerticalAlignment = VerticalAlignment.Center, IsSnapToTickEnabled = true, TickFrequency = 4 };
        OneEditPerGesture(slider);
        var sizeLabel = new TextBlock { Text = $"{look.CountdownFontSize} px", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // Rounding value/4 and multiplying back keeps the size a multiple of 4. Math.Round rounds
        // midpoints to even, so a value of 97.3 gives 96, and so does 98.
        slider.ValueChanged += (_, _) => { look.CountdownFontSize = (int)Math.Round(slider.Value / 4) * 4; sizeLabel.Text = $"{look.CountdownFontSize} px"; changed?.Invoke(); MarkEdited(); };
        sizeRow.Children.Add(slider);
        sizeRow.Children.Add(sizeLabel);
        body.Children.Add(sizeRow);

        body.Children.Add(Label("Color"));
        body.Children.Add(ColorField.Create(look.CountdownColor, value => { look.CountdownColor = value; changed?.Invoke(); MarkEdited(); }, null));

        body.Children.Add(Label("Panel behind it"));
        var panelRow = new StackPanel { Orientation = Orientation.Horizontal };
        // "None" starts checked when the stored background is blank or its text begins with "#00",
        // read as a zero alpha in #AARRGGBB form.
        var noPanel = new CheckBox { Content = "None", IsChecked = look.CountdownBackground.StartsWith("#00", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(look.CountdownBackground), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // A transparent background is shown in the colour field as the dark #101828. The model
        // stays transparent until a colour is picked or "None" is unchecked.
        var panelColour = ColorField.Create(
            look.CountdownBackground.StartsWith("#00", StringComparison.Ordinal) ? "#101828" : look.CountdownBackground,
            value => { look.CountdownBackground = value; changed?.Invoke(); MarkEdited(); },
            null);
        panelColour.IsEnabled = noPanel.IsChecked != true;
        // Checking "None" stores a fully transparent "#00000000", which the test above recognises
        // the next time the card is built.
        noPanel.Checked += (_, _) => { panelColour.IsEnabled = false; look.CountdownBackground = "#00000000"; changed?.Invoke(); MarkEdited(); };
        // Unchecking brings back #101828 only while the stored value is still transparent, such as
        // the "#00000000" that the "None" box writes.
        noPanel.Unchecked += (_, _) => { panelColour.IsEnabled = true; if (look.CountdownBackground.StartsWith("#00", StringComparison.Ordinal)) { look.CountdownBackground = "#101828"; } changed?.Invoke(); MarkEdited(); };
        panelRow.Children.Add(noPanel);
        panelRow.Children.Add(panelColour);
        body.Children.Add(panelRow);
        body.Children.Add(Note("A dark panel keeps the numbers readable over a bright live view. Drawn at about 70%, so the camera still shows through."));
        // This toggles a stored flag. Like the other controls, it takes effect wherever the
        // countdown reads its settings.
        var showsCounter = new CheckBox { Content = "Show \"Photo 2 of 3\" above the numbers", IsChecked = look.CountdownShowsPhotoCounter, Margin = new Thickness(0, 10, 0, 0) };
        showsCounter.Checked += (_, _) => { look.CountdownShowsPhotoCounter = true; changed?.Invoke(); MarkEdited(); };
        showsCounter.Unchecked += (_, _) => { look.CountdownShowsPhotoCounter = false; changed?.Invoke(); MarkEdited(); };
        body.Children.Add(showsCounter);
    }

    /// <summary>The same shade at about 70% opacity, as #AARRGGBB.</summary>
    private static string ToTranslucent(string hex) => hex.Length == 7 && hex[0] == '#'
        ? "#B3" + hex.Substring(1)
        : hex;

    /// <summary>
    /// A whole-number text box that reports only values within the given range.
    /// </summary>
    private TextBox IntBox(int value, int min, int max, Action<int> onChange)
    {
        // Text that does not parse or is out of range is ignored, not reverted. The box keeps
        // showing it, and the model keeps the last valid value.
        var box = new TextBox { Text = value.ToString(), Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        box.TextChanged += (_, _) =>
        {
            // With min 60, typing "500" reports nothing for "5" or "50", and reports 500 only once
            // the third digit is typed.
            if (int.TryParse(box.Text, out var parsed) && parsed >= min && parsed <= max)
            {
                onChange(parsed);
                MarkEdited();
            }
        };
        return box;
    }

    /// <summary>A seconds field: shows seconds, stores milliseconds.</summary>
    private TextBox SecondsBox(int milliseconds, Action<int> onChange)
    {
        // The box shows milliseconds as seconds with at most two decimals, so 1500 becomes "1.5".
        var box = new TextBox { Text = (milliseconds / 1000.0).ToString("0.##"), Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        box.TextChanged += (_, _) =>
        {
            // Only 0–120 seconds are accepted. The value is stored rounded to whole milliseconds,
            // so 1.25 becomes 1250.
            if (double.TryParse(box.Text, out var seconds) && seconds >= 0 && seconds <= 120)
            {
                onChange((int)Math.Round(seconds * 1000));
                MarkEdited();
            }
        };
        return box;
    }

    /// <summary>
    /// Picks when an element is shown on its screen: always, for a kind of
    /// session, for a saved value, or by a custom rule.
    /// </summary>
    private System.Windows.FrameworkElement BuildShowWhenPicker(Screen screen, string key, Action reselect)
    {
        // Editing works through two per-screen maps keyed by the element key: ElementRules holds
        // full rules and ElementConditions holds ShowWhen values.
        var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(Label("Show only when"));
        var picker = new ComboBox();
        AutomationProperties.SetName(picker, "Show only when");
        var current = ScreenConditions.Of(screen, key);

        // Item tags mix ShowWhen values with the strings "value" and "rule", and the selection
        // handler tells them apart by the tag alone.
        picker.Items.Add(new ComboBoxItem { Content = "Always", Tag = ShowWhen.Always });
        foreach (var choice in Enum.GetValues<ShowWhen>().Where(c => c != ShowWhen.Always))
        {
            picker.Items.Add(new ComboBoxItem { Content = ScreenConditions.Describe(choice), Tag = choice });
        }
        var savedValue = new ComboBoxItem { Content = "A saved value is…", Tag = "value" };
        picker.Items.Add(savedValue);
        var customRule = new ComboBoxItem { Content = "Custom rule…", Tag = "rule" };
        picker.Items.Add(customRule);
        // A rule outranks a plain condition. A rule with exactly one check whose subject is Value
        // selects "A saved value is…". Any other rule selects "Custom rule…". With no rule, the
        // item matching the current condition is chosen, falling back to Always.
        picker.SelectedItem = screen.ElementRules.TryGetValue(key, out var savedRule)
            && savedRule.Checks is [{ Subject: CheckSubject.Value }]
            ? savedValue
            : screen.ElementRules.ContainsKey(key)
                ? customRule
                : picker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag is ShowWhen when && when == current)
                  ?? picker.Items.Cast<ComboBoxItem>().First();

        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is not ComboBoxItem item)
            {
                return;
            }
            // TryAdd keeps a rule that already exists and adds an empty one only when there is
            // none.
            if (Equals(item.Tag, "rule"))
            {
                screen.ElementRules.TryAdd(key, new Rule());
            }
            else if (Equals(item.Tag, "value"))
            {
                // Replaces any existing rule with a single saved-value check.
                screen.ElementRules[key] = Rule.Of(CheckSubject.Value, CheckOp.Is, "", "");
            }
            else
            {
                // A plain choice drops both the rule and the old condition. Always then stores
                // nothing, so an element with neither entry is always shown.
                screen.ElementRules.Remove(key);
                screen.ElementConditions.Remove(key);
                if ((ShowWhen)item.Tag != ShowWhen.Always)
                {
                    screen.ElementConditions[key] = (ShowWhen)item.Tag;
                }
            }
            MarkEdited();
            // Rebuilding the panel makes the rule editor appear or go away to match the new
            // choice. The picker itself is replaced in the process.
            reselect();
        };
        stack.Children.Add(picker);

        // With a rule present, the rule editor is shown. Its remove callback deletes only the rule
        // and leaves any ShowWhen condition in place.
        if (screen.ElementRules.TryGetValue(key, out var rule))
        {
            stack.Children.Add(new Border
            {
                Margin = new Thickness(0, 8, 0, 0),
                Child = BuildRuleEditor(rule, true, () => { screen.ElementRules.Remove(key); MarkEdited(); reselect(); }),
            });
            // The condition is read again so the note can mention it. The extra sentence is added
            // only when a condition other than Always also applies to the element.
            var mode = ScreenConditions.Of(screen, key);
            stack.Children.Add(Note("Shows only while this is true, checked when the screen opens and after every tap. A hidden button cannot be tapped."
                + (mode == ShowWhen.Always ? "" : $" It also shows only for: {ScreenConditions.Describe(mode)}.")));
            return stack;
        }

        // Without a rule, the general note explains the plain choices instead.
        stack.Children.Add(Note("Photos, GIF, boomerang and video are what the guest picked. Printing or digital-only is tonight's mode, and a video session counts as digital-only. "
            + "A saved value is… shows it only for one answer, such as a party size or a promo code. Custom rule… checks anything else, like the internet or the time."));
        return stack;
    }

    /// <summary>
    /// PrinterDisconnected has its own arm here. Any value not listed reads "Normal".
    /// </summary>
    private static string TriggerChoice(ScreenTrigger trigger) => trigger switch
    {
        ScreenTrigger.BoothClosed => "The booth is closed",
        ScreenTrigger.CameraDisconnected => "The camera is disconnected",
        ScreenTrigger.PrinterDisconnected => "The printer is disconnected",
        ScreenTrigger.WaitingForPayment => "Waiting for a card",
        ScreenTrigger.PaymentDeclined => "The card was declined",
        ScreenTrigger.PrintFailed => "A print did not come out",
        _ => "Normal",
    };

    /// <summary>
    /// No triggers give an empty string and one trigger gives its full phrase. Several triggers are
    /// joined in lower case, for example BoothClosed and PrintFailed give "Interruption: the booth
    /// is closed, a print did not come out".
    /// </summary>
    private static string TriggerWords(Screen screen) => screen.Triggers.Count switch
    {
        0 => "",
        1 => TriggerWord(screen.Triggers[0]),
        _ => "Interruption: " + string.Join(", ", screen.Triggers.Select(t => TriggerChoice(t).ToLowerInvariant())),
    };

    /// <summary>
    /// PrinterDisconnected has no arm of its own here. It and any other unlisted value get the
    /// printer text from the default arm.
    /// </summary>
    private static string TriggerExplanation(ScreenTrigger trigger) => trigger switch
    {
        ScreenTrigger.BoothClosed => "Closed: shown by itself whenever the trading hours say the booth is closed, instead of the plain \"Closed\" panel. Its buttons still work, so it can offer the gallery.",
        ScreenTrigger.CameraDisconnected => "Camera: shown by itself while the camera cannot be reached, instead of the out-of-service panel.",
        ScreenTrigger.WaitingForPayment => "Card: shown from the moment the reader is armed until the card is read, instead of the booth's own \"tap your card\" panel. Write the amount on it with {price}.",
        ScreenTrigger.PaymentDeclined => "Declined: shown by itself when a card is refused. Give it a button back to the start screen.",
        ScreenTrigger.PrintFailed => "Print failed: shown when a print was sent and did not come out, with a guest waiting. Give it a button that sends the photo by text or email, and one back to the start.",
        _ => "Printer: shown by itself while the printer cannot be reached or is out of paper, instead of the out-of-service panel. The booth checks between guests.",
    };

    /// <summary>
    /// Any value not listed, including a screen with no interruption, reads as the normal case.
    /// </summary>
    private static string TriggerWord(ScreenTrigger trigger) => trigger switch
    {
        ScreenTrigger.BoothClosed => "Interruption: the booth is closed",
        ScreenTrigger.CameraDisconnected => "Interruption: the camera is disconnected",
        ScreenTrigger.PrinterDisconnected => "Interruption: the printer is disconnected",
        ScreenTrigger.WaitingForPayment => "Interruption: waiting for a card",
        ScreenTrigger.PaymentDeclined => "Interruption: the card was declined",
        ScreenTrigger.PrintFailed => "Interruption: a print did not come out",
        _ => "Something leads to it (normal)",
    };

    /// <summary>
    /// This passes its arguments to FoldRow unchanged.
    /// </summary>
    private System.Windows.FrameworkElement Fold(string header, System.Windows.UIElement content, bool expanded) =>
        FoldRow(header, content, expanded);

    /// <summary>
    /// A card that folds its body open and closed from its header button, the chevron and the
    /// edge showing which way it is.
    /// </summary>
    private System.Windows.FrameworkElement FoldRow(string header, System.Windows.UIElement content, bool expanded)
    {
        // The open state is a captured local, so each card keeps its own state between clicks.
        var open = expanded;
        var chevron = new TextBlock { FontFamily = Glyphs, FontSize = 10, Foreground = FlowMuted, VerticalAlignment = VerticalAlignment.Center };
        var title = FlowText(header, 12.5, FlowTextInk, bold: true);
        var row = new DockPanel { LastChildFill = true };
        // The chevron is added first and docked right, so the title, as the last child, fills the
        // rest of the row.
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        row.Children.Add(title);
        var button = new Button
        {
            Style = (Style)FlowStyles["Flow.RowButton"], Content = row,
            Padding = new Thickness(10, 8, 10, 8), HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var body = new Border { Padding = new Thickness(10, 0, 10, 10), Child = content };
        var card = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 8, 0, 0),
            Child = new StackPanel { Children = { button, body } },
        };
        // Refresh applies the open state to the body's visibility, the chevron glyph, the border
        // colour and the accessibility status, all together.
        void Refresh()
        {
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = open ? "\uE70E" : "\uE70D";
            card.BorderBrush = open ? FlowLineOpen : FlowLine;
            AutomationProperties.SetName(button, header);
            // The item status tells assistive tools whether the card is open or closed.
            AutomationProperties.SetItemStatus(button, open ? "open" : "closed");
        }
        button.Click += (_, _) => { open = !open; Refresh(); };
        // The first Refresh applies the starting state before the card is shown.
        Refresh();
        return card;
    }

    /// <summary>
    /// A picture drawn in place of the numbers: choose one or go back to numbers, and with one,
    /// its height and whether the numbers are drawn over it. It is copied into the profile's
    /// assets folder, so it moves with the profile.
    /// </summary>
    private void BuildCountdownArtworkFields(StackPanel body, SessionSettings look, Action changed)
    {
        body.Children.Add(Label("Picture instead of the numbers"));
        var fields = new StackPanel();
        body.Children.Add(fields);
        // Draw clears and rebuilds the whole field group from the model, so after a pick or a
        // clear the buttons and extra fields match the new image.
        void Draw()
        {
            fields.Children.Clear();
            fields.Children.Add(Note(look.HasCountdownImage ? look.CountdownImage : "None. The booth counts in numbers."));
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var pick = new Button { Content = "Choose a picture...", Padding = new Thickness(10, 4, 10, 4) };
            pick.Click += (_, _) =>
            {
                // Without a profile directory there is nowhere to copy the picture, so the click
                // does nothing.
                if (_profileDirectory is null) return;
                var picked = PickLocalFile("Choose countdown artwork", "Pictures and GIFs|*.gif;*.png;*.jpg;*.jpeg;*.webp|All files|*.*");
                if (picked is null) return;
                // The path stored is the one CopyInto returns, not the picked file's path. If the
                // copy fails, a message is shown and the image and change state are left as they
                // were.
                try { look.CountdownImage = ProfileAssets.CopyInto(_profileDirectory, "assets", picked); }
                catch (Exception ex) { MessageBox.Show(this, "Could not copy that picture into the profile: " + ex.Message, "Countdown picture"); return; }
                changed();
                Draw();
            };
            buttons.Children.Add(pick);
            if (look.HasCountdownImage)
            {
                var clear = new Button { Content = "Back to numbers", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
                // Clearing stores an empty path, reports the change, and redraws, so the height
                // and overlay fields go away.
                clear.Click += (_, _) => { look.CountdownImage = ""; changed(); Draw(); };
                buttons.Children.Add(clear);
            }
            fields.Children.Add(buttons);
            // Height and drawing over it only matter with a picture.
            if (!look.HasCountdownImage) return;
            fields.Children.Add(Label("Picture height (px)"));
            // IntBox accepts 60–1600 only, and SafeCountdownImageHeight then adjusts that value
            // before it is stored.
            fields.Children.Add(IntBox(look.CountdownImageHeight, 60, 1600, v => { look.CountdownImageHeight = SessionSettings.SafeCountdownImageHeight(v); changed(); }));
            var over = new CheckBox { Content = "Draw the numbers over it", IsChecked = look.CountdownNumbersOverImage, Margin = new Thickness(0, 8, 0, 0) };
            over.Checked += (_, _) => { look.CountdownNumbersOverImage = true; changed(); };
            over.Unchecked += (_, _) => { look.CountdownNumbersOverImage = false; changed(); };
            fields.Children.Add(over);
        }
        Draw();
    }

    /// <summary>
    /// Fills the right-hand panel with an element's own settings, shown only
    /// while the element is selected, with a button to take it off this screen.
    /// </summary>
    private void ShowElementProperties(Screen screen, ScreenElementKind kind)
    {
        // Every call clears the panel and re-adds the add section and the element list before the
        // element's card, so the panel is rebuilt from scratch each time.
        PropertiesPanel.Children.Clear();
        BuildAddSection(screen);
        BuildElementList(screen);
        (string name, _) = ScreenElements.Describe(kind);
        // Session media kinds share one "Session media" card titled with the chosen media, and
        // also get the media choice control with no reselect.
        var body = SessionMedia.Is(kind)
            ? Card("Session media", $"{SessionMedia.ChoiceName(kind)}. Selected. Drag its box on the screen to move or resize it.")
            : Card(name, "Selected. Drag its box on the screen to move or resize it.");
        if (SessionMedia.Is(kind))
        {
            body.Children.Add(BuildSessionMediaChoice(screen, kind, reselect: null));
        }

        switch (kind)
        {
            case ScreenElementKind.LiveView:
                BuildLiveViewSettings(screen, body);
                break;
            case ScreenElementKind.PastSessions:
                BuildPastSessionsSettings(screen, body);
                break;
            case ScreenElementKind.PhotoStrip:
                body.Children.Add(Note("The finished strip from this session. Blank until the guest has taken their photos."));
                body.Children.Add(BuildRotationControl(() => screen.StripPreviewRotation, value => screen.StripPreviewRotation = value));
                break;
            case ScreenElementKind.Form:
                // Form settings appear only when the screen has a form. Otherwise the card keeps
                // just the shared parts.
                if (screen.Form is { } guestForm)
                {
                    BuildFormSettings(screen, guestForm, body);
                }
                break;
            case ScreenElementKind.QrCode:
                body.Children.Add(Note(screen.ShowQrCode
                    ? "The QR code appears here by itself as the screen opens, once the guest has photos. The box shows a stand-in. Size it for how far away guests stand."
                    : "Where the QR code appears when a button sends by QR. The box shows a stand-in. Size it for how far away guests stand."));
                // The box reflects whether a pop-up object exists. Checking it creates a fresh
                // NumberPrompt, so unchecking and rechecking drops an earlier question.
                var popupBox = new CheckBox
                {
                    Content = "Show it in a pop-up",
                    IsChecked = screen.QrPopup is not null,
                    Margin = new Thickness(0, 8, 0, 0),
                    ToolTip = "Over the screen in the booth's pop-up look, with a question above it and a close button, instead of in its box.",
                };
                var popupWords = new ContentControl();
                // The question box is rebuilt around the current pop-up, or removed when there is
                // none, so its edits always go to the live object.
                void refreshPopupWords()
                {
                    if (screen.QrPopup is not { } popup)
                    {
                        popupWords.Content = null;
                        return;
                    }
                    var words = new TextBox { Text = popup.Title, MinWidth = 220 };
                    words.TextChanged += (_, _) => { popup.Title = words.Text; MarkEdited(); };
                    popupWords.Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 4, 0, 0),
                        Children = { Note("Question"), words },
                    };
                }
                popupBox.Checked += (_, _) => { screen.QrPopup = new NumberPrompt(); refreshPopupWords(); MarkEdited(); };
                popupBox.Unchecked += (_, _) => { screen.QrPopup = null; refreshPopupWords(); MarkEdited(); };
                refreshPopupWords();
                body.Children.Add(popupBox);
                body.Children.Add(popupWords);
                // The warning appears only when the screen neither shows the code by itself nor
                // has any button that sends by QR.
                if (!screen.ShowQrCode && !ScreenElements.SendsByQr(screen))
                {
                    body.Children.Add(Note("⚠ No button on this screen sends by QR yet, so nothing will appear here. Give a button a \"Send the photos\" step set to QR code."));
                }
                break;
            case ScreenElementKind.NumberPicker:
                BuildNumberPickerSettings(screen, body);
                break;
            case ScreenElementKind.Countdown:
                body.Children.Add(Note("Drag the box to where the design leaves room. Timing is under the \"Start the countdown\" step on the Flow tab."));
                // No change callback is passed here, so edits in this card only mark the profile
                // as edited.
                BuildCountdownLook(body);
                break;
            case ScreenElementKind.PhotoReview:
                body.Children.Add(Note("Plays each shot back here for a moment after it is taken. Set how long with \"Show each shot for\" under Session. Without this box the review fills the whole screen."));
                break;
            case ScreenElementKind.AnimationPreview:
                body.Children.Add(Note("Plays the GIF, boomerang or video the guest just made. A photo session gets a GIF made from its photos. A clip is heard once, then loops silently."));
                break;
            case ScreenElementKind.SessionVideo:
                body.Children.Add(Note("Plays this visit's recording, heard once then looped silently. Only works on a screen after \"Stop session recording\". A visit with no recording leaves the box empty."));
                break;
        }

        // The number picker gets a show-when picker only once the screen has one. Every other kind
        // always gets it.
        if (kind != ScreenElementKind.NumberPicker || screen.NumberPicker is not null)
        {
            // The key comes from a throwaway element that carries only the kind. Reselect calls
            // this method again, so the panel is rebuilt after a visibility change.
            body.Children.Add(BuildShowWhenPicker(screen, ScreenLayers.KeyOf(new ScreenElement(kind, "", "", null, false, null, null, null, null, null, ShowWhen.Always)), reselect: () => ShowElementProperties(screen, kind)));
        }

        var remove = new Button
        {
            Content = "Remove from this screen",
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 6, 12, 6),
        };
        remove.Click += (_, _) => RemoveElement(screen, kind, null);
        body.Children.Add(remove);
        FoldScreenSections(screen);
    }

    /// <summary>
    /// A rotation slider in degrees with quarter-turn buttons and a button to
    /// set it straight.
    /// </summary>
    private System.Windows.FrameworkElement BuildRotationControl(Func<double> read, Action<double> apply)
    {
        var row = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(Label("Rotation"));
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        var slider = new Slider { Minimum = -180, Maximum = 180, Value = read(), Width = 220, VerticalAlignment = VerticalAlignment.Center };
        OneEditPerGesture(slider);
        var readout = new TextBlock { Text = $"{read():0}°", MinWidth = 44, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        // While syncing is true, the slider's handler still stores the value and updates the
        // readout but skips MarkEdited, because the button has already marked the edit.
        var syncing = false;
        slider.ValueChanged += (_, _) =>
        {
            apply(slider.Value);
            readout.Text = $"{slider.Value:0}°";
            if (!syncing)
            {
                MarkEdited();
            }
        };
        line.Children.Add(slider);
        line.Children.Add(readout);
        foreach ((string text, double turn) in new[] { ("−90°", -90.0), ("+90°", +90.0) })
        {
            // Quarter turns from where the slider is now.
            var button = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 0) };
            button.Click += (_, _) =>
            {
                // Adding 180, taking the remainder twice (the second time after adding 360, since
                // C# keeps a negative sign), then subtracting 180 wraps into −180 to 180. For
                // example 150 + 90 gives −120, and −180 − 90 gives 90.
                var turned = ((read() + turn + 180) % 360 + 360) % 360 - 180;
                apply(turned);
                MarkEdited();
                // Reading the value back means the slider and readout show what the model actually
                // holds after apply.
                double settled = read();
                syncing = true;
                slider.Value = settled;
                readout.Text = $"{settled:0}°";
                syncing = false;
            };
            line.Children.Add(button);
        }
        var straight = new Button { Content = "Straight", Padding = new Thickness(8, 3, 8, 3) };
        // Straight stores 0 directly, then moves the slider and readout to match.
        straight.Click += (_, _) => { apply(0); slider.Value = 0; readout.Text = "0°"; MarkEdited(); };
        line.Children.Add(straight);
        row.Children.Add(line);
        return row;
    }
}
