/*
 * Builds the profile editor's WPF controls for one booth step, for the number prompt that an
 * ask-for-a-number step or an on-screen number picker uses, and for a screen's own picker colors
 * and sizes. Each control writes straight into the model object it was given and then calls
 * MarkEdited. Edits that change layout then call the caller's rebuild callback or
 * RedrawSelectedScreen. Step rows capture their list index in closures, so any change that shifts
 * the list (type change, removal, move) is followed by rebuild so every row gets fresh indexes.
 * The picker settings panel rebuilds itself by clearing its body and calling itself again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;
namespace GalnoRel.App.Editor
{
    public partial class ProfileEditorWindow : Window, IColorPickerHost
    {
        /// <summary>
        /// Lays out one step row: a five-column header (up, down, group icon, a stretching type
        /// picker, Remove), then the type's own settings and an only-if row. The lo and hi bounds
        /// are passed through to the move buttons to limit how far a step may travel. The index is
        /// captured by every handler, so the owning list must not change without rebuild being
        /// called.
        /// </summary>
        private StackPanel BuildActionEditorBody(BoothAction action, List<BoothAction> owningList, int index, Action rebuild,
            int lo = 0, int hi = int.MaxValue)
        {
            var body = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The up button stays in column 0, the grid's default column.
            var up = BuildMoveButton(owningList, index, true, rebuild, lo, hi);
            var down = BuildMoveButton(owningList, index, false, rebuild, lo, hi);
            Grid.SetColumn(down, 1);
            header.Children.Add(up);
            header.Children.Add(down);

            var icon = ActionGroupIcon(action.Type);
            icon.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(icon, 2);
            header.Children.Add(icon);

            var typeCombo = new ComboBox { MinWidth = 140, Margin = new Thickness(4, 0, 0, 0) };
            Grid.SetColumn(typeCombo, 3);
            var firstGroup = true;
            // The step counts as inside a branch when the span holding it starts after position 0.
            // Block markers are then left out of the type picker.
            var inBranch = StepBlocks.SpanAt(owningList, index).Item1 > 0;
            // A group whose types are all filtered out adds nothing, not even its heading.
            // Separators go only between groups that were actually added, so the list never starts
            // with one.
            foreach (var (group, types) in ActionOrder.GroupedChoices(action.Type))
            {
                var shown = types.Where(t => IncludeInCatalog(t, inBranch)).ToList();
                if (shown.Count == 0) continue;
                if (!firstGroup) typeCombo.Items.Add(new ComboBoxItem { Content = new Separator { Margin = new Thickness(0, 1, 0, 1) }, IsEnabled = false, Focusable = false, Padding = new Thickness(4, 0, 4, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch });
                firstGroup = false;
                typeCombo.Items.Add(ActionGroupHeading(group));
                foreach (var t in shown)
                    typeCombo.Items.Add(new ComboBoxItem
                    {
                        Content = ActionCatalog.NameOf(t),
                        Tag = t,
                        ToolTip = ActionCatalog.HelpFor(t),
                        Padding = new Thickness(MinimumDragPixels, 3, 6, 3)
                    });
            }
            // Preselects the item whose Tag is the current type. If no item matches,
            // FirstOrDefault gives null and the picker shows nothing selected.
            typeCombo.SelectedItem = typeCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is ActionType current && current == action.Type);
            typeCombo.ToolTip = ActionCatalog.HelpFor(action.Type);
            // The handler is attached after the initial selection is set, so preselecting does not
            // count as a change. The type check also ignores reselecting the same type.
            typeCombo.SelectionChanged += (_, _) =>
            {
                if (typeCombo.SelectedItem is ComboBoxItem item && item.Tag is ActionType type && type != action.Type)
                {
                    // The type decides which settings editor is shown, so the whole list is
                    // rebuilt after the type is reset.
                    ChangeActionType(owningList, index, type);
                    MarkEdited();
                    rebuild();
                }
            };
            header.Children.Add(typeCombo);

            var remove = new Button { Content = "Remove", Margin = new Thickness(4, 0, 0, 0) };
            Grid.SetColumn(remove, 4);
            remove.Click += (_, _) =>
            {
                // Removing shifts every later step down by one, and their rows still hold the old
                // indexes, so rebuild must follow at once.
                owningList.RemoveAt(index);
                MarkEdited();
                rebuild();
            };
            header.Children.Add(remove);
            body.Children.Add(header);

            var paramEditor = BuildActionParamEditor(action, rebuild);
            if (paramEditor != null) body.Children.Add(paramEditor);
            // Go-to-screen steps get no only-if row, unless they already carry a condition; in
            // that case the row stays so the condition can still be seen and edited.
            if (action.Type != ActionType.GoToScreen || action.When != null)
                body.Children.Add(BuildOnlyIfRow(action, rebuild));
            return body;
        }

        private void RedrawSelectedScreen()
        {
            // Does nothing when no screen is selected.
            if (_selectedScreen is { } screen) RenderCanvasForScreen(screen);
        }

        /// <summary>
        /// Whether the step type picker offers a type: plugin-gated types only with their plugin,
        /// and no block marker inside a branch.
        /// </summary>
        private static bool IncludeInCatalog(ActionType type, bool inBranch) =>
            !(inBranch && StepBlocks.IsMarker(type)) && PluginGates.Offers(type, ActionType.Unsupported);

        /// <summary>
        /// Gives a step another type. Every setting of the old type is cleared and the wait goes
        /// back to one second, so nothing carries over; a step that asks for a number brings the
        /// number picker back if it was dismissed.
        /// </summary>
        private void ChangeActionType(List<BoothAction> owningList, int index, ActionType type)
        {
            var action = owningList[index];
            action.Type = type;
            action.Target = null;
            action.Value = null;
            action.Amount = null;
            action.Price = null;
            action.PriceId = null;
            action.Number = null;
            // PrintUnit and Send go back to their type defaults rather than null.
            action.PrintUnit = default;
            action.Send = default;
            action.WaitMs = 1000;
            // The pattern binds as (AskForNumber or ChoosePrintCount) and a selected screen; with
            // no screen selected, only the reset and redraw happen.
            if (type is ActionType.AskForNumber or ActionType.ChoosePrintCount && _selectedScreen is { } screen)
                ScreenElements.Undismiss(screen, ScreenElementKind.NumberPicker);
            RedrawSelectedScreen();
        }

        /// <summary>A label over its control; a narrow control keeps to the left at a fixed width.</summary>
        private static void AddLabeled(Panel panel, string label, FrameworkElement control, bool wide)
        {
            panel.Children.Add(FieldLabel(label));
            // Wide controls keep their stretching layout; narrow ones get a fixed 200-pixel width
            // on the left.
            if (!wide)
            {
                control.Width = 200;
                control.HorizontalAlignment = HorizontalAlignment.Left;
            }
            panel.Children.Add(control);
        }

        /// <summary>
        /// Builds one arrow button whose enabled state is decided once, at build time, from the
        /// step's unit and the span it sits in.
        /// </summary>
        private Button BuildMoveButton(List<BoothAction> owningList, int index, bool up, Action rebuild,
            int lo = 0, int hi = int.MaxValue)
        {
            var (spanStart, spanEnd) = StepBlocks.SpanAt(owningList, index);
            var (unitStart, unitEnd) = StepBlocks.UnitAt(owningList, index);
            // A move must stay inside both the caller's lo..hi and the enclosing span. Example: lo
            // 0, span 2..5, unit 2..2 moving up gives 1 >= 2, which is false, so the button is
            // disabled. Moving down with unit end 5 gives 6 <= 5, also false.
            var can = up ? unitStart - 1 >= Math.Max(lo, spanStart) : unitEnd + 1 <= Math.Min(hi, spanEnd);
            var button = new Button
            {
                Content = up ? "▲" : "▼",
                Width = 24,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 2, 0),
                IsEnabled = can,
                ToolTip = up ? "Run this action one step earlier" : "Run this action one step later"
            };
            button.Click += (_, _) =>
            {
                // A negative result from Move means nothing moved, so nothing is marked edited and
                // nothing is rebuilt.
                if (!can || StepBlocks.Move(owningList, index, up) < 0) return;
                MarkEdited();
                rebuild();
            };
            return button;
        }

        /// <summary>
        /// Builds the wording editor for a yes/no or single-button pop-up. Every change is written
        /// into the shared NumberPrompt.
        /// </summary>
        private FrameworkElement BuildPopupWordsEditor(NumberPrompt words, string titleHint, string? yesHint,
            string noHint, bool withTimeout)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Each text row writes its value through set, marks the profile edited and redraws the
            // screen preview on every keystroke.
            void Words(string label, string value, string hint, Action<string> set, bool wide)
                => AddLabeled(panel, label, PromptTextBox(value, hint, v => { set(v); MarkEdited(); RedrawSelectedScreen(); }), wide);

            Words("Question", words.Title, titleHint, v => words.Title = v, true);
            Words("Smaller line under it (optional)", words.Subtitle, "", v => words.Subtitle = v, true);
            // A null yesHint means a one-button pop-up: the Yes row is left out and the remaining
            // button is labelled Close.
            if (yesHint != null) Words("Yes button", words.ConfirmText, yesHint, v => words.ConfirmText = v, false);
            Words(yesHint == null ? "Close button" : "No button", words.CancelText, noHint, v => words.CancelText = v, false);
            if (withTimeout)
            {
                panel.Children.Add(new TextBlock { Text = "Gives up after (seconds), as a No", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 2) });
                // The timeout is stored as typed here, with no minimum applied.
                panel.Children.Add(NumberBox(words.TimeoutSeconds, v => { words.TimeoutSeconds = v; MarkEdited(); }));
            }
            panel.Children.Add(Note("Colors, fonts and size are the booth's pop-up look under Look and feel, or this screen's own on its Number picker box."));
            return panel;
        }

        /// <summary>
        /// Edits the number prompt of an ask-for-a-number step. When onScreen is true, only the
        /// parts that apply to a screen's number wheel are shown.
        /// </summary>
        private FrameworkElement BuildNumberEditor(BoothAction action, Action rebuild, bool onScreen = false)
        {
            // Creates and attaches a prompt if the step has none, so every edit below has an
            // object to land in.
            var prompt = action.Number ?? (action.Number = new NumberPrompt());
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            panel.Children.Add(FieldLabel("What the number is for"));
            var meaning = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
            meaning.Items.Add(new ComboBoxItem { Content = "How many prints", Tag = NumberMeaning.PrintCount });
            meaning.Items.Add(new ComboBoxItem { Content = "Just remember it", Tag = NumberMeaning.Remember });
            // If the stored meaning is not listed, only the display falls back to the first item;
            // prompt.Meaning itself is left unchanged until the user picks.
            meaning.SelectedItem = meaning.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag is NumberMeaning m && m == prompt.Meaning) ?? meaning.Items[0];
            meaning.SelectionChanged += (_, _) =>
            {
                if (meaning.SelectedItem is ComboBoxItem { Tag: NumberMeaning chosen })
                {
                    prompt.Meaning = chosen;
                    MarkEdited();
                    // The explanatory note and the copy limit below depend on the meaning, so the
                    // editor is rebuilt.
                    rebuild();
                }
            };
            panel.Children.Add(meaning);
            panel.Children.Add(Note(prompt.Meaning == NumberMeaning.PrintCount
                ? "A Print step after this one on the same button prints the number chosen, counted in sheets, not strips. Canceling stops the button, so that Print does not run."
                : "The answer is kept for the rest of the visit and can be printed on the strip as {number}."));

            panel.Children.Add(FieldLabel("Lowest / highest / starts on"));
            var offeredNote = new TextBlock { FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            var capNote = new TextBlock { FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            var routesHost = new StackPanel();
            var range = new StackPanel { Orientation = Orientation.Horizontal };
            // Lowest, highest and start are written through as typed; this code does not reorder
            // or clamp them.
            range.Children.Add(NumberBox(prompt.Minimum, v => { prompt.Minimum = v; MarkEdited(); }));
            range.Children.Add(NumberBox(prompt.Maximum, v => { prompt.Maximum = v; MarkEdited(); }));
            range.Children.Add(NumberBox(prompt.Start, v => { prompt.Start = v; MarkEdited(); }));
            panel.Children.Add(range);

            panel.Children.Add(FieldLabel("Goes up by"));
            void MakeStepControl()
            {
                var box = NumberBox(prompt.Step, v => { prompt.Step = v; MarkEdited(); });
                panel.Children.Add(box);
                panel.Children.Add(offeredNote);
            }
            MakeStepControl();
            panel.Children.Add(FieldLabel("Also save the answer as (optional)"));
            // "number" is left out of the name choices, compared ignoring case, because the answer
            // is always kept under that name.
            panel.Children.Add(ValueNamePicker(prompt.SaveAs,
                ValueCatalog().Select(v => v.Name).Where(n => !n.Equals("number", StringComparison.OrdinalIgnoreCase)),
                v => { prompt.SaveAs = v; MarkEdited(); RedrawSelectedScreen(); },
                "Always kept as {number}. Name it, like prints, and a payment can be priced from it, Set print amount can print it and any text can show it."));
            void RefreshCap()
            {
                // The copy limit only matters for a print count; other meanings show an empty
                // note.
                if (prompt.Meaning != NumberMeaning.PrintCount) { capNote.Text = ""; return; }
                // Uses at least 1 even when there is no profile or MaxCopies is 0 or negative. For
                // example, MaxCopies 0 gives "1 copies", and MaxCopies 4 gives "4 copies".
                var unit = $"{Math.Max(1, _profile?.PrintOptions.MaxCopies ?? 1)} copies";
                capNote.Text = $"Up to {unit}, limited by the photos the session takes and the print settings, not in these numbers.";
            }
            panel.Children.Add(capNote);
            RefreshCap();

            panel.Children.Add(FieldLabel("Title, and the quieter line under it"));
            panel.Children.Add(new StyledTextBox(prompt.Title, v => { prompt.Title = v; MarkEdited(); }, "Title", false, null, null, _profile, null)
            {
                ToolTip = "Left empty: How many prints?",
                Margin = new Thickness(0, 0, 0, 4)
            });
            panel.Children.Add(new StyledTextBox(prompt.Subtitle, v => { prompt.Subtitle = v; MarkEdited(); }, "Second line", false, null, null, _profile, null)
            {
                ToolTip = "Optional second line",
                Margin = new Thickness(0, 0, 0, 4)
            });

            // On a screen with a number wheel the buttons are the wheel's own; there is
            // no confirm step to word.
            if (onScreen) return panel;

            // Confirm, cancel, timeout and routes are only for the pop-up form of the prompt.
            panel.Children.Add(FieldLabel("Confirm button, and cancel button"));
            panel.Children.Add(PromptTextBox(prompt.ConfirmText, "(follows the number)", v => { prompt.ConfirmText = v; MarkEdited(); }));
            panel.Children.Add(PromptTextBox(prompt.CancelText, "Cancel", v => { prompt.CancelText = v; MarkEdited(); }));

            panel.Children.Add(FieldLabel("Gives up after (seconds)"));
            // The stored timeout is at least 15: typing 5 stores 15 while the box still shows 5.
            // Each keystroke stores too, so typing 30 first stores 15 (from "3") and then 30.
            panel.Children.Add(NumberBox(prompt.TimeoutSeconds, v => { prompt.TimeoutSeconds = Math.Max(15, v); MarkEdited(); }));
            panel.Children.Add(Note("Giving up counts as canceling."));

            panel.Children.Add(FieldLabel("Send particular answers to their own screen"));
            panel.Children.Add(routesHost);
            RebuildNumberRoutes(prompt, routesHost);
            return panel;
        }

        /// <summary>One screen picker per answer, for where that answer leads.</summary>
        private void RebuildNumberRoutes(NumberPrompt prompt, StackPanel routesHost)
        {
            void AddNote(string text) => routesHost.Children.Add(new TextBlock { Text = text, FontSize = 11, Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

            routesHost.Children.Clear();
            // At most 14 answers are read, one more than the limit, so a huge range is never
            // listed in full. Example: 1 to 20 in steps of 1 yields 14, which is over 13, so only
            // the note appears.
            var offered = prompt.Offered().Take(14).ToList();
            if (offered.Count > 13)
            {
                AddNote("Too many answers to route one by one. Narrow the range or raise the step to 13 answers or fewer.");
                return;
            }
            foreach (var answer in offered)
            {
                int thisValue = answer;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
                row.Children.Add(new TextBlock { Text = thisValue.ToString(), Width = 28, VerticalAlignment = VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.Gray, FontSize = 12 });
                var combo = ScreenPickerCombo(prompt.RouteFor(thisValue), _selectedScreen?.Id);
                combo.Width = 200;
                combo.SelectionChanged += (_, _) =>
                {
                    var target = SelectedTag(combo);
                    // Drops every existing route for this answer, duplicates included, before
                    // adding the new one. A blank choice therefore just removes the route.
                    prompt.Routes.RemoveAll(r => r.Value == thisValue);
                    if (!string.IsNullOrWhiteSpace(target)) { prompt.Routes.Add(new NumberRoute(thisValue, target)); }
                    MarkEdited();
                };
                row.Children.Add(combo);
                routesHost.Children.Add(row);
            }
            AddNote("Leave one blank and that answer carries on through the rest of the button.");
        }

        /// <summary>
        /// A 62-pixel integer box that reports each parsable edit.
        /// </summary>
        private static TextBox NumberBox(int value, Action<int> onChange)
        {
            var box = new TextBox
            {
                Text = value.ToString(),
                Width = 62,
                Margin = new Thickness(0, 0, 6, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            box.TextChanged += (_, _) =>
            {
                // Text that does not parse, such as empty, "-" or letters, is ignored, so the
                // model keeps the last valid number.
                if (int.TryParse(box.Text, out var parsed)) onChange(parsed);
            };
            return box;
        }

        private static TextBox PromptTextBox(string value, string placeholder, Action<string> onChange)
        {
            var box = new TextBox
            {
                Text = value,
                Margin = new Thickness(0, 0, 0, 4),
                ToolTip = string.IsNullOrWhiteSpace(value) ? "Left empty: " + placeholder : null
            };
            box.TextChanged += (_, _) => onChange(box.Text);
            return box;
        }

        /// <summary>
        /// Fills the panel for a screen's number picker: the prompt settings when the screen has a
        /// picker, then an optional per-screen look.
        /// </summary>
        private void BuildNumberPickerSettings(Screen screen, StackPanel body)
        {
            // Without a loaded profile the panel stays empty.
            if (_profile == null) return;

            // Rebuilds the whole panel, including the checkbox whose event triggered it, by
            // clearing it and calling this method again.
            void Refresh()
            {
                body.Children.Clear();
                BuildNumberPickerSettings(screen, body);
                RedrawSelectedScreen();
            }

            body.Children.Add(Note("The plus/minus panel a guest picks a number on. The panel is drawn to fit the box."));
            if (screen.NumberPicker is { } picker)
            {
                body.Children.Add(Note("Stays on the screen. Every tap on plus or minus keeps the number, with no confirm, so a Print or payment on this screen uses what is showing."));
                // Wraps the screen's own prompt in a throwaway step so the step editor can be
                // reused. Edits land on screen.NumberPicker because the same object is passed, and
                // onScreen hides the pop-up-only settings.
                body.Children.Add(BuildNumberEditor(new BoothAction { Type = ActionType.AskForNumber, Number = picker }, Refresh, true));
            }
            else if (!ScreenElements.AsksForNumber(screen))
            {
                // This warning appears only when the screen has no picker and no button on it asks
                // for a number.
                body.Children.Add(Note("⚠ No button on this screen asks for a number yet, so nothing will appear here. Give a button an \"Ask for a number\" step."));
            }

            var ownColors = new CheckBox
            {
                Content = "Give this screen its own colors",
                IsChecked = screen.NumberPickerStyle != null,
                Margin = new Thickness(0, 10, 0, 6)
            };
            ownColors.Checked += (_, _) =>
            {
                // Rechecking keeps any look already present instead of replacing it.
                screen.NumberPickerStyle ??= new NumberPickerLook();
                MarkEdited();
                Refresh();
            };
            ownColors.Unchecked += (_, _) =>
            {
                // Unchecking throws away the custom look completely; checking again starts from a
                // new default look.
                screen.NumberPickerStyle = null;
                MarkEdited();
                Refresh();
            };
            body.Children.Add(ownColors);

            var look = screen.NumberPickerStyle;
            // Without a look of its own, no color or size rows are built.
            if (look == null)
            {
                body.Children.Add(Note("Uses the booth's own number picker from Look & feel, so every screen that asks for a number looks the same."));
                return;
            }

            void ColorRow(string label, string value, Action<string> set)
                => AddLabeled(body, label, PromptTextBox(value, "the booth's own", v => { set(v); MarkEdited(); RedrawSelectedScreen(); }), false);
            // Sizes are clamped to the given range before being stored. For example, a corner
            // radius of 80 is stored as 60 and a border thickness of -3 is stored as 0, while the
            // box keeps showing what was typed.
            void SizeRow(string label, int value, int min, int max, Action<int> set)
                => AddLabeled(body, label, NumberBox(value, v => { set(Math.Clamp(v, min, max)); MarkEdited(); RedrawSelectedScreen(); }), false);

            body.Children.Add(SubHeading("The panel"));
            ColorRow("Background", look.PanelBackground, v => look.PanelBackground = v);
            ColorRow("Border", look.BorderColor, v => look.BorderColor = v);
            SizeRow("Border thickness", look.BorderThickness, 0, 12, v => look.BorderThickness = v);
            SizeRow("Corner radius", look.CornerRadius, 0, 60, v => look.CornerRadius = v);
            ColorRow("Behind the panel", look.ScrimBackground, v => look.ScrimBackground = v);

            body.Children.Add(SubHeading("The number and its words"));
            ColorRow("Title", look.TitleColor, v => look.TitleColor = v);
            SizeRow("Title size", look.TitleFontSize, 8, 200, v => look.TitleFontSize = v);
            ColorRow("The number", look.NumberColor, v => look.NumberColor = v);
            SizeRow("Number size", look.NumberFontSize, 8, 300, v => look.NumberFontSize = v);

            body.Children.Add(SubHeading("Plus and minus"));
            SizeRow("Size", look.StepSize, 32, 300, v => look.StepSize = v);
            ColorRow("Background", look.StepBackground, v => look.StepBackground = v);
            ColorRow("Symbol", look.StepTextColor, v => look.StepTextColor = v);

            body.Children.Add(SubHeading("Confirm and cancel"));
            ColorRow("Confirm background", look.ConfirmBackground, v => look.ConfirmBackground = v);
            ColorRow("Confirm text", look.ConfirmTextColor, v => look.ConfirmTextColor = v);
            ColorRow("Cancel background", look.CancelBackground, v => look.CancelBackground = v);
            ColorRow("Cancel text", look.CancelTextColor, v => look.CancelTextColor = v);
            SizeRow("Button text size", look.ButtonFontSize, 8, 80, v => look.ButtonFontSize = v);
        }

        /// <summary>
        /// Uses a larger top margin than FieldLabel so it separates groups of fields.
        /// </summary>
        private static TextBlock SubHeading(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 12, 0, 4)
            };
        }

        private static TextBlock FieldLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 4, 0, 2)
            };
        }

        /// <summary>
        /// Keeps a stored photo choice visible in the combo even when it is not one of the listed
        /// options, marking it as beyond what the session takes.
        /// </summary>
        private static void AddPhotoChoiceIfMissing(ComboBox combo, string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return;
            // Matching ignores case and compares only string tags; an item whose tag is not a
            // string never matches.
            if (combo.Items.Cast<ComboBoxItem>().Any(i => string.Equals(i.Tag as string, stored, StringComparison.OrdinalIgnoreCase)))
                return;
            combo.Items.Add(new ComboBoxItem
            {
                Content = PhotoSelection.Describe(stored) + "  ·  more than this session takes",
                Tag = stored,
                ToolTip = "The session does not take that many photos, so this does nothing at the booth. Pick another, or put the photo count back up under Session."
            });
        }
    }
}
