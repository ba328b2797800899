/*
 * Builds the editor's property card for one screen and the countdown settings panel, wiring each
 * control straight to the model objects it edits. Each control's handler writes to the Screen or
 * CaptureModeSettings, calls MarkEdited, and refreshes whatever shows that value, such as the
 * screens list, the canvas or a summary box. The "Shown when" boxes are kept in fields so
 * RefreshTriggerChecks can tick them from the model while _updatingChecks holds their handlers
 * off, and SetTrigger flips one trigger and then calls that refresh. Warning rows rebuild the
 * whole card through ShowScreenProperties instead of updating in place. The countdown panel has
 * one box per enabled session kind, and BuildModeEditor calls that box's local refresh function
 * after each edit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using GalnoRel.App;
using GalnoRel.Ai;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Printing;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CaptureMode = GalnoRel.Core.Models.CaptureMode;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    /// <summary>
    /// Second screens stop after the design row with a note and their cue, so they get no hide,
    /// print-only, offline, trigger or warning controls. Every other screen gets the full card,
    /// ending with one row per warning from ScreenWarnings.All.
    /// </summary>
    private void BuildScreenBasics(Screen screen)
    {
        Panel card = Card("This screen", "Its name, its design, and whether the booth shows it at all.");

        card.Children.Add(Label("Name"));
        TextBox nameBox = new TextBox { Text = screen.Name };
        // Trims only the stored name, not the box text. The screens list is refreshed so it shows
        // the new name.
        nameBox.TextChanged += (_, _) => { screen.Name = nameBox.Text.Trim(); RefreshScreensList(); RenderCanvasForScreen(screen); MarkEdited(); };
        card.Children.Add(nameBox);

        card.Children.Add(Label("Design image"));
        DockPanel bgRow = new DockPanel { LastChildFill = true };
        Button browseBg = new Button { Content = "Browse...", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
        TextBox bgBox = new TextBox { Text = screen.BackgroundImage };
        // A cancelled dialog changes nothing. A picked file has a rooted path, so
        // ApplyDeviceBackground copies it into the profile when a profile directory is known.
        browseBg.Click += (_, _) => { string? picked = PickLocalFile("Choose the screen's design image", ScreenMedia.FileDialogFilter); if (picked is not null) ApplyDeviceBackground(screen, picked); };
        // Typed paths are applied only when focus leaves the box, so each keystroke does not start
        // a copy or redraw.
        bgBox.LostFocus += (_, _) => ApplyDeviceBackground(screen, bgBox.Text.Trim());
        // The button is docked right and added before the text box, because with LastChildFill the
        // last child added takes the remaining width.
        DockPanel.SetDock(browseBg, Dock.Right);
        bgRow.Children.Add(browseBg);
        bgRow.Children.Add(bgBox);
        card.Children.Add(bgRow);

        if (screen.SecondScreen)
        {
            card.Children.Add(Note("A video or GIF design is set from the Screens page with Replace design."));
            BuildSecondScreenCue(screen);
            return;
        }
        else
        {
            CheckBox skipBox = new CheckBox { Content = "Hide this screen", IsChecked = screen.Hidden, Margin = new Thickness(0, 14, 0, 0) };
            TextBlock skipNote = Note("");
            // Hidden is set before DescribeSkip runs, so the note describes the new state. The
            // unchecked handler repeats the same steps with false.
            skipBox.Checked += (_, _) => { screen.Hidden = true; MarkEdited(); DescribeSkip(screen, skipNote); RefreshScreensList(); RenderCanvasForScreen(screen); };
            skipBox.Unchecked += (_, _) => { screen.Hidden = false; MarkEdited(); DescribeSkip(screen, skipNote); RefreshScreensList(); RenderCanvasForScreen(screen); };
            // Fills the note once for the stored state, before any box has been toggled.
            DescribeSkip(screen, skipNote);
            card.Children.Add(skipBox);
            card.Children.Add(skipNote);

            // A screen that only one thing needs — the chooser before a print — is marked rather than moved.
            CheckBox printOnly = new CheckBox { Content = "Only part of the flow when a print is coming", IsChecked = screen.PrintOnly, Margin = new Thickness(0, 10, 0, 0) };
            printOnly.Checked += (_, _) => { screen.PrintOnly = true; MarkEdited(); RefreshScreensList(); RenderCanvasForScreen(screen); };
            printOnly.Unchecked += (_, _) => { screen.PrintOnly = false; MarkEdited(); RefreshScreensList(); RenderCanvasForScreen(screen); };
            card.Children.Add(printOnly);
            card.Children.Add(Note("Skips this screen when the session is digital-only, for a print-style chooser or a \"your prints are coming\" screen. A session is digital-only when prints are off under Printers or the event is."));

            // The opening screen and interruptions get no offline skip unless one is already set: an interruption is
            // the booth's message, not a step in the flow.
            Profile? offlineProfile = _profile;
            // && binds tighter than ||, so the offline option shows when a skip is already set, or
            // when the screen is neither the start screen nor an interruption. For example, a
            // start screen with SkipWhenOffline false gets no option, but with it true the option
            // shows so it can be cleared. With no profile, it never shows.
            if (offlineProfile is not null && (screen.SkipWhenOffline || screen.Id != offlineProfile.StartScreenId && !screen.IsInterruption))
            {
                card.Children.Add(BuildOfflineSkip(screen));
            }
        }

        card.Children.Add(Label("Shown when"));
        card.Children.Add(Note("Leave all unchecked for a normal screen. Check one or more and the booth shows this screen by itself."));

        // A fresh list on each build replaces the previous card's boxes, so RefreshTriggerChecks
        // only touches boxes that are on show.
        _triggerChecks = [];
        StackPanel triggerPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Normal gets no box, because leaving every box clear already means a normal screen.
        foreach (ScreenTrigger trigger in Enum.GetValues<ScreenTrigger>().Where(t => t != ScreenTrigger.Normal))
        {
            CheckBox box = new CheckBox { Content = TriggerChoice(trigger), IsChecked = screen.ShowsFor(trigger), Margin = new Thickness(0, 3, 0, 3) };
            _triggerChecks.Add((trigger, box));
            triggerPanel.Children.Add(box);
        }

        card.Children.Add(triggerPanel);

        // Visible only for interruptions at build time. RefreshTriggerChecks updates this when the
        // triggers change.
        _detailCheck = new CheckBox
        {
            Content = "Add the booth's own line about why (when it reopens, which device is gone)",
            IsChecked = screen.ShowStatusDetail,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = screen.IsInterruption ? Visibility.Visible : Visibility.Collapsed
        };
        _detailCheck.Checked += (_, _) => { screen.ShowStatusDetail = true; MarkEdited(); };
        _detailCheck.Unchecked += (_, _) => { screen.ShowStatusDetail = false; MarkEdited(); };

        _triggerNote = Note("");
        // RefreshTriggerChecks works on _selectedScreen, not on the screen parameter, and does
        // nothing to the boxes or note when no screen is selected.
        RefreshTriggerChecks();
        _updatingChecks = false;
        // Handlers are attached only after the boxes are ticked, so the initial ticking does not
        // call SetTrigger. Both events call SetTrigger, which flips the trigger rather than
        // reading the box.
        foreach ((ScreenTrigger trigger, CheckBox box) in _triggerChecks)
        {
            box.Checked += (_, _) => { if (!_updatingChecks) SetTrigger(screen, trigger); };
            box.Unchecked += (_, _) => { if (!_updatingChecks) SetTrigger(screen, trigger); };
        }

        card.Children.Add(_triggerNote);
        card.Children.Add(_detailCheck);

        // The findings, each with a button to disregard it here.
        foreach (ScreenWarning warning in ScreenWarnings.All(screen))
        {
            card.Children.Add(BuildWarningRow(screen, warning));
        }
    }

    // The "Shown when" boxes of the screen on show, the note on what they mean, and the booth's
    // own line about why. Rebuilt with the card.
    private List<(ScreenTrigger Trigger, CheckBox Box)> _triggerChecks = [];
    private CheckBox _detailCheck = new();
    private TextBlock _triggerNote = new();
    /// <summary>
    /// True only while RefreshTriggerChecks sets IsChecked. The box handlers ignore events then, so
    /// ticking boxes from code does not flip triggers back.
    /// </summary>
    private bool _updatingChecks;

    // Ticks the boxes from the screen's triggers with their handlers held off, and explains each.
    private void RefreshTriggerChecks()
    {
        if (_selectedScreen is not { } screen) return;
        _updatingChecks = true;
        // The finally clears the guard even if an update throws. Otherwise every later click on a
        // box would be ignored.
        try
        {
            foreach (var (trigger, box) in _triggerChecks) box.IsChecked = screen.ShowsFor(trigger);
        }
        finally { _updatingChecks = false; }
        // One explanation line per trigger, so a screen with no triggers gets an empty note.
        _triggerNote.Text = string.Join("\n", screen.Triggers.Select(TriggerExplanation));
        // The note and the booth-detail box only make sense for interruptions, so both are
        // collapsed otherwise.
        _triggerNote.Visibility = screen.IsInterruption ? Visibility.Visible : Visibility.Collapsed;
        _detailCheck.Visibility = screen.IsInterruption ? Visibility.Visible : Visibility.Collapsed;
    }

    // A box was ticked or cleared: the screen is shown for that trigger, or no longer.
    private void SetTrigger(Screen screen, ScreenTrigger trigger)
    {
        // Remove returns false when the trigger is absent, so the trigger is added instead. With
        // [A]: ticking B gives [A, B], and clearing B goes back to [A]. This relies on the boxes
        // matching the model, which the refresh below keeps true.
        var triggers = screen.Triggers.ToList();
        if (!triggers.Remove(trigger)) triggers.Add(trigger);
        screen.SetTriggers(triggers);
        MarkEdited();
        // Ticks the boxes from what SetTriggers stored, and updates the note and the
        // interruption-only visibility.
        RefreshTriggerChecks();
        RefreshScreensList();
    }

    // A file chosen on this PC, or null when the dialog is cancelled.
    private string? PickLocalFile(string title, string filter)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = filter };
        // ShowDialog returns bool?, and only true counts, so both false and null give null.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    // Sets the screen's design. A file from elsewhere on the PC is copied into the profile first;
    // a path as the profile stores it is taken as it is.
    private void ApplyDeviceBackground(Screen screen, string path)
    {
        try
        {
            // A rooted path with a known profile directory is copied under "screens", and the path
            // returned by CopyInto is stored. A relative path, or any path when there is no
            // profile directory, is stored as given, including the empty string from a cleared
            // box.
            screen.BackgroundImage = System.IO.Path.IsPathRooted(path) && _profileDirectory is not null
                ? ProfileAssets.CopyInto(_profileDirectory, "screens", path)
                : path;
        }
        catch (Exception ex)
        {
            // On failure the model keeps its old design and nothing is marked edited or redrawn.
            MessageBox.Show(this, $"Could not use that design: {ex.Message}", "Design");
            return;
        }
        MarkEdited();
        RenderCanvasForScreen(screen);
    }

    // Whether the waiting-for-payment screen covers this screen while the reader waits.
    private CheckBox WaitingScreenCheck(Screen screen)
    {
        Profile? profile = _profile;
        // Takes the first waiting-for-payment screen that is not hidden. With no profile or no
        // such screen, the generic text is used.
        Screen? waitingScreen = profile?.Screens.FirstOrDefault(s => s.ShowsFor(ScreenTrigger.WaitingForPayment) && !s.Hidden);
        CheckBox box = new CheckBox
        {
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = waitingScreen is null
                    ? "Cover this screen with the \"tap your card\" panel while the reader waits"
                    : "Show '" + (string.IsNullOrWhiteSpace(waitingScreen.Name) ? waitingScreen.Id : waitingScreen.Name) + "' while the reader waits"
            },
            IsChecked = screen.ShowWaitingForPayment,
            Margin = new Thickness(0, 10, 0, 0),
            ToolTip = "Uncheck to leave this screen as designed while the reader waits, for artwork that already says to tap. The reader still takes the payment."
        };
        // The content is a TextBlock, not a string, so the accessible name is set from its text.
        AutomationProperties.SetName(box, ((TextBlock)box.Content).Text);
        box.Checked += (_, _) => { screen.ShowWaitingForPayment = true; MarkEdited(); };
        box.Unchecked += (_, _) => { screen.ShowWaitingForPayment = false; MarkEdited(); };
        return box;
    }

    /// <summary>
    /// A disregarded warning becomes one clickable shortened line that restores it, and an active
    /// one shows its full text with a Disregard button. Both clicks mark the profile edited and
    /// call ShowScreenProperties, so the row is rebuilt rather than changed in place.
    /// </summary>
    private FrameworkElement BuildWarningRow(Screen screen, ScreenWarning warning)
    {
        bool disregarded = ScreenWarnings.IsDisregarded(screen, warning.Key);
        DockPanel row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 10, 0, 0) };

        if (disregarded)
        {
            Button showAgain = new Button
            {
                Content = new TextBlock
                {
                    Text = "⚠  Disregarded: " + Shorten(warning.Text),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 11.5,
                    Foreground = ThemeResources.Res(this, "Brush.Accent")
                },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand,
                ToolTip = warning.Text + "\n\nClick to bring this warning back."
            };
            showAgain.Click += (_, _) => { ScreenWarnings.Restore(screen, warning.Key); MarkEdited(); ShowScreenProperties(screen); };
            row.Children.Add(showAgain);
            return row;
        }

        Button disregard = new Button
        {
            Content = "Disregard",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Hides this warning here and in the check before the booth opens."
        };
        disregard.Click += (_, _) => { ScreenWarnings.Disregard(screen, warning.Key); MarkEdited(); ShowScreenProperties(screen); };
        // Docked right and added before the text, so the warning text fills the rest of the row
        // and wraps.
        DockPanel.SetDock(disregard, Dock.Right);
        row.Children.Add(disregard);
        row.Children.Add(new TextBlock { Text = "⚠  " + warning.Text, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = ThemeResources.Res(this, "Brush.Danger") });
        return row;
    }

    // Only the first sentence, for the one-line row of a disregarded warning.
    private static string Shorten(string text)
    {
        // Ordinal search for the first ". ". end > 0 requires text before it. "Too dark. Add
        // light." gives end 8 and returns "Too dark.". Text with no ". ", such as a single
        // sentence, is returned whole.
        int end = text.IndexOf(". ", StringComparison.Ordinal);
        return end > 0 ? text[..(end + 1)] : text;
    }

    // The countdown settings, one box per session kind a guest can pick.
    private FrameworkElement BuildCountdownActionPanel()
    {
        StackPanel panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        // With no profile there is nothing to edit, so the panel stays empty.
        if (_profile is null)
        {
            return panel;
        }

        CaptureModes modes = _profile.CaptureModes;
        SessionSettings look = _profile.Session;

        // Migrate an older profile first, so this page offers the kinds the booth will run.
        modes.MigrateFrom(look);
        // Copied to a list, because it is counted for the note and then iterated.
        List<SessionKind> kinds = modes.EnabledKinds.ToList();

        // With at most one kind enabled, the note names only the effective default. Otherwise it
        // lists every enabled kind.
        panel.Children.Add(Note(kinds.Count <= 1
            ? "Every session here is " + CaptureModes.NameOf(modes.EffectiveDefault) + ". Turn GIF, boomerang or video on under Session to offer a choice."
            : "Each kind a guest can pick ("
                + string.Join(", ", kinds.Select(CaptureModes.NameOf))
                + ") has its own session here. A \"Pick photos, GIF, boomerang or video\" button on an earlier screen chooses. "
                + "Without one, sessions are " + CaptureModes.NameOf(modes.EffectiveDefault) + "."));

        foreach (SessionKind kind in kinds)
        {
            // This settings object is passed to BuildModeEditor, whose handlers write to it
            // directly.
            CaptureModeSettings mode = modes.For(kind);

            Border box = new Border
            {
                BorderBrush = ThemeResources.Res(this, "Brush.Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 8, 0, 0)
            };
            StackPanel stack = new StackPanel();
            box.Child = stack;

            TextBlock title = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };

            StackPanel sequence = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            TextBlock advice = Note("");
            advice.Foreground = ThemeResources.Res(this, "Brush.WarningText");

            // Redraws the title, summary and advice from the current settings. It is passed to
            // BuildModeEditor as redraw, so each edit there refreshes this box.
            void refreshBox()
            {
                title.Text = kind == SessionKind.Stills
                    ? "Offered with the capture-mode buttons, and with a photo on click and collect"
                    : "Offered with the \"pick " + CaptureModes.NameOf(kind) + "\" button";
                // Cleared first so the box never holds more than one summary line.
                sequence.Children.Clear();
                sequence.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeights.SemiBold,
                    Text = CaptureSequence.Summary(mode, kind, look)
                });
                // The strip's photo count is a floor only while the strip layout is on.
                advice.Text = CaptureSequence.Advice(mode, kind, _profile.StripLayout.Enabled ? _profile.StripLayout.RequiredPhotoCount : 0) ?? "";
            }

            stack.Children.Add(title);
            stack.Children.Add(sequence);
            stack.Children.Add(advice);
            stack.Children.Add(Fold("Settings for " + CaptureModes.NameOf(kind), BuildModeEditor(kind, mode, refreshBox), expanded: false));
            // Called once after the controls exist, to fill in the initial text.
            refreshBox();
            panel.Children.Add(box);
        }

        StackPanel lookSection = new StackPanel();
        // The callback is empty, so changes to the countdown look do not redraw the kind boxes
        // above.
        BuildCountdownLook(lookSection, () => { });
        panel.Children.Add(Fold("How the countdown looks", lookSection, expanded: false));
        panel.Children.Add(Note("Kinds are turned on and off under Session, which has these same settings."));
        return panel;
    }

    // One kind's own settings.
    private FrameworkElement BuildModeEditor(SessionKind kind, CaptureModeSettings mode, Action redraw)
    {
        StackPanel panel = new StackPanel();
        bool photos = kind == SessionKind.Stills;

        // Video kinds return early with their own fields: countdown, clip length, sound and next
        // screen. Frame count, capture style, preview and playback settings do not apply to them.
        if (CaptureModes.IsVideo(kind))
        {
            panel.Children.Add(Label("Countdown before recording (seconds)"));
            panel.Children.Add(SecondsBox(mode.DelayBeforeFirstMs, v => { mode.DelayBeforeFirstMs = v; MarkEdited(); redraw(); }));

            panel.Children.Add(Label("Clip length (seconds)"));
            // The clip length bounds come from ProfileLimits and are cast to int for IntBox.
            panel.Children.Add(IntBox(mode.ClipSeconds, (int)ProfileLimits.ClipSeconds.Min, (int)ProfileLimits.ClipSeconds.Max, v => { mode.ClipSeconds = v; MarkEdited(); redraw(); }));

            CheckBox sound = new CheckBox { Content = "Record sound", IsChecked = mode.RecordSound, Margin = new Thickness(0, 8, 0, 0) };
            sound.Checked += (_, _) => { mode.RecordSound = true; MarkEdited(); };
            sound.Unchecked += (_, _) => { mode.RecordSound = false; MarkEdited(); };
            panel.Children.Add(sound);

            panel.Children.Add(Label("After recording, go to"));
            ComboBox afterVideo = ScreenPickerCombo(mode.AfterCaptureScreenId, _selectedScreen?.Id);
            afterVideo.SelectionChanged += (_, _) =>
            {
                // The handler acts only while an item is selected. SelectedTag gives the stored
                // id.
                if (afterVideo.SelectedItem is ComboBoxItem chosen)
                {
                    // The "(none)" entry carries no tag and is stored as null.
                    mode.AfterCaptureScreenId = SelectedTag(afterVideo);
                    MarkEdited();
                    redraw();
                }
            };
            panel.Children.Add(afterVideo);
            panel.Children.Add(Note("A video never prints, so print-only screens are skipped. Send it to a screen with a text, email or QR button. Picture size and frame rate are under Session."));
            return panel;
        }

        panel.Children.Add(Label(photos ? "Photos per session" : "Frames"));
        // 1 and 100 are the bounds passed to IntBox for the frame count.
        panel.Children.Add(IntBox(mode.FrameCount, 1, 100, v => { mode.FrameCount = v; MarkEdited(); redraw(); }));

        panel.Children.Add(Label("How the shots are taken"));
        ComboBox capture = new ComboBox();
        capture.Items.Add(new ComboBoxItem { Content = "Count down before every shot", Tag = CaptureMode.CountdownEachShot });
        capture.Items.Add(new ComboBoxItem { Content = "One countdown, then a burst of frames", Tag = CaptureMode.OneCountdownThenBurst });
        // Set before the SelectionChanged handler is attached, so nothing is written back here. A
        // mode not in this list shows the first item while
        // mode.CaptureMode stays unchanged.
        capture.SelectedItem = capture.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (CaptureMode)i.Tag == mode.CaptureMode) ?? capture.Items.Cast<ComboBoxItem>().First();
        panel.Children.Add(capture);

        panel.Children.Add(Label("Countdown before the first shot (seconds)"));
        panel.Children.Add(SecondsBox(mode.DelayBeforeFirstMs, v => { mode.DelayBeforeFirstMs = v; MarkEdited(); redraw(); }));

        // Only one of these two shows, the one matching the mode.
        TextBlock intervalLabel = Label("Countdown between shots (seconds)");
        TextBox intervalBox = SecondsBox(mode.DelayBetweenMs, v => { mode.DelayBetweenMs = v; MarkEdited(); redraw(); });
        TextBlock burstLabel = Label("Gap between burst frames (seconds)");
        TextBox burstBox = SecondsBox(mode.BurstIntervalMs, v => { mode.BurstIntervalMs = v; MarkEdited(); redraw(); });
        panel.Children.Add(intervalLabel);
        panel.Children.Add(intervalBox);
        panel.Children.Add(burstLabel);
        panel.Children.Add(burstBox);

        // Reads mode.CaptureMode, so the handler below updates the model before calling it.
        void showTiming()
        {
            bool burst = mode.CaptureMode == CaptureMode.OneCountdownThenBurst;
            intervalLabel.Visibility = burst ? Visibility.Collapsed : Visibility.Visible;
            intervalBox.Visibility = burst ? Visibility.Collapsed : Visibility.Visible;
            burstLabel.Visibility = burst ? Visibility.Visible : Visibility.Collapsed;
            burstBox.Visibility = burst ? Visibility.Visible : Visibility.Collapsed;
        }
        // Shows the timing fields that match the stored mode before any change is made.
        showTiming();
        // Attached after the initial selection, so only a user's choice writes CaptureMode.
        capture.SelectionChanged += (_, _) =>
        {
            if (capture.SelectedItem is ComboBoxItem chosen)
            {
                mode.CaptureMode = (CaptureMode)chosen.Tag;
                MarkEdited();
                showTiming();
                redraw();
            }
        };

        panel.Children.Add(Label("Show each shot for (seconds, 0 for not at all)"));
        panel.Children.Add(SecondsBox(mode.PreviewDurationMs, v => { mode.PreviewDurationMs = v; MarkEdited(); redraw(); }));

        // Reached only by kinds other than stills and video, so the playback settings apply to
        // those kinds alone.
        if (!photos)
        {
            panel.Children.Add(Label("Playback: hold each frame for (seconds)"));
            panel.Children.Add(SecondsBox(mode.FrameDelayMs, v => { mode.FrameDelayMs = v; MarkEdited(); redraw(); }));

            panel.Children.Add(Label("Playback: scale frames down to (px wide)"));
            // The playback width is bounded to 120–4000 pixels by the IntBox arguments.
            panel.Children.Add(IntBox(mode.MaxWidth, 120, 4000, v => { mode.MaxWidth = v; MarkEdited(); redraw(); }));

            CheckBox animation = new CheckBox
            {
                Content = "Send the animation to the guest, not a strip of its frames",
                IsChecked = mode.DeliverAnimation,
                Margin = new Thickness(0, 8, 0, 0)
            };
            animation.Checked += (_, _) => { mode.DeliverAnimation = true; MarkEdited(); };
            animation.Unchecked += (_, _) => { mode.DeliverAnimation = false; MarkEdited(); };
            panel.Children.Add(animation);
        }

        panel.Children.Add(Label("After the last shot, go to"));
        ComboBox after = ScreenPickerCombo(mode.AfterCaptureScreenId, _selectedScreen?.Id);
        after.SelectionChanged += (_, _) =>
        {
            if (after.SelectedItem is ComboBoxItem chosen)
            {
                // The "(none)" entry stores null here, as in the video editor above.
                mode.AfterCaptureScreenId = SelectedTag(after);
                MarkEdited();
                redraw();
            }
        };
        panel.Children.Add(after);
        panel.Children.Add(Note("Leave empty to follow this screen's \"Move on by itself\". Set it to send a GIF session straight to the sending screen while photo sessions go to print."));
        return panel;
    }
}
