/*
 * These handlers build the Properties panel editors for screens: form-field settings, the session
 * browser picker, chains of booth actions, number prompts and the number picker look. Each editor
 * writes straight into the model objects it was handed and then calls MarkEdited. Most editors
 * also redraw, either through RedrawSelectedScreen or through a rebuild closure that the caller
 * supplies. Each combo gets its initial selection before its SelectionChanged handler is attached,
 * so opening an editor never marks the profile as edited. The shared state is _profile,
 * _selectedScreen and the PropertiesBody panel, which every rebuild clears and refills.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    #region Form fields (visible screens)

    // ------------------------------------------------------------------ form fields (visible screens)

    /// <summary>The Properties panel for a visible-screen element, persisting to its Screen instead of the theme.</summary>
    private void ShowScreenFormFieldProperties(Screen screen, ScreenElementBox box)
    {
        // Clearing first leaves only this element's controls in the panel, and the title shows the
        // box id even when the field is gone.
        PropertiesBody.Children.Clear();
        PropertiesTitle.Text = box.Id;
        // The field counts as gone when the box has no index, the screen has no FormFields list,
        // or the index is past the end. For example, index 3 with three fields shows the message
        // instead of the editor.
        if (box.FormFieldIndex is not int index || screen.FormFields is not { } fields || index >= fields.Count)
        {
            PropertiesBody.Children.Add(new TextBlock { Text = "This field no longer exists.", Foreground = System.Windows.Media.Brushes.Gray });
            return;
        }
        // Every handler below closes over this field, so each edit is written to this entry of the
        // screen's list.
        var field = fields[index];

        var kindNames = new List<string> { "Text", "Yes / No (checkbox)", "Rating (stars)", "Multiple choice", "Consent (double checkbox)" };
        var kindCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
        // Each item's Tag holds the kind that FormFieldCatalog.KindOf maps from its display name,
        // and the kind handler reads that Tag back.
        foreach (var name in kindNames) { kindCombo.Items.Add(new ComboBoxItem { Content = name, Tag = FormFieldCatalog.KindOf(name) }); }
        // The index is found in FormFieldCatalog.KindNames, not in the local list, so both lists
        // must be in the same order. Max turns a not-found -1 into 0, the Text item.
        kindCombo.SelectedIndex = System.Math.Max(0, FormFieldCatalog.KindNames.IndexOf(FormFieldCatalog.NameOf(field.Kind)));

        PropertiesBody.Children.Add(FieldLabel("Field"));
        // The number is one-based, so index 2 shows as "#3".
        PropertiesBody.Children.Add(new TextBlock { Text = $"#{index + 1} · {FormFieldCatalog.NameOf(field.Kind)}", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });

        PropertiesBody.Children.Add(FieldLabel("Type"));
        PropertiesBody.Children.Add(kindCombo);

        PropertiesBody.Children.Add(FieldLabel("Title"));
        PropertiesBody.Children.Add(new StyledTextBox(field.Title, f => { field.Title = f; MarkEdited(); }, "Field title", false, null, null, _profile));

        PropertiesBody.Children.Add(FieldLabel("Prompt  (shown to the customer; short answers)"));
        var promptBox = new StyledTextBox(field.Prompt, p => { field.Prompt = p; MarkEdited(); }, "What to ask", false, null, null, _profile);
        promptBox.ToolTip = "Shown for Text and Multiple Choice. Checkbox, Rating and Consent read their wording from the \"Field\" button instead";
        PropertiesBody.Children.Add(promptBox);

        PropertiesBody.Children.Add(FieldLabel("Button wording"));
        PropertiesBody.Children.Add(new TextBlock
        {
            Text = "Tap Edit to change what a checkbox or a rating shows, and where the answer goes. The field title, shown above, goes with the build instead.",
            FontSize = 11, Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
        });
        // The wording row redraws the screen when it changes, its second callback does nothing,
        // and the overlays argument supplies the dismissible overlay ids.
        PropertiesBody.Children.Add(ProfileEditorWindow.FieldValueRow("Field", field, RedrawSelectedScreen, () => { }, overlays: () => dismissibleOverlayIds()));

        PropertiesBody.Children.Add(FieldLabel("Choices  (comma-separated, multiple choice)"));
        // This panel is visible only for multiple choice, and the kind handler toggles it later.
        var choices = new StackPanel { Visibility = field.Kind == FormFieldKind.MultipleChoice ? Visibility.Visible : Visibility.Collapsed };
        var choicesBox = new TextBox { Text = string.Join(", ", field.Options) };
        // Choices are parsed only when the box loses focus, so half-typed text is never stored on
        // each keystroke.
        choicesBox.LostFocus += (_, _) => { field.Options = FormFieldCatalog.ParseChoices(choicesBox.Text); MarkEdited(); RedrawSelectedScreen(); };
        choices.Children.Add(choicesBox);
        PropertiesBody.Children.Add(choices);

        PropertiesBody.Children.Add(FieldLabel("Consent wording  (consent field)"));
        // Like the choices panel, the consent panel shows only for Consent and is toggled by the
        // kind handler.
        var consent = new StackPanel { Visibility = field.Kind == FormFieldKind.Consent ? Visibility.Visible : Visibility.Collapsed };
        var consentCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 2) };
        consent.Children.Add(consentCombo);
        consent.Children.Add(new TextBlock { Text = "The agreement typed on this screen is what gets recorded. Editable on the screen while the booth is running.", FontSize = 11, Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) });
        PropertiesBody.Children.Add(consent);

        var required = new CheckBox { Content = "Required before the customer can continue", IsChecked = field.Required, Margin = new Thickness(0, 10, 0, 0) };
        // Separate Checked and Unchecked handlers keep the Required flag in step with the box.
        required.Checked += (_, _) => { field.Required = true; MarkEdited(); };
        required.Unchecked += (_, _) => { field.Required = false; MarkEdited(); };
        PropertiesBody.Children.Add(required);

        // Whether this toggle appears is decided when the panel is built. A later kind change does
        // not add or remove it until the panel is shown again.
        if (field.Kind != FormFieldKind.Consent)
        {
            var fillToggle = new CheckBox
            {
                Content = "Show a text-style backdrop when nothing has been typed yet",
                IsChecked = field.ApplyTextStyle,
                ToolTip = TextStyleArtwork.BackdropExplanation,
                Margin = new Thickness(0, 0, 0, 10),
            };
            fillToggle.Checked += (_, _) => { field.ApplyTextStyle = true; MarkEdited(); };
            fillToggle.Unchecked += (_, _) => { field.ApplyTextStyle = false; MarkEdited(); };
            PropertiesBody.Children.Add(fillToggle);
        }

        // The bounds editor reads the screen through _selectedScreen when it needs it, not through
        // the screen passed to this method.
        ScreenArt.AddBackdropEditor(PropertiesBody, box, () => _profile, RedrawSelectedScreen);
        ScreenArt.AddBoundsEditor(PropertiesBody, box, () => _selectedScreen);

        kindCombo.SelectionChanged += (_, _) =>
        {
            // Items whose Tag is not a FormFieldKind are ignored.
            if ((kindCombo.SelectedItem as ComboBoxItem)?.Tag is not FormFieldKind kind) { return; }
            field.Kind = kind;
            choices.Visibility = kind == FormFieldKind.MultipleChoice ? Visibility.Visible : Visibility.Collapsed;
            consent.Visibility = kind == FormFieldKind.Consent ? Visibility.Visible : Visibility.Collapsed;
            // Leaving Consent resets the consent combo to its first entry.
            if (kind != FormFieldKind.Consent) { consentCombo.SelectedIndex = 0; }
            // Switching to multiple choice with no options seeds two placeholders. They are also
            // written into the box, so its next LostFocus parses them back instead of overwriting
            // them with empty text.
            if (kind == FormFieldKind.MultipleChoice && field.Options.Count == 0) { field.Options = new() { "Option 1", "Option 2" }; choicesBox.Text = string.Join(", ", field.Options); }
            MarkEdited();
        };
    }
    #endregion

    #region Session browser

    // ------------------------------------------------------------------ session browser

    /// <summary>Select the screen's session browser mode in the picker and keep the screen in step with it.</summary>
    private void WireSessionBrowserPicker(Screen screen, ComboBox picker)
    {
        // If no item's tag equals the screen's mode, FirstOrDefault yields null and the picker
        // shows no selection.
        picker.SelectedItem = picker.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, screen.SessionBrowser));
        picker.SelectionChanged += (_, _) =>
        {
            // Picking the mode already in force does nothing, which avoids a needless edit mark
            // and re-render.
            if ((picker.SelectedItem as ComboBoxItem)?.Tag is not SessionBrowserMode mode || screen.SessionBrowser == mode) { return; }
            screen.SessionBrowser = mode;
            MarkEdited();
            // The canvas is rendered again before the session browser element is reselected, so
            // the selection lands on the new rendering.
            RenderCanvasForScreen(screen);
            SelectElementBox(screen, ScreenElementKind.SessionBrowser);
        };
    }
    #endregion

    #region Action chains

    // ------------------------------------------------------------------ action chains

    /// <summary>Lay out a chain of steps, its add row, the countdown notice and the run-order tip, rebuilding it all on every change.</summary>
    private void BuildActionChain(StackPanel panel, Screen owner, List<BoothAction> actions, string chainKey, List<Action> refresh)
    {
        // The local function passes itself to every step and row, so any change inside the chain
        // lays out the whole chain again.
        void Rebuild()
        {
            panel.Children.Clear();
            // AddSteps registers fresh refreshers for the new controls. Without this clear, old
            // refreshers would keep pointing at discarded controls.
            refresh.Clear();
            // The whole list is passed as one range with Count - 1 as its last index, which is -1
            // for an empty chain.
            AddSteps(panel, owner, actions, 0, actions.Count, Rebuild, 0, actions.Count - 1, refresh);
            // The add row appends at the end, because its position supplier returns Count, and
            // each new step starts as GoToScreen.
            panel.Children.Add(FlowAddRow("+ Add step", actions, Rebuild, () => actions.Count, () => new BoothAction { Type = ActionType.GoToScreen }, false, new Thickness(0, 2, 0, 0)));
            if (BuildCountdownNotice(actions, owner, chainKey, Rebuild) is { } notice) { panel.Children.Add(notice); }
            // The run-order tip appears only when ActionRunOrder reports at least one problem.
            if (ActionRunOrder.Problems(actions).Count > 0) { panel.Children.Add(BuildOrderTip(actions, Rebuild)); }
        }
        Rebuild();
    }

    /// <summary>Run every refresher a chain registered, over a copy so a refresher may change the list.</summary>
    private static void RunRefreshers(List<Action> refresh)
    {
        // A refresher may trigger Rebuild, which clears this list. Looping over a copy keeps the
        // enumeration from failing when that happens.
        foreach (var update in refresh.ToList()) { update(); }
    }

    /// <summary>Inside a branch, no new branch can be started or ended, except by the step that already is one.</summary>
    private static bool OfferedInChain(ActionType type, BoothAction action, bool inBranch)
        => !inBranch || type == action.Type || type is not (ActionType.Branch or ActionType.EndBranch);

    /// <summary>Whether the plugins in use offer this action type, given the step's current type.</summary>
    private static bool OfferedByPlugins(ActionType type, BoothAction action) => PluginGates.Offers(type, action.Type);

    /// <summary>Select a step's type in its combo and reset the step whenever another type is picked.</summary>
    private void WireActionTypeCombo(BoothAction action, ComboBox typeCombo, List<BoothAction> owningList, Action rebuild)
    {
        typeCombo.SelectedItem = typeCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, action.Type));
        typeCombo.SelectionChanged += (_, _) =>
        {
            if ((typeCombo.SelectedItem as ComboBoxItem)?.Tag is not ActionType type) { return; }
            // Every parameter is cleared on a type change so values from the old type never carry
            // over. WaitMs goes back to 1000 ms, and PrintUnit and Send go back to their defaults.
            action.Type = type;
            action.Target = null;
            action.Amount = null;
            action.WaitMs = 1000;
            action.Value = null;
            action.Price = null;
            action.PriceId = null;
            action.PrintUnit = default;
            action.Send = default;
            // Number and copies prompts un-dismiss the number picker on the selected screen, and
            // only when a screen is selected.
            if ((type == ActionType.AskNumber || type == ActionType.AskCopies) && _selectedScreen is { } screen)
            {
                ScreenElements.Undismiss(screen, ScreenElementKind.NumberPicker);
            }
            // The new Branch gets an EndBranch right after it only if the list has none anywhere.
            // A second Branch in a list that already has one gets no EndBranch.
            if (type == ActionType.Branch && !owningList.Any(a => a.Type == ActionType.EndBranch))
            {
                owningList.Insert(owningList.IndexOf(action) + 1, new BoothAction { Type = ActionType.EndBranch });
            }
            MarkEdited();
            RedrawSelectedScreen();
            // The chain is rebuilt last, so its controls match the new type.
            rebuild();
        };
    }

    /// <summary>Take a step out of its chain, undoably.</summary>
    private void RemoveAction(BoothAction action, List<BoothAction> owningList, Action rebuild)
    {
        // The snapshot is taken before the removal, so undoing it brings the step back, and the
        // undo label names the step's type.
        SnapshotForUndo("remove action '" + ActionCatalog.NameOf(action.Type) + "'");
        owningList.Remove(action);
        MarkEdited();
        RedrawSelectedScreen();
        rebuild();
    }

    /// <summary>Whether any hotspot, entry, keybind or submit action on the screen offers the discount shown on <paramref name="here"/>.</summary>
    private static bool OffersDiscountTo(Screen screen, string here)
        => screen.Hotspots.SelectMany(h => h.Actions)
            .Concat(screen.OnEnterActions)
            .Concat(screen.Keybinds.SelectMany(k => k.Actions))
            .Concat(screen.Form?.OnSubmitActions ?? new List<BoothAction>())
            .Any(a => a.Type == ActionType.Discount && string.Equals(a.DiscountScreen, here, StringComparison.Ordinal));
    #endregion

    #region Action parameters

    // ------------------------------------------------------------------ action parameters

    /// <summary>Whether a picker item stands for this value.</summary>
    private static bool TagIs(ComboBoxItem item, object? value) => Equals(item.Tag, value);

    /// <summary>Whether a picker item names this value, ignoring case.</summary>
    private static bool TagIsName(ComboBoxItem item, string? value) => string.Equals(item.Tag as string, value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the session kind is the one the step targets.</summary>
    private static bool IsTargetKind(SessionKind kind, BoothAction action) => string.Equals(kind.ToString(), action.Target, StringComparison.OrdinalIgnoreCase);

    /// <summary>Point the step at the picked item.</summary>
    private void SetTarget(BoothAction action, ComboBox combo)
    {
        // The tag is stored as it is, and an empty tag stays an empty string.
        action.Target = SelectedTag(combo);
        MarkEdited();
    }

    /// <summary>Point the step at the picked item, or at nothing when the blank item is picked.</summary>
    private void SetTargetOrNone(BoothAction action, ComboBox combo)
    {
        var tag = SelectedTag(combo);
        // An empty or null tag is stored as null.
        action.Target = string.IsNullOrEmpty(tag) ? null : tag;
        MarkEdited();
    }

    /// <summary>Set the step's wait from a number of seconds, up to a minute.</summary>
    private void SetWaitFromSeconds(BoothAction action, TextBox seconds)
    {
        // The text is parsed with the current culture. Text that does not parse, or a negative
        // value, leaves the wait unchanged.
        if (!double.TryParse(seconds.Text.Trim(), out var value) || value < 0) { return; }
        // Seconds are turned into rounded milliseconds and capped at a minute: "2.5" gives 2500,
        // "90" gives 60000, and "0.0004" gives 0.
        action.WaitMs = (int)Math.Clamp(Math.Round(value * 1000), 0, 60000);
        MarkEdited();
    }
    #endregion

    #region Number prompts

    // ------------------------------------------------------------------ number prompts

    /// <summary>A labelled text row for one of a number prompt's words.</summary>
    private void AddPromptWordRow(StackPanel panel, string label, string value, string hint, Action<string> set, bool styled = false)
    {
        panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 6, 0, 2) });
        // The tooltip tells the user what an empty value shows.
        var tip = "Empty says \"" + hint + "\"";
        if (styled)
        {
            // The styled box reports its text through the callback, while the plain box below
            // saves on every keystroke.
            panel.Children.Add(new StyledTextBox(value, v => { set(v); MarkEdited(); }, label, false, null, null, _profile, null) { ToolTip = tip });
            return;
        }
        var box = new TextBox { Text = value, ToolTip = tip };
        box.TextChanged += (_, _) => { set(box.Text); MarkEdited(); };
        panel.Children.Add(box);
    }

    /// <summary>A prompt's timeout, never below five seconds.</summary>
    private void SetPromptTimeout(NumberPrompt words, int seconds)
    {
        // For example, 3 is stored as 5.
        words.TimeoutSeconds = Math.Max(5, seconds);
        MarkEdited();
    }

    /// <summary>Select what the number means and rebuild the editor when that changes.</summary>
    private void WireNumberMeaningCombo(NumberPrompt prompt, ComboBox meaning, Action rebuild)
    {
        meaning.SelectedItem = meaning.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, prompt.Meaning));
        meaning.SelectionChanged += (_, _) =>
        {
            if ((meaning.SelectedItem as ComboBoxItem)?.Tag is not NumberMeaning value) { return; }
            prompt.Meaning = value;
            MarkEdited();
            // The editor is rebuilt because the prompt's editor is laid out again for the new
            // meaning.
            rebuild();
        };
    }

    /// <summary>Bring the notes and the routes in line with the prompt's range.</summary>
    private void RefreshNumberPrompt(NumberPrompt prompt, TextBlock offeredNote, TextBlock capNote, StackPanel routesHost)
    {
        // The notes are updated before the routes are rebuilt, and the edit is marked last.
        UpdateOfferedNote(prompt, offeredNote);
        UpdateCapNote(prompt, capNote);
        RebuildNumberRoutes(prompt, routesHost);
        MarkEdited();
    }

    private void SetPromptMinimum(NumberPrompt prompt, int value, TextBlock offeredNote, TextBlock capNote, StackPanel routesHost)
    {
        // The minimum and maximum are stored as given, without being checked against each other,
        // and the notes and routes then follow the new range.
        prompt.Minimum = value;
        RefreshNumberPrompt(prompt, offeredNote, capNote, routesHost);
    }

    private void SetPromptMaximum(NumberPrompt prompt, int value, TextBlock offeredNote, TextBlock capNote, StackPanel routesHost)
    {
        prompt.Maximum = value;
        RefreshNumberPrompt(prompt, offeredNote, capNote, routesHost);
    }

    private void SetPromptStep(NumberPrompt prompt, int value, TextBlock offeredNote, TextBlock capNote, StackPanel routesHost)
    {
        // A step of 0 or below becomes 1, so the plus and minus buttons always move.
        prompt.Step = Math.Max(1, value);
        RefreshNumberPrompt(prompt, offeredNote, capNote, routesHost);
    }

    private void SetPromptStart(NumberPrompt prompt, int value)
    {
        // Changing the start does not change what is offered, so no refresh is needed.
        prompt.Start = value;
        MarkEdited();
    }

    /// <summary>Store the answer under a session value name, unless it already is.</summary>
    private void SetPromptSaveAs(NumberPrompt prompt, string name)
    {
        // The stored name is cleaned before it is compared, so a name that cleans to the same text
        // causes no edit mark.
        if (SessionValueCatalog.CleanName(prompt.SaveAs) == name) { return; }
        prompt.SaveAs = name;
        MarkEdited();
    }

    /// <summary>List the answers the prompt offers.</summary>
    private static void UpdateOfferedNote(NumberPrompt prompt, TextBlock offeredNote)
    {
        // Taking 14 shows whether there are more than 13 answers without listing them all. A range
        // of 1 to 20 shows "1, …, 13 and more".
        var offered = prompt.Offered().Take(14).ToList();
        offeredNote.Text = "Offers " + string.Join(", ", offered.Take(13)) + (offered.Count > 13 ? " and more" : "") + ". Plus and minus move by this much.";
    }

    /// <summary>Warn when a copies prompt offers more than the printers allow.</summary>
    private void UpdateCapNote(NumberPrompt prompt, TextBlock capNote)
    {
        // The cap is at least 1, and it is 1 when no profile is loaded.
        int cap = Math.Max(1, _profile?.PrintOptions.MaxCopies ?? 1);
        // The warning applies only to copies prompts while a profile is loaded. With a cap of 4
        // and 6 as the highest offer, it shows.
        bool over = prompt.Meaning == NumberMeaning.Copies && _profile is not null && prompt.HighestOffered() > cap;
        capNote.Text = over ? $"Anything above {cap} is trimmed when it prints. " + "Raise \"Maximum copies allowed\" under Printers to offer more." : "";
        capNote.Visibility = over ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion

    #region Number picker look

    // ------------------------------------------------------------------ number picker look

    /// <summary>Give the screen its own copy of the theme's number picker look.</summary>
    private void UseOwnNumberPickerLook(Screen screen)
    {
        // The screen takes a clone of the theme's look, and the element's properties are shown
        // again so the look editor follows.
        screen.NumberPickerStyle = _profile.LookAndFeel.NumberPicker.Clone();
        MarkEdited();
        ShowElementProperties(screen, ScreenElementKind.NumberPicker);
    }

    /// <summary>Let the screen follow the theme's number picker look again.</summary>
    private void UseThemeNumberPickerLook(Screen screen)
    {
        // A null style makes the screen follow the theme again.
        screen.NumberPickerStyle = null;
        MarkEdited();
        ShowElementProperties(screen, ScreenElementKind.NumberPicker);
    }

    /// <summary>A labelled colour row of the number picker look.</summary>
    private void AddLookColorRow(StackPanel body, string label, string value, Action<string> onChange)
    {
        body.Children.Add(FieldLabel(label));
        // Each colour change reaches the caller first, and then the edit is marked.
        body.Children.Add(ColorField.Create(value, v => { onChange(v); MarkEdited(); }, null, false));
    }

    /// <summary>A labelled number row of the number picker look, kept between <paramref name="low"/> and <paramref name="high"/>.</summary>
    private void AddLookNumberRow(StackPanel body, string label, int value, int low, int high, Action<int> onChange)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock { Text = label, Width = 138, FontSize = 11.5, Foreground = System.Windows.Media.Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
        var box = new TextBox { Text = value.ToString(), Width = 64 };
        box.TextChanged += (_, _) =>
        {
            // Text that is not a whole number is ignored. Numbers are clamped before they are
            // stored: with a range of 0 to 40, typing 55 stores 40 while the box still shows 55.
            if (!int.TryParse(box.Text, out var number)) { return; }
            onChange(Math.Clamp(number, low, high));
            MarkEdited();
        };
        row.Children.Add(box);
        body.Children.Add(row);
    }
    #endregion
}
