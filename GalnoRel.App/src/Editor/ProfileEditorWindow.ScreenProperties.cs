using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

	public partial class ProfileEditorWindow : Window, IColorPickerHost
	{
	    /// <summary>How many edits this window has counted.</summary>
	    public int EditCount { get; private set; }

	    /// <summary>Turns slider rows into one edit apiece.</summary>
	    private void OneEditPerGesture(Slider slider)
	    {
	        // Each slider keeps its own flag, so one slider holds at most one step of
	        // _gesturesUnderway at a time.
	        var active = false;
	        void Begin()
	        {
	            // Key autorepeat sends PreviewKeyDown again and again while an arrow is held, so
	            // without this guard each repeat would raise the gesture counter while only one
	            // key-up lowers it.
	            if (active) return;
	            active = true;
	            ((IColorPickerHost)this).ColorPickerOpening();
	        }
	        void End()
	        {
	            // One release can raise several events, such as mouse-up followed by
	            // LostMouseCapture, so only the first of them lowers the counter.
	            if (!active) return;
	            active = false;
	            ((IColorPickerHost)this).ColorPickerClosed(true);
	        }
	        slider.PreviewMouseLeftButtonDown += (_, _) => Begin();
	        slider.PreviewMouseLeftButtonUp += (_, _) => End();
	        slider.LostMouseCapture += (_, _) => End();
	        slider.PreviewKeyDown += (_, _) => Begin();
	        slider.PreviewKeyUp += (_, _) => End();
	        // Tab away in mid-drag and nothing sends the matching "up", so the gesture count
	        // would never drain.
	        slider.LostKeyboardFocus += (_, _) => End();
	        // A deletion in the middle of a hand on the slider must not leave the gesture
	        // counter raised forever: every edit and autosave after that would be
	        // silently held back until restart.
	        slider.Unloaded += (_, _) => End();
	    }

	    void IColorPickerHost.ColorPickerOpening()
	    {
	        _gesturesUnderway++;
	    }

	    void IColorPickerHost.ColorPickerClosed(bool changed)
	    {
	        // Clamped at zero so an unmatched close cannot push the counter negative. A negative
	        // count would let the next gesture's edits be counted one by one.
	        _gesturesUnderway = Math.Max(0, _gesturesUnderway - 1);
	        // Only the last control to let go closes the gesture.
	        if (_gesturesUnderway > 0) return;
	        // The pending flag is read and cleared even when changed is false, so a gesture closed
	        // without a change leaves nothing behind for the next one.
	        var edited = _gestureEdited;
	        _gestureEdited = false;
	        if (changed && edited) MarkEdited();
	    }

	    private void MarkEdited()
	    {
	        // While any slider or colour picker is held, edits only set the flag. The count, the
	        // autosave restart and the undo clearing then happen once, when the last gesture
	        // closes.
	        if (_gesturesUnderway > 0)
	        {
	            _gestureEdited = true;
	            return;
	        }
	        EditCount++;
	        if (_autoSave)
	        {
	            // Stop before Start restarts the interval, so autosave waits for a quiet spell
	            // after the latest edit rather than firing mid-burst.
	            _autoSaveTimer.Stop();
	            _autoSaveTimer.Start();
	        }
	        // The flag lets exactly one edit keep the undo step, and is reset here so the
	        // following edit clears undo as usual. The count and autosave above still run.
	        if (_undoAwaitingRemoval)
	        {
	            _undoAwaitingRemoval = false;
	            return;
	        }
	        ClearUndo();
	    }

	    /// <summary>
	    /// The label a hotspot wears in its element's box: its name, with its id behind, or the
	    /// id alone when it has no name, and a hidden note while it is hidden.
	    /// </summary>
	    private static string HotspotBoxLabel(Hotspot hotspot)
	    {
	        // For a label "Start" and id "s1" this gives "Start  (s1)", and "Start  (s1)
	        // (hidden)" while hidden. A blank or whitespace label gives the id alone.
	        var label = string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label + "  (" + hotspot.Id + ")";
	        return hotspot.Hidden ? label + "  (hidden)" : label;
	    }

	    /// <summary>
	    /// Hides the screen on show, or puts it back.
	    /// </summary>
	    private void SetScreenHidden(Screen screen, bool hidden, TextBlock note)
	    {
	        // Setting the state it already has counts no edit and redraws nothing.
	        if (screen.Hidden == hidden) return;
	        screen.Hidden = hidden;
	        // Hidden is set before DescribeSkip so the note's colour reflects the new state.
	        MarkEdited();
	        DescribeSkip(screen, note);
	        RefreshScreensList();
	    }

	    /// <summary>
	    /// The switch that lets this screen be skipped while the internet is down, and the
	    /// screen the guest goes to instead.
	    /// </summary>
	    private FrameworkElement BuildOfflineSkip(Screen screen)
	    {
	        var panel = new StackPanel();

	        var check = new CheckBox
	        {
	            Content = "Skip this screen when the internet is down",
	            IsChecked = screen.SkipWhenOffline,
	            Margin = new Thickness(0, 10, 0, 0),
	        };
	        panel.Children.Add(check);

	        var note = Note("");
	        panel.Children.Add(note);

	        var targetPanel = new StackPanel { Margin = new Thickness(24, 2, 0, 0) };
	        targetPanel.Children.Add(Label("When the internet is down, go to"));
	        var target = ScreenPickerCombo(screen.OfflineScreenId, exceptScreenId: screen.Id);
	        var picked = screen.OfflineScreenId;
	        // A stored escape screen that is not among the listed items is added as a faded entry
	        // and selected. Without it the picker would fall back to "(none)" and the stored
	        // choice would appear to be gone.
	        if (picked is { Length: > 0 } && !target.Items.OfType<ComboBoxItem>().Any(i => StringComparer.Ordinal.Equals(i.Tag, picked)))
	        {
	            var missing = new ComboBoxItem { Content = $"'{picked}'  ·  no longer in this profile", Tag = picked, Opacity = 0.45 };
	            target.Items.Add(missing);
	            target.SelectedItem = missing;
	        }
	        targetPanel.Children.Add(target);
	        panel.Children.Add(targetPanel);
	        var profile = _profile;

	        void Refresh()
	        {
	            var on = screen.SkipWhenOffline;
	            targetPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
	            var to = profile is null ? null : ScreenGraph.OfflineSkipTargetOf(profile, screen);
	            note.Text = on && to is not null
	                ? $"It goes to '{to}' when offline, because the escape route is what it leads to."
	                : "It stops at itself when offline and no escape route is set, because skipping would take the guest somewhere that needs the same connection.";
	            // Red only when skipping is on and no target resolves. The same text is grey when
	            // skipping is off.
	            note.Foreground = on && to is null ? Brushes.IndianRed : Brushes.SlateGray;
	        }

	        // The handlers are attached after IsChecked is set from the screen, so the starting
	        // value does not count as an edit.
	        check.Checked += (_, _) => { screen.SkipWhenOffline = true; Refresh(); MarkEdited(); };
	        check.Unchecked += (_, _) => { screen.SkipWhenOffline = false; Refresh(); MarkEdited(); };
	        // While the window is still loading, selection changes are not counted as edits.
	        target.SelectionChanged += (_, _) => { if (IsLoaded) { screen.OfflineScreenId = SelectedTag(target); Refresh(); MarkEdited(); } };
	        Refresh();
	        return panel;
	    }

	    /// <summary>Says plainly whether a hidden screen will really not be shown.</summary>
	    /// <remarks>
	    /// A hidden screen that leads nowhere is deliberately not skipped at runtime, because
	    /// hiding it would stall the booth. The room has to say so, or hiding a dead-end
	    /// screen looks like it worked while the screen is still there.
	    /// </remarks>
	    private void DescribeSkip(Screen screen, TextBlock note)
	    {
	        var target = ScreenGraph.SkipTargetOf(screen);
	        note.Text = target is null
	            ? "This screen leads nowhere, so the booth will show it anyway. Set \"Moves on by itself\" on the Flow tab first."
	            : $"Nothing is deleted. The booth skips to '{target}'.";
	        // Red only when the screen is hidden and has no skip target. A dead end that is not
	        // hidden shows the same text in grey.
	        note.Foreground = target is null && screen.Hidden ? Brushes.IndianRed : Brushes.Gray;
	    }

	    /// <summary>
	    /// Hides the hotspot, or puts it back, then redraws the screen and the hotspot's panel.
	    /// </summary>
	    private void SetHotspotHidden(Hotspot hotspot, bool hidden)
	    {
	        if (hotspot.Hidden == hidden) return;
	        hotspot.Hidden = hidden;
	        MarkEdited();
	        if (_selectedScreen is { } screen) RenderCanvasForScreen(screen);
	        ShowHotspotProperties(hotspot);
	    }

	    /// <summary>True while <paramref name="action"/> is listed under any keybind.</summary>
	    private bool InEveryScreenKey(BoothAction action)
	    {
	        var profile = _profile;
	        // ReferenceEquals matches this very action object, not another action with equal
	        // settings.
	        return profile is not null && profile.Keybinds.Any(k => k.Actions.Any(a => ReferenceEquals(a, action)));
	    }

	    /// <summary>
	    /// A combo box listing every screen in the profile, presented as "Name (id)" so volunteers
	    /// can choose by name. Empty entry at the top for "none" choices.
	    /// The <paramref name="exceptScreenId"/> greys out a screen in its own list: a screen that was
	    /// chosen its own next step would step onto itself.
	    /// </summary>
	    private ComboBox ScreenPickerCombo(string? selected, string? exceptScreenId = null)
	    {
	        var combo = new ComboBox();
	        combo.Items.Add(new ComboBoxItem { Content = "(none)", Tag = null });
	        if (_profile is not null)
	        {
	            // Second-screen designs are left out, so a guest screen can never be pointed at
	            // one.
	            foreach (var s in _profile.Screens.Where(s => !s.SecondScreen))
	            {
	                var itself = exceptScreenId is not null && StringComparer.Ordinal.Equals(s.Id, exceptScreenId);
	                combo.Items.Add(new ComboBoxItem
	                {
	                    Content = itself ? $"{s.Name} ({s.Id})  ·  this screen" : $"{s.Name} ({s.Id})",
	                    Tag = s.Id,
	                    IsEnabled = !itself,
	                    Opacity = itself ? 0.45 : 1,
	                    ToolTip = itself ? "A screen cannot lead to itself." : null,
	                });
	            }
	            // Ready-made screens are built by the booth from its settings, so they come
	            // after the others, named for what they are.
	            foreach (var readyMade in _profile.PreConfiguredScreens)
	            {
	                combo.Items.Add(new ComboBoxItem
	                {
	                    Content = $"{readyMade.Name} ({readyMade.Id})  ·  ready-made",
	                    Tag = readyMade.Id,
	                    ToolTip = "The booth's own gallery screen, set up under Guest gallery.",
	                });
	            }
	            // While the ready-made gallery is off it is still listed, greyed out, so it can be found.
	            if (!_profile.GuestGallery.Enabled)
	            {
	                combo.Items.Add(new ComboBoxItem
	                {
	                    Content = $"{_profile.GuestGallery.ScreenName} (__gallery)  ·  off",
	                    Tag = "__gallery",
	                    IsEnabled = false,
	                    Opacity = 0.45,
	                    ToolTip = "The ready-made gallery is off. Turn it on under Guest gallery to choose it here.",
	                });
	            }
	        }
	        // Tag strings compare by value, and a null selection matches the "(none)" entry. An id
	        // that is not listed falls back to Items[0], which is always "(none)".
	        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, selected)) ?? combo.Items[0];
	        return combo;
	    }

	    /// <summary>
	    /// Null both when nothing is selected and when "(none)" is selected.
	    /// </summary>
	    private static string? SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

	    /// <summary>The plain word for a way of sending the print, for sentences in the delivery room.</summary>
	    private static string DeliveryWord(string provider) => provider.ToLowerInvariant() switch
	    {
	        "sms" => "Text message",
	        "email" => "Email",
	        "qr" => "QR code",
	        "airdrop" => "AirDrop",
	        _ => provider,
	    };

	    /// <summary>
	    /// The settings for a step that records audio: for a set number of seconds, or until a
	    /// stop step or the end of the visit.
	    /// </summary>
	    private FrameworkElement BuildRecordAudioEditor(BoothAction action)
	    {
	        var panel = new StackPanel();
	        void SetSeconds(BoothAction step, int length) { step.Seconds = length; MarkEdited(); }

	        // Seconds of zero or less means recording runs until a stop step, so the two radio
	        // buttons follow the sign of Seconds.
	        var timed = new RadioButton { Content = "For a set time", IsChecked = action.Seconds > 0, Margin = new Thickness(0, 4, 0, 0) };
	        var untilStop = new RadioButton { Content = "Until a Stop recording audio step, or the visit ends", IsChecked = action.Seconds <= 0, Margin = new Thickness(0, 4, 0, 0) };
	        var row = new StackPanel
	        {
	            Orientation = Orientation.Horizontal,
	            Margin = new Thickness(20, 2, 0, 0),
	            IsEnabled = action.Seconds > 0,
	        };
	        // The box shows 30 while untimed, so switching to timed has a value ready.
	        var seconds = new TextBox { Width = 60, Text = (action.Seconds > 0 ? action.Seconds : 30).ToString(), VerticalAlignment = VerticalAlignment.Center };
	        row.Children.Add(seconds);
	        row.Children.Add(new TextBlock { Text = " seconds", VerticalAlignment = VerticalAlignment.Center });

	        // An existing positive time is kept. Only an untimed step gets 30.
	        timed.Checked += (_, _) => { row.IsEnabled = true; if (action.Seconds <= 0) SetSeconds(action, 30); };
	        untilStop.Checked += (_, _) => { row.IsEnabled = false; SetSeconds(action, 0); };
	        seconds.TextChanged += (_, _) =>
	        {
	            // Typing while "until stop" is ticked must not turn the step back into a timed
	            // one.
	            if (timed.IsChecked != true) return;
	            var value = int.TryParse(seconds.Text.Trim(), out var typed) ? Math.Max(5, typed).ToString() : "";
	            // An empty result leaves Seconds as it is. Equal values are skipped so no
	            // redundant edit is recorded.
	            if (value.Length > 0 && action.Seconds != int.Parse(value)) SetSeconds(action, int.Parse(value));
	        };
	        seconds.LostFocus += (_, _) => { if (timed.IsChecked == true) seconds.Text = action.Seconds.ToString(); };

	        // Both radio buttons share this parent, which WPF uses to group them, so ticking one
	        // unticks the other.
	        panel.Children.Add(timed);
	        panel.Children.Add(row);
	        panel.Children.Add(untilStop);
	        panel.Children.Add(Note("Records from the microphone chosen under Sound and saves audio.wav with the session's photos. Up to 10 minutes. One recording at a time."));
	        return panel;
	    }

	    /// <summary>
	    /// A stack of settings with a title and, in a smaller line, a sentence saying what the
	    /// settings control. Later cards are drawn under a line, so their title is set off from
	    /// the card above instead of running straight into it.
	    /// </summary>
	    private StackPanel Card(string title, string? subtitle = null)
	    {
	        Panel host = _cardHost ?? PropertiesPanel;
	        // Checked before the border is added. The first card in a host gets no top line or
	        // padding.
	        var first = host.Children.Count == 0;
	        var card = new StackPanel();
	        card.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = FlowTextInk, TextWrapping = TextWrapping.Wrap });
	        if (subtitle is not null)
	        {
	            card.Children.Add(new TextBlock { Text = subtitle, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = FlowSecondary, Margin = new Thickness(0, 2, 0, 0) });
	        }
	        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
	        card.Children.Add(body);
	        host.Children.Add(new Border
	        {
	            BorderBrush = FlowDivider,
	            BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
	            Padding = new Thickness(0, first ? 0 : 16, 0, 16),
	            Child = card,
	        });
	        // Returns the body, not the card, so callers' settings land under the title and
	        // subtitle.
	        return body;
	    }

	    /// <summary>
	    /// Which moments of the visit a second-screen design is shown during. With nothing
	    /// ticked the design is the idle screen.
	    /// </summary>
	    private void BuildSecondScreenCue(Screen screen)
	    {
	        var profile = _profile;
	        if (profile is null) return;
	        var card = Card("Shows during", "Shown on the monitor outside the booth while the guest is on any screen ticked here. Leave everything unticked to make this the idle screen, shown whenever nothing else matches.");
	        var status = Note("");

	        CheckBox Cue(string key, string label)
	        {
	            var check = new CheckBox { Content = label, IsChecked = screen.SecondScreenFollows.Contains(key), Margin = new Thickness(0, 4, 0, 0) };
	            check.Checked += (_, _) =>
	            {
	                // The guard keeps the key from being listed twice. Only a real addition counts
	                // as an edit.
	                if (!screen.SecondScreenFollows.Contains(key))
	                {
	                    screen.SecondScreenFollows.Add(key);
	                    MarkEdited();
	                }
	                DescribeCue();
	            };
	            check.Unchecked += (_, _) =>
	            {
	                // Remove returns false when the key was absent, and then no edit is counted.
	                if (screen.SecondScreenFollows.Remove(key)) MarkEdited();
	                DescribeCue();
	            };
	            return check;
	        }

	        void DescribeCue()
	        {
	            var idle = screen.SecondScreenFollows.Count == 0;
	            // Two second-screen designs with nothing ticked both claim idle. The warning
	            // appears on whichever one is being edited.
	            var anotherIdle = idle && profile.Screens.Any(other => other.SecondScreen && !ReferenceEquals(other, screen) && other.SecondScreenFollows.Count == 0);
	            status.Text = !idle
	                ? "Shown while the guest is on any of the ticked moments."
	                : anotherIdle
	                    ? "Another second-screen design is already the idle screen, so only one of them will show."
	                    : "Nothing is ticked, so this is the idle screen.";
	            status.Foreground = anotherIdle ? Brushes.IndianRed : Brushes.Gray;
	        }

	        // This key sits in the same SecondScreenFollows list as the screen ids below.
	        card.Children.Add(Cue("@paying", "While a card is being asked for (any screen)"));
	        card.Children.Add(Label("While the guest is on"));
	        // Second-screen designs are not offered as moments, since those are guest screens
	        // only.
	        foreach (var guestScreen in ScreenGraph.Sections(profile)
	            .Where(s => s.Kind != ScreenSectionKind.SecondScreen)
	            .SelectMany(s => s.Screens))
	        {
	            card.Children.Add(Cue(guestScreen.Id, string.IsNullOrWhiteSpace(guestScreen.Name) ? guestScreen.Id : guestScreen.Name + " (" + guestScreen.Id + ")"));
	        }
	        DescribeCue();
	        card.Children.Add(status);
	        if (!profile.Display.SecondScreenEnabled)
	        {
	            card.Children.Add(Note("The second screen is switched off. Turn on \"Use a second screen\" under Display & Booth."));
	        }
	    }

	    private void ShowScreenProperties(Screen screen)
	    {
	        PropertiesPanel.Children.Clear();
	        HeaderTitle.Text = "Configure: " + (string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name);
	        HeaderSubtitle.Text = DescribeScreenPlace(screen);
	        if (screen.PreConfigured)
	        {
	            ShowPreConfiguredScreen(screen);
	            return;
	        }
	        BuildAddSection(screen);
	        BuildElementList(screen);
	        // A second-screen design gets no Flow tab. Its cards go straight into PropertiesPanel
	        // because _cardHost is null here.
	        if (screen.SecondScreen)
	        {
	            BuildScreenBasics(screen);
	            return;
	        }
	        var screenTab = new StackPanel();
	        var flowTab = new StackPanel();
	        PropertiesPanel.Children.Add(PanelTabs(new (string, UIElement)[] { ("Screen", screenTab), ("Flow", flowTab) }));
	        // Card writes into _cardHost when set, so each Build call here fills its own tab. It
	        // is reset to null so later cards go to PropertiesPanel.
	        _cardHost = screenTab;
	        BuildScreenBasics(screen);
	        _cardHost = flowTab;
	        BuildFlowSection(screen);
	        _cardHost = null;
	    }

	    /// <summary>
	    /// The tab strip of a screen's panel. The selected tab's header reads bold, and the tab is
	    /// remembered for the screen, so a rebuild, or OpenOnFlowTab, opens on it.
	    /// </summary>
	    private TabControl PanelTabs((string Title, UIElement Content)[] tabs)
	    {
	        var screenId = _selectedScreen?.Id ?? "";
	        var control = new TabControl { Margin = new Thickness(0, 4, 0, 0) };
	        foreach (var (title, content) in tabs)
	        {
	            control.Items.Add(new TabItem { Header = new TextBlock { Text = title, FontSize = 13 }, Content = content });
	        }
	        void Restyle()
	        {
	            foreach (TabItem tab in control.Items)
	            {
	                if (tab.Header is TextBlock label)
	                {
	                    label.Foreground = tab.IsSelected ? FlowTextInk : FlowSecondary;
	                    label.FontWeight = tab.IsSelected ? FontWeights.SemiBold : FontWeights.Normal;
	                    System.Windows.Automation.AutomationProperties.SetName(tab, label.Text);
	                }
	            }
	        }
	        control.SelectedIndex = _panelTab.Screen == screenId ? Math.Clamp(_panelTab.Tab, 0, tabs.Length - 1) : 0;
	        Restyle();
	        control.SelectionChanged += (_, e) =>
	        {
	            // Selectors inside a tab raise SelectionChanged too; only the tab strip's own counts.
	            if (e.OriginalSource != control) return;
	            Restyle();
	            _panelTab = (screenId, control.SelectedIndex);
	        };
	        return control;
	    }

	    /// <summary>A screen the booth builds itself: nothing to add or lay out, only where it is set up.</summary>
	    private void ShowPreConfiguredScreen(Screen screen)
	    {
	        // The add tiles and layers from the previously shown screen are cleared here, because
	        // BuildAddSection and BuildElementList are not run for this screen.
	        AddTilesPanel.Children.Clear();
	        LayersPanel.Children.Clear();
	        LayersHeader.Text = "Layers";
	        LayersHint.Text = "";
	        LayersPanel.Children.Add(new TextBlock
	        {
	            Text = "The booth lays this screen out itself.",
	            FontSize = 11.5,
	            TextWrapping = TextWrapping.Wrap,
	            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
	        });
	        var card = Card("Ready-made screen", "The booth builds this one from its settings, so it cannot be drawn on here.");
	        card.Children.Add(Note("Its name, background, photo actions and Done button are set under Guest gallery. Press Preview this screen to see it."));
	        card.Children.Add(Note("To send guests here, point a button or a \"Move on by itself\" on another screen at '" + (string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name) + "'."));
	    }

	    /// <summary>
	    /// One line on where a screen sits: its id, its place in the flow, what is on it, and
	    /// the screens it comes from and leads to.
	    /// </summary>
	    private string DescribeScreenPlace(Screen screen)
	    {
	        if (_profile is null) return "";
	        var parts = new List<string> { screen.Id };
	        var flow = ScreenGraph.Sections(_profile).FirstOrDefault(sec => sec.Kind == ScreenSectionKind.Flow)?.Screens.ToList();
	        // For the third of five flow screens this adds "step 3 of 5".
	        if (flow is not null && flow.Contains(screen))
	            parts.Add($"step {flow.IndexOf(screen) + 1} of {flow.Count}");
	        else if (screen.IsInterruption)
	            parts.Add("interruption");
	        else if (screen.SecondScreen)
	            parts.Add("second screen");
	        else if (!screen.PreConfigured)
	            parts.Add("not in the flow");

	        var shown = PluginGates.Shown(ScreenElements.Of(screen));
	        if (shown.Count > 0)
	        {
	            var buttons = shown.Count(e => e.Kind == ScreenElementKind.Button);
	            // Button kinds are counted, while other kinds are listed once each by lowercased
	            // name, giving for example "2 buttons, text, camera".
	            var others = shown
	                .Where(e => e.Kind != ScreenElementKind.Button)
	                .Select(e => ScreenElements.Describe(e.Kind).Item1.ToLowerInvariant())
	                .Distinct()
	                .ToList();
	            var contents = new List<string>();
	            if (buttons > 0) contents.Add(buttons == 1 ? "1 button" : $"{buttons} buttons");
	            contents.AddRange(others);
	            parts.Add(string.Join(", ", contents));
	        }

	        var links = ScreenGraph.FlowOf(_profile, screen);
	        // At most three screens are named on each side, to keep the header to one line.
	        if (links.From.Count > 0) parts.Add("comes from " + string.Join(", ", links.From.Take(3)));
	        if (links.To.Count > 0) parts.Add("leads to " + string.Join(", ", links.To.Take(3)));
	        return string.Join("  ·  ", parts);
	    }

	    private void FoldScreenSections(Screen screen)
	    {
	        var body = new StackPanel();
	        PropertiesPanel.Children.Add(Fold("This screen and its flow", body, false));
	        _cardHost = body;
	        BuildScreenBasics(screen);
	        BuildFlowSection(screen);
	        _cardHost = null;
	    }

	    /// <summary>The tiles that add a widget to the screen.</summary>
	    private void BuildAddSection(Screen screen)
	    {
	        AddTilesPanel.Children.Clear();
	        AddTilesPanel.Children.Add(BuildAddTile(screen, ScreenElementKind.Button));
	        AddTilesPanel.Children.Add(BuildAddTile(screen, ScreenElementKind.Text));
	        AddTilesPanel.Children.Add(BuildTile(
	            "Session media",
	            "What the guest made, played back: the photo strip, their GIF, boomerang or video clip, or one photo"
	                + (PluginGates.SessionRecording ? ", or the session recording" : "")
	                + ". Pick which on the box's own panel. The box shows it at the shape the booth will.",
	            "▶",
	            ElementColour(ScreenElementKind.AnimationPreview),
	            _profile is not null && !screen.SecondScreen,
	            screen.SecondScreen ? "The second screen shows its design, pictures, words and the camera only." : null,
	            () => AddElement(screen, SessionMedia.DefaultFor(_profile, screen)),
	            "Add the Session media widget"));
	        foreach (var kind in new[]
	        {
	            ScreenElementKind.DesignAsset,
	            ScreenElementKind.LiveView,
	            ScreenElementKind.Countdown,
	            ScreenElementKind.QrCode,
	        })
	        {
	            AddTilesPanel.Children.Add(BuildAddTile(screen, kind));
	        }
	    }

	    private FrameworkElement BuildAddTile(Screen screen, ScreenElementKind kind)
	    {
	        var (name, description) = ScreenElements.Describe(kind);
	        var profile = _profile;
	        // With no profile loaded, the check that does not need one is used instead.
	        var canAdd = profile is not null ? ScreenElements.CanAdd(profile, screen, kind) : ScreenElements.CanAdd(screen, kind);
	        return BuildTile(
	            name,
	            description,
	            TileGlyph(kind),
	            ElementColour(kind),
	            canAdd,
	            _profile is null ? null : ScreenElements.WhyCannotAdd(_profile, screen, kind),
	            () => AddElement(screen, kind),
	            "Add the " + name + " widget");
	    }
}
