using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow
{
    /// <summary>
    /// The widget for a check's comparison value. An "is any of" check
    /// gets a checklist of the profile's choices, any other check with
    /// choices gets a combobox of them, and the rest get a plain text
    /// box. An existing value that is no longer a choice stays
    /// selectable, so opening a rule never silently drops it.
    /// </summary>
    private FrameworkElement ValueEditor(RuleCheck check, bool second)
    {
        var current = second ? check.Value2 ?? "" : check.Value;
        var choices = RuleText.Choices(check.Subject, _profile);
        // The checklist is used only when the subject has choices. An "is any of" check without
        // choices gets the plain text box, and the list is typed there. The checklist always edits
        // Value, never Value2.
        if (choices != null && choices.Count > 0 && check.Op == CheckOp.IsOneOf)
        {
            // The stored value is a comma list. Entries are trimmed, blanks are dropped, and
            // matching ignores case.
            var picked = check.Value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var holder = new WrapPanel();
            AutomationProperties.SetName(holder, "Values");
            foreach (var (value, name) in choices)
            {
                var box = new CheckBox
                {
                    Content = name,
                    IsChecked = picked.Contains(value),
                    Margin = new Thickness(0, 2, 10, 2),
                };
                box.Checked += (_, _) => Recalculate();
                box.Unchecked += (_, _) => Recalculate();
                holder.Children.Add(box);

                void Recalculate()
                {
                    if (box.IsChecked == true) picked.Add(value);
                    else picked.Remove(value);
                    // The value is rebuilt in the order the choices are listed, not the order of
                    // clicks. With choices A, B, C, ticking C and then A stores "A, C".
                    check.Value = string.Join(", ", choices.Select(c => c.Item1).Where(picked.Contains));
                    // The model still takes the value while loading. Only the edit mark is held
                    // back; the panel's own follower redraws what the value changed.
                    if (!IsLoaded) return;
                    MarkEdited();
                }
            }
            return holder;
        }
        if (choices != null && choices.Count > 0)
        {
            var combo = new ComboBox();
            AutomationProperties.SetName(combo, second ? "Second value" : "Value");
            foreach (var (value, name) in choices)
                combo.Items.Add(new ComboBoxItem { Content = name, Tag = value });
            // The match is an exact, case-sensitive comparison on the stored value, not on the
            // shown name.
            var selected = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == current);
            // An empty value leaves nothing selected. A non-empty value that matches no choice
            // gets its own item, so it stays selected.
            if (selected == null && current.Length > 0)
            {
                selected = new ComboBoxItem { Content = current + " (not in this profile)", Tag = current };
                combo.Items.Add(selected);
            }
            // The selection is set before the handler is attached, so drawing the editor writes
            // nothing back and marks nothing edited.
            combo.SelectedItem = selected;
            combo.SelectionChanged += (_, _) =>
            {
                // A cleared selection leaves the stored value as it was.
                if (combo.SelectedItem is not ComboBoxItem item) return;
                var value = (string)item.Tag;
                if (second) check.Value2 = value;
                else check.Value = value;
                if (!IsLoaded) return;
                MarkEdited();
            };
            return combo;
        }
        // The text is set before TextChanged is attached, so building the box does not count as an
        // edit.
        var text = new TextBox { Text = current };
        AutomationProperties.SetName(text, second ? "Second value" : "Value");
        text.TextChanged += (_, _) =>
        {
            if (second) check.Value2 = text.Text;
            else check.Value = text.Text;
            if (!IsLoaded) return;
            MarkEdited();
        };
        return text;
    }

    /// <summary>
    /// One warning at the foot of the rail, with a button that
    /// disregards the warning or brings it back.
    /// </summary>
    private FrameworkElement FlowWarningRow(Screen screen, ScreenWarning warning, Action rebuild)
    {
        // The state is read once, when the row is built. The button acts on that state, so the
        // rebuild after a click is what shows the new one.
        var disregarded = ScreenWarnings.IsDisregarded(screen, warning.Key);
        var grid = new DockPanel();
        var button = new Button
        {
            Content = disregarded ? "Restore" : "Disregard",
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = disregarded ? "Show this warning again, here and before the booth opens" : "Hide this warning, here and before the booth opens",
        };
        AutomationProperties.SetName(button, disregarded ? "Restore" : "Disregard");
        button.Click += (_, _) =>
        {
            if (disregarded)
                ScreenWarnings.Restore(screen, warning.Key);
            else
                ScreenWarnings.Disregard(screen, warning.Key);
            // Disregarding or restoring counts as an edit, like any other change.
            MarkEdited();
            rebuild();
        };
        DockPanel.SetDock(button, Dock.Right);
        grid.Children.Add(button);
        // A disregarded warning stays listed, dimmed and prefixed, so it can be restored.
        grid.Children.Add(SettingLinks.Fill(
            FlowText("", 12, disregarded ? FlowSecondary : OrderWarningInk, false, false),
            disregarded ? "Disregarded: " + warning.Text : warning.Text,
            SettingLinks.NavigatorFor(this)));

        return new Border
        {
            Background = disregarded ? Brushes.Transparent : OrderWarningFill,
            BorderBrush = disregarded ? FlowLine : OrderWarningEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 8, 8),
            Margin = new Thickness(0, 6, 0, 0),
            Child = grid,
        };
    }

    /// <summary>
    /// The "Only if" rule under a step's own header: a link when the
    /// step has no rule, the rule editor with a remove link when it has.
    /// </summary>
    private FrameworkElement BuildOnlyIfRow(BoothAction action, Action rebuild)
    {
        if (action.When == null)
        {
            var link = new Hyperlink(new Run("Only if…"))
            {
                ToolTip = "Runs this step only when a check is true, like the photo number, the session kind, a saved value or the time.",
            };
            link.Click += (_, _) =>
            {
                // A fresh rule starts closed. The rebuild shows it folded under the step.
                action.When = NewRule(action.EachPhoto);
                MarkEdited();
                rebuild();
            };
            var tb = new TextBlock(link) { FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };
            AutomationProperties.SetName(tb, "Only if");
            return tb;
        }

        var row = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        AutomationProperties.SetName(row, "Only if");
        row.Children.Add(FlowText("ONLY IF", 11, FlowSectionInk, true, false));
        var note = FlowText("Skipped when this is not true. The next step still runs.",
            11.5, FlowSecondary, false, false);
        note.Margin = new Thickness(0, 0, 0, 6);
        row.Children.Add(note);
        row.Children.Add(BuildRuleEditor(action.When, true, () =>
        {
            // Keeps this rule's editor open after the rebuild.
            _flowOpen.Add(action.When);
            rebuild();
        }));
        var remove = new Hyperlink(new Run("Remove the rule")) { ToolTip = "Runs this step every time" };
        remove.Click += (_, _) =>
        {
            action.When = null;
            _flowOpen.Remove(action);
            MarkEdited();
            rebuild();
        };
        row.Children.Add(new TextBlock(remove) { FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
        return row;
    }

    /// <summary>
    /// Steps [from, to) on the rail, an If drawn as one box. Marker rows
    /// are not drawn.
    /// </summary>
    private void AddSteps(
        Panel rail,
        Screen screen,
        List<BoothAction> list,
        int from,
        int to,
        Action rebuild,
        int lo,
        int hi,
        List<Action> refreshers)
    {
        for (var i = from; i < to; i++)
        {
            var type = list[i].Type;
            // Only an If that heads a block is drawn as one box. An If with no block falls through
            // and is drawn as an ordinary card.
            if (type == ActionType.If)
            {
                var block = StepBlocks.BlockAt(list, i);
                if (block != null)
                {
                    rail.Children.Add(FlowIfBlock(screen, list, i, rebuild, lo, hi, refreshers));
                    // Jump to the block's end, capped at to - 1 so the walk never leaves this
                    // range; the loop's own increment then moves on past it.
                    i = Math.Min(block.End, to - 1);
                    continue;
                }
            }
            // Marker rows only give a block its shape and have no card.
            if (StepBlocks.IsMarker(type)) continue;
            rail.Children.Add(FlowStepCard(screen, list, i, rebuild, lo, hi, refreshers));
        }
    }

    /// <summary>
    /// The add bar under a group of steps: a wide "+ Add step" button
    /// beside a narrow "+ If / Otherwise" button. The If button adds a
    /// fresh two-way block (a check plus an Otherwise) in this same
    /// group.
    /// </summary>
    private FrameworkElement FlowAddRow(string stepText, List<BoothAction> list, Action rebuild,
        Func<int> insertAt, Func<BoothAction> createStep, bool eachPhoto, Thickness margin)
    {
        var row = new Grid { Margin = margin };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(FlowAddButton(stepText, list, rebuild, insertAt, createStep, new Thickness(0)));

        var ifButton = new Button
        {
            Style = (Style)FlowStyles["Flow.AddButton"],
            Content = FlowText("+ If / Otherwise", 12, FlowSecondary, false, false),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 0, 12, 0),
            ToolTip = "Steps that run only when a check is true, and others for when it is not",
        };
        AutomationProperties.SetName(ifButton, "+ If / Otherwise");
        ifButton.Click += (_, _) =>
        {
            var block = StepBlocks.NewBlock(NewRule(eachPhoto), eachPhoto);
            // InsertRange throws outside 0..Count. Clamping sends an out-of-range position to the
            // nearest end, so Count + 2 appends.
            list.InsertRange(Math.Clamp(insertAt(), 0, list.Count), block);
            _flowOpen.Add(block[0]); // start on the test
            MarkEdited();
            rebuild();
        };
        Grid.SetColumn(ifButton, 1);
        row.Children.Add(ifButton);
        return row;
    }

    /// <summary>
    /// A wide "+ Add step" button: the new step goes in where insertAt says at the time of the
    /// click, and opens so its settings show straight away.
    /// </summary>
    private FrameworkElement FlowAddButton(string text, List<BoothAction> list, Action rebuild,
        Func<int> insertAt, Func<BoothAction> createStep, Thickness margin)
    {
        var button = new Button
        {
            Style = (Style)FlowStyles["Flow.AddButton"],
            Content = FlowText(text, 12, FlowSecondary),
            Margin = margin,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 0, 12, 0),
        };
        AutomationProperties.SetName(button, text.TrimStart('+', ' '));
        button.Click += (_, _) =>
        {
            var step = createStep();
            list.Insert(Math.Clamp(insertAt(), 0, list.Count), step);
            _flowOpen.Add(step);
            MarkEdited();
            rebuild();
        };
        return button;
    }

    /// <summary>
    /// One step on the rail: a header row with its kind, what it does and its rule, that opens
    /// to the step's own settings. The settings are built the first time the card opens, and
    /// the header is redrawn through refreshers after every edit.
    /// </summary>
    private FrameworkElement FlowStepCard(Screen screen, List<BoothAction> list, int index, Action rebuild,
        int lo, int hi, List<Action> refreshers)
    {
        var action = list[index];
        var name = FlowText("", 13, FlowTextInk, bold: true);
        var detail = FlowText("", 11.5, FlowSecondary);
        var chipText = FlowText("", 11, FlowChipInk);
        var chip = new Border
        {
            Background = FlowChipGround, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Child = chipText,
        };
        var words = new StackPanel { Margin = new Thickness(8, 0, 8, 0), Children = { name, detail, chip } };
        var icon = ActionGroupIcon(action.Type);
        var chevron = new TextBlock
        {
            FontFamily = Glyphs, FontSize = 10, Foreground = FlowMuted, VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(words, 1);
        Grid.SetColumn(chevron, 2);
        row.Children.Add(icon);
        row.Children.Add(words);
        row.Children.Add(chevron);
        var header = new Button
        {
            Style = (Style)FlowStyles["Flow.RowButton"],
            Content = row,
            Padding = new Thickness(10, 8, 10, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var stack = new StackPanel { Children = { header } };
        var card = new Border
        {
            Background = FlowSurface, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 6), Child = stack,
        };
        Border? sheet = null;

        void Refresh()
        {
            name.Text = ActionCatalog.NameOf(action.Type);
            detail.Text = _profile is null ? "" : ActionSummary.Detail(action, _profile, screen);
            chip.Visibility = action.When is null ? Visibility.Collapsed : Visibility.Visible;
            chipText.Text = action.When is null ? "" : "only if: " + RuleText.Short(action.When, _profile);
            chip.ToolTip = action.When is null ? null : "Only if " + RuleText.Describe(action.When, _profile);
            var open = _flowOpen.Contains(action);
            chevron.Text = open ? "\uE70E" : "\uE70D";
            card.BorderBrush = open ? FlowLineOpen : FlowLine;
            // Steps that would not run under what is pretended are dimmed; the position is read
            // now, not when the card was made.
            var runs = PretendRuns(list, list.IndexOf(action));
            card.Opacity = runs ? 1.0 : 0.45;
            AutomationProperties.SetHelpText(header, _pretendOn ? (runs ? "runs" : "skipped") : "");
            AutomationProperties.SetName(header, name.Text + ": " + detail.Text);
            AutomationProperties.SetItemStatus(header, open ? "open" : "closed");
        }

        void Sync()
        {
            var open = _flowOpen.Contains(action);
            // Built on first open only; later toggles hide or show it, so its controls keep their
            // state.
            if (open && sheet is null)
            {
                sheet = InCard(BuildActionEditorBody(action, list, index, rebuild, lo, hi));
                stack.Children.Add(sheet);
            }
            if (sheet is not null) sheet.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            Refresh();
        }

        header.Click += (_, _) =>
        {
            if (!_flowOpen.Remove(action)) _flowOpen.Add(action);
            Sync();
        };
        Sync();
        refreshers.Add(Refresh);
        return card;
    }

    /// <summary>
    /// A two-way block, drawn as its own box so the structure reads at a
    /// glance: a header (which If this is, moving and removing it), then
    /// for each branch its test with the steps it runs indented under a
    /// line, then the buttons to add another test and, until there is
    /// one, an Otherwise.
    /// </summary>
    private FrameworkElement FlowIfBlock(
        Screen screen,
        List<BoothAction> list,
        int start,
        Action rebuild,
        int lo,
        int hi,
        List<Action> refreshers)
    {
        var action = list[start];
        var block = StepBlocks.BlockAt(list, start)!; // the caller only sends heads here
        // The end is clamped to the list length, so the removal and insertion ranges below stay
        // inside the list.
        var end = Math.Min(block.End, list.Count);
        // Counts every If in the list up to and including this one, nested ones too. An If at
        // index 0 and another at index 4 give "IF 1" and "IF 2".
        var label = $"IF {list.Take(start + 1).Count(a => a.Type == ActionType.If)}";
        var eachPhoto = action.EachPhoto;
        // Steps added anywhere in the block take the head's EachPhoto setting.
        BoothAction CreateStep() => new() { EachPhoto = eachPhoto };

        var stack = new StackPanel();
        var blockBox = new Border
        {
            Background = FlowSurface,
            BorderBrush = FlowLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 6),
            Child = stack,
        };
        AutomationProperties.SetName(blockBox, label);

        // Header: moving the block, and removing all of it.
        var header = new DockPanel { LastChildFill = true };
        var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var up = BuildMoveButton(list, start, true, rebuild, lo, hi);
        var down = BuildMoveButton(list, start, false, rebuild, lo, hi);
        AutomationProperties.SetName(up, "Move " + label + " up");
        AutomationProperties.SetName(down, "Move " + label + " down");
        controls.Children.Add(up);
        controls.Children.Add(down);
        var remove = new Button
        {
            Content = "Remove",
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = "Remove this If and every step in it. Undo puts it back.",
        };
        AutomationProperties.SetName(remove, "Remove " + label);
        // start is captured when the block is drawn, so it holds only until the next rebuild.
        // Every handler that changes the list must rebuild right after. The block goes through
        // its End If, clamped to the list.
        remove.Click += (_, _) => { list.RemoveRange(start, StepBlocks.UnitAt(list, start).Last - start + 1); MarkEdited(); rebuild(); };
        controls.Children.Add(remove);
        DockPanel.SetDock(controls, Dock.Right);
        header.Children.Add(controls);

        var blockBadge = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        blockBadge.Children.Add(new Border
        {
            Background = FlowAccent,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = FlowText(label, 11, Brushes.White, true, true),
        });
        blockBadge.Children.Add(FlowText("If / Otherwise", 13, FlowTextInk, true, false));
        header.Children.Add(blockBadge);
        stack.Children.Add(new Border
        {
            BorderBrush = FlowDivider,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 8, 8, 8),
            Child = header,
        });

        var hasOtherwise = false; // set once the block has its Otherwise
        // This is the index of the branch being pretended, or null when none is.
        var pretend = PretendBranch(list, start);
        for (var b = 0; b < block.Heads.Count; b++)
        {
            var head = block.Heads[b];
            var branchHead = list[head];
            var (firstStep, lastStep) = block.Steps(b);
            // A branch runs from its head up to the next head, or to the block's end for the last
            // one. For example, heads at 3 and 7 with end 10 give bodies 3..6 and 7..9.
            var bodyEnd = b + 1 < block.Heads.Count ? block.Heads[b + 1] : end;
            var isOtherwise = branchHead.Type == ActionType.Otherwise;
            hasOtherwise |= isOtherwise;

            var caption = b == 0 ? "IF" : isOtherwise ? "OTHERWISE" : "OTHERWISE IF";
            var branchName = label + " › " + (b == 0 ? "Then" : isOtherwise ? "Otherwise" : "Otherwise if");
            var branchBox = new StackPanel { Margin = new Thickness(10, 8, 8, 4) };
            AutomationProperties.SetName(branchBox, branchName);
            // While one branch is pretended, the others read dimmed.
            if (pretend is { } shown && shown != b) branchBox.Opacity = .55;

            var testRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
            // The first branch has no remove button of its own. It goes only with the whole block.
            if (b > 0)
            {
                var removeBranch = new Button
                {
                    Content = "✕",
                    Width = 26,
                    Padding = new Thickness(0),
                    Margin = new Thickness(6, 0, 0, 0),
                    ToolTip = "Remove this branch and its steps. Undo puts it back.",
                };
                AutomationProperties.SetName(removeBranch, "Remove " + branchName);
                // Removes the branch head and its steps, up to the next head or the block's end.
                removeBranch.Click += (_, _) => { list.RemoveRange(head, (bodyEnd - head)); MarkEdited(); rebuild(); };
                DockPanel.SetDock(removeBranch, Dock.Right);
                testRow.Children.Add(removeBranch);
            }
            var captionText = FlowText(caption, 10.5, FlowSectionInk, true, true);
            captionText.Margin = new Thickness(0, 0, 8, 0);
            testRow.Children.Add(captionText);

            var when = branchHead.When;
            if (when != null)
            {
                // The test, folded to its sentence: a quiet row that
                // opens the editor when clicked, so the rail stays about
                // the steps rather than about tuning a check.
                var sentence = FlowText("", 12.5, FlowTextInk, false, false);
                var chevron = new TextBlock
                {
                    FontFamily = Glyphs,
                    FontSize = 10,
                    Foreground = FlowMuted,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(chevron, Dock.Right);
                var sentenceRow = new DockPanel();
                sentenceRow.Children.Add(chevron);
                sentenceRow.Children.Add(sentence);
                var test = new Button
                {
                    Style = (Style)FlowStyles["Flow.RowButton"],
                    Padding = new Thickness(8, 4, 8, 4),
                    Content = sentenceRow,
                    BorderThickness = new Thickness(1),
                };
                var editor = new Border
                {
                    Background = FlowLoopGround,
                    BorderBrush = FlowLoopLine,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                void FoldTest()
                {
                    sentence.Inlines.Clear();
                    sentence.Inlines.Add(new Run(RuleText.Describe(when, _profile)));
                    var open = _flowOpen.Contains(when);
                    chevron.Text = open ? "" : "";
                    // The editor is built only while open. Its callback keeps the rule open across
                    // the rebuild it asks for.
                    editor.Child = open ? BuildRuleEditor(when, true, () =>
                    {
                        _flowOpen.Add(when);
                        rebuild();
                    }) : null;
                    test.ToolTip = "Open the check for this branch";
                }
                test.Click += (_, _) =>
                {
                    // This toggles the open state. Remove returns false when the rule was closed,
                    // and then it is added instead. Only this branch is refolded: open state is
                    // view state, so there is no edit mark and no rebuild.
                    if (!_flowOpen.Remove(when)) _flowOpen.Add(when);
                    FoldTest();
                };
                FoldTest();
                // Registered so the sentence can be redrawn later without rebuilding the rail.
                refreshers.Add(FoldTest);
                testRow.Children.Add(test);
                branchBox.Children.Add(testRow);
                branchBox.Children.Add(editor);
            }
            else
            {
                testRow.Children.Add(FlowText(
                    isOtherwise ? "When nothing above is true" : "Always",
                    12, FlowSecondary, false, false));
                branchBox.Children.Add(testRow);
            }

            // This branch's steps sit indented under a vertical accent
            // line, so every step reads as owned by the condition above it.
            var steps = new StackPanel();
            // Steps returns an inclusive pair, while AddSteps takes an exclusive end, hence the +
            // 1.
            AddSteps(steps, screen, list, firstStep, lastStep + 1, rebuild, lo, hi, refreshers);
            // New steps go at bodyEnd, which is the end of this branch and just before the next
            // branch's head.
            var insertAt = bodyEnd;
            steps.Children.Add(FlowAddRow("+ Add step", list, rebuild, () => insertAt, CreateStep, eachPhoto, new Thickness(0, 2, 0, 0)));

            var indent = new Border
            {
                BorderBrush = FlowAccent,
                BorderThickness = new Thickness(2, 0, 0, 0),
                Margin = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(12, 0, 0, 0),
                Child = steps,
            };
            branchBox.Children.Add(indent);
            stack.Children.Add(branchBox);
        }

        var links = new WrapPanel { Margin = new Thickness(10, 2, 8, 10) };
        var addBranch = new Button
        {
            Style = (Style)FlowStyles["Flow.AddButton"],
            Content = FlowText("+ Otherwise if", 12, FlowSecondary, false, false),
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Another test, tried when the ones above are not true",
        };
        AutomationProperties.SetName(addBranch, "+ Otherwise if (" + label + ")");
        addBranch.Click += (_, _) =>
        {
            // The new test goes in before the Otherwise, or at the block's end when there is none:
            // after an Otherwise it would never be tried.
            list.InsertRange(block.Heads.FirstOrDefault(h => list[h].Type == ActionType.Otherwise, end),
                StepBlocks.NewOtherwiseIf(NewRule(eachPhoto), eachPhoto));
            MarkEdited();
            rebuild();
        };
        links.Children.Add(addBranch);
        // The Otherwise button is offered only while no branch is an Otherwise.
        if (!hasOtherwise)
        {
            var addElse = new Button
            {
                Style = (Style)FlowStyles["Flow.AddButton"],
                Content = FlowText("+ Otherwise", 12, FlowSecondary, false, false),
                Padding = new Thickness(12, 0, 12, 0),
                ToolTip = "Steps for when none of the tests above is true",
            };
            AutomationProperties.SetName(addElse, "+ Otherwise (" + label + ")");
            addElse.Click += (_, _) =>
            {
                // The Otherwise is placed at the block's end, after every existing branch.
                list.InsertRange(end, StepBlocks.NewOtherwise(eachPhoto));
                MarkEdited();
                rebuild();
            };
            links.Children.Add(addElse);
        }
        stack.Children.Add(links);

        return blockBox;
    }

    /// <summary>
    /// The profile's session values, or none when no profile is open.
    /// </summary>
    private IReadOnlyList<SessionValueInfo> ValueCatalog() =>
        _profile != null ? SessionValueCatalog.For(_profile) : [];
}
