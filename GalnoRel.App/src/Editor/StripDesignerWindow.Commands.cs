/*
 * Runs the print-strip designer window: it picks which layout to edit (a named design, or the
 * profile's default print) and rebuilds the header, status line, layers, properties and selection
 * chrome from that layout. Edits follow one pattern: Snapshot() pushes a clone of the layout onto
 * the undo stack before anything changes, the change is made to the layout in place, and Changed()
 * or AfterGeometryChange() then counts the edit and refreshes the panels. Undo and redo move
 * clones between two stacks and apply them back onto the same layout object through
 * RestoreSnapshot. Window_PreviewKeyDown routes keyboard shortcuts but leaves keys alone while a
 * text box, combo box or value control has focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class StripDesignerWindow : Window, IColorPickerHost
{
    private double _ppi = 84;

    /// <summary>
    /// Keyed by the item's model object, the same key the hidden, locked and keep-aspect sets use,
    /// rather than by a StripItem wrapper.
    /// </summary>
    private readonly Dictionary<object, Border> _visuals = new();
    private readonly Dictionary<string, BitmapImage> _artCache = new();
    private readonly Dictionary<string, List<int>> _artWidths = new();
    private readonly Canvas _handleLayer = new();
    private readonly List<FrameworkElement> _handles = new();
    private readonly Line _rotationStem = new();
    private readonly Border _sizeBadge = new();     // small live readout that follows a resize, so the
    private readonly TextBlock _sizeBadgeText = new();  // numbers do not have to be read off the sheet
    private readonly Rectangle _marquee = new();   // dashed rubber band, shown only while drawing one
    private string _handleId = "";
    private readonly Dictionary<object, Rect> _startBounds = new();                        // every dragged item's, keyed by its model
    private int _panelCount = -1;

    private readonly List<StripItem> _selection = new();
    private readonly HashSet<object> _hiddenModels = new();     // the Layers panel's eye-click, nothing that prints
    private readonly HashSet<object> _lockedModels = new();     // frozen on screen; the Layers panel still names them
    /// <summary>
    /// The constructor, RestoreSnapshot and SaveAsStyle_Click each re-seed this with every asset,
    /// so assets always start with their aspect ratio kept.
    /// </summary>
    private readonly HashSet<object> _keepAspectModels = new(); // assets whose padlock is shut

    /// <summary>
    /// Each entry is a whole-layout clone; Snapshot trims the undo stack to UndoDepth entries.
    /// </summary>
    private readonly System.Collections.Generic.Stack<StripLayout> _undo = new();
    private readonly System.Collections.Generic.Stack<StripLayout> _redo = new();
    /// <summary>
    /// True during construction and while RefreshAll copies layout values into the sliders and
    /// preset combo.
    /// </summary>
    private bool _loading = true;
    private double _snapInches = 1.0 / 8;   // drag snap, in inches
    private readonly List<(Slider Slider, TextBox Box, Func<double> PerUnit, string Format)> _sliderBoxes = new();
    private readonly List<(StripItem Item, Border Frame, TextBlock Readout)> _layerRows = new();

    public StripDesignerWindow(Profile profile, string profileDirectory, string designName)
    {
        InitializeComponent();
        GalnoRel.App.Studio.SnapshotHook.Attach(this);
        UiScale.Track(this, RootPanel, false, false);
        var leftSplitter = SideColumns.MakeSplitter();
        var rightSplitter = SideColumns.MakeSplitter();
        Grid.SetColumn(leftSplitter, 1);
        Grid.SetColumn(rightSplitter, 3);
        ColumnsGrid.Children.Add(leftSplitter);
        ColumnsGrid.Children.Add(rightSplitter);
        var columns = new SideColumns(ColumnsGrid, "strip",
            LeftColumn, leftSplitter, 300, 240, 200, "add and auto layout",
            RightColumn, rightSplitter, 440, 330, 280, "layers and settings", 260);
        columns.UseToggle(FoldLeftButton, true);
        columns.UseToggle(FoldRightButton, false);

        _profile = profile;
        _profileDirectory = profileDirectory;
        // A design name that is null or not in the profile falls back to the default print layout,
        // which is the profile's own object that Save_Click writes out.
        _designName = designName != null && profile.StripDesigns.ContainsKey(designName) ? designName : null;
        _layout = _designName == null ? profile.StripLayout : profile.StripDesigns[_designName];
        // An empty layout is given slots for the session's photo count before anything is drawn.
        if (_layout.Slots.Count == 0) _layout.RegenerateSlots(SessionPhotoCount);
        foreach (var asset in _layout.Assets) _keepAspectModels.Add(asset);

        PresetCombo.ItemsSource = StripPresets.All.Select(p => p.Name).Append("Custom").ToArray();
        SnapStepCombo.ItemsSource = SnapSteps.Select(s => s.Label).ToArray();
        RestoreSnapPreferences();
        BuildHandles();
        AddSliderBoxes();
        // A slider gesture can end by mouse release, by losing mouse capture or by a key release,
        // so all three end it.
        foreach (var slider in new[] { ScaleSlider, GapSlider, LeftMarginSlider, RightMarginSlider, TopMarginSlider, FooterSlider, ColumnsSlider })
        {
            slider.PreviewMouseLeftButtonUp += EndSliderGesture;
            slider.LostMouseCapture += EndSliderGesture;
            slider.PreviewKeyUp += EndSliderGesture;
        }
        // Cleared only once every control has been filled and wired.
        _loading = false;

        Loaded += (_, _) =>
        {
            FitToViewport();
            RefreshAll();
            // The second fit is queued at Loaded priority so it runs after the pending layout
            // work, when the viewport has its final size; the first fit may see sizes that are not
            // settled yet.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FitToViewport();
                RenderAll();
            }), DispatcherPriority.Loaded);
        };
    }

    private void RefreshAll()
    {
        _loading = true;
        // The finally keeps _loading from staying true if syncing throws.
        try
        {
            SyncSlidersFromLayout();
            SelectPresetFromLayout();
        }
        finally
        {
            _loading = false;
        }
        RenderAll();
        RefreshHeader();
        RefreshLayers();
        RefreshProperties();
        RefreshSelectionChrome();
        RefreshStatus();
    }

    private void RefreshHeader()
    {
        HeaderTitle.Text = _designName ?? "Default print";
        RenameButton.Visibility = _designName == null ? Visibility.Collapsed : Visibility.Visible;
        // The kind is the matching preset name up to its first '·', lowercased, so a name like
        // "Strip · 2x6" gives "strip"; a layout that matches no preset is called "print".
        var kind = StripPresets.MatchOf(_layout)?.Name.Split('·')[0].Trim().ToLowerInvariant() ?? "print";
        var sheet = _layout.StripsPerSheet <= 1
            ? "one per sheet"
            : $"{_layout.StripsPerSheet} per {_layout.SheetWidthInches:0.##}×{_layout.SheetHeightInches:0.##} sheet";
        var parts = new List<string>
        {
            $"{_layout.StripWidthInches:0.##}×{_layout.StripHeightInches:0.##} {kind}",
            sheet,
            $"{_layout.Slots.Count} photo slot{(_layout.Slots.Count == 1 ? "" : "s")}",
            $"{_layout.Dpi} dpi",
        };
        if (_designName == null)
        {
            // With no named designs, the default print is the only one, so it is printed for every
            // session.
            parts.Add(_profile.StripDesigns.Count == 0 ? "printed for every session" : "printed when no design is chosen");
        }
        else
        {
            // Lists the hotspots whose SelectStripDesign action names this design. The match is
            // ordinal, so it is case-sensitive.
            var buttons = _profile.Screens
                .SelectMany(s => s.Hotspots)
                .Where(h => h.Actions.Any(a => a.Type == ActionType.SelectStripDesign
                                               && string.Equals(a.Target, _designName, StringComparison.Ordinal)))
                .Select(h => "'" + h.Id + "'")
                .ToList();
            parts.Add(buttons.Count == 0 ? "not on any button yet" : "button " + string.Join(", ", buttons));
        }
        HeaderSubtitle.Text = string.Join("  ·  ", parts);
    }

    private void RefreshStatus()
    {
        StatusSheet.Text = $"sheet {_layout.SheetWidthInches:0.##} × {_layout.SheetHeightInches:0.##} in · {_layout.SheetPixelWidth} × {_layout.SheetPixelHeight} px";
        var media = PrinterMedia;
        // The printer checks run in order: still loading with no media yet, no media at all, a
        // media size that matches the sheet within 0.25, or none that matches.
        if (media.Count == 0 && PrinterMediaPending)
        {
            StatusMedia.Text = "checking the printer…";
            StatusMedia.Foreground = new SolidColorBrush(Color.FromRgb(154, 160, 170));
        }
        else if (media.Count == 0)
        {
            StatusMedia.Text = "no printer chosen under Printers";
            StatusMedia.Foreground = new SolidColorBrush(Color.FromRgb(154, 160, 170));
        }
        else if (PrintMediaCatalog.MatchSheet(media, _layout, 0.25) is { } match)
        {
            StatusMedia.Text = "✓ printer holds " + match.Media.Describe();
            StatusMedia.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128));
        }
        else
        {
            StatusMedia.Text = "⚠ printer does not hold this sheet";
            StatusMedia.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
        }
        // Only one warning shows; a safe-area problem hides a photo-count one.
        StatusWarn.Text = SafeAreaWarning() ?? PhotoCountWarning() ?? "";
        MatchSessionButton.Content = $"Match session · {SessionPhotoCount}";
        CustomChip.Visibility = IsHandLaidOut() ? Visibility.Visible : Visibility.Collapsed;
        AutoLayoutHint.Text = IsHandLaidOut()
            ? "A photo was placed by hand, so the sliders describe the others. Re-flow puts every photo back on the grid."
            : "The sliders rebuild every photo. Drag a photo afterwards to fine-tune it.";
    }

    private string SafeAreaWarning()
    {
        // The safe margin as a fraction of the strip; Math.Max caps it at 1 when the strip is
        // narrower than SafeInches. If SafeInches were 0.1 on a 2-inch-wide strip, safeX is 0.05,
        // and a slot at X 0.03 overshoots by (0.05 − 0.03) × 2 = 0.04 in.
        var safeX = SafeInches / Math.Max(SafeInches, _layout.StripWidthInches);
        var safeY = SafeInches / Math.Max(SafeInches, _layout.StripHeightInches);
        foreach (var slot in _layout.Slots)
        {
            // A full-bleed photo is meant to run past the cut.
            if (slot.Width >= 0.98 && slot.Height >= 0.98) continue;
            var overshoot = Math.Max(
                Math.Max(safeX - slot.X, slot.X + slot.Width - (1 - safeX)) * _layout.StripWidthInches,
                Math.Max(safeY - slot.Y, slot.Y + slot.Height - (1 - safeY)) * _layout.StripHeightInches);
            // Overshoots under 0.005 in are ignored as rounding; only the first offending slot is
            // reported.
            if (overshoot > 0.005)
                return $"⚠ photo {slot.PhotoIndex} reaches {overshoot:0.00} in past the safe area. The cut may clip it";
        }
        return null;
    }

    private string PhotoCountWarning()
    {
        var required = _layout.RequiredPhotoCount;
        var taken = SessionPhotoCount;
        // If a slot asks for photo 4 while the session takes 3, the warning names photo 4 and 3
        // taken.
        return required <= taken ? null : $"⚠ a slot asks for photo {required}, but the session takes {taken}";
    }

    private bool IsHandLaidOut()
    {
        if (_layout.Slots.Count == 0) return false;
        // Rebuilds the grid the sliders would produce for the same slot count and compares slot by
        // slot in list order, so reordered slots also count as placed by hand.
        var grid = StripLayoutOps.BuildSlots(_layout.Slots.Count, _layout.AutoLayout);
        if (grid.Count != _layout.Slots.Count) return true;
        for (var i = 0; i < grid.Count; i++)
        {
            var expected = grid[i];
            var actual = _layout.Slots[i];
            // Positions and sizes may differ by up to 0.002 of the strip and rotation by 0.01
            // before a slot counts as moved.
            if (Math.Abs(expected.X - actual.X) > 0.002
                || Math.Abs(expected.Y - actual.Y) > 0.002
                || Math.Abs(expected.Width - actual.Width) > 0.002
                || Math.Abs(expected.Height - actual.Height) > 0.002
                || Math.Abs(actual.Rotation) > 0.01)
                return true;
        }
        return false;
    }

    private void SetStatus(string text)
    {
        StatusText.Text = text;
    }

    private void Snapshot()
    {
        _undo.Push(_layout.Clone());
        // A Stack enumerates top first, so Take keeps the newest UndoDepth entries and Reverse
        // makes them push back oldest first. With UndoDepth 3 and a stack of 5,4,3,2 from the top,
        // 5,4,3 are kept, pushed as 3,4,5, and 5 is on top again.
        while (_undo.Count > UndoDepth)
        {
            var kept = _undo.Take(UndoDepth).Reverse().ToList();
            _undo.Clear();
            foreach (var layout in kept) _undo.Push(layout);
        }
        // The redo entries are saved before clearing so WithdrawSnapshot can put them back.
        _redoClearedBySnapshot = _redo.ToArray();
        _redo.Clear();
        RefreshUndoButtons();
    }

    private void WithdrawSnapshot()
    {
        if (_undo.Count > 0) _undo.Pop();
        if (_redoClearedBySnapshot is { } cleared)
        {
            _redo.Clear();
            // ToArray listed the stack top first, so pushing from the last element back leaves the
            // old top on top again.
            for (var i = cleared.Length - 1; i >= 0; i--) _redo.Push(cleared[i]);
        }
        _redoClearedBySnapshot = null;
        RefreshUndoButtons();
    }

    private void Changed(string what = null)
    {
        // Every edit is counted; only a message also tells the user the change needs saving.
        EditCount++;
        if (what != null) SetStatus(what + ". Press Save to keep it.");
    }

    private void RefreshUndoButtons()
    {
        UndoButton.IsEnabled = _undo.Count > 0;
        RedoButton.IsEnabled = _redo.Count > 0;
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();

    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto redo before the snapshot replaces it, so Redo can return to
        // it.
        _redo.Push(_layout.Clone());
        RestoreSnapshot(_undo.Pop());
        SetStatus("Undone.");
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(_layout.Clone());
        RestoreSnapshot(_redo.Pop());
        SetStatus("Redone.");
    }

    private void RestoreSnapshot(StripLayout snapshot)
    {
        _layout.ApplyDesign(snapshot);
        // Selection, hidden and locked items are all cleared, so an undo or redo also unhides and
        // unlocks everything; keep-aspect is re-seeded from the restored assets.
        _selection.Clear();
        _hiddenModels.Clear();
        _lockedModels.Clear();
        _keepAspectModels.Clear();
        foreach (var asset in _layout.Assets) _keepAspectModels.Add(asset);
        EditCount++;
        RefreshUndoButtons();
        RefreshAll();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The whole profile is written, not just this design; a failure is reported and
            // editing goes on.
            ProfileLoader.Save(_profile, _profileDirectory);
            SetStatus($"Saved '{_profile.Name}' at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save profile: " + ex.Message, "Save failed");
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void SaveAsStyle_Click(object sender, RoutedEventArgs e)
    {
        // FreeName supplies a name not already used in the profile as the suggestion.
        var suggested = StripDesignCatalog.FreeName(_profile, _designName == null ? "My print style" : _designName + " copy");
        var prompt = new TextPromptWindow("Save as a print style", "What guests see on the print-style screen.", suggested) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        var name = prompt.Value.Trim();
        // A blank name cancels quietly; an existing name is replaced only after the user confirms.
        if (name.Length == 0) return;
        if (_profile.StripDesigns.ContainsKey(name)
            && MessageBox.Show(this, "There is already a print style called '" + name + "'. Replace it?", "Save as a print style",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        StripDesignCatalog.SaveAs(_profile, _layout, name);
        var previous = _designName ?? "the default print";
        _designName = name;
        // From here on the window edits the stored copy, and undo history is dropped because it
        // held states of the previous layout.
        _layout = _profile.StripDesigns[name];
        _undo.Clear();
        _redo.Clear();
        RefreshUndoButtons();
        _selection.Clear();
        _hiddenModels.Clear();
        _lockedModels.Clear();
        _keepAspectModels.Clear();
        foreach (var asset in _layout.Assets) _keepAspectModels.Add(asset);
        // The cached printer media and _panelFor are dropped along with the other per-layout
        // state.
        _printerMedia = null;
        _panelFor = null;
        RefreshAll();
        Changed($"Saved as '{name}' and now editing it. {previous} is unchanged");
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        // Only named designs can be renamed; the default print has no name.
        if (_designName == null) return;
        var prompt = new TextPromptWindow("Rename design", "What guests see on the print-style screen.", _designName) { Owner = this };
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value)) return;
        var name = prompt.Value.Trim();
        if (name == _designName) return;
        // Unlike Save as a print style, renaming never replaces an existing design; it refuses
        // instead.
        if (_profile.StripDesigns.ContainsKey(name))
        {
            MessageBox.Show(this, "There is already a design called '" + name + "'.", "Rename design",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        StripDesignCatalog.Rename(_profile, _designName, name);
        _designName = name;
        Changed("Renamed to '" + name + "'");
        RefreshHeader();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Text-entry and combo controls keep every key; Escape only hands focus back to the strip
        // so the shortcuts work again.
        if (Keyboard.FocusedElement is TextBoxBase or ComboBox or ComboBoxItem or PasswordBox)
        {
            if (e.Key == Key.Escape) StripHost.Focus();
            return;
        }

        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var focused = Keyboard.FocusedElement;
        // Sliders, toggles and buttons in the properties panel keep arrows, Delete and Backspace,
        // while Ctrl shortcuts still reach the switch below.
        var controlOwnsKeys = focused is RangeBase or ToggleButton
                              || (focused is ButtonBase button && PropertiesPanel.IsAncestorOf(button));
        if (controlOwnsKeys && e.Key is Key.Back or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete) return;

        switch (e.Key)
        {
            case Key.Z when ctrl:
                Undo();
                e.Handled = true;
                return;
            case Key.Y when ctrl:
                Redo();
                e.Handled = true;
                return;
            case Key.A when ctrl:
                SelectAll();
                e.Handled = true;
                return;
            case Key.D when ctrl:
                DuplicateSelection();
                e.Handled = true;
                return;
            case Key.Back:
            case Key.Delete:
                RemoveSelection();
                e.Handled = true;
                return;
            case Key.Escape:
                Select(Array.Empty<StripItem>());
                e.Handled = true;
                return;
            case Key.OemCloseBrackets:
                NudgeLayer(1);
                e.Handled = true;
                return;
            case Key.OemOpenBrackets:
                NudgeLayer(-1);
                e.Handled = true;
                return;
            // The when clause covers both keys, so plain plus or minus does not zoom; each step
            // scales by 1.2.
            case Key.Add or Key.OemPlus when ctrl:
                SetZoom(CanvasZoom.ScaleX * 1.2);
                e.Handled = true;
                return;
            case Key.Subtract or Key.OemMinus when ctrl:
                SetZoom(CanvasZoom.ScaleX / 1.2);
                e.Handled = true;
                return;
            case Key.D0 when ctrl:
                ZoomFit_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
        }

        // Arrows move the selection a sixteenth of an inch (a quarter with Shift); with Ctrl they resize it.
        var step = shift ? 0.25 : 0.0625;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-step, 0.0),
            Key.Right => (step, 0.0),
            Key.Up => (0.0, -step),
            Key.Down => (0.0, step),
            _ => (0.0, 0.0),
        };
        // Keys that are not arrows, or arrows with nothing selected, leave the event unhandled.
        if ((dx == 0 && dy == 0) || _selection.Count == 0) return;

        // Inches become fractions of the strip: 0.0625 in on a 2-inch-wide strip moves 0.03125.
        var fx = dx / _layout.StripWidthInches;
        var fy = dy / _layout.StripHeightInches;
        // One snapshot covers the whole keypress, so a single undo reverses the move for every
        // selected item. Locked items are skipped.
        Snapshot();
        foreach (var item in _selection.Where(i => !_lockedModels.Contains(i.Model)))
        {
            if (ctrl)
            {
                // Resizing keeps X and Y, staying between MinSize and the space left to the right
                // or bottom edge.
                item.Width = Math.Clamp(item.Width + fx, MinSize, 1 - item.X);
                item.Height = Math.Clamp(item.Height + fy, MinSize, 1 - item.Y);
            }
            else
            {
                // Moving keeps the item inside the strip; an item wider than the strip stays
                // pinned at 0.
                item.X = Math.Clamp(item.X + fx, 0, Math.Max(0, 1 - item.Width));
                item.Y = Math.Clamp(item.Y + fy, 0, Math.Max(0, 1 - item.Height));
            }
            PositionVisual(item);
        }
        AfterGeometryChange();
        e.Handled = true;
    }

    private void AfterGeometryChange()
    {
        RefreshSelectionChrome();
        RefreshProperties();
        RefreshStatus();
        RefreshLayerLabels();
        Changed();
    }

    private void Select(IEnumerable<StripItem> items)
    {
        // The selection is replaced, not extended, and its order matters because Primary is the
        // last item.
        _selection.Clear();
        _selection.AddRange(items);
        RefreshSelectionChrome();
        RefreshLayerHighlights();
        RefreshProperties();
    }

    /// <summary>One item, several, or none: none puts the strip's own settings in the panel.</summary>
    private void Select(params StripItem[] items) => Select((IEnumerable<StripItem>)items);

    private void SelectAll() => Select(VisibleItems());

    private List<StripItem> VisibleItems()
        => StripItem.AllOf(_layout).Where(i => !_hiddenModels.Contains(i.Model)).ToList();

    /// <summary>
    /// The most recently added item in the selection, or null when nothing is selected.
    /// </summary>
    private StripItem Primary => _selection.LastOrDefault();

    private void RefreshSelectionChrome()
    {
        var primary = Primary;
        SelectionDot.Background = primary == null
            ? (Brush)ThemeResources.Res(this, "Brush.TextMuted")
            : new SolidColorBrush(StripItem.ColorOf(primary.Kind));
        SelectionLabel.Text = _selection.Count switch
        {
            0 => "Nothing selected",
            1 => primary.Name,
            _ => $"{_selection.Count} items",
        };
        RefreshCanvasSelection();
    }

    private void AddSlot_Click(object sender, RoutedEventArgs e)
    {
        Snapshot();
        // A new slot copies the primary item's slot, or the last slot when the primary is not a
        // photo slot or nothing is selected.
        var after = Primary?.Slot ?? _layout.Slots.LastOrDefault();
        // With no slots at all, a default slot for photo 1 is placed near the top.
        var slot = after?.Clone() ?? new StripSlot { PhotoIndex = 1, X = 0.06, Y = 0.025, Width = 0.88, Height = 0.2 };
        if (after != null)
        {
            slot.PhotoIndex = Math.Min(after.PhotoIndex + 1, Math.Max(SessionPhotoCount, after.PhotoIndex + 1));
            // The copy goes just below the slot it copies, clamped so it still fits. A slot at Y
            // 0.2 with height 0.2 gives Y 0.4 + MinSize.
            slot.Y = Math.Clamp(after.Y + after.Height + MinSize, 0, Math.Max(0, 1 - slot.Height));
        }
        _layout.Slots.Add(slot);
        RenderItems();
        RefreshLayers();
        Select(new[] { new StripItem(slot) });
        RefreshStatus();
        Changed("Added a photo slot");
    }

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        Snapshot();
        // A footer of at least 0.06 sizes the text. With a 0.2 footer the box is 0.09 tall and the
        // font 0.044; each later text sits another 0.05 lower, capped at 0.95.
        var footer = Math.Max(0.06, _layout.AutoLayout.Footer);
        var text = new StripText
        {
            Text = _layout.Texts.Count == 0 ? "{event}" : "{date}",
            X = 0.06,
            Width = 0.88,
            Height = Math.Clamp(footer * 0.45, 0.04, 0.12),
            Y = Math.Clamp(1 - footer + MinSize + _layout.Texts.Count * 0.05, 0, 0.95),
            FontSize = Math.Clamp(footer * 0.22, 0.015, 0.05),
        };
        _layout.Texts.Add(text);
        RenderItems();
        RefreshLayers();
        Select(new[] { new StripItem(text) });
        Changed("Added text");
    }

    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        var path = MediaPicker.Pick(this, _profile, _profileDirectory,
            "Choose a logo or image to place on the print",
            "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*");
        // A cancelled picker returns null and nothing is added.
        if (path != null) AddImageFromFile(path, default);
    }
}
