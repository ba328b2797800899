/*
 * Builds the editor's property panels for a screen's design pictures, its asset overlays and its
 * guest form, and writes each edit straight into the profile's model objects. Each panel is
 * rebuilt in the same order: PropertiesPanel is cleared, the add section and element list are
 * re-added, then a card is added whose handlers change the model, call MarkEdited, redraw with
 * RenderCanvasForScreen and reselect the item so its canvas box stays lit. Switching a picture
 * between an always-on asset and an asset overlay goes through DesignAssets after an undo
 * snapshot, and removing an overlay takes a snapshot the same way. Form settings call
 * ReselectAfterPreview instead of rebuilding the panel, so the field being typed in keeps its
 * focus.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
        /// <summary>
        /// Rebuilds the whole properties panel for a selected always-on picture. Every handler
        /// below closes over these same screen and asset objects and changes them in place, and
        /// those that change the drawing end with a redraw followed by SelectAsset.
        /// </summary>
        private void ShowAssetProperties(Screen screen, ScreenAsset asset)
        {
            // Clearing first and re-adding the add section and element list keeps the same panel
            // order as ShowOverlayProperties, so only the card differs between the two kinds of
            // selection.
            PropertiesPanel.Children.Clear();
            BuildAddSection(screen);
            BuildElementList(screen);

            // The card is cast to Panel so that the controls below can be appended to it as
            // children, one under another.
            var card = (Panel)Card("Design asset", "Selected. Drag its box on the screen to move or resize it.");
            // A null overlay tells BuildDesignAssetShows that this is an always-on asset, so its
            // picker starts on Always.
            card.Children.Add(BuildDesignAssetShows(screen, asset, null));
            card.Children.Add(Label("Picture"));
            var row = new DockPanel { LastChildFill = true };
            var replace = new Button { Content = "Replace...", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
            replace.Click += (_, _) =>
            {
                // Without a loaded profile and its folder there is nowhere to copy the file, so
                // the click does nothing.
                if (_profileDirectory == null || _profile == null) return;
                var file = MediaPicker.Pick(this, _profile, _profileDirectory,
                    "Choose a replacement picture", "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp|All files|*.*");
                if (file == null) return;
                try
                {
                    // The asset keeps the path returned by CopyInto, not the picked file's path.
                    // If the copy throws, this assignment never runs, so the old path stays and
                    // the message box shows the error.
                    asset.Path = ProfileAssets.CopyInto(_profileDirectory, "assets", file);
                    MarkEdited();
                    // Redrawing and then selecting again lights up this asset's box on the fresh
                    // canvas, so it appears with the new picture.
                    RenderCanvasForScreen(screen);
                    SelectAsset(screen, asset);
                }
                catch (Exception ex) { MessageBox.Show(this, $"Could not replace that picture: {ex.Message}", "Replace failed"); }
            };
            // The button is docked right and added before the text box, so LastChildFill gives the
            // rest of the row's width to the read-only path. Swapping the two Add calls would
            // change the layout.
            DockPanel.SetDock(replace, Dock.Right);
            row.Children.Add(replace);
            row.Children.Add(new TextBox { Text = asset.Path, IsReadOnly = true });
            card.Children.Add(row);
            card.Children.Add(Note("Kept in the profile's assets folder, so it travels with the profile. A transparent PNG sits best on a design."));
            // The setter updates the model and, when the selected box stands for this asset, that
            // box's rotation too. The canvas follows the change without a full redraw.
            card.Children.Add(BuildRotationControl(() => asset.Rotation, (value) =>
            {
                asset.Rotation = value;
                // This holds only when a box is selected, its Tag is a ScreenAsset and that asset
                // is this one; any other selection is left alone.
                if (_selectedBox is { Tag: ScreenAsset a } && a == asset) _selectedBox.Rotation = value;
                MarkEdited();
            }));
            // The key is "asset:" followed by the id, while overlays use "overlay:", so the
            // show-when picker can tell the two kinds apart even if their ids match.
            card.Children.Add(BuildShowWhenPicker(screen, "asset:" + asset.Id, () => SelectAsset(screen, asset)));

            card.Children.Add(Label("Order"));
            var order = new StackPanel { Orientation = Orientation.Horizontal };
            var backward = new Button { Content = "Send back", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
            var forward = new Button { Content = "Bring forward", Padding = new Thickness(10, 4, 10, 4) };
            // Offsets of -1 and +1 move the picture by one place in screen.Assets. ReorderAsset
            // ignores any move past either end.
            backward.Click += (_, _) => ReorderAsset(screen, asset, -1);
            forward.Click += (_, _) => ReorderAsset(screen, asset, +1);
            order.Children.Add(backward);
            order.Children.Add(forward);
            card.Children.Add(order);
            card.Children.Add(Note("Which picture is on top where two overlap. Buttons are always above every picture."));

            var hidden = new CheckBox { Content = "Hide this picture", IsChecked = asset.Hidden, Margin = new Thickness(0, 14, 0, 0) };
            // Both handlers set the flag outright instead of toggling it, then redraw and reselect
            // so the hidden state shows on the canvas at once.
            hidden.Checked += (_, _) => { asset.Hidden = true; MarkEdited(); RenderCanvasForScreen(screen); SelectAsset(screen, asset); };
            hidden.Unchecked += (_, _) => { asset.Hidden = false; MarkEdited(); RenderCanvasForScreen(screen); SelectAsset(screen, asset); };
            card.Children.Add(hidden);
            card.Children.Add(Note("Left out of the booth without being deleted, for a sponsor who is only at some events."));

            var remove = new Button { Content = "Remove from this screen", Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 6, 12, 6) };
            remove.Click += (_, _) => RemoveAsset(screen, asset);
            card.Children.Add(remove);
            // This runs after the card is complete, so every section of the rebuilt panel exists
            // when it is called.
            FoldScreenSections(screen);
        }

        /// <summary>
        /// Builds the "Shows" picker for both panels. Exactly one of asset and overlay is expected
        /// to be non-null: the asset panel passes a null overlay and the overlay panel a null
        /// asset. When asset is null, the file comes from overlay.Path.
        /// </summary>
        private FrameworkElement BuildDesignAssetShows(Screen screen, ScreenAsset? asset, ScreenOverlay? overlay)
        {
            var panel = new StackPanel();
            panel.Children.Add(Label("Shows"));
            var file = asset?.Path ?? overlay!.Path;
            // Counts the steps on this screen that show the overlay by its id. For an asset this
            // is 0.
            var steps = overlay == null ? 0 : DesignAssets.StepsShowing(screen, overlay.Id);
            // Decides from the file whether it may be always-on. The tooltip below ties a false
            // result to GIFs and videos.
            var nonIntrusive = DesignAssets.CanBeAlwaysOn(file);

            // An asset always reads as Always, while an overlay's state comes from
            // DesignAssets.ShowsOf.
            DesignAssetShows current = overlay == null ? DesignAssetShows.Always : DesignAssets.ShowsOf(screen, overlay);
            var combo = new ComboBox();
            // Always is offered only when the file can be always-on and no step names the overlay.
            // The tooltip checks the file first and the step count second. For example, a PNG
            // overlay named by two steps gets steps = 2, so Always is greyed out with the advice
            // to repoint those steps.
            var always = new ComboBoxItem
            {
                Content = "Always",
                Tag = DesignAssetShows.Always,
                IsEnabled = nonIntrusive && steps == 0,
                ToolTip = !nonIntrusive
                    ? "A GIF or a video plays as an asset overlay."
                    : steps > 0
                    ? "A step on this screen shows it by name. Point that step at another asset overlay first."
                    : "On the screen the whole time, under the buttons."
            };
            // WPF shows no tooltip on a disabled item by default; this keeps the reason visible on
            // the greyed-out Always item.
            ToolTipService.SetShowOnDisabled(always, true);
            combo.Items.Add(always);
            combo.Items.Add(new ComboBoxItem { Content = "Asset overlay, up when the screen opens", Tag = DesignAssetShows.WhenScreenOpens });
            combo.Items.Add(new ComboBoxItem { Content = "Asset overlay, when a button shows it", Tag = DesignAssetShows.WhenAButtonShowsIt });
            // First throws if no item's Tag equals current, so every value that current can take
            // here needs a matching item in this combo.
            combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().First(i => Equals(i.Tag, current));
            combo.SelectionChanged += (_, _) =>
            {
                // Ignores anything that is not one of these items, and ignores picking the value
                // already in force, so no undo snapshot or rebuild happens for a non-change.
                if (combo.SelectedItem is not ComboBoxItem { Tag: DesignAssetShows shows } || shows == current) return;
                ChangeDesignAssetShows(screen, asset, overlay, shows);
            };
            panel.Children.Add(combo);
            // The note describes the current state, not the pending choice. Its default arm uses
            // overlay! because for an asset current is always Always.
            panel.Children.Add(Note(current switch
            {
                DesignAssetShows.Always => "On the screen the whole time, under the buttons.",
                DesignAssetShows.WhenScreenOpens => "Up when the screen opens. A button's \"Show an asset overlay\" step swaps it for another or hides it. One asset overlay shows at a time.",
                _ => $"Shows when a button here runs \"Show an asset overlay\" and picks \"{overlay!.DisplayName}\". One asset overlay shows at a time."
            }));
            return panel;
        }

        /// <summary>
        /// Swaps what an asset does when a screen opens, which is entirely about where it is
        /// stored and which list points at it. The picture does not change.
        /// </summary>
        private void ChangeDesignAssetShows(Screen screen, ScreenAsset? asset, ScreenOverlay? overlay, DesignAssetShows shows)
        {
            // The snapshot is taken before any branch changes the screen, so one undo reverses
            // whichever conversion follows.
            SnapshotForUndo("change when a design asset shows");
            if (asset != null)
            {
                // ToOverlay returns the overlay that now holds the picture, and the selection and
                // panel move to that overlay.
                var now = DesignAssets.ToOverlay(screen, asset, shows);
                MarkEdited();
                RenderCanvasForScreen(screen);
                SelectOverlay(screen, now);
                return;
            }

            if (shows == DesignAssetShows.Always)
            {
                var turned = DesignAssets.ToAsset(screen, overlay!);
                // ToAsset can return null. In that case the handler stops without marking an edit
                // or redrawing.
                if (turned == null) return;
                MarkEdited();
                RenderCanvasForScreen(screen);
                SelectAsset(screen, turned);
                return;
            }

            // An overlay that stays an overlay only changes DefaultOverlayId. Choosing
            // WhenScreenOpens makes it the screen's one default, replacing any other. Choosing
            // WhenAButtonShowsIt clears the default only if it pointed here. For example, with the
            // default set to "b", setting overlay "a" to button-only leaves "b" in place.
            if (shows == DesignAssetShows.WhenScreenOpens)
            {
                screen.DefaultOverlayId = overlay!.Id;
            }
            else if (string.Equals(screen.DefaultOverlayId, overlay!.Id, StringComparison.Ordinal))
            {
                screen.DefaultOverlayId = null;
            }
            MarkEdited();
            RenderCanvasForScreen(screen);
            SelectOverlay(screen, overlay);
        }

        /// <summary>
        /// After a redraw, lights up the box of what was selected again, without rebuilding the
        /// panel, so a field being typed in keeps its focus.
        /// </summary>
        private void ReselectAfterPreview(object? tag)
        {
            // A null tag clears the selection. Equals rather than ReferenceEquals lets a value tag
            // such as ScreenElementKind.Form match the boxed tag on the redrawn box.
            _selectedBox = tag is null ? null : _boxes.FirstOrDefault(b => Equals(b.Tag, tag));
            // Every box is told its state, so the old highlight is switched off as the new one is
            // switched on.
            foreach (var b in _boxes) b.Highlight(ReferenceEquals(b, _selectedBox));
            RefreshSelectionTools();
        }

        /// <summary>
        /// Matches by reference because the box's tag is the overlay object itself. Any hotspot
        /// selection is cleared, then the panel is rebuilt for this overlay.
        /// </summary>
        private void SelectOverlay(Screen screen, ScreenOverlay overlay)
        {
            _selectedHotspot = null;
            _selectedBox = _boxes.FirstOrDefault(b => ReferenceEquals(b.Tag, overlay));
            foreach (var box in _boxes) box.Highlight(ReferenceEquals(box, _selectedBox));
            RefreshSelectionTools();
            ShowOverlayProperties(screen, overlay);
        }

        private void ShowOverlayProperties(Screen screen, ScreenOverlay overlay)
        {
            PropertiesPanel.Children.Clear();
            BuildAddSection(screen);
            BuildElementList(screen);

            var card = (Panel)Card("Asset overlay", "Selected. Drag its box on the screen to move or resize it.");
            card.Children.Add(BuildDesignAssetShows(screen, null, overlay));
            card.Children.Add(Label("Name"));
            var name = new TextBox { Text = overlay.Name };
            // A step picks the overlay by its id, so renaming changes only what the lists show.
            name.TextChanged += (_, _) => { overlay.Name = name.Text; MarkEdited(); };
            // Typing updates the model on each keystroke, but the redraw waits for LostFocus.
            // SelectOverlay rebuilds this panel, and doing that on every keystroke would replace
            // the text box mid-typing.
            name.LostFocus += (_, _) => { RenderCanvasForScreen(screen); SelectOverlay(screen, overlay); };
            card.Children.Add(name);
            card.Children.Add(Label("File"));
            card.Children.Add(new TextBox { Text = overlay.Path, IsReadOnly = true });
            card.Children.Add(BuildShowWhenPicker(screen, "overlay:" + overlay.Id, () => SelectOverlay(screen, overlay)));

            var hidden = new CheckBox { Content = "Hide this asset overlay", IsChecked = overlay.Hidden, Margin = new Thickness(0, 14, 0, 0) };
            hidden.Checked += (_, _) => { overlay.Hidden = true; MarkEdited(); RenderCanvasForScreen(screen); SelectOverlay(screen, overlay); };
            hidden.Unchecked += (_, _) => { overlay.Hidden = false; MarkEdited(); RenderCanvasForScreen(screen); SelectOverlay(screen, overlay); };
            card.Children.Add(hidden);

            var remove = new Button { Content = "Remove from this screen", Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 6, 12, 6) };
            remove.Click += (_, _) => RemoveOverlay(screen, overlay);
            card.Children.Add(remove);
            FoldScreenSections(screen);
        }

        private void RemoveOverlay(Screen screen, ScreenOverlay overlay)
        {
            // The snapshot comes first, so undo brings back the overlay, its layer and its place
            // as the one the screen opens with.
            SnapshotForUndo("remove asset overlay");
            DesignAssets.RemoveOverlay(screen, overlay);
            MarkEdited();
            // The selection fields are cleared before the redraw, so no box or hotspot of the
            // removed overlay stays selected. The panel then falls back to the screen's own
            // properties.
            _selectedBox = null;
            _selectedHotspot = null;
            RenderCanvasForScreen(screen);
            ShowScreenProperties(screen);
        }

        /// <summary>Moves a picture one place in the order they are drawn, which is everything sent back on screen.</summary>
        private void ReorderAsset(Screen screen, ScreenAsset asset, int offset)
        {
            // IndexOf returns -1 for a picture not on this screen, and the guard below drops that
            // case along with moves past either end. With [A, B, C], moving A by +1 removes it to
            // give [B, C], then inserts it at 1 to give [B, A, C]. Moving C by +1 gives to = 3,
            // which equals Count, so nothing happens.
            var from = screen.Assets.IndexOf(asset);
            var to = from + offset;
            if (from < 0 || to < 0 || to >= screen.Assets.Count) return;
            screen.Assets.RemoveAt(from);
            screen.Assets.Insert(to, asset);
            MarkEdited();
            RenderCanvasForScreen(screen);
            SelectAsset(screen, asset);
        }

        /// <summary>
        /// Appends to the body it is given rather than to PropertiesPanel. The handlers redraw and
        /// then call ReselectAfterPreview instead of rebuilding, so a field being typed in keeps
        /// its focus.
        /// </summary>
        private void BuildFormSettings(Screen screen, GuestForm form, StackPanel body)
        {
            body.Children.Add(Label("Title"));
            // The title editor is given the form's current panel and text colours at build time,
            // and each change redraws the form's box.
            body.Children.Add(new StyledTextBox(form.Title, v => { form.Title = v; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); }, "Title", false, form.BackgroundColor, form.TextColor, _profile));

            body.Children.Add(new TextBlock { Text = "Questions", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 2) });
            body.Children.Add(Note("Guests tap a question to answer it. Text and email open the on-screen keyboard, a choice steps through its options and yes/no flips."));
            var list = new StackPanel();
            // A local function, passed into every row so that a row's Remove button can redraw the
            // list after RemoveField. Clearing first stops rows from doubling up.
            void Rebuild()
            {
                list.Children.Clear();
                foreach (var f in form.Fields) list.Children.Add(BuildFieldRow(form, f, Rebuild));
            }
            Rebuild();
            body.Children.Add(list);

            var usesAButton = new CheckBox { Content = "Let a button on the screen submit it", IsChecked = form.UseAScreenButton, Margin = new Thickness(0, 10, 0, 2) };
            usesAButton.Checked += (_, _) => { form.UseAScreenButton = true; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); };
            usesAButton.Unchecked += (_, _) => { form.UseAScreenButton = false; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); };
            body.Children.Add(usesAButton);
            // Which of the two blocks below is shown is decided once, when these settings are
            // built, from UseAScreenButton at that moment.
            if (form.UseAScreenButton)
            {
                body.Children.Add(Note("The form draws no button of its own. Give a button on this screen a \"Submit the form\" step above its \"Go to a screen\", so a blank question stops the guest leaving."));
            }
            else
            {
                body.Children.Add(Label("Button that saves the answers"));
                var submitLabel = new TextBox { Text = form.SubmitLabel };
                submitLabel.TextChanged += (_, _) => { form.SubmitLabel = submitLabel.Text; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); };
                body.Children.Add(submitLabel);
            }

            body.Children.Add(new TextBlock { Text = "How it looks", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 2) });
            body.Children.Add(Note("The box on the screen shows the form as the guest sees it."));
            body.Children.Add(Label("Font"));
            body.Children.Add(FontPicker.Create(_profile, form.FontFamily, family => { form.FontFamily = family; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); }));
            body.Children.Add(Label("Panel color"));
            body.Children.Add(ColorField.Create(form.BackgroundColor, value => { form.BackgroundColor = value; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); }));
            body.Children.Add(Label("Question boxes"));
            body.Children.Add(ColorField.Create(form.FieldColor, value => { form.FieldColor = value; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); }));
            body.Children.Add(Label("Text color"));
            body.Children.Add(ColorField.Create(form.TextColor, value => { form.TextColor = value; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); }));
            body.Children.Add(Label("Button color"));
            body.Children.Add(ColorField.Create(form.ButtonColor, value => { form.ButtonColor = value; MarkEdited(); RenderCanvasForScreen(screen); ReselectAfterPreview(ScreenElementKind.Form); }));
            body.Children.Add(Label("Corner rounding"));
            var cornerRow = new StackPanel { Orientation = Orientation.Horizontal };
            // The slider starts from the stored radius clamped to 0 to 48, and snapping to ticks
            // of 2 means a drag stores even values.
            var cornerSlider = new Slider { Minimum = 0, Maximum = 48, Value = Math.Clamp(form.CornerRadius, 0, 48), Width = 220, VerticalAlignment = VerticalAlignment.Center, IsSnapToTickEnabled = true, TickFrequency = 2 };
            OneEditPerGesture(cornerSlider);
            var cornerLabel = new TextBlock { Text = $"{form.CornerRadius:0} px", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            cornerSlider.ValueChanged += (_, _) =>
            {
                // Rounding keeps the stored radius a whole number, which matches the label's "0"
                // format.
                form.CornerRadius = Math.Round(cornerSlider.Value);
                cornerLabel.Text = $"{form.CornerRadius:0} px";
                MarkEdited();
                RenderCanvasForScreen(screen);
            };
            cornerRow.Children.Add(cornerSlider);
            cornerRow.Children.Add(cornerLabel);
            body.Children.Add(cornerRow);

            body.Children.Add(new TextBlock { Text = "After the answers are saved", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 2) });
            body.Children.Add(Note("Usually \"go to\" the next screen. Nothing here means the guest stays on this screen."));
            body.Children.Add(BuildActionsEditor(form.OnSubmitActions, screen, "form-submit"));

            // Each question is listed as its id in braces, joined by commas. For example, fields
            // "name" and "email" give "{name}, {email}". With no questions, DefaultIfEmpty puts
            // "{name}" in as the example.
            body.Children.Add(Note($"Answers are saved with the session's photos and exported from Media on this PC. To print one on the strip, add a text to the strip design with the question's token: {string.Join(", ", form.Fields.Select(f => "{" + f.Id + "}").DefaultIfEmpty("{name}"))}."));
        }

        /// <summary>
        /// One question in the form's editor, with everything about it on the row so the sheet
        /// stays readable: what it is called, what it stores and where, whether it is required
        /// and what its options are.
        ///
        /// What it is called is typed here, and whatever it is called can go on the strip as {id}.
        /// </summary>
        private FrameworkElement BuildFieldRow(GuestForm form, FormField field, Action rebuild, Action? changed = null)
        {
            var border = new Border
            {
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 4)
            };
            var stack = new StackPanel();
            border.Child = stack;

            var top = new DockPanel { LastChildFill = true };
            var remove = new Button { Content = "Remove", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0) };
            // Removing updates the model, rebuilds the whole list through the callback, which
            // discards this row, and then tells any listener.
            remove.Click += (_, _) => { form.RemoveField(field); rebuild(); changed?.Invoke(); };
            DockPanel.SetDock(remove, Dock.Right);
            top.Children.Add(remove);
            var nameBox = new TextBox { Text = field.Label };
            // How this question is listed is decided by whether what it stores is shared. The note
            // above the row is the live copy of that rule, and two of the old field names start
            // with "child", so reading the id here would mark both of them wrong while they were
            // being typed into.
            var idNote = Note("");
            void RefreshIdNote()
            {
                // The answer is saved under the question's id, which stays as it is when the
                // question is renamed.
                idNote.Text = $"{{{field.Id}}} — saved with the session's photos";
            }
            // Only the label changes here. The note is refreshed, but the id it shows stays the
            // same, so a strip token already in use keeps working.
            nameBox.TextChanged += (_, _) => { field.Label = nameBox.Text; RefreshIdNote(); MarkEdited(); changed?.Invoke(); };
            top.Children.Add(nameBox);
            stack.Children.Add(top);
            RefreshIdNote();
            stack.Children.Add(idNote);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var kind = new ComboBox { Width = 130 };
            // Adds one item per enum value, labelled by KindWord. If the field's kind matches no
            // item, the first item is selected without changing field.Kind.
            foreach (FormFieldKind k in Enum.GetValues<FormFieldKind>())
            {
                kind.Items.Add(new ComboBoxItem { Content = KindWord(k), Tag = k });
            }
            kind.SelectedItem = kind.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, field.Kind)) ?? kind.Items.Cast<ComboBoxItem>().First();
            row.Children.Add(kind);
            var required = new CheckBox { Content = "Required", IsChecked = field.Required, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            required.Checked += (_, _) => { field.Required = true; MarkEdited(); };
            required.Unchecked += (_, _) => { field.Required = false; MarkEdited(); };
            row.Children.Add(required);
            stack.Children.Add(row);

            var choices = new StackPanel { Visibility = field.Kind == FormFieldKind.Choice ? Visibility.Visible : Visibility.Collapsed };
            choices.Children.Add(Label("Options, separated by commas"));
            var choicesBox = new TextBox { Text = string.Join(", ", field.Options) };
            choicesBox.TextChanged += (_, _) =>
            {
                // Splits on commas, trims each part and drops blanks. An empty result becomes
                // "Option 1", so a choice never has zero options. For example, " Red, ,Blue,"
                // gives Red and Blue. The text box keeps what was typed.
                field.Options = choicesBox.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (field.Options.Count == 0) field.Options.Add("Option 1");
                MarkEdited();
                changed?.Invoke();
            };
            choices.Children.Add(choicesBox);
            stack.Children.Add(choices);

            var consent = new StackPanel { Visibility = field.Kind == FormFieldKind.YesNo ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            consent.Children.Add(Label("Opt-in box for"));
            var consentCombo = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
            consentCombo.Items.Add(new ComboBoxItem { Content = "Not an opt-in box", Tag = "" });
            // Only text and email questions can be the target of an opt-in box. The list is taken
            // when the row is built.
            foreach (var other in form.Fields.Where(f => f.Kind is FormFieldKind.Email or FormFieldKind.Text))
            {
                // The label's plain text is shown, or the id when the label is blank. The id in
                // brackets tells apart two questions with the same label.
                consentCombo.Items.Add(new ComboBoxItem { Content = $"{(string.IsNullOrWhiteSpace(other.Label) ? other.Id : StyledText.Plain(other.Label))} ({other.Id})", Tag = other.Id });
            }
            // Matched by ordinal compare. A null ConsentFor equals no item's tag, not even the
            // empty one, so it falls back to item 0, "Not an opt-in box".
            consentCombo.SelectedItem = consentCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, field.ConsentFor, StringComparison.Ordinal)) ?? consentCombo.Items[0];
            consentCombo.SelectionChanged += (_, _) =>
            {
                if (consentCombo.SelectedItem is not ComboBoxItem { Tag: string id }) return;
                // An empty tag is stored as null, so "not an opt-in box" is always stored the same
                // way.
                field.ConsentFor = id.Length == 0 ? null : id;
                // An opt-in box cannot be required. Linking one unchecks Required, whose Unchecked
                // handler clears field.Required, and disables the box. Unlinking enables it again
                // but does not check it.
                if (!string.IsNullOrEmpty(field.ConsentFor)) required.IsChecked = false;
                required.IsEnabled = string.IsNullOrEmpty(field.ConsentFor);
                MarkEdited();
                changed?.Invoke();
            };
            // The same rule applies when the row is built, so an opt-in question loaded from the
            // profile starts with Required disabled.
            required.IsEnabled = string.IsNullOrEmpty(field.ConsentFor);
            consent.Children.Add(consentCombo);
            consent.Children.Add(Note("Guests check the box themselves. Its words and the time are saved with the answer."));
            stack.Children.Add(consent);

            // This handler is attached after choices and consent exist, because it toggles their
            // visibility. Changing the kind leaves Options and ConsentFor as they are; only which
            // sections show changes.
            kind.SelectionChanged += (_, _) =>
            {
                if (kind.SelectedItem is not ComboBoxItem { Tag: FormFieldKind chosen } || chosen == field.Kind) return;
                field.Kind = chosen;
                RefreshIdNote();
                choices.Visibility = field.Kind == FormFieldKind.Choice ? Visibility.Visible : Visibility.Collapsed;
                consent.Visibility = field.Kind == FormFieldKind.YesNo ? Visibility.Visible : Visibility.Collapsed;
                MarkEdited();
                changed?.Invoke();
            };

            return border;
        }
}
