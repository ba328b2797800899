using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    // A section title drawn the way both halves of this window draw theirs:
    // a glyph, then a little bold title text.
    private FrameworkElement FlowHeading(string glyph, string title) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8),
        Children =
        {
            new TextBlock { Text = glyph, FontFamily = Glyphs, FontSize = 13,
                Foreground = FlowMuted, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center },
            FlowText(title, 11.5, FlowSectionInk, bold: true),
        },
    };

    // Text wherever this window puts some, in whichever family it is drawing with now.
    private static TextBlock FlowText(string text, double size, Brush ink, bool bold = false, bool mono = false, bool caps = false) =>
        new()
        {
            Text = caps ? text.ToUpperInvariant() : text, FontSize = size, Foreground = ink,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontFamily = mono ? Mono : (FontFamily)Application.Current.FindResource("Font.Ui"),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        };

    // A little box with the standard card chrome.
    private static Border InCard(UIElement content) => new()
    {
        BorderBrush = FlowDivider, BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(12, 8, 12, 12), Child = content,
    };

    // Rebuild after any edit, so a width hint, a rule, or a kind appears at once.
    private void FollowEdits(UIElement sheet, Action refresh)
    {
        // These are routed handlers on the sheet, so any edit in any control inside it calls
        // refresh. That includes every keystroke in a text box.
        sheet.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => refresh()));
        sheet.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => refresh()));
        sheet.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => refresh()));
        sheet.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => refresh()));
        sheet.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, _) => refresh()));
    }

    // The screen's own keys, edited where the screen is edited.
    private FrameworkElement BuildKeybinds(Screen screen, Action rebuild)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(FlowHeading("\uE765", "KEYS"));
        panel.Children.Add(Note("Only on this screen: a keyboard key, or a physical button wired as one, pressed while this screen is showing. Every key is also listed in Studio under Screens > Keybinds."));
        // Each row holds the Keybind itself, not its position, so Remove still finds it after
        // other keys have gone.
        foreach (var bind in screen.Keybinds.ToList())
            panel.Children.Add(KeybindRow(screen, bind, rebuild));

        var add = new Button
        {
            Content = "+ Add a key", Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0),
        };
        // The button text starts with "+", so assistive tech is given a plain name instead.
        AutomationProperties.SetName(add, "Add a key");
        add.Click += (_, _) =>
        {
            // A new key is tied to the first visible hotspot. With none visible, HotspotId is null
            // and the row shows its own actions editor.
            screen.Keybinds.Add(new Keybind
            {
                HotspotId = screen.Hotspots.FirstOrDefault(h => !h.Hidden)?.Id,
            });
            MarkEdited();
            rebuild();
        };
        panel.Children.Add(add);

        // The keys every screen carries. A screen's own key of the same name wins on its screen.
        // These carry no hotspot, so their actions are edited here with BuildActionsEditor.
        if (_profile is { } profile)
        {
            var every = FlowHeading("", "ON EVERY SCREEN");
            every.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(every);
            panel.Children.Add(Note("These work on every guest screen, but not while a card is being asked for, a keyboard is open, or a screen's own steps run, and not on the screens the booth shows by itself."));
            foreach (var bind in profile.Keybinds.ToList())
            {
                var card = new StackPanel();
                var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
                var remove = new Button
                {
                    Content = "Remove", Padding = new Thickness(8, 2, 8, 2), FontSize = 11,
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                remove.Click += (_, _) => { profile.Keybinds.Remove(bind); MarkEdited(); rebuild(); };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                var box = KeybindUi.CaptureBox(bind, MarkEdited);
                box.HorizontalAlignment = HorizontalAlignment.Left;
                row.Children.Add(box);
                card.Children.Add(row);

                // This note is worked out when the panel is built. It changes only after the next
                // rebuild.
                if (screen.Keybinds.Any(k => Keybind.Matches(k.Key, bind.Key)))
                    card.Children.Add(Note($"This screen's own {bind.Key} key wins here."));

                card.Children.Add(BuildActionsEditor(bind.Actions, screen,
                    $"every-key/{profile.Keybinds.IndexOf(bind)}"));

                panel.Children.Add(new Border
                {
                    BorderBrush = FlowLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), Child = card,
                });
            }
            var addEvery = new Button
            {
                Content = "+ Add a key for every screen", Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0),
            };
            AutomationProperties.SetName(addEvery, "Add a key for every screen");
            addEvery.Click += (_, _) => { profile.Keybinds.Add(new Keybind()); MarkEdited(); rebuild(); };
            panel.Children.Add(addEvery);
        }
        return panel;
    }

    // One key and what it does on this screen: its key, then its actions.
    private FrameworkElement KeybindRow(Screen screen, Keybind bind, Action rebuild)
    {
        var card = new StackPanel();
        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
        var remove = new Button
        {
            Content = "Remove", Padding = new Thickness(8, 2, 8, 2), FontSize = 11,
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        remove.Click += (_, _) => { screen.Keybinds.Remove(bind); MarkEdited(); rebuild(); };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        row.Children.Add(KeybindUi.CaptureBox(bind, MarkEdited));
        // Changing what the key does can add or drop the actions editor, so the whole panel is
        // rebuilt.
        var doesBox = KeybindUi.WhatItDoes(screen, bind, () => { MarkEdited(); rebuild(); });
        row.Children.Add(doesBox);
        card.Children.Add(row);

        // A key bound to no hotspot carries its own steps.
        if (string.IsNullOrWhiteSpace(bind.HotspotId))
            card.Children.Add(BuildActionsEditor(bind.Actions, screen, $"key/{bind.Key}"));

        return new Border
        {
            BorderBrush = FlowLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), Child = card,
        };
    }

    // The facts for a session, or null when nothing is being pretended. A time is in the
    // facts because what is true at half past nine is a different question from what is true
    // at six past twelve.
    private RuleFacts? PretendFacts()
    {
        if (!_pretendOn) return null;
        // A time that is empty or will not parse falls back to 20:00, on today's date.
        var at = RuleChecker.Time(_pretendTime) ?? new TimeSpan(20, 0, 0);
        // The photos already taken is one less than the pretended photo number, floored at 0.
        // Photo 3 means 2 taken.
        return new RuleFacts
        {
            PhotoNumber = _pretendPhoto,
            PhotosTaken = Math.Max(0, _pretendPhoto - 1),
            Kind = _pretendKind,
            Mode = _pretendMode,
            Paid = _pretendPaid,
            InternetUp = _pretendInternet,
            Now = DateTime.Today.Add(at),
            ValueOf = key => _pretendValues.TryGetValue(key, out var v) && v.Length > 0 ? v : null,
            // A machine you pretend is a machine with everything available.
            PrinterReady = true,
            GuestNumberToday = 1,
        };
    }

    private void PretendToggle_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate state counts as off.
        _pretendOn = PretendToggle.IsChecked == true;
        // The bar is rebuilt before things are rejudged, so its boxes match the new on or off
        // state.
        BuildPretendBar();
        AfterPretendChanged();
    }

    // The bar at the top of the sheet, full of boxes for the profile you are editing.
    private void BuildPretendBar()
    {
        PretendBar.Visibility = _pretendOn ? Visibility.Visible : Visibility.Collapsed;
        // The preview-as picker is locked while pretending, since both decide what the preview
        // shows.
        PreviewAsCombo.IsEnabled = !_pretendOn;
        // The old bar is dropped when pretending is off or no profile is open, so no boxes from an
        // earlier profile stay behind.
        if (!_pretendOn || _profile is null) { PretendBar.Child = null; return; }

        var bar = new WrapPanel();
        AutomationProperties.SetName(bar, "Pretend");
        // One labelled box in the bar.
        void AddPretend(string label, FrameworkElement control)
        {
            var field = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 16, 2), VerticalAlignment = VerticalAlignment.Center };
            field.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("ToolLabel"), VerticalAlignment = VerticalAlignment.Center });
            AutomationProperties.SetName(control, "Pretend " + label.ToLowerInvariant());
            field.Children.Add(control);
            bar.Children.Add(field);
        }
        // A pick list of the choices, starting on the current one; a pick is kept and rejudged.
        ComboBox Options<T>(IEnumerable<(T Value, string Label)> options, T current, Action<T> set)
        {
            var combo = new ComboBox { FontSize = 12, Padding = new Thickness(6, 2, 6, 2), MinWidth = 70 };
            foreach (var (value, label) in options)
                combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, current));
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem { Tag: T v }) { set(v); AfterPretendChanged(); }
            };
            return combo;
        }
        var profile = _profile;
        CaptureModeSettings Settings(SessionKind kind) => profile.CaptureModes.Resolve(kind, profile.Session);
        bar.Children.Add(new TextBlock
        {
            Text = "PRETEND", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = FlowSectionInk,
        });

        // Caps at the profile's own count, so a pretend night is one the operator
        // could actually book, and so a long strip does not open a long list.
        var photoMax = Math.Max(1, (from c in CaptureModes.AllKinds.Select(Settings)
                                        where c.Enabled select c.FrameCount).DefaultIfEmpty(_profile.Session.PhotoCount).Max());
        AddPretend("Photo", Options(
            Enumerable.Range(1, Math.Min(photoMax, 12)).Select(n => (n, n.ToString(CultureInfo.InvariantCulture))),
            Math.Min(_pretendPhoto, photoMax), n => _pretendPhoto = n));
        AddPretend("Session", Options(
            CaptureModes.AllKinds.Select(k => (k, RuleText.KindName(k))), _pretendKind, k => _pretendKind = k));
        AddPretend("Tonight", Options(
            new[] { (BoothMode.PrintAndDigital, "printing"), (BoothMode.DigitalOnly, "digital-only") },
            _pretendMode, m => _pretendMode = m));
        var paid = new CheckBox { Content = "Paid", IsChecked = _pretendPaid, VerticalAlignment = VerticalAlignment.Center };
        // Click fires only on the user's action, so setting IsChecked in the initializer does not
        // rejudge anything.
        paid.Click += (_, _) => { _pretendPaid = paid.IsChecked == true; AfterPretendChanged(); };
        AutomationProperties.SetName(paid, "Pretend paid");
        bar.Children.Add(new Border { Margin = new Thickness(0, 2, 16, 2), Child = paid });
        var internet = new CheckBox { Content = "Internet up", IsChecked = _pretendInternet, VerticalAlignment = VerticalAlignment.Center };
        internet.Click += (_, _) => { _pretendInternet = internet.IsChecked == true; AfterPretendChanged(); };
        AutomationProperties.SetName(internet, "Pretend internet up");
        bar.Children.Add(new Border { Margin = new Thickness(0, 2, 16, 2), Child = internet });

        // hh:mm, free text.
        var timeBox = new TextBox { Text = _pretendTime, Width = 64, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
        // The raw text is stored on every keystroke. It is only parsed when the facts are built.
        timeBox.TextChanged += (_, _) => { _pretendTime = timeBox.Text; AfterPretendChanged(); };
        AddPretend("Time", timeBox);

        // One per value the profile can ask about on a screen.
        foreach (var value in SessionValueCatalog.For(_profile))
        {
            // Text search is off so a typed value is not completed into a known one.
            var combo = new ComboBox { IsEditable = true, IsTextSearchEnabled = false, FontSize = 12,
                MinWidth = 80, Padding = new Thickness(6, 2, 6, 2) };
            combo.Items.Add("");
            foreach (var k in value.KnownValues) combo.Items.Add(k);
            combo.Text = _pretendValues.TryGetValue(value.Name, out var t) ? t : "";
            // The empty item and an empty text both reach ValueOf as null, because it returns a
            // value only when it has characters.
            combo.SelectionChanged += (_, _) => { _pretendValues[value.Name] = combo.SelectedItem as string ?? combo.Text; AfterPretendChanged(); };
            // Text typed without picking a known item is stored when focus leaves the box.
            combo.LostKeyboardFocus += (_, _) => { _pretendValues[value.Name] = combo.Text; AfterPretendChanged(); };
            AddPretend(value.Name, combo);
        }
        PretendBar.Child = bar;
    }

    // Every thing on screen that is judged, judged again, against what you pretended.
    private void AfterPretendChanged()
    {
        var screen = _selectedScreen;
        if (screen is null) return;
        ApplyPreviewAs(screen);
        // The properties panel is redrawn for whatever is selected: a hotspot first, and the
        // screen only when no box is selected.
        var hotspot = _selectedHotspot;
        if (hotspot is not null) ShowHotspotProperties(hotspot);
        else if (_selectedBox is null) ShowScreenProperties(screen);
    }

    // Would this action run, under what is being pretended, with everything before it having run too.
    // No pretending changes nothing.
    private bool PretendRuns(List<BoothAction> list, int index)
    {
        var facts = PretendFacts();
        // An index outside the list counts as running, the same as when nothing is pretended.
        if (facts is null || index < 0 || index >= list.Count) return true;
        var walk = new BranchWalk();
        // Every earlier action goes through the walk first, so the walk knows which enclosing legs
        // are open. The action then runs only if the walk admits it and its own When holds.
        for (var i = 0; i < index; i++) walk.Admit(list[i], r => RuleChecker.Holds(r, facts));
        return walk.Admit(list[index], r => RuleChecker.Holds(r, facts))
            && RuleChecker.Holds(list[index].When, facts);
    }

    // Which leg of the branch at this If would run under what is being pretended, by index;
    // -1 when none would or the If heads no branch; null when nothing is pretended.
    private int? PretendBranch(List<BoothAction> list, int start)
    {
        var facts = PretendFacts();
        if (facts is null) return null;
        var walk = new BranchWalk();
        for (var i = 0; i < start; i++) walk.Admit(list[i], r => RuleChecker.Holds(r, facts));
        // If this If sits inside a leg that would not run, none of its legs runs either, so -1 is
        // returned before its own checks are looked at.
        if (!walk.Running || StepBlocks.BlockAt(list, start) is not { } block) return -1;
        // Legs are tried in order and the first one that holds wins; an Otherwise always holds.
        // The value returned is the leg's position in the block, not its index in the list.
        for (var i = 0; i < block.Heads.Count; i++)
        {
            var leg = list[block.Heads[i]];
            if (leg.Type == ActionType.Otherwise || RuleChecker.Holds(leg.When, facts)) return i;
        }
        return -1;
    }

    // Whether a screen would show a given element during a session.
    private bool PretendShows(Screen screen, string key, RuleFacts facts) =>
        ScreenConditions.Applies(ScreenConditions.Of(screen, key), facts.Kind, facts.Mode, false, RecordingState.None)
        && (!screen.ElementRules.TryGetValue(key, out var rule) || RuleChecker.Holds(rule, facts));

    // The whole rule, every check of it, with buttons to add a check or remove the rule.
    private FrameworkElement BuildRuleEditor(Rule rule, bool canEmpty, Action emptied)
    {
        var host = new StackPanel();
        AutomationProperties.SetName(host, "Rule");
        // The words of a link-like button, and the button itself.
        TextBlock LinkText(string text) => FlowText(text, 12, FlowAccentInk);
        System.Windows.Controls.Button Button(UIElement content, string name, RoutedEventHandler click)
        {
            var button = new System.Windows.Controls.Button { Content = content, Style = (Style)FlowStyles["Flow.RowButton"], Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 8, 0) };
            AutomationProperties.SetName(button, name);
            button.Click += click;
            return button;
        }
        void Redraw()
        {
            host.Children.Clear();
            // The row with no check and index -1 is the rule's own row, above its checks.
            host.Children.Add(RuleRow(rule, null, -1, Redraw));
            for (var i = 0; i < rule.Checks.Count; i++)
                host.Children.Add(RuleRow(rule, rule.Checks[i], i, Redraw));
            host.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0),
                Children =
                {
                    Button(LinkText("+ Add a check"), "Add a check", (_, _) => { rule.Checks.Add(NewCheck(rule.Checks.LastOrDefault()?.Subject ?? CheckSubject.SessionKind)); Redraw(); }),
                    Button(LinkText("Remove the rule"), "Remove the rule", (_, _) => { if (canEmpty) emptied(); }),
                },
            });
        }
        Redraw();
        return host;
    }

    // One row of the rule editor. Without a check it is the rule's own row: the all/any choice,
    // which only means something with two checks or more. With one it is that check's card:
    // what it looks at, how it compares, and the value.
    private FrameworkElement RuleRow(Rule rule, RuleCheck? check, int index, Action redraw)
    {
        if (check is null)
        {
            var line = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            if (rule.Checks.Count < 2) return line;
            line.Children.Add(FlowText("Run when", 12, FlowSectionInk));
            var all = new ComboBox { Margin = new Thickness(6, 0, 6, 0), MinWidth = 70 };
            all.Items.Add(new ComboBoxItem { Content = "all", Tag = RuleMatch.All });
            all.Items.Add(new ComboBoxItem { Content = "any", Tag = RuleMatch.Any });
            all.SelectedIndex = rule.Match == RuleMatch.Any ? 1 : 0;
            AutomationProperties.SetName(all, "All or any");
            all.SelectionChanged += (_, _) =>
            {
                if (all.SelectedItem is ComboBoxItem { Tag: RuleMatch match } && match != rule.Match)
                {
                    rule.Match = match;
                    MarkEdited();
                }
            };
            line.Children.Add(all);
            line.Children.Add(FlowText("of these are true", 12, FlowSectionInk));
            return line;
        }

        var body = new StackPanel();
        var card = new Border
        {
            Background = FlowSurface, BorderBrush = FlowLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 6, 8),
            Margin = new Thickness(0, 0, 0, 6), Child = body,
        };
        AutomationProperties.SetName(card, $"Check {index + 1}: " + RuleText.Describe(check, _profile));

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var subject = SubjectPicker(check);
        subject.SelectionChanged += (_, _) =>
        {
            if (subject.SelectedItem is not ComboBoxItem { Tag: CheckSubject picked } || picked == check.Subject) return;
            // The old comparison and value may not fit the new subject, so both start over.
            check.Subject = picked;
            check.Op = RuleChecker.OpsFor(picked)[0];
            check.Value = RuleText.DefaultValue(picked, _profile);
            check.Value2 = null;
            // Only a saved-value check keeps a name.
            if (picked != CheckSubject.Value) check.Name = null;
            MarkEdited();
            Dispatcher.BeginInvoke(redraw, DispatcherPriority.Background);
        };
        top.Children.Add(subject);
        // The last check goes with the whole rule, under "Remove the rule".
        var remove = new System.Windows.Controls.Button
        {
            Content = "✕", Width = 26, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0),
            IsEnabled = rule.Checks.Count > 1, ToolTip = "Remove this check",
        };
        AutomationProperties.SetName(remove, "Remove this check");
        remove.Click += (_, _) => { rule.Checks.Remove(check); MarkEdited(); redraw(); };
        Grid.SetColumn(remove, 1);
        top.Children.Add(remove);
        body.Children.Add(top);

        if (check.Subject == CheckSubject.Value)
        {
            var names = new ComboBox { IsEditable = true, IsTextSearchEnabled = false, Margin = new Thickness(0, 6, 0, 0), Text = check.Name ?? "" };
            foreach (var value in ValueCatalog()) names.Items.Add(value.Name);
            AutomationProperties.SetName(names, "Which saved value");
            names.ToolTip = "The name a \"Save a value\" step, number picker or form question saves under";
            void CommitName()
            {
                var name = names.Text?.Trim() ?? "";
                if (SessionValueCatalog.CleanName(name) == SessionValueCatalog.CleanName(check.Name)) return;
                check.Name = name.Length == 0 ? null : name;
                MarkEdited();
            }
            names.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => CommitName()));
            // The box still holds the old text while SelectionChanged runs.
            names.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(CommitName));
            body.Children.Add(names);
        }

        var compare = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        compare.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var ops = new ComboBox { MinWidth = 96 };
        foreach (var op in RuleChecker.OpsFor(check.Subject))
            ops.Items.Add(new ComboBoxItem { Content = RuleText.OpName(check.Subject, op), Tag = op });
        ops.SelectedItem = ops.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, check.Op)) ?? ops.Items[0];
        AutomationProperties.SetName(ops, "Compare");
        ops.SelectionChanged += (_, _) =>
        {
            if (ops.SelectedItem is not ComboBoxItem { Tag: CheckOp op } || op == check.Op) return;
            // Redrawn only when the value area changes shape, so the controls otherwise keep focus.
            var reshape = RuleText.NeedsNoValue(op) != RuleText.NeedsNoValue(check.Op)
                || (op == CheckOp.Between) != (check.Op == CheckOp.Between)
                || (op == CheckOp.IsOneOf) != (check.Op == CheckOp.IsOneOf);
            check.Op = op;
            if (op == CheckOp.Between && string.IsNullOrWhiteSpace(check.Value2))
                check.Value2 = check.Subject == CheckSubject.TimeOfDay ? "19:00" : check.Value;
            MarkEdited();
            if (reshape) Dispatcher.BeginInvoke(redraw, DispatcherPriority.Background);
        };
        compare.Children.Add(ops);
        if (!RuleText.NeedsNoValue(check.Op))
        {
            var value = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            value.Children.Add(ValueEditor(check, false));
            if (check.Op == CheckOp.Between)
            {
                value.Children.Add(FlowText("and", 11.5, FlowSecondary));
                value.Children.Add(ValueEditor(check, true));
            }
            if (check.Subject == CheckSubject.TimeOfDay)
                value.Children.Add(FlowText("Like 17:00 or 5:00 pm. Between can run past midnight.", 11, FlowSecondary));
            Grid.SetColumn(value, 1);
            compare.Children.Add(value);
        }
        body.Children.Add(compare);
        return card;
    }

    // A new check on the subject, with its first comparison and its default value.
    private RuleCheck NewCheck(CheckSubject subject) => new()
    {
        Subject = subject,
        Op = RuleChecker.OpsFor(subject)[0],
        Value = RuleText.DefaultValue(subject, _profile),
    };

    // A new rule with one check in it: on the photo number for an every-photo rule,
    // otherwise on the project type.
    private Rule NewRule(bool eachPhoto) => new()
    {
        Checks =
        {
            eachPhoto ? NewCheck(CheckSubject.PhotoNumber)
                : new RuleCheck { Subject = CheckSubject.SessionKind, Op = CheckOp.Is, Value = "Gif" },
        },
    };

    // The subject's picker for one check, grouped under headings.
    private static ComboBox SubjectPicker(RuleCheck check)
    {
        var box = new ComboBox { MinWidth = 120 };
        AutomationProperties.SetName(box, "What to check");
        string? heading = null;
        foreach (var subject in Enum.GetValues<CheckSubject>())
        {
            // Subjects in the Recording group are left out unless PluginGates.SessionRecording is
            // on, and Recording itself is always left out. The exception is the subject this check
            // already has, so an existing check still shows what it tests.
            if (subject != check.Subject && (subject == CheckSubject.Recording ||
                RuleText.GroupOf(subject) == "Recording" && !PluginGates.SessionRecording)) continue;
            // A heading is added whenever the group changes from the last subject. Subjects of one
            // group therefore need to sit together in the enum, or their group gets a second
            // heading.
            if (RuleText.GroupOf(subject) is var group && group != heading)
            {
                heading = group;
                // Headings are disabled and unfocusable so they cannot be picked. Opacity 1 stops
                // them drawing greyed out.
                box.Items.Add(new ComboBoxItem
                {
                    Content = new TextBlock { Text = group.ToUpperInvariant(), FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold, Foreground = FlowMuted },
                    IsEnabled = false, Focusable = false, Opacity = 1,
                    Padding = new Thickness(6, 4, 6, 2),
                });
            }
            box.Items.Add(new ComboBoxItem { Content = RuleText.SubjectName(subject), Tag = subject,
                Padding = new Thickness(16, 3, 6, 3) });
        }
        // Only subject items carry a Tag, so a heading never matches here. If no item matches,
        // nothing is selected.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, check.Subject));
        return box;
    }
}
