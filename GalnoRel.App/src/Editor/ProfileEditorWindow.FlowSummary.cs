/*
 * Builds the profile editor's flow and panel controls: foldable flow sections whose sheets are
 * built on first open, fold cards, panel tab strips, the exit-button switches, the preview's
 * pretend-session inputs and the per-check rule editor. Each small sealed class holds the controls
 * and model objects it acts on, and exposes handlers that are wired to those controls' events.
 * Model edits change the profile first, then call MarkEdited, then re-render or redraw. Pretend
 * inputs instead write the window's _pretend fields and call AfterPretendChanged. Flow sections
 * record their open state by title in _flowOpen, so two sections with the same title open and
 * close together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    // A foldable section that opens in the flow: a header with a chevron and
    // its summary. The sheet that buildSheet fills is built the first time the
    // section opens. When there is a target, the summary names it with "to".
    private void FlowSummary(StackPanel parent, string title,
        Func<(string When, string? Target)> summary, Action<StackPanel>? buildSheet, bool expanded = false)
    {
        // The title is the key into _flowOpen, so the open state lives in the window rather than
        // in this section's controls.
        var key = title;
        var whenText = FlowText_("", 13, FlowSectionInk, false);
        var targetText = FlowText_("", 12.5, FlowSecondary, false);
        // The "to" prefix and the target name sit in one panel, so both are hidden together when
        // the summary has no target.
        var target = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed,
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        target.Children.Add(FlowText_("to ", 12.5, FlowSecondary, false));
        target.Children.Add(targetText);
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(whenText);
        row.Children.Add(target);
        var titleText = FlowText_(title, 12.5, FlowSecondary, true);
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(titleText);
        top.Children.Add(row);
        var chevron = new TextBlock { FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12, Foreground = FlowSecondary, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0) };
        // The title and summary take the remaining width, and the chevron stays at the right edge
        // in an auto-sized column.
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(top);
        Grid.SetColumn(chevron, 1);
        head.Children.Add(chevron);
        var header = new Button { Content = head, Style = FlowHeader, HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 9, 10, 9) };
        UI(header, "Tab", UiRole.Header);

        // Both stay null until the section is first opened. After that the sheet is only shown or
        // collapsed, so buildSheet runs at most once per FlowSummary call.
        Border? sheet = null;
        StackPanel? sheetBody = null;
        // Calls summary() again on every refresh, so the header always shows the model's current
        // state. The first refresh that finds the section open also builds the sheet.
        void Refresh()
        {
            var s = summary();
            whenText.Text = s.When;
            targetText.Text = s.Target ?? "";
            target.Visibility = s.Target == null ? Visibility.Collapsed : Visibility.Visible;
            // The title is dimmed while there is no target and uses the normal text brush once
            // there is one.
            titleText.Foreground = s.Target == null ? FlowSecondary : FlowText;
            bool open = _flowOpen.Contains(key);
            chevron.Text = open ? "\uE70E" : "\uE70D";
            // Precondition: buildSheet must be non-null for any section that can be opened,
            // because it is called with the null-forgiving operator.
            if (open && sheet == null)
            {
                sheetBody = new StackPanel();
                buildSheet!(sheetBody);
                sheet = InCard(sheetBody);
                // The sheet is inserted right after its header instead of being appended, so it
                // appears under its own header even when later sections were added to parent.
                parent.Children.Insert(parent.Children.IndexOf(header) + 1, sheet);
            }
            if (sheet != null) sheet.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // For title "Next", When "after 5 s" and Target "Start", the accessible name is "Next:
            // after 5 s to Start".
            AutomationProperties.SetName(header, title + ": " + s.When + (s.Target == null ? "" : " to " + s.Target));
            AutomationProperties.SetItemStatus(header, open ? "open" : "closed");
        }
        header.Click += (_, __) =>
        {
            // Remove returns false when the key was absent, so this single line toggles the
            // section: open sections close and closed ones open.
            if (!_flowOpen.Remove(key)) _flowOpen.Add(key);
            Refresh();
        };
        // The header must already be in parent before Refresh runs. Otherwise IndexOf would return
        // -1 and an expanded section's sheet would be inserted at the top.
        parent.Children.Add(header);
        // expanded only adds the key and never removes it, so a section already recorded as open
        // stays open even when expanded is false.
        if (expanded) _flowOpen.Add(key);
        Refresh();
    }

    // A card that folds its body open and closed from its header button.
    private sealed class FoldCard
    {
        /// <summary>
        /// Every reference field must be assigned before Refresh is called. Open is the only state,
        /// and Refresh mirrors it onto these controls.
        /// </summary>
        public Border Body = null!;
        public bool Open;
        public TextBlock Chevron = null!;
        public Border Card = null!;
        public Button Button = null!;
        public string Header = "";

        internal void Refresh()
        {
            Body.Visibility = Open ? Visibility.Visible : Visibility.Collapsed;
            Chevron.Text = Open ? "\uE70E" : "\uE70D";
            // The card's border switches to the open brush, so an open card stands out from closed
            // ones.
            Card.BorderBrush = Open ? FlowLineOpen : FlowLine;
            AutomationProperties.SetName(Button, Header);
            AutomationProperties.SetItemStatus(Button, Open ? "open" : "closed");
        }

        /// <summary>
        /// The handler signature lets Toggle be attached directly to the header Button's Click
        /// event.
        /// </summary>
        internal void Toggle(object sender, RoutedEventArgs e)
        {
            Open = !Open;
            Refresh();
        }
    }

    // The tab strip of a screen's panel: the selected tab's header reads
    // bold, and the choice is remembered per screen.
    private sealed class PanelTabs
    {
        public TabControl Tabs = null!;
        public ProfileEditorWindow Editor = null!;
        public string ScreenId = "";

        internal void Restyle()
        {
            // Restyles every tab on each change, so the previously selected header loses its bold
            // and colour.
            foreach (TabItem tab in Tabs.Items)
            {
                // Only TextBlock headers are restyled. Any other header keeps its look and gets an
                // empty accessible name.
                if (tab.Header is TextBlock label)
                {
                    label.Foreground = tab.IsSelected ? FlowText : FlowSecondary;
                    label.FontWeight = tab.IsSelected ? FontWeights.SemiBold : FontWeights.Normal;
                }
                AutomationProperties.SetName(tab, (tab.Header as TextBlock)?.Text ?? "");
            }
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, such as combo
            // boxes. Only the tab control's own changes count here.
            if (e.OriginalSource != Tabs) return;
            Restyle();
            // The choice is stored as a (screen id, index) pair, so the remembered tab belongs to
            // one screen only.
            Editor._panelTab = (ScreenId, Tabs.SelectedIndex);
        }
    }

    // Runs a refresh once the current layout pass has settled.
    private sealed class DeferredRefresh
    {
        public ProfileEditorWindow Editor = null!;
        public Action Refresh = null!;

        internal void OnChanged(object sender, RoutedEventArgs e)
        {
            // Background priority runs after the layout and render work already queued, so Refresh
            // sees the settled state instead of running inside the change event.
            Editor.Dispatcher.BeginInvoke(Refresh, DispatcherPriority.Background);
        }
    }

    // The exit button's switches: shown or invisible on every screen, hidden
    // on this screen, and back to its default place.
    private sealed class ExitButtonControls
    {
        public Screen Screen = null!;
        public ProfileEditorWindow Editor = null!;

        /// <summary>
        /// Four parameterless handlers map onto the two setters. ShowHere and HideHere only flip
        /// this screen's flag.
        /// </summary>
        internal void ShowEverywhere(object sender, RoutedEventArgs e) => SetShownEverywhere(true);

        internal void HideEverywhere(object sender, RoutedEventArgs e) => SetShownEverywhere(false);

        internal void ShowHere(object sender, RoutedEventArgs e) => SetHiddenHere(false);

        internal void HideHere(object sender, RoutedEventArgs e) => SetHiddenHere(true);

        internal void ResetPlace(object sender, RoutedEventArgs e)
        {
            // Clearing the region returns the button to its default place. The canvas is then
            // re-rendered and the button reselected so the selection follows it.
            Screen.ExitButtonRegion = null;
            Editor.MarkEdited();
            Editor.RenderCanvasForScreen(Screen);
            Editor.SelectExitButton(Screen);
        }

        internal void SetShownEverywhere(bool on)
        {
            // Returns early when no profile is loaded or the value is unchanged, so a no-op click
            // marks no edit and shows no status.
            if (Editor._profile == null || Editor._profile.Security.ShowExitButton == on) return;
            // This switch is profile-wide under Security, while SetHiddenHere changes only the
            // current screen's HideExitButton.
            Editor._profile.Security.ShowExitButton = on;
            Editor.MarkEdited();
            Editor.StatusText.Text = on
                ? "Exit button shown on every screen. Press Save to keep it."
                : "Exit button invisible on every screen, still tappable. Press Save to keep it.";
            Editor.RenderCanvasForScreen(Screen);
            Editor.SelectExitButton(Screen);
        }

        internal void SetHiddenHere(bool hide)
        {
            // Same no-op guard as above, so an unchanged value leaves the edited state and the
            // status text alone.
            if (Screen.HideExitButton == hide) return;
            Screen.HideExitButton = hide;
            Editor.MarkEdited();
            Editor.StatusText.Text = hide
                ? "Exit button invisible on this screen, still tappable. Press Save to keep it."
                : "Exit button shown on this screen. Press Save to keep it.";
            Editor.RenderCanvasForScreen(Screen);
            Editor.SelectExitButton(Screen);
        }
    }

    // The "pretend" row: what the preview assumes about the session, so
    // rules can be tried without a real booth.
    private sealed class PretendPanel
    {
        public ProfileEditorWindow Editor = null!;
        public WrapPanel Row = null!;
        public CheckBox Paid = null!;
        public CheckBox Internet = null!;
        public TextBox Time = null!;

        /// <summary>
        /// Puts the label and the control side by side in one field. For label "Photo" the
        /// control's accessible name becomes "Pretend photo".
        /// </summary>
        internal void AddField(string label, FrameworkElement control)
        {
            var field = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 16, 2), VerticalAlignment = VerticalAlignment.Center };
            field.Children.Add(new TextBlock { Text = label, Style = (Style)Editor.FindResource("ToolLabel"), VerticalAlignment = VerticalAlignment.Center });
            AutomationProperties.SetName(control, "Pretend " + label.ToLowerInvariant());
            field.Children.Add(control);
            Row.Children.Add(field);
        }

        /// <summary>
        /// Each option's value is kept in its item's Tag. The current value is preselected with
        /// object.Equals, so nothing is selected when current matches no option.
        /// </summary>
        internal ComboBox Pick<T>(IEnumerable<(T Value, string Label)> options, T current, Action<T> set)
        {
            var combo = new ComboBox { FontSize = 12, Padding = new Thickness(6, 2, 6, 2), MinWidth = 70 };
            foreach (var (value, label) in options)
                combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => object.Equals(i.Tag, current));
            // The handler is attached after the initial selection, so building the combo does not
            // call AfterPretendChanged. The Tag: T pattern keeps null or other-typed tags from
            // reaching set.
            combo.SelectionChanged += (_, __) =>
            {
                if (combo.SelectedItem is ComboBoxItem { Tag: T v })
                {
                    set(v);
                    Editor.AfterPretendChanged();
                }
            };
            return combo;
        }

        /// <summary>
        /// Resolves the capture settings for a session kind against the profile's session. It needs
        /// a loaded profile, because _profile is dereferenced without a check.
        /// </summary>
        internal CaptureModeSettings ModeSettings(SessionKind kind)
            => Editor._profile!.CaptureModes.Resolve(kind, Editor._profile.Session);

        internal void SetPhoto(int v) => Editor._pretendPhoto = v;

        internal void SetKind(SessionKind v) => Editor._pretendKind = v;

        internal void SetMode(BoothMode v) => Editor._pretendMode = v;

        internal void OnPaidChanged(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) IsChecked counts as false.
            Editor._pretendPaid = Paid.IsChecked.GetValueOrDefault();
            Editor.AfterPretendChanged();
        }

        internal void OnInternetChanged(object sender, RoutedEventArgs e)
        {
            Editor._pretendInternet = Internet.IsChecked.GetValueOrDefault();
            Editor.AfterPretendChanged();
        }

        internal void OnTimeChanged(object sender, TextChangedEventArgs e)
        {
            // The trimmed text is always stored. The preview refreshes only when RuleChecker.Time
            // parses it, so text that is not yet a valid time is kept without a refresh.
            Editor._pretendTime = Time.Text.Trim();
            if (RuleChecker.Time(Editor._pretendTime).HasValue)
                Editor.AfterPretendChanged();
        }
    }

    // One saved value the preview pretends, typed or picked.
    private sealed class PretendValueField
    {
        public SessionValueInfo Value = null!;
        public ComboBox Combo = null!;
        public PretendPanel Panel = null!;

        internal void Commit()
        {
            string text = Combo.Text?.Trim() ?? "";
            // Skips no-op commits. With an existing entry it returns when the text is unchanged;
            // without one it returns when the text is empty. For example, no entry and "" returns,
            // while no entry and "red" stores "red" and refreshes.
            if (Panel.Editor._pretendValues.TryGetValue(Value.Name, out var old) ? old == text : text.Length == 0)
                return;
            Panel.Editor._pretendValues[Value.Name] = text;
            Panel.Editor.AfterPretendChanged();
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Commit is queued instead of run here, so it reads Combo.Text after the new selection
            // has been applied to it.
            Panel.Editor.Dispatcher.BeginInvoke(new Action(Commit));
        }

        internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Typed text is committed when focus leaves the combo.
            Commit();
        }
    }

    // Edits one rule: an all/any choice when there are several checks, a
    // card per check, and a link to add another.
    private sealed class RuleEditor
    {
        public ProfileEditorWindow Editor = null!;
        public StackPanel Host = null!;
        public Rule Rule = null!;
        /// <summary>
        /// CanEmpty allows the last check to be removed. When that happens, Emptied is invoked
        /// instead of redrawing.
        /// </summary>
        public bool CanEmpty;
        public Action? Emptied;

        internal void Redraw()
        {
            // Handlers inside the check cards use this, so Host is cleared and rebuilt after the
            // current event finishes rather than in the middle of it.
            Editor.Dispatcher.BeginInvoke(new Action(Draw), DispatcherPriority.Background);
        }

        internal void Draw()
        {
            Host.Children.Clear();
            // The all/any row appears only with two or more checks. With a single check,
            // Rule.Match keeps its value but is not shown.
            if (Rule.Checks.Count > 1)
            {
                var line = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                line.Children.Add(FlowText_("Run when", 12, FlowSectionInk, false, false));
                var combo = new ComboBox { Margin = new Thickness(6, 0, 6, 0), MinWidth = 70 };
                combo.Items.Add(new ComboBoxItem { Content = "all", Tag = RuleMatch.All });
                combo.Items.Add(new ComboBoxItem { Content = "any", Tag = RuleMatch.Any });
                // Any selects index 1, and every other value shows "all". The index is set before
                // the handler is attached, so no edit is marked while drawing.
                combo.SelectedIndex = Rule.Match == RuleMatch.Any ? 1 : 0;
                AutomationProperties.SetName(combo, "All or any");
                combo.SelectionChanged += (_, __) =>
                {
                    if (combo.SelectedItem is ComboBoxItem { Tag: RuleMatch match } && match != Rule.Match)
                    {
                        Rule.Match = match;
                        Editor.MarkEdited();
                    }
                };
                line.Children.Add(combo);
                line.Children.Add(FlowText_("of these are true", 12, FlowSectionInk, false, false));
                Host.Children.Add(line);
            }
            foreach (var check in Rule.Checks.ToList())
                Host.Children.Add(CheckRow(check));
            var add = new Hyperlink(new Run("+ Add a check")) { ToolTip = "Adds another check to this rule" };
            add.Click += AddCheck;
            Host.Children.Add(new TextBlock(add) { FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
        }

        internal void AddCheck(object sender, RoutedEventArgs e)
        {
            // A new check alternates its subject with the last one: Kind after a Mode check,
            // otherwise Mode. An empty rule therefore gets a Mode check first.
            var subject = Rule.Checks.LastOrDefault()?.Subject == CheckSubject.Mode ? CheckSubject.Kind : CheckSubject.Mode;
            Rule.Checks.Add(Editor.NewCheck(subject));
            Editor.MarkEdited();
            Draw();
        }

        internal FrameworkElement CheckRow(RuleCheck check)
        {
            var body = new StackPanel();
            var card = new Border
            {
                Background = FlowSurface, BorderBrush = FlowLine, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 6, 8),
                Margin = new Thickness(0, 0, 0, 6), Child = body
            };
            // The accessible name is set when the card is built. Edits that do not trigger a
            // redraw leave it unchanged.
            AutomationProperties.SetName(card, "Check: " + RuleText.Describe(check, Editor._profile));

            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var subject = SubjectPicker(check);
            subject.SelectionChanged += (_, __) =>
            {
                // Changing the subject resets the check: the op becomes the first one offered for
                // that subject, the value becomes its default, Value2 is cleared, and Name is
                // cleared unless the subject is SavedValue. The row layout depends on the subject,
                // so the editor redraws.
                if (subject.SelectedItem is not ComboBoxItem { Tag: CheckSubject picked } || picked == check.Subject) return;
                check.Subject = picked;
                check.Op = RuleChecker.OpsFor(picked)[0];
                check.Value = RuleText.DefaultValue(picked, Editor._profile);
                check.Value2 = null;
                if (picked != CheckSubject.SavedValue) check.Name = null;
                Editor.MarkEdited();
                Redraw();
            };
            top.Children.Add(subject);
            var remove = new Button
            {
                Content = "✕", Width = 26, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0),
                IsEnabled = CanEmpty || Rule.Checks.Count > 1, ToolTip = "Remove this check"
            };
            AutomationProperties.SetName(remove, "Remove this check");
            remove.Click += (_, __) =>
            {
                Rule.Checks.Remove(check);
                Editor.MarkEdited();
                // Removing the last check hands control to Emptied and skips Draw, so Host is not
                // rebuilt here.
                if (Rule.Checks.Count == 0)
                {
                    Emptied?.Invoke();
                    return;
                }
                Draw();
            };
            Grid.SetColumn(remove, 1);
            top.Children.Add(remove);
            body.Children.Add(top);

            if (check.Subject == CheckSubject.SavedValue)
            {
                // The combo is editable, so names not in the catalog can be typed. Its items list
                // the names the profile's catalog reports, and none are listed when no profile is
                // loaded.
                var names = new ComboBox { IsEditable = true, IsTextSearchEnabled = false, Margin = new Thickness(0, 6, 0, 0), Text = check.Name ?? "" };
                IReadOnlyList<SessionValueInfo> values = Editor._profile != null
                    ? SessionValueCatalog.For(Editor._profile)
                    : Array.Empty<SessionValueInfo>();
                foreach (var value in values)
                    names.Items.Add(value.Name);
                AutomationProperties.SetName(names, "Which saved value");
                names.ToolTip = "The name a \"Save a value\" step, number picker or form question saves under";
                void CommitName()
                {
                    string name = names.Text?.Trim() ?? "";
                    // Names are compared after CleanName, so an edit that cleans to the same name
                    // marks nothing. The stored value is the trimmed text, and an empty name is
                    // stored as null.
                    if (SessionValueCatalog.CleanName(name) == SessionValueCatalog.CleanName(check.Name)) return;
                    check.Name = name.Length == 0 ? null : name;
                    Editor.MarkEdited();
                }
                // TextChanged from the inner text box bubbles up to the combo, so each keystroke
                // commits. Selection commits are deferred until Text reflects the picked item.
                names.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, __) => CommitName()));
                names.SelectionChanged += (_, __) => Editor.Dispatcher.BeginInvoke(new Action(CommitName));
                body.Children.Add(names);
            }

            var compare = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            compare.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var ops = new ComboBox { MinWidth = 96 };
            foreach (var op in RuleChecker.OpsFor(check.Subject))
                ops.Items.Add(new ComboBoxItem { Content = RuleText.OpName(check.Subject, op), Tag = op });
            // Falls back to the first offered op when the check's op is not in the list. The check
            // keeps its own op until the user picks another.
            ops.SelectedItem = ops.Items.OfType<ComboBoxItem>().FirstOrDefault(i => object.Equals(i.Tag, check.Op)) ?? ops.Items[0];
            AutomationProperties.SetName(ops, "Compare");
            ops.SelectionChanged += (_, __) =>
            {
                if (ops.SelectedItem is not ComboBoxItem { Tag: CheckOp op } || op == check.Op) return;
                // Redraws only when the value editors' layout changes: switching to or from an op
                // that needs no value, to or from Between (which adds a second editor), or to or
                // from OneOf. For example, Between to OneOf flips two conditions and redraws.
                bool redraw = RuleText.NeedsNoValue(op) != RuleText.NeedsNoValue(check.Op)
                    || (op == CheckOp.Between) != (check.Op == CheckOp.Between)
                    || (op == CheckOp.OneOf) != (check.Op == CheckOp.OneOf);
                check.Op = op;
                // Between needs an end value when Value2 is blank. Time checks default it to
                // "19:00"; other subjects copy the first value, so the range starts at a single
                // value.
                if (op == CheckOp.Between && string.IsNullOrWhiteSpace(check.Value2))
                    check.Value2 = check.Subject == CheckSubject.Time ? "19:00" : check.Value;
                Editor.MarkEdited();
                if (redraw) Redraw();
            };
            compare.Children.Add(ops);
            if (!RuleText.NeedsNoValue(check.Op))
            {
                var value = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
                value.Children.Add(Editor.ValueEditor(check, false));
                // Between adds a second editor bound to Value2, joined to the first by "and".
                if (check.Op == CheckOp.Between)
                {
                    value.Children.Add(FlowText_("and", 11.5, FlowSecondary, false, false));
                    value.Children.Add(Editor.ValueEditor(check, true));
                }
                // Only time checks get the format hint, which also notes that a Between range may
                // wrap past midnight.
                if (check.Subject == CheckSubject.Time)
                    value.Children.Add(FlowText_("Like 17:00 or 5:00 pm. Between can run past midnight.", 11, FlowSecondary, false, false));
                Grid.SetColumn(value, 1);
                compare.Children.Add(value);
            }
            body.Children.Add(compare);
            return card;
        }
    }
}
