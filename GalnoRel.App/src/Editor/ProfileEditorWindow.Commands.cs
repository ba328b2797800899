/*
 * Implements the profile editor window's construction, its canvas keys, the value-based price
 * editor, single-step undo, saving and the screens list. The constructor watches the header and
 * selection labels, fills the Preview-as choices, builds the side columns and their splitters, and
 * hooks two PreviewKeyDown handlers that share one focus test. RenderValuePrice and
 * RenderPriceList build controls that write into a PriceRule as the author types; each edit calls
 * MarkEdited, then a local Describe that rewrites a live preview. Undo holds one whole-profile
 * clone taken by SnapshotForUndo, and UndoButton_Click copies it back. Automatic saving and Save
 * both check whether the file changed on disk before writing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    public ProfileEditorWindow()
    {
        // Must run first: every later line in the constructor touches elements that
        // InitializeComponent creates.
        InitializeComponent();
        // TextBlock has no TextChanged event, so a property descriptor watches Text on both
        // labels, and any change re-derives the control panel's two lines.
        var textProp = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        EventHandler onLabelText = (_, _) => UpdateControlPanelContext();
        textProp.AddValueChanged(SelectionLabel, onLabelText);
        textProp.AddValueChanged(HeaderTitle, onLabelText);
        Closed += (_, _) =>
        {
            // The descriptor holds references to the handler and to these labels, so both handlers
            // are removed when the window closes.
            textProp.RemoveValueChanged(SelectionLabel, onLabelText);
            textProp.RemoveValueChanged(HeaderTitle, onLabelText);
        };
        SnapshotHook.Attach(this);
        // Each pair is the text shown in the Preview-as combo and the tag kept on that item's Tag.
        foreach (var (label, tag) in new[] {("Everything", "all"), ("Photo session", "stills"),
            ("GIF session", "gif"), ("Boomerang session", "boomerang"), ("Video session", "video"),
            ("Digital-only night", "digital"), ("AI still working", "ai"),
            ("Session recording", "recording"), ("Session video ready", "recorded"), ("Session video sent", "videosent")})
        {
            // The recording options tag what happens to the .webm, and that does
            // not exist when the live recorder has not been bought.
            if (!PluginGates.SessionRecording && tag is "recording" or "recorded" or "videosent") continue;
            PreviewAsCombo.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        }
        // "Everything" is added first and is never skipped, so index 0 is always that choice.
        PreviewAsCombo.SelectedIndex = 0;
        RestoreSnapPreferences();

        // A mouse wheel over a narrow panel scrolls on the wheel instead of
        // being swallowed by whatever control sits under the pointer.
        WheelScrollsPage.Attach(PropertiesScroller);
        WindowPlacement.Track(this, "editor");

        // DPI is chosen where profiles are managed, not beside the screen list.
        UiScale.Track(this, RootPanel, controlFontFollows: true, controlHeightFollows: false);

        // Same draggable dividers as the booth's editor. The properties column
        // fits a screen snapped to the side of a normal display as well as a
        // full width one. Both columns fold away.
        var leftSplitSide = SideColumns.MakeSplitter();
        var rightSplitSide = SideColumns.MakeSplitter();
        // Columns 1 and 3 of ColumnsGrid are the splitter slots. The splitters are made in code
        // and added after the children declared in markup.
        Grid.SetColumn(leftSplitSide, 1);
        Grid.SetColumn(rightSplitSide, 3);
        ColumnsGrid.Children.Add(leftSplitSide);
        ColumnsGrid.Children.Add(rightSplitSide);

        _sideColumns = new SideColumns(ColumnsGrid, "editor",
            LeftColumn, leftSplitSide, 248, 196, 170, "screens and widgets",
            RightColumn, rightSplitSide, 400, 320, 260, "layers and properties", 280);
        _sideColumns.UseToggle(FoldLeftButton, true);
        _sideColumns.UseToggle(FoldRightButton, false);

        // The key hint earns its line only when the window is wide enough that
        // the preview is not being squeezed by long text.
        RootPanel.SizeChanged += (_, _) =>
            KeysHint.Visibility = RootPanel.ActualWidth >= 1500 ? Visibility.Visible : Visibility.Collapsed;

        // Both handlers run on the same event in the order they are added. OnEditorKeyDown marks
        // the keys it uses as handled, and OnCanvasZoomKeys returns at once on a handled key, so
        // one key press never does both jobs.
        PreviewKeyDown += OnEditorKeyDown;
        PreviewKeyDown += OnCanvasZoomKeys;
    }

    /// <summary>
    /// Zoom keys need Control alone; the modifiers must equal exactly Control, so Ctrl+Shift+plus
    /// is ignored. Each step multiplies or divides the current X scale by 1.25: from 1.0, plus
    /// gives 1.25 and then 1.5625, and minus gives 0.8. Ctrl+0 fits the canvas to the view.
    /// </summary>
    private void OnCanvasZoomKeys(object sender, KeyEventArgs e)
    {
        if (e.Handled || Keyboard.Modifiers != ModifierKeys.Control || KeysBelongToFocusedControl())
            return;
        switch (e.Key)
        {
            case Key.Add or Key.OemPlus:
                SetZoom(CanvasZoom.ScaleX * 1.25, true); e.Handled = true; break;
            case Key.Subtract or Key.OemMinus:
                SetZoom(CanvasZoom.ScaleX / 1.25, true); e.Handled = true; break;
            case Key.D0 or Key.NumPad0:
                ZoomToFit(); e.Handled = true; break;
        }
    }

    // The widgets list is told the room it has, and the hint under it hides
    // when space runs out. Narrow columns get two tiles across instead of three.
    private void LeftColumn_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (WidgetsScroller is null) return;
        // The list gets the column height less 250, with 120 as the floor. A column 700 high gives
        // 450, and any column under 370 high gives 120.
        WidgetsScroller.MaxHeight = Math.Max(120, e.NewSize.Height - 250);
        WidgetsHint.Visibility = e.NewSize.Height >= 760 ? Visibility.Visible : Visibility.Collapsed;
        AddTilesPanel.Columns = e.NewSize.Width >= 228 ? 3 : 2;
    }

    private void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        // Every command below needs a selected box. Each one returns after it runs, so the first
        // match wins: Escape, then Delete or Back, then Ctrl+D, then the arrows.
        if (_selectedBox is null || KeysBelongToFocusedControl()) return;

        if (e.Key == Key.Escape && _selectedScreen is { } current)
        {
            e.Handled = true;
            DeselectEverything(current);
            return;
        }

        if ((e.Key is Key.Back or Key.Delete) && _selectedScreen is { } screen)
        {
            e.Handled = true;
            // The box's Tag says what the box stands for. RemoveByTag picks the matching removal
            // from it.
            RemoveByTag(screen, _selectedBox.Tag);
            return;
        }

        // Ctrl+D copies the selected button a little down and to the right.
        if (e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) != 0
            && _selectedBox.Tag is Hotspot original && _selectedScreen is { } target)
        {
            e.Handled = true;
            // Positions are fractions of the screen, 0 to 1, so the 0.03 offset is clamped to keep
            // the copy inside. With X 0.9 and width 0.2, X becomes min(0.8, 0.93) = 0.8. Actions
            // are cloned one by one, so editing the copy's actions leaves the original's alone.
            var copy = new Hotspot
            {
                Id = NextHotspotId(target),
                Label = original.Label,
                Hidden = original.Hidden,
                X = Math.Min(1 - original.Width, original.X + 0.03),
                Y = Math.Min(1 - original.Height, original.Y + 0.03),
                Width = original.Width,
                Height = original.Height,
                Actions = original.Actions.Select(a => a.Clone()).ToList()
            };
            target.Hotspots.Add(copy);
            MarkEdited();
            // The canvas is redrawn before SelectHotspot runs, so the copy is already drawn when
            // it is selected.
            RenderCanvasForScreen(target);
            SelectHotspot(copy);
            // A button with a blank label is named by its Id in the message.
            StatusText.Text = $"Duplicated '{(string.IsNullOrWhiteSpace(original.Label) ? original.Id : original.Label)}'. Press Save to keep it.";
            return;
        }

        // Arrows move the selection, Shift moves ten times as far, Ctrl resizes.
        var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        var resize = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-step, 0),
            Key.Right => (step, 0),
            Key.Up => (0, -step),
            Key.Down => (0, step),
            _ => (0, 0)
        };
        // Any other key, including a Ctrl+D with no button selected, stays unhandled so it keeps
        // routing.
        if (dx == 0 && dy == 0) return;
        if (resize) _selectedBox.NudgeSize(dx, dy);
        else _selectedBox.Nudge(dx, dy);
        e.Handled = true;
    }

    /// <summary>
    /// Sends a removal to the method for the element's type. Built-in elements are tagged by their
    /// ScreenElementKind alone, so they are removed with no element object.
    /// </summary>
    private void RemoveByTag(Screen screen, object tag)
    {
        switch (tag)
        {
            case Hotspot hotspot:
                RemoveElement(screen, ScreenElementKind.Button, hotspot);
                break;
            case ScreenAsset asset:
                RemoveAsset(screen, asset);
                break;
            case ScreenText text:
                RemoveText(screen, text);
                break;
            case ScreenOverlay overlay:
                RemoveOverlay(screen, overlay);
                break;
            case PhotoPane pane:
                RemovePhotoPane(screen, pane);
                break;
            case ScreenElementKind kind:
                RemoveElement(screen, kind, null);
                break;
            default:
                // The exit button's tag is matched by reference. It is never removed here; the
                // status line only explains how to hide it.
                if (tag == ExitButtonTag)
                    StatusText.Text = "The exit button stays while leaving kiosk mode is locked under Security. Uncheck \"Show it on this screen\" to hide it here.";
                break;
        }
    }

    private void FocusCanvas() => CanvasScroller.Focus();

    // The panel's two lines follow the header and the selection: which screen, and what on it is
    // selected.
    private void UpdateControlPanelContext()
    {
        // The screen's name, or its Id when the name is blank, in capitals. With no screen
        // selected the line is empty.
        ControlPanelContext.Text = _selectedScreen is { } screen
            ? (string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name).ToUpperInvariant()
            : "";
        // The "Nothing selected" placeholder counts as blank, so the title falls back to "This
        // screen".
        ControlPanelTitle.Text = string.IsNullOrWhiteSpace(SelectionLabel.Text) || SelectionLabel.Text == "Nothing selected"
            ? "This screen"
            : SelectionLabel.Text;
    }

    // Keys typed into an editing control belong to that control, not to the canvas.
    private bool KeysBelongToFocusedControl()
    {
        var focused = Keyboard.FocusedElement;
        // RangeBase covers sliders and scroll bars, and ToggleButton covers check boxes and radio
        // buttons. Plain buttons count only inside the properties panel, so after a toolbar button
        // is clicked the keys still reach the canvas.
        if (focused is TextBox or ComboBox or ComboBoxItem or PasswordBox or RangeBase or ToggleButton)
            return true;
        return focused is ButtonBase button && PropertiesPanel.IsAncestorOf(button);
    }

    /// <summary>
    /// Compares by reference, so two objects with equal values are still separate entries.
    /// </summary>
    private readonly HashSet<object> _flowOpen = new(ReferenceEqualityComparer.Instance);
    private readonly List<Action> _flowRefresh = new();
    /// <summary>
    /// Builds the editor for a price taken from a saved session value: a value picker, a mode
    /// combo, a body for the chosen mode and a preview note. The local Refresh redraws the mode
    /// body, and Describe rewrites the preview after every edit.
    /// </summary>
    private void RenderValuePrice(StackPanel body, PriceRule rule)
    {
        body.Children.Add(Label("Priced from the saved value"));
        var preview = Note("");
        body.Children.Add(ValueNamePicker(rule.ValueName, ValueCatalog().Where(v => v.CanPrice).Select(v => v.Name),
            v =>
            {
                // A name that cleans to the one already saved is no edit.
                if (SessionValueCatalog.CleanName(rule.ValueName) == SessionValueCatalog.CleanName(v)) return;
                // A null name from the picker is stored as an empty string.
                rule.ValueName = v ?? "";
                MarkEdited();
                Describe();
            },
            "Pick or type the value, like price or prints."));
        body.Children.Add(Label("How it becomes a price"));
        var mode = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        mode.Items.Add(new ComboBoxItem { Content = "Charge it as the amount", Tag = PriceMode.ChargeTheValue });
        mode.Items.Add(new ComboBoxItem { Content = "A price for each one", Tag = PriceMode.PerUnit });
        mode.Items.Add(new ComboBoxItem { Content = "Look it up in a price list", Tag = PriceMode.PriceList });
        // A mode this version does not know is offered only when the rule already holds it, so
        // the combo can show the current mode without offering it for new rules.
        if (rule.Mode == PriceMode.Unknown)
            mode.Items.Add(new ComboBoxItem { Content = "(set by a newer version, pick one)", Tag = PriceMode.Unknown });
        // The saved mode is selected before SelectionChanged is hooked up, so showing the rule's
        // current mode is not counted as an edit.
        mode.SelectedItem = mode.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, rule.Mode));
        AutomationProperties.SetName(mode, "Price mode");
        body.Children.Add(mode);
        var modeBody = new StackPanel();
        body.Children.Add(modeBody);
        // The preview goes in after modeBody, so it stays below whatever Refresh draws there.
        body.Children.Add(preview);
        // Refresh and Describe are local functions, so they can be called before their
        // declarations.
        Refresh();
        Describe();
        mode.SelectionChanged += (_, _) =>
        {
            // Picking the mode already stored does nothing. The "newer version" item can only
            // match a rule whose mode is already Unknown, so picking it never changes anything.
            if (mode.SelectedItem is not ComboBoxItem { Tag: PriceMode picked } || picked == rule.Mode) return;
            rule.Mode = picked;
            // A fresh price list starts with a row for every value the buttons save. Rows from an
            // earlier visit to the list are kept.
            if (picked == PriceMode.PriceList && rule.Rows.Count == 0 && Known() is { } info)
                rule.Rows.AddRange(info.KnownValues.Select(v => new PriceRow { Value = v }));
            MarkEdited();
            Refresh();
            Describe();
        };

        // The catalog is searched on every call, so a rename of the value takes effect at once.
        SessionValueInfo? Known() => SessionValueCatalog.Find(ValueCatalog(), rule.ValueName);

        void Refresh()
        {
            // Clearing drops the previous mode's controls along with their handlers.
            modeBody.Children.Clear();
            switch (rule.Mode)
            {
                case PriceMode.ChargeTheValue:
                    modeBody.Children.Add(Note("The value is the price: a button that saved price = 8.00 is charged $8.00."));
                    break;
                case PriceMode.PerUnit:
                    var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                    line.Children.Add(new TextBlock { Text = "$  ", VerticalAlignment = VerticalAlignment.Center });
                    // A price of zero shows as an empty box, not as 0.00.
                    var unit = new TextBox { Text = rule.UnitPrice > 0m ? SessionValueNumbers.Money(rule.UnitPrice) : "", Width = 100 };
                    AutomationProperties.SetName(unit, "Price for each one");
                    unit.TextChanged += (_, _) =>
                    {
                        // Text that does not parse, or a negative amount, is stored as 0.
                        rule.UnitPrice = SessionValueNumbers.TryParse(unit.Text, out var amount) && amount >= 0m ? amount : 0m;
                        MarkEdited();
                        Describe();
                    };
                    line.Children.Add(unit);
                    line.Children.Add(new TextBlock { Text = "  for each one", VerticalAlignment = VerticalAlignment.Center });
                    modeBody.Children.Add(line);
                    break;
                case PriceMode.PriceList:
                    // Known and Describe are passed on so the list can read the current values and
                    // refresh this preview.
                    RenderPriceList(modeBody, rule, Known, Describe);
                    break;
                default:
                    modeBody.Children.Add(Note("This price was set up by a newer version of GalnoRel. Pick how it should work here."));
                    break;
            }
        }

        // Checks run in order of severity and each stops the rest: no name, no button saves it,
        // guests type it, no example values, and then priced examples.
        void Describe()
        {
            var name = SessionValueCatalog.CleanName(rule.ValueName);
            var info = Known();
            preview.Foreground = Brushes.Gray;
            if (name.Length == 0) { preview.Text = "Pick the value this price comes from."; return; }
            if (info is null)
            {
                preview.Text = $"Nothing saves {{{name}}} yet, so the booth refuses to charge. Give the buttons before this screen a \"Save a value\" named {name}.";
                preview.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger");
                return;
            }
            if (!info.CanPrice)
            {
                preview.Text = "Guests type {" + name + "} themselves, so the booth will not price from it. Save it with a button, a number picker or a choice question.";
                preview.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger");
                return;
            }
            // With no example values to price, the preview lists what sets the value instead.
            if (info.KnownValues.Count == 0) { preview.Text = $"{{{name}}} is saved by {string.Join("; ", info.SetBy)}."; return; }
            // Each known value is priced as if a guest had just saved it; twelve examples at most.
            string Priced(string value) => PriceRules.Resolve(rule, _ => value).Amount is { } amount
                ? value + " → $" + SessionValueNumbers.Money(amount) : value + " → can't charge";
            // This checks every known value, not only the twelve shown, so the warning can come
            // from a value beyond the examples.
            var uncharged = info.KnownValues.Any(value => PriceRules.Resolve(rule, _ => value).Amount is null);
            preview.Text = string.Join("  ·  ", info.KnownValues.Take(12).Select(Priced))
                + (uncharged ? ". A guest who picks a value the booth cannot charge is not asked for money. Fix it before the event." : ".");
            if (uncharged) preview.Foreground = (Brush)ThemeResources.Res(this, "Brush.Danger");
        }
    }

    /// <summary>
    /// Builds an editable table of value-to-price rows. Each row writes into its PriceRow as the
    /// author types, and adding or removing a row rebuilds the table.
    /// </summary>
    private void RenderPriceList(StackPanel host, PriceRule rule, Func<SessionValueInfo?> known, Action describe)
    {
        var rows = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        host.Children.Add(rows);
        // The first fill runs before the footer is added, so rows sit above the buttons. Later
        // redraws clear only the rows panel, and the footer stays.
        Populate();

        // Rows are rebuilt from the list each time; every box has already copied its text into
        // its row, so a full redraw loses nothing.
        void Populate()
        {
            rows.Children.Clear();
            if (rule.Rows.Count == 0)
                rows.Children.Add(Note("No prices yet. Add a row for each value a button saves."));
            foreach (var priceRow in rule.Rows)
            {
                var row = priceRow;
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 48 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 56 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var value = new TextBox { Text = row.Value };
                AutomationProperties.SetName(value, "Price list value");
                var costs = new TextBlock { Text = " costs $ ", VerticalAlignment = VerticalAlignment.Center };
                // A zero price shows as an empty box, the same as in per-unit mode.
                var price = new TextBox { Text = row.Price > 0m ? SessionValueNumbers.Money(row.Price) : "" };
                AutomationProperties.SetName(price, "Price list price");
                var remove = new Button { Content = "✕", Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Remove this row", VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(remove, "Remove this row");
                Grid.SetColumn(costs, 1);
                Grid.SetColumn(price, 2);
                Grid.SetColumn(remove, 3);
                grid.Children.Add(value);
                grid.Children.Add(costs);
                grid.Children.Add(price);
                grid.Children.Add(remove);
                rows.Children.Add(grid);
                // Wired after the boxes hold their saved text, so drawing the list is no edit.
                value.TextChanged += (_, _) => { row.Value = value.Text.Trim(); MarkEdited(); describe(); };
                price.TextChanged += (_, _) =>
                {
                    row.Price = SessionValueNumbers.TryParse(price.Text, out var amount) && amount >= 0m ? amount : 0m;
                    MarkEdited();
                    describe();
                };
                // The row goes from the rule first, then the table is redrawn without it and the
                // preview is updated.
                remove.Click += (_, _) => { rule.Rows.Remove(row); MarkEdited(); Populate(); describe(); };
            }
        }

        var footer = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        var add = new Button { Content = "+ Add a row", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4) };
        // A new row is blank, with an empty value and a zero price, until the author fills it in.
        add.Click += (_, _) => { rule.Rows.Add(new PriceRow()); MarkEdited(); Populate(); describe(); };
        footer.Children.Add(add);
        var recover = new Button { Content = "Add the values the buttons save", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4) };
        // Values that already have a row are skipped, so repeated clicks add nothing twice.
        recover.Click += (_, _) =>
        {
            // With no catalog entry the list of values is empty, so this falls through to the
            // "already has a row" message. PriceRules.FindRow decides what counts as a match.
            var missing = (known()?.KnownValues ?? Array.Empty<string>()).Where(v => PriceRules.FindRow(rule.Rows, v) is null).ToList();
            if (missing.Count == 0)
            {
                StatusText.Text = "Every value the buttons save already has a row.";
                return;
            }
            rule.Rows.AddRange(missing.Select(v => new PriceRow { Value = v }));
            MarkEdited();
            Populate();
            describe();
        };
        footer.Children.Add(recover);
        host.Children.Add(footer);
    }

    /// <summary>
    /// Chooses the screen to show in order: the requested Id, then the start screen, then the first
    /// screen. Asking for an Id that does not exist opens the start screen.
    /// </summary>
    public void LoadProfile(Profile profile, string directory, string? screenId = null)
    {
        _profile = profile;
        _profileDirectory = directory;
        RefreshScreensList();
        // The guard matters because Screens[0] would throw on an empty profile.
        if (profile.Screens.Count > 0)
            SelectScreen(profile.Screens.FirstOrDefault(s => screenId is not null && s.Id == screenId)
                ?? profile.Screens.FirstOrDefault(s => s.Id == profile.StartScreenId) ?? profile.Screens[0]);
        StatusText.Text = $"Editing '{profile.Name}' in {directory}";
    }

    private int _pretendPhoto = 1;
    private BoothMode _pretendMode = BoothMode.PrintAndDigital;
    private bool _pretendInternet = true;
    private string _pretendTime = "20:00";
    /// <summary>
    /// Keys ignore case, so "Price" and "price" are one entry.
    /// </summary>
    private readonly Dictionary<string, string> _pretendValues = new(StringComparer.OrdinalIgnoreCase);

    private readonly List<EditableBox> _boxes = new();

    private string _undoWhat = "";

    /// <summary>
    /// Keeps one whole-profile copy from just before a change. A new snapshot replaces the last
    /// one, so only the most recent change can be undone.
    /// </summary>
    private void SnapshotForUndo(string what)
    {
        if (_profile is null) return;
        _undoSnapshot = ProfileLoader.Clone(_profile);
        _undoWhat = what;
        _undoAwaitingRemoval = true;
        UndoButton.IsEnabled = true;
        UndoButton.Content = "Undo: " + what;
    }

    private void ClearUndo()
    {
        // Returns early when there is nothing to clear, so the button is left as it is.
        if (_undoSnapshot is null) return;
        _undoSnapshot = null;
        _undoAwaitingRemoval = false;
        UndoButton.IsEnabled = false;
        UndoButton.Content = "Undo";
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null || _undoSnapshot is null) return;
        var screenId = _selectedScreen?.Id;
        // Copies the snapshot into the same profile object, so code holding _profile keeps a valid
        // reference.
        _profile.CopyFrom(_undoSnapshot);
        ClearUndo();
        MarkEdited();
        // The selection is remembered by screen Id, not by reference. All three selection fields
        // are cleared before the list is rebuilt.
        _selectedScreen = null;
        _selectedHotspot = null;
        _selectedBox = null;
        RefreshScreensList();
        var screen = (screenId is not null ? _profile.FindScreen(screenId) : null)
            ?? _profile.FindScreen(_profile.StartScreenId) ?? _profile.Screens.FirstOrDefault();
        if (screen is not null) SelectScreen(screen);
        // ClearUndo leaves _undoWhat alone, so the message can still name the change.
        StatusText.Text = $"Put back: {_undoWhat}.";
    }

    // Changes are saved after a short pause instead of on every edit, Save
    // writes at once, and a preference turns automatic saving off.
    private readonly bool _autoSave = EditorPreferences.Load().AutoSave;
    /// <summary>
    /// The limit is 128 × 1024 × 1024 = 134,217,728, worked out as a long.
    /// </summary>
    private readonly ArtworkCache _artwork = new(128L * 1024 * 1024);
    /// <summary>
    /// Made on first use. The Tick handler stops the timer before saving, so each start gives at
    /// most one save 1.2 seconds later.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _autoSaveTimer
    {
        get
        {
            if (_autoSaveTimerField is not null) return _autoSaveTimerField;
            _autoSaveTimerField = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            _autoSaveTimerField.Tick += (_, _) => { _autoSaveTimerField.Stop(); AutoSaveQuietly(); };
            // Stopping on close keeps the timer from firing once the window is closed.
            Closed += (_, _) => _autoSaveTimerField.Stop();
            return _autoSaveTimerField;
        }
    }

    private void AutoSaveQuietly()
    {
        // Once a problem stops automatic saving, every later tick returns here without writing.
        if (_autoSaveStopped || _profile is null || _profileDirectory is null) return;
        // A file replaced under us still holds the author's current layout,
        // and writing over it with the older copy in memory would throw that
        // away. Stop and let Save ask which to keep.
        if (ProfileLoader.ChangedOnDiskSince(_profile, _profileDirectory))
        {
            _autoSaveStopped = true;
            StatusText.Text = "Not saved automatically: this profile changed on disk. Press Save to decide.";
            return;
        }
        try
        {
            ProfileLoader.Save(_profile, _profileDirectory);
            StatusText.Text = $"Saved automatically at {DateTime.Now:T}";
        }
        catch (Exception ex)
        {
            // A write that fails every few seconds produces a dialog every few
            // seconds. The next Save press says it again and gets a dialog.
            _autoSaveStopped = true;
            StatusText.Text = $"Not saved automatically: {ex.Message} Press Save to try again.";
        }
    }

    private void SaveProfileButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_profile is null || _profileDirectory is null) return;
        // Answering No leaves both the file and the copy open here untouched. A save that fails
        // shows its error in a dialog, unlike the quiet automatic save.
        if (ProfileLoader.ChangedOnDiskSince(_profile, _profileDirectory)
            && MessageBox.Show(this, "This profile changed on disk since it was opened. Replace the file on disk with the copy open here?",
                "Profile changed on disk", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            ProfileLoader.Save(_profile, _profileDirectory);
            StatusText.Text = $"Saved '{_profile.Name}' to {_profileDirectory} at {DateTime.Now:T}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save profile: {ex.Message}", "Save failed");
        }
    }

    public void SelectScreenById(string screenId)
    {
        // An unknown Id, or no profile open, is ignored.
        var screen = _profile?.Screens.FirstOrDefault(s => s.Id == screenId);
        if (screen is not null) SelectScreen(screen);
    }

    private void PreviewButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_profile is null || _profileDirectory is null)
        {
            MessageBox.Show(this, "There is no profile open to preview.", "Nothing to preview");
            return;
        }
        if (_selectedScreen is null)
        {
            MessageBox.Show(this, "Pick a screen on the left to preview it.", "Nothing to preview");
            return;
        }

        // A preconfigured screen opens the guest gallery preview for the whole profile. Any other
        // screen gets the single-screen preview.
        if (_selectedScreen.PreConfigured)
            new GuestGalleryPreviewWindow(_profile, _profileDirectory) { Owner = this }.Show();
        else
            new ScreenPreviewWindow(_profile, _selectedScreen, _profileDirectory) { Owner = this }.Show();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private string? PromptText(string title, string label, string defaultValue)
    {
        var dialog = new TextPromptWindow(title, label, defaultValue) { Owner = this };
        // A cancelled dialog returns null, so callers can tell it apart from an empty answer.
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    // Batched: a change that touches every screen at once asks for one pass.
    private void RefreshScreensListSoon()
    {
        // The first call queues one refresh at background priority, and later calls return until
        // it runs. The flag is cleared before the refresh, so a call made during the refresh
        // queues another.
        if (_screensListRefreshQueued) return;
        _screensListRefreshQueued = true;
        Dispatcher.BeginInvoke(() => { _screensListRefreshQueued = false; RefreshScreensList(); }, DispatcherPriority.Background);
    }

    private void RefreshScreensList()
    {
        if (_profile is null) return;
        // Each section adds a header item and then its screens, and IsStart marks the profile's
        // start screen.
        var items = new List<ScreenListItem>();
        foreach (var section in ScreenGraph.Sections(_profile))
        {
            items.Add(new ScreenListItem { Header = section.Title });
            items.AddRange(section.Screens.Select(s => new ScreenListItem { Screen = s, IsStart = s.Id == _profile.StartScreenId }));
        }
        ScreensListBox.ItemsSource = items;
        var selected = _selectedScreen;
        // Replacing ItemsSource drops the selection, so it is set again by reference. The change
        // event then finds the same screen and does not select it a second time.
        if (selected != null) ScreensListBox.SelectedItem = items.FirstOrDefault(i => i.Screen == selected);
    }

    private void ScreensListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Header items carry no screen, so clicking one changes nothing.
        if (ScreensListBox.SelectedItem is ScreenListItem item && item.Screen is { } screen && screen != _selectedScreen)
            SelectScreen(screen);
    }

    private void AddScreenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null || _profileDirectory is null) return;
        var dialog = new NewScreenWindow(_profile) { Owner = this };
        // A cancelled dialog, or one that made no screen, leaves the profile as it was.
        if (dialog.ShowDialog() != true || dialog.Created is not { } screen) return;
        dialog.ApplyTo(_profile, _profileDirectory, null);
        MarkEdited();
        RefreshScreensList();
        SelectScreen(screen);
    }
}
