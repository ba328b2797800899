/*
 * Runs an editor window for the profile's custom photo filters. The user picks a filter from a
 * list, changes its tone and slider values on a working copy, and sees the result on a still photo
 * or a live camera feed. Until they save, the filter stored in the profile stays as it was. The
 * list, the controls and the preview share three pieces of state: the selected filter, the working
 * clone and the sample JPEG. Every switch away from unsaved edits goes through one confirm step.
 * Previews are rendered on the thread pool, and only the newest result is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Printing;
using Screen = GalnoRel.Core.Models.Screen;

namespace GalnoRel.App.Editor;

/// <summary>
/// Make your own photo filters. Pick a base tone, push it around with sliders, watch it on a photo or
/// the camera, and keep several in the profile.
/// </summary>
internal sealed class FilterMakerWindow : Window
{
    /// <summary>Pixels wide a preview is drawn at.</summary>
    private const int PreviewWidth = 1400;

    /// <summary>
    /// The profile is edited in place. Add and Delete change its CustomFilters list and Filters
    /// id-to-name map straight away, and Save replaces an entry, so the caller sees every change
    /// without a separate commit.
    /// </summary>
    private readonly Profile _profile;
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly StackPanel _controls = new();
    private readonly Image _after = new() { Stretch = Stretch.Uniform };
    private readonly Image _before = new() { Stretch = Stretch.Uniform };
    private readonly UniformGrid _pictures = new() { Rows = 1 };
    private readonly TextBlock _sampleNote = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly TextBlock _state = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _save = new() { Content = "Save filter", Padding = new Thickness(16, 6, 16, 6) };
    private readonly Button _undo = new() { Content = "Undo changes", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// This is a debounce timer. Changed restarts it on every edit, so dragging a slider renders
    /// once, after the ticks have paused for 80 ms.
    /// </summary>
    private readonly DispatcherTimer _previewSoon = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private readonly Button _cameraButton = new() { Content = "Use camera", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// Stays collapsed until a camera is connected, because there is no frame to freeze before
    /// then.
    /// </summary>
    private readonly Button _freezeButton = new() { Content = "Use this frame", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };

    /// <summary>
    /// Non-null only while the live feed is running. RenderPreview does nothing during that time,
    /// because OnFrame paints both pictures itself.
    /// </summary>
    private ICameraProvider? _camera;
    /// <summary>
    /// Blocks a second StartCamera while ConnectAsync is still pending.
    /// </summary>
    private bool _openingCamera;
    /// <summary>
    /// A 0/1 flag, swapped with Interlocked, so only one camera frame is decoded at a time. Frames
    /// that arrive while it is 1 are dropped, apart from being stored in _lastFrame.
    /// </summary>
    private int _frameBusy;
    /// <summary>
    /// The newest camera JPEG, dropped frames included. FreezeFrame reads it.
    /// </summary>
    private byte[]? _lastFrame;
    /// <summary>
    /// JPEG bytes of the still picture that filters are previewed on.
    /// </summary>
    private byte[]? _sample;
    /// <summary>
    /// A render counter. Each RenderPreview takes the next number, and its result is shown only if
    /// no later render has started. For example, if renders 5 and 6 are in flight and 5 finishes
    /// last, its image is discarded.
    /// </summary>
    private int _previewGeneration;
    /// <summary>
    /// Holds the label of the checked view button. LayOutPictures compares it as a plain string.
    /// </summary>
    private string _view = "After";

    /// <summary>The filter being edited right now, or null when there are none.</summary>
    private CustomFilter? _selected;
    /// <summary>What is showing and what Save would keep.</summary>
    private CustomFilter? _working;
    /// <summary>
    /// True while RefreshList rebuilds the list items. The selection handler ignores the selection
    /// changes RefreshList makes itself while this is set.
    /// </summary>
    private bool _syncing;

    /// <summary>How many times this window added, saved or deleted a filter.</summary>
    public int EditCount { get; private set; }

    /// <summary>
    /// <paramref name="openId"/> is the filter to start with. <paramref name="startNew"/> opens the window
    /// on a blank filter instead.
    /// </summary>
    public FilterMakerWindow(Profile profile, string? openId, bool startNew)
    {
        _profile = profile;

        Title = "Filter maker";
        Width = 1320; Height = 860;
        MinWidth = 1000; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Brush.Background");

        // Three columns: the filter list at a fixed 270 px, the preview taking the remaining
        // width, and the controls at a fixed 370 px.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) });
        Content = grid;

        grid.Children.Add(Side(BuildList(), new Thickness(0, 0, 1, 0)));

        var preview = BuildPreview();
        Grid.SetColumn(preview, 1);
        grid.Children.Add(preview);

        var right = Side(BuildRight(), new Thickness(1, 0, 0, 0));
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        // The tick stops the timer before rendering, so it fires once per burst of edits rather
        // than every 80 ms.
        _previewSoon.Tick += (_, _) => { _previewSoon.Stop(); RenderPreview(); };
        _save.Click += (_, _) => Save();
        // Selecting the stored filter again without asking replaces _working with a fresh clone
        // and rebuilds the controls, which throws the edits away.
        _undo.Click += (_, _) => { if (_selected != null) Select(_selected, ask: false); };
        // Closing is cancelled when ConfirmLeave returns false, meaning the user pressed Cancel or
        // the save was refused. Once the window has closed, the camera is released.
        Closing += (_, e) => e.Cancel = !ConfirmLeave();
        Closed += (_, _) => StopCamera();

        // Handled on the preview pass, so Ctrl+S also works while a text box has focus. Only Ctrl
        // on its own matches; Ctrl+Shift+S does not.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Save();
                e.Handled = true;
            }
        };

        // The sample is loaded before anything is selected, so the first Select already has a
        // picture to render onto.
        LoadSample(null);
        RefreshList();

        // The starting filter is chosen in this order: a new blank filter, then the requested id,
        // then the first filter in the profile, and otherwise the empty message.
        if (startNew)
        {
            Add(null);
        }
        else if (_profile.FindCustomFilter(openId) is { } chosen)
        {
            Select(chosen, ask: false);
        }
        else if (_profile.CustomFilters.FirstOrDefault() is { } first)
        {
            Select(first, ask: false);
        }
        else
        {
            ShowEmpty();
        }
    }

    // --- Frame ---

    private Border Side(UIElement child, Thickness border) => new()
    {
        Background = Res<Brush>("Brush.Card"),
        BorderBrush = Res<Brush>("Brush.Border"),
        BorderThickness = border,
        Child = child,
    };

    private UIElement BuildList()
    {
        var panel = new DockPanel { Margin = new Thickness(14) };
        var head = new TextBlock { Text = "Your filters", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);

        var row = new UniformGrid { Columns = 3, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(row, Dock.Bottom);
        var add = new Button { Content = "New", Style = Res<Style>("Button.Primary"), Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 5, 6, 5) };
        var duplicate = new Button { Content = "Duplicate", Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 5, 6, 5) };
        var remove = new Button { Content = "Delete", Style = Res<Style>("Button.Danger"), Padding = new Thickness(6, 5, 6, 5) };
        add.Click += (_, _) => Add(null);
        duplicate.Click += (_, _) => { if (_working != null) Add(_working); };
        remove.Click += (_, _) => Delete();
        row.Children.Add(add);
        row.Children.Add(duplicate);
        row.Children.Add(remove);
        panel.Children.Add(row);

        // Ignores changes made by RefreshList, and clicks on the filter already selected. If the
        // user cancels the unsaved-changes prompt, RefreshList moves the highlight back to
        // _selected.
        _list.SelectionChanged += (_, _) =>
        {
            if (!_syncing && _list.SelectedItem is ListBoxItem { Tag: CustomFilter chosen } && !ReferenceEquals(chosen, _selected))
            {
                if (!Select(chosen, ask: true))
                {
                    RefreshList();
                }
            }
        };
        panel.Children.Add(_list);
        return panel;
    }

    private UIElement BuildPreview()
    {
        var panel = new DockPanel { Margin = new Thickness(18) };

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var viewRow = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var name in new[] { "After", "Before", "Side by side" })
        {
            var choice = new RadioButton { Content = name, GroupName = "view", IsChecked = name == _view, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            // Checked fires only on the newly chosen button, so each switch rebuilds the picture
            // layout once.
            choice.Checked += (_, _) => { _view = name; LayOutPictures(); };
            viewRow.Children.Add(choice);
        }
        top.Children.Add(viewRow);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var pick = new Button { Content = "Choose a photo", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        pick.Click += (_, _) => PickSample();
        // A single button toggles the camera. Which way it goes depends on whether a camera is
        // currently held.
        _cameraButton.Click += async (_, _) =>
        {
            if (_camera is null)
            {
                await StartCamera();
            }
            else
            {
                StopCamera();
            }
        };
        _freezeButton.Click += (_, _) => FreezeFrame();

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_cameraButton);
        actions.Children.Add(_freezeButton);
        actions.Children.Add(pick);
        DockPanel.SetDock(actions, Dock.Left);
        bottom.Children.Add(actions);

        _sampleNote.Foreground = Res<Brush>("Brush.TextMuted");
        _sampleNote.FontSize = 12;
        _sampleNote.TextTrimming = TextTrimming.CharacterEllipsis;
        _sampleNote.Margin = new Thickness(4, 0, 0, 0);
        bottom.Children.Add(_sampleNote);
        DockPanel.SetDock(bottom, Dock.Bottom);

        var caveat = new TextBlock
        {
            Text = "At the booth, the guest's live view and video clips show the colors only. Vignette, grain and sharpen show on the photos and the print.",
            Foreground = Res<Brush>("Brush.TextMuted"),
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(caveat, Dock.Bottom);
        // In a DockPanel, children added earlier take the outer edges. The caveat is added first,
        // so it sits at the very bottom, with the action row above it, and the picture Border
        // added last fills the rest.
        panel.Children.Add(caveat);
        panel.Children.Add(bottom);

        panel.Children.Add(new Border
        {
            Background = Brushes.Black,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6),
            Child = _pictures
        });
        LayOutPictures();
        return panel;
    }

    private UIElement BuildRight()
    {
        var panel = new DockPanel();

        var footer = new DockPanel { Margin = new Thickness(16, 10, 16, 14) };
        // Save docks at the far right and Undo to its left, and the state text fills whatever
        // width remains.
        DockPanel.SetDock(_save, Dock.Right);
        _save.Style = Res<Style>("Button.Primary");
        footer.Children.Add(_save);
        DockPanel.SetDock(_undo, Dock.Right);
        footer.Children.Add(_undo);
        _state.FontSize = 12;
        _state.TextWrapping = TextWrapping.Wrap;
        footer.Children.Add(_state);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        var scroll = new ScrollViewer { Content = _controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 14, 16, 0) };
        panel.Children.Add(scroll);
        return panel;
    }

    /// <summary>
    /// The picture side: one picture or both side by side, each with a caption.
    /// </summary>
    private void LayOutPictures()
    {
        // Rebuilds the tiles from scratch on every view change. Captioned detaches each image from
        // its previous tile.
        _pictures.Children.Clear();
        _before.Margin = _after.Margin = new Thickness(0);
        if (_view == "Side by side")
        {
            _pictures.Children.Add(Captioned(_before, "Before"));
            _pictures.Children.Add(Captioned(_after, "After"));
        }
        else
        {
            _pictures.Children.Add(_view == "Before" ? Captioned(_before, "Before") : Captioned(_after, "After"));
        }
    }

    /// <summary>
    /// The caption on one picture. A picture belongs to one spot at a time, so moving it
    /// between layouts removes it from the old tile first.
    /// </summary>
    private static Grid Captioned(Image image, string caption)
    {
        // A WPF element can have only one parent, and adding an image that is still inside its old
        // tile would throw. It is therefore detached first.
        if (image.Parent is Grid oldTile)
        {
            oldTile.Children.Remove(image);
        }

        var tile = new Grid { Margin = new Thickness(3), Children = { image } };
        tile.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = caption, Foreground = Brushes.White, FontSize = 12 },
        });
        return tile;
    }

    // --- The list of filters ---

    private void RefreshList()
    {
        // Rebuilds every item from the profile and re-highlights the one that is the same object
        // as _selected. An item shows the filter's id when its name is blank.
        _syncing = true;
        _list.Items.Clear();
        foreach (var filter in _profile.CustomFilters)
        {
            var item = new ListBoxItem
            {
                Content = new TextBlock { Text = string.IsNullOrWhiteSpace(filter.Name) ? filter.Id : filter.Name, TextTrimming = TextTrimming.CharacterEllipsis },
                Tag = filter,
                Padding = new Thickness(8, 6, 8, 6),
            };
            _list.Items.Add(item);
            if (ReferenceEquals(filter, _selected))
            {
                _list.SelectedItem = item;
            }
        }
        _syncing = false;
    }

    /// <summary>New blank filter, or a copy of <paramref name="from"/>.</summary>
    private void Add(CustomFilter? from)
    {
        // The source is cloned before ConfirmLeave runs. If the user picks No there, _working is
        // reset, but a duplicate of the working copy still keeps the unsaved edits.
        if (from is not null)
        {
            from = from.Clone();
        }
        if (!ConfirmLeave())
        {
            return;
        }
        // Adds numbers until the name is free. For example, if "New filter" is taken the result is
        // "New filter 2", and if that is taken too, "New filter 3".
        var name = UniqueName(from is null ? "New filter" : $"{from.Name} copy");
        var filter = from ?? new CustomFilter();
        filter.Name = name;
        filter.Id = CustomFilter.IdFor(name, TakenIds());
        // The new filter goes into the profile and its id-to-name map at once, so it counts as an
        // edit before any Save. Select does not ask again because ConfirmLeave has already run.
        _profile.CustomFilters.Add(filter);
        _profile.Filters[filter.Id] = filter.Name;
        EditCount++;
        Select(filter, ask: false);
    }

    private void Delete()
    {
        if (_selected == null)
        {
            return;
        }
        // A filter still picked by a step or checked by a rule stays until those point elsewhere.
        bool UsesFilter(BoothAction a) => a.Type == ActionType.SelectFilter && string.Equals(a.Target, _selected.Id, StringComparison.OrdinalIgnoreCase);
        // Gathers the display names of screens where any on-enter, hotspot, keybind or form-submit
        // action selects this filter. Ids are matched case-insensitively.
        var onScreens = _profile.Screens.Where(s => s.OnEnterActions.Any(UsesFilter) || s.Hotspots.Any(h => h.Actions.Any(UsesFilter)) || s.Keybinds.Any(k => k.Actions.Any(UsesFilter)) || s.Form?.OnSubmitActions.Any(UsesFilter) == true).Select(s => string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name).ToList();
        // Keybinds that apply to every screen are reported as one extra entry in the same list.
        if (_profile.Keybinds.Any(k => k.Actions.Any(UsesFilter)))
        {
            onScreens.Add("a key for every screen");
        }
        // Rule values are comma-separated lists with spaces trimmed. A value of "rose, Mono"
        // therefore matches the id "mono".
        var usedInRules = RuleReferences.All(_profile).Any(c => c.Subject == CheckSubject.Filter
            && c.Value.Split(',').Select(v => v.Trim()).Contains(_selected.Id, StringComparer.OrdinalIgnoreCase));
        // When the filter is used both by screens and by rules, the message only names the
        // screens.
        if (onScreens.Count > 0 || usedInRules)
        {
            var screenLine = onScreens.Count > 0
                ? $"A step on '{string.Join("', '", onScreens)}' picks '{_selected.Name}'. Point it at another filter under Screens first."
                : $"A rule checks for '{_selected.Name}'. Change that rule under Screens first.";
            MessageBox.Show(this,
                screenLine,
                "Filter in use", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"Delete '{_selected.Name}'?", "Delete filter", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        // The index is taken before removal. The clamp then selects the filter that moved into
        // that spot, or the new last one. With three filters, deleting index 2 gives Clamp(2, 0,
        // 1), which is 1.
        var index = _profile.CustomFilters.IndexOf(_selected);
        _profile.CustomFilters.Remove(_selected);
        _profile.Filters.Remove(_selected.Id);
        EditCount++;
        // Clearing both makes IsDirty false, so ShowEmpty and the later Select see nothing to
        // save.
        _selected = _working = null;
        if (_profile.CustomFilters.Count == 0)
        {
            RefreshList();
            ShowEmpty();
            return;
        }
        Select(_profile.CustomFilters[Math.Clamp(index, 0, _profile.CustomFilters.Count - 1)], ask: false);
    }

    /// <summary>
    /// Returns false only when the user cancels leaving unsaved edits. _working is a clone, so the
    /// controls never touch the profile's object until Save.
    /// </summary>
    private bool Select(CustomFilter filter, bool ask)
    {
        if (ask && !ConfirmLeave())
        {
            return false;
        }
        _selected = filter;
        _working = filter.Clone();
        RefreshList();
        BuildControls();
        RenderPreview();
        return true;
    }

    /// <summary>
    /// The after picture just mirrors the before picture. UpdateState, with nothing selected,
    /// disables Save and Undo and blanks the state text.
    /// </summary>
    private void ShowEmpty()
    {
        _controls.Children.Clear();
        _controls.Children.Add(new TextBlock { Text = "No filters yet. Press New to make one.", Foreground = Res<Brush>("Brush.TextSecondary"), TextWrapping = TextWrapping.Wrap });
        _after.Source = _before.Source;
        UpdateState();
    }

    // --- Controls ---

    private void BuildControls()
    {
        // Every handler below captures f, the _working object at build time. Anything that swaps
        // _working must call BuildControls again so the handlers point at the new object, as Reset
        // does.
        _controls.Children.Clear();
        var f = _working!;

        _controls.Children.Add(Label("Name guests see"));
        var name = new TextBox { Text = f.Name, Padding = new Thickness(8, 5, 8, 5), MaxLength = 40 };
        // The list item's title is updated live, without RefreshList. No render is queued because
        // a name does not change how the picture looks.
        name.TextChanged += (_, _) =>
        {
            f.Name = name.Text;
            if (_list.SelectedItem is ListBoxItem { Content: TextBlock title })
            {
                title.Text = name.Text;
            }
            UpdateState();
        };
        _controls.Children.Add(name);
        _controls.Children.Add(Hint("Shown on the filter button. Renaming keeps every button that uses it."));

        _controls.Children.Add(Label("Tone"));
        var tones = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
        foreach (var (tone, text) in new[] { (FilterTone.Color, "Color"), (FilterTone.BlackAndWhite, "Black & white"), (FilterTone.Sepia, "Sepia") })
        {
            var choice = new RadioButton { Content = text, GroupName = "tone", IsChecked = f.Tone == tone, Margin = new Thickness(0, 0, 14, 0) };
            // Ignored while _syncing is set, so that flag also suppresses tone changes.
            choice.Checked += (_, _) => { if (_syncing) return; f.Tone = tone; Changed(); };
            tones.Children.Add(choice);
        }
        _controls.Children.Add(tones);
        _controls.Children.Add(Hint("Black & white and sepia leave saturation, warmth and tint with little to do."));

        Section("Light");
        // The Light and Color sliders run from -100 to 100 around a neutral 0. Fade, Vignette,
        // Grain and Sharpen run from 0 to 100.
        AddSlider("Exposure", -100, 100, () => f.Exposure, v => f.Exposure = v, "One stop darker to one stop brighter.");
        AddSlider("Brightness", -100, 100, () => f.Brightness, v => f.Brightness = v, null);
        AddSlider("Contrast", -100, 100, () => f.Contrast, v => f.Contrast = v, null);
        AddSlider("Fade", 0, 100, () => f.Fade, v => f.Fade = v, "Lifts the blacks for a matte film look.");

        Section("Color");
        AddSlider("Saturation", -100, 100, () => f.Saturation, v => f.Saturation = v, "All the way down is black and white.");
        AddSlider("Warmth", -100, 100, () => f.Warmth, v => f.Warmth = v, "Cools toward blue or warms toward orange.");
        AddSlider("Tint", -100, 100, () => f.Tint, v => f.Tint = v, "Shifts toward green or magenta.");

        Section("Effects");
        AddSlider("Vignette", 0, 100, () => f.Vignette, v => f.Vignette = v, "Darkens the corners.");
        AddSlider("Grain", 0, 100, () => f.Grain, v => f.Grain = v, "Film-like noise.");
        AddSlider("Sharpen", 0, 100, () => f.Sharpen, v => f.Sharpen = v, "Too much looks harsh on skin in print.");

        var reset = new Button { Content = "Reset sliders", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 14, 0, 14), HorizontalAlignment = HorizontalAlignment.Left };
        reset.Click += (_, _) =>
        {
            // Keeps the id and name. Every other value goes back to the CustomFilter defaults.
            _working = new CustomFilter { Id = f.Id, Name = f.Name };
            BuildControls();
            Changed();
        };
        _controls.Children.Add(reset);

        UpdateState();
    }

    /// <summary>
    /// Links a text box and a slider to one filter value through get and set. Every input path ends
    /// by setting slider.Value, so only ValueChanged writes to the filter.
    /// </summary>
    private void AddSlider(string label, int min, int max, Func<int> get, Action<int> set, string? hint)
    {
        var head = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var box = new TextBox { Text = get().ToString(), Width = 56, Padding = new Thickness(6, 3, 6, 3), TextAlignment = TextAlignment.Right, FontSize = 12 };
        Typography.SetNumeralAlignment(box, FontNumeralAlignment.Tabular);
        AutomationName(box, label);
        DockPanel.SetDock(box, Dock.Right);
        head.Children.Add(box);
        head.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        _controls.Children.Add(head);

        var slider = new Slider { Minimum = min, Maximum = max, Value = get(), IsSnapToTickEnabled = true, TickFrequency = 1, Margin = new Thickness(0, 4, 0, 0), SmallChange = 1, LargeChange = 10 };
        AutomationName(slider, label);
        slider.ValueChanged += (_, _) =>
        {
            // Skipped when the value has not changed, for example when Enter re-applies the
            // current number. This keeps the filter from being marked changed with no edit.
            var v = (int)slider.Value;
            if (v == get())
            {
                return;
            }
            set(v);
            box.Text = v.ToString();
            Changed();
        };
        // A double-click snaps back to 0, which goes through ValueChanged like any other move.
        slider.MouseDoubleClick += (_, _) => slider.Value = 0;
        _controls.Children.Add(slider);

        // Parses the text, clamps it and writes the result back. Typing 250 for Exposure stores
        // 100 and shows 100. Text that does not parse just gets the current value back.
        void typed()
        {
            if (int.TryParse(box.Text.Trim(), out var v))
            {
                slider.Value = Math.Clamp(v, min, max);
            }
            box.Text = get().ToString();
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                typed();
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Shift makes the arrow keys step by 10 instead of 1, still clamped to the
                // slider's range.
                var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
                slider.Value = Math.Clamp(get() + (e.Key == Key.Up ? step : -step), min, max);
                box.Text = get().ToString();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape drops the typed text and shows the stored value again.
                box.Text = get().ToString();
                e.Handled = true;
            }
        };
        // Losing focus commits the text the same way Enter does.
        box.LostKeyboardFocus += (_, _) => typed();

        if (hint != null)
        {
            _controls.Children.Add(Hint(hint));
        }
    }

    /// <summary>
    /// Sets the name a screen reader speaks for a control.
    /// </summary>
    private static void AutomationName(DependencyObject element, string name) => AutomationProperties.SetName(element, name);

    private void Section(string text) => _controls.Children.Add(new TextBlock
    {
        Text = text,
        FontSize = 13.5,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 16, 0, 0),
    });

    private TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 8, 0, 4) };

    private TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = Res<Brush>("Brush.TextMuted"),
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0),
    };

    // --- Preview and state ---

    /// <summary>Coalesces a run of slider ticks into one render.</summary>
    private void Changed()
    {
        UpdateState();
        _previewSoon.Stop();
        _previewSoon.Start();
    }

    /// <summary>
    /// The look is compared with SameLookAs and the name is compared exactly. A trailing space
    /// therefore counts as unsaved until Save trims it.
    /// </summary>
    private bool IsDirty => _selected is not null && _working is not null
        && (!_working.SameLookAs(_selected) || _working.Name != _selected.Name);

    private void UpdateState()
    {
        var dirty = IsDirty;
        // Save and Undo are enabled only when there is something to save or undo.
        _save.IsEnabled = _undo.IsEnabled = dirty;
        _state.Text = _selected is null
            ? ""
            : dirty
                ? "Unsaved changes"
                : "Kept. Studio saves it to the profile.";
        _state.Foreground = Res<Brush>(dirty ? "Brush.WarningText" : "Brush.TextMuted");
        // The window title carries the working name, plus " *" while there are unsaved edits.
        Title = _selected is null ? "Filter maker" : $"Filter maker: {_working?.Name}{(dirty ? " *" : "")}";
    }

    /// <summary>
    /// Returns true when there is nothing to save, so a Yes in ConfirmLeave lets the user leave.
    /// Returning false blocks both leaving and closing.
    /// </summary>
    private bool Save()
    {
        if (_selected is null || _working is null || !IsDirty)
        {
            return true;
        }
        var name = _working.Name.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Give the filter a name guests will see.", "Name needed", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var selectedId = _selected.Id;
        // Names taken are those of the other custom filters, matched by id so the one being edited
        // is excluded, plus the built-in filters' names.
        var taken = _profile.CustomFilters.Where(c => c.Id != selectedId).Select(c => c.Name.Trim()).Concat(PhotoFilters.All.Select(b => b.Name));
        // Case is ignored, because "Rose" and "rose" are the same filter to a guest.
        if (taken.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, $"There is already a filter called '{name}'. Give this one a different name.", "Name in use", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var id = _selected.Id;
        // A fresh clone is stored, so later edits to _working cannot reach the profile's copy. It
        // gets the original id and the trimmed name.
        var saved = _working.Clone();
        saved.Id = id;
        saved.Name = name;
        // Replaces in place, so the order on the picker does not jump around while editing.
        var index = _profile.CustomFilters.IndexOf(_selected);
        // If the selected object is no longer in the list, the saved filter is appended instead.
        if (index < 0)
        {
            _profile.CustomFilters.Add(saved);
        }
        else
        {
            _profile.CustomFilters[index] = saved;
        }
        // The id-to-name map is updated only for an id it already contains. It never gains a new
        // entry here.
        if (_profile.Filters.ContainsKey(id))
        {
            _profile.Filters[id] = name;
        }
        EditCount++;
        _selected = saved;
        // The trimmed name is copied back to the working copy. A name saved as "Rose " becomes
        // "Rose" on both objects, so IsDirty turns false.
        _working.Name = name;
        RefreshList();
        UpdateState();
        return true;
    }

    /// <summary>Offers to keep changes before they are thrown away. False means Cancel was pressed.</summary>
    private bool ConfirmLeave()
    {
        if (!IsDirty)
        {
            return true;
        }
        // Yes saves and passes on Save's result. No throws the edits away by re-cloning the stored
        // filter, so later code sees a clean state.
        var result = MessageBox.Show(this, $"Save the changes to '{_working!.Name}'?", "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel)
        {
            return false;
        }
        if (result == MessageBoxResult.Yes)
        {
            return Save();
        }
        _working = _selected!.Clone();
        return true;
    }

    /// <summary>
    /// Collects the names already used in the id-to-name map, the custom filters and the built-ins,
    /// ignoring case, and counts up from 2 until a free name turns up.
    /// </summary>
    private string UniqueName(string wanted)
    {
        var taken = new HashSet<string>(_profile.Filters.Values.Concat(_profile.CustomFilters.Select(c => c.Name)).Concat(PhotoFilters.All.Select(f => f.Name)), StringComparer.OrdinalIgnoreCase);
        var name = wanted;
        var n = 2;
        while (taken.Contains(name))
        {
            name = $"{wanted} {n}";
            n++;
        }
        return name;
    }

    /// <summary>
    /// Ids to avoid when making a new id: custom filters, map keys and built-ins.
    /// </summary>
    private IEnumerable<string> TakenIds() => _profile.CustomFilters.Select(f => f.Id)
        .Concat(_profile.Filters.Keys)
        .Concat(PhotoFilters.All.Select(f => f.Id));

    // --- Sample and camera ---

    /// <summary>
    /// The booth's newest session photo when it has one, otherwise a stand-in, so the maker is useful
    /// on a machine that has never taken a picture.
    /// </summary>
    /// <param name="path">A specific JPEG to use instead, from "Choose a photo".</param>
    private void LoadSample(string? path)
    {
        // With no path given, the profile's newest session photo is used. Any exception from that
        // lookup is treated as having no photo.
        var chosen = path;
        if (chosen is null)
        {
            try
            {
                chosen = CaptureLibrary.LatestSessionPhotos(_profile.Id, 1).FirstOrDefault();
            }
            catch (Exception)
            {
                chosen = null;
            }
        }
        _sample = null;
        if (chosen != null && File.Exists(chosen))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(chosen);
                // Decoded to 1400 px wide and encoded again, so previews and renders work on a
                // picture of that size instead of the full-resolution file.
                image.DecodePixelWidth = PreviewWidth;
                image.EndInit();
                SetSample(SettingsPanel.EncodeJpeg(image), path is null ? "This booth's last photo" : Path.GetFileName(path));
                return;
            }
            catch (Exception)
            {
                // A file that will not open falls through to the stand-in below.
            }
        }
        SetSample(SettingsPanel.StandInScene(4.375), path is null ? "Stand-in scene" : "That photo would not open");
    }

    /// <summary>
    /// The before picture shows the sample at its stored size, and RenderPreview then fills in the
    /// after picture.
    /// </summary>
    private void SetSample(byte[] jpeg, string note)
    {
        _sample = jpeg;
        _sampleNote.Text = note;
        _before.Source = Decode(_sample);
        RenderPreview();
    }

    private void PickSample()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a sample photo",
            Filter = "Photos|*.jpg;*.jpeg;*.png|All files|*.*",
        };
        // ShowDialog returns a nullable bool, and anything but true means the dialog was
        // cancelled.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The camera is stopped first, because RenderPreview does nothing while a camera is held
        // and the new photo would not be filtered.
        StopCamera();
        LoadSample(dialog.FileName);
    }

    /// <summary>
    /// The booth camera, so a filter can be judged against the light in the room while it is being set up.
    /// </summary>
    private async Task StartCamera()
    {
        if (_openingCamera)
        {
            return;
        }
        _openingCamera = true;
        _cameraButton.IsEnabled = false;
        _sampleNote.Text = "Opening the camera...";
        ICameraProvider? opening = null;
        try
        {
            opening = SettingsPanel.CreateCamera(_profile);
            await opening.ConnectAsync();
            // A window that closed during ConnectAsync is no longer loaded, so the new connection
            // is released instead of kept.
            if (!IsLoaded)
            {
                // The window closed while the camera was opening; nobody is left to own it.
                Release(opening);
                return;
            }
            // Ownership moves to _camera. Clearing opening stops the catch block from releasing a
            // camera that is now in use.
            _camera = opening;
            opening = null;
            _camera.LiveFrameAvailable += OnFrame;
            _cameraButton.Content = "Stop camera";
            _freezeButton.Visibility = Visibility.Visible;
            _sampleNote.Text = "Live from the camera";
        }
        catch (Exception ex)
        {
            if (opening is not null)
            {
                Release(opening);
            }
            _sampleNote.Text = "Could not open the camera";
            MessageBox.Show(this, $"Could not open the camera: {ex.Message}", "Camera", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every outcome, so the button always becomes usable again.
            _openingCamera = false;
            _cameraButton.IsEnabled = true;
        }
    }

    private void StopCamera()
    {
        // _camera is cleared before the camera is released. A frame still being dispatched then
        // sees a sender that no longer matches, and is dropped.
        var camera = _camera;
        if (camera is null)
        {
            return;
        }
        _camera = null;
        camera.LiveFrameAvailable -= OnFrame;
        Release(camera);
        _cameraButton.Content = "Use camera";
        _freezeButton.Visibility = Visibility.Collapsed;
        // Puts the still sample back in the before picture and re-renders it with the current
        // filter.
        if (_sample != null)
        {
            _before.Source = Decode(_sample);
            _sampleNote.Text = "Camera off";
            RenderPreview();
        }
    }

    /// <summary>
    /// Disposes on the thread pool so the UI thread never waits for the camera. Exceptions from
    /// disposing are swallowed.
    /// </summary>
    private static void Release(ICameraProvider camera) => Task.Run(() =>
    {
        try
        {
            (camera as IDisposable)?.Dispose();
        }
        catch (Exception)
        {
            // A camera that will not let go is not a problem for this screen.
        }
    });

    /// <summary>
    /// The frame is stored before the busy check, so FreezeFrame gets the newest frame even when
    /// its decode is skipped. The filter is cloned at arrival, so the render uses a snapshot.
    /// </summary>
    private void OnFrame(object? sender, byte[] jpeg)
    {
        _lastFrame = jpeg;
        if (Interlocked.Exchange(ref _frameBusy, 1) == 1)
        {
            return;
        }
        var filter = _working?.Clone();
        _ = Task.Run(() =>
        {
            try
            {
                var before = Decode(jpeg, PreviewWidth);
                var after = filter is null ? before : Decode(PhotoFilters.Apply(jpeg, filter), PreviewWidth);
                // Decode freezes the images, so they can be built off the UI thread and handed
                // across. Frames from a camera that has since been stopped or replaced are
                // ignored.
                Dispatcher.Invoke(() =>
                {
                    if (!ReferenceEquals(sender, _camera))
                    {
                        return;
                    }
                    _before.Source = before;
                    _after.Source = after;
                });
            }
            catch (Exception)
            {
                // One frame that will not decode is not worth breaking the stream over.
            }
            finally
            {
                // Cleared in finally, so a failed decode does not leave the feed stuck.
                Volatile.Write(ref _frameBusy, 0);
            }
        });
    }

    /// <summary>Stops on the frame on screen and uses it as the picture.</summary>
    private void FreezeFrame()
    {
        // The frame is read before StopCamera, which drops the camera. It is then re-encoded at
        // preview width like any other sample.
        var jpeg = _lastFrame;
        StopCamera();
        if (jpeg is null)
        {
            return;
        }
        try
        {
            SetSample(SettingsPanel.EncodeJpeg(Decode(jpeg, PreviewWidth)), "Frame from the camera");
        }
        catch (Exception)
        {
            _sampleNote.Text = "That frame would not open";
        }
    }

    // --- Rendering ---

    /// <summary>Applies the working filter to the sample off the UI thread, and drops stale renders.</summary>
    private void RenderPreview()
    {
        // Does nothing while the camera is live, because frames carry their own render.
        var sample = _sample;
        if (sample is null || _camera != null)
        {
            return;
        }
        if (_working is null)
        {
            _after.Source = _before.Source;
            return;
        }
        // The filter is cloned and the generation taken on the UI thread. The worker then sees
        // fixed values, and only the newest render is applied.
        var filter = _working.Clone();
        var generation = ++_previewGeneration;
        _ = Task.Run(() =>
        {
            try
            {
                return Decode(PhotoFilters.Apply(sample, filter));
            }
            catch (Exception)
            {
                return null;
            }
        }).ContinueWith(t =>
        {
            if (generation == _previewGeneration && t.Result is { } frame)
            {
                _after.Source = frame;
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>A frozen, decoded image. A width of 0 keeps the JPEG's own size.</summary>
    private static BitmapImage Decode(byte[] jpeg, int width = 0)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = new MemoryStream(jpeg);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Looks up a theme resource and casts it to the type the caller expects.
    /// </summary>
    private T Res<T>(string key) => (T)ThemeResources.Res(this, key);
}
