using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    static void StoreRegion(Screen screen, ScreenElementKind kind, Rect bounds)
    {
        // The bounds are fractions of the screen. A box within a thousandth of every edge still
        // counts as full screen: X 0.0004 with Width 0.9995 qualifies.
        bool full = bounds.X <= 0.001 && bounds.Y <= 0.001 && bounds.Width >= 0.999 && bounds.Height >= 0.999;
        ScreenElements.StoreRegion(screen, kind, RegionOf(bounds), full);
    }

    /// <summary>A box's bounds, fractions of the screen, as the region the model stores.</summary>
    static LayoutRegion RegionOf(Rect bounds) =>
        new() { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height };

    internal static System.Windows.Media.Color ElementColour(ScreenElementKind kind) => kind switch
    {
        ScreenElementKind.Text         => System.Windows.Media.Color.FromRgb(18, 183, 106),
        ScreenElementKind.DesignAsset  => System.Windows.Media.Color.FromRgb(217, 45, 105),
        ScreenElementKind.PhotoStrip   => System.Windows.Media.Color.FromRgb(126, 106, 245),
        ScreenElementKind.LiveView     => System.Windows.Media.Color.FromRgb(240, 180, 40),
        ScreenElementKind.Countdown    => System.Windows.Media.Color.FromRgb(40, 190, 200),
        _                              => System.Windows.Media.Color.FromRgb(60, 160, 255),
    };

    void SelectBox(EditableBox box)
    {
        _selectedBox = box;
        // Selecting a plain box drops the selected button. SelectHotspot is the path that sets
        // both.
        _selectedHotspot = null;
        // Compared by reference, so exactly the passed box lights up.
        foreach (var b in _boxes) b.Highlight(ReferenceEquals(b, box));
        RefreshSelectionTools();
    }

    /// <summary>Shows the centring and sizing controls for whatever is selected.</summary>
    void RefreshSelectionTools()
    {
        bool toolsApply = _selectedBox != null;
        // The exit button can be centred but not resized, so the four size buttons stay off for
        // it.
        bool isExit = _selectedBox != null && _selectedBox.Tag == ExitButtonTag;
        foreach (var button in new[] { CenterBothButton, CenterHButton, CenterVButton })
            button.IsEnabled = toolsApply;
        foreach (var button in new[] { SizeFullButton, SizeHalfButton, SizeThirdButton, SizeQuarterButton })
            button.IsEnabled = toolsApply && !isExit;
        // Checked before the switch, so the exit button gets its own label whatever type its Tag
        // is.
        SelectionLabel.Text = isExit ? "Exit button" : _selectedBox?.Tag switch
        {
            Hotspot h when h != null => "Button: " + (string.IsNullOrWhiteSpace(h.Label) ? h.Id : h.Label),
            ScreenAsset a when a != null => "Design asset: " + a.Name,
            ScreenText t when t != null => "Text: " + t.Name,
            ScreenOverlay o when o != null => "Asset overlay: " + o.DisplayName,
            ScreenElementKind k => ScreenElements.Describe(k).Name,
            PhotoPane p when p != null => p.IsStrip ? p.Describe() : "Photo: " + p.Describe(),
            _ => "Nothing selected",
        };
    }

    void CenterBoth_Click(object sender, RoutedEventArgs e) => _selectedBox?.Center(horizontally: true, vertically: true);
    void CenterHorizontally_Click(object sender, RoutedEventArgs e) => _selectedBox?.Center(horizontally: true, vertically: false);
    void CenterVertically_Click(object sender, RoutedEventArgs e) => _selectedBox?.Center(horizontally: false, vertically: true);
    void SizeFull_Click(object sender, RoutedEventArgs e) => _selectedBox?.Fill();
    void SizeHalf_Click(object sender, RoutedEventArgs e) => _selectedBox?.SetRelativeSize(0.5, 0.5);
    void SizeThird_Click(object sender, RoutedEventArgs e) => _selectedBox?.SetRelativeSize(1.0 / 3.0, 1.0 / 3.0);
    void SizeQuarter_Click(object sender, RoutedEventArgs e) => _selectedBox?.SetRelativeSize(0.25, 0.25);
    void AddHotspotVisual(Hotspot hotspot)
    {
        var box = new EditableBox(HotspotCanvas, CanvasHost.Width, CanvasHost.Height,
            new Rect(hotspot.X, hotspot.Y, hotspot.Width, hotspot.Height),
            // A hidden permanent button reads as dark, with a lighter outline.
            hotspot.Hidden ? System.Windows.Media.Color.FromRgb(110, 110, 118) : ElementColour(ScreenElementKind.Button),
            hotspot.Hidden ? System.Windows.Media.Color.FromRgb(150, 150, 158) : ElementColour(ScreenElementKind.Button),
            HotspotBoxLabel(hotspot), resizable: true) { Tag = hotspot };
        box.Changed += bounds =>
        {
            // The model follows every move, so the hotspot matches the box even before the mouse
            // is released.
            hotspot.X = bounds.X; hotspot.Y = bounds.Y; hotspot.Width = bounds.Width; hotspot.Height = bounds.Height;
            // Dragging rebuilds the Properties panel (the X/Y text boxes), and rebuilding it
            // while the gesture is still running made the box slip back to where it started.
            // Refresh once the mouse is up, not on every move.
            ShowPropertiesSoon(() => ShowHotspotProperties(hotspot));
        };
        box.Committed += MarkEdited;
        box.Picked += () => { SelectHotspot(hotspot); FocusCanvas(); };
        _boxes.Add(box);
    }
    void SelectHotspot(Hotspot hotspot)  {
        _selectedHotspot = hotspot;
        // Looked up by Tag. If the hotspot has no visual, _selectedBox becomes null and the
        // centring and sizing tools stay off.
        _selectedBox = _boxes.FirstOrDefault(b => ReferenceEquals(b.Tag, hotspot));
        ShowHotspotProperties(hotspot);
        foreach (var b in _boxes) b.Highlight(ReferenceEquals(b.Tag, hotspot));
        RefreshSelectionTools();
    }

    void HotspotCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // With no screen selected, nothing is drawn either.
        if (_selectedScreen == null || _selectedScreen.PreConfigured) return;  // a pre-configured screen has fixed buttons
        _isDrawing = true;
        _dragPassedThreshold = false;   // not yet: this existing box only might be selected
        _drawStart = e.GetPosition(HotspotCanvas);
        HotspotCanvas.CaptureMouse();
    }

    void HotspotCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isDrawing) return;
        var p = e.GetPosition(HotspotCanvas);

        // A real drag has to travel some distance before it counts as making a new button. Below that
        // it is a mouse that slipped while picking a box from a screen which has none.
        double dx = Math.Abs(p.X - _drawStart.X), dy = Math.Abs(p.Y - _drawStart.Y);
        if (!_dragPassedThreshold)
        {
            // MinimumDragPixels is in screen pixels, and dividing by the measured scale turns it
            // into canvas units. With the canvas shown at half size (scale 0.5), the threshold
            // doubles in canvas units, so the same hand movement counts at any zoom.
            double threshold = MinimumDragPixels / CanvasScale();
            // A draft starts once the mouse has moved far enough along either axis, so a thin,
            // tall drag still counts.
            if (dx < threshold && dy < threshold) return;
            _dragPassedThreshold = true;
            _draftRect = new System.Windows.Shapes.Rectangle
            {
                Stroke = new System.Windows.Media.SolidColorBrush(ElementColour(ScreenElementKind.Button)), StrokeThickness = 2,
                StrokeDashArray = [4, 2],
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 60, 160, 255)),
            };
            HotspotCanvas.Children.Add(_draftRect);
        }
        if (_draftRect == null) return;
        // Taking the smaller corner lets the drag run up or left of where it started. Width and
        // height use absolute distances, because WPF rejects a negative Width.
        System.Windows.Controls.Canvas.SetLeft(_draftRect, Math.Min(p.X, _drawStart.X));
        System.Windows.Controls.Canvas.SetTop(_draftRect, Math.Min(p.Y, _drawStart.Y));
        _draftRect.Width = dx; _draftRect.Height = dy;
    }

    void HotspotCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isDrawing) return;
        _isDrawing = false;
        HotspotCanvas.ReleaseMouseCapture();
        var screen = _selectedScreen;
        if (screen == null) return;

        // A click that never dragged draws nothing, and on a screen that has a button at that point
        // it has just selected it. The old behaviour dropped a copy of the selected button on top of
        // itself for every stray click, which is how the same template ended up with several.
        if (!_dragPassedThreshold || _draftRect == null) { DeselectEverything(screen); return; }

        double left = System.Windows.Controls.Canvas.GetLeft(_draftRect), top = System.Windows.Controls.Canvas.GetTop(_draftRect);
        double width = _draftRect.Width, height = _draftRect.Height;
        HotspotCanvas.Children.Remove(_draftRect);
        _draftRect = null;
        _dragPassedThreshold = false;

        // Stored as fractions of the canvas size. A 192×108 draft on a 1920×1080 canvas gives
        // Width 0.1 and Height 0.1.
        double cw = CanvasHost.Width, ch = CanvasHost.Height;
        var hotspot = new Hotspot
        {
            Id = NextHotspotId(screen), X = left / cw, Y = top / ch, Width = width / cw, Height = height / ch,
        };
        // Every newly drawn button starts with a single Capture step.
        hotspot.Actions.Add(new BoothAction { Type = ActionType.TriggerCapture });
        // The hotspot joins the screen before its visual, and the visual before SelectHotspot.
        // SelectHotspot finds the box by searching _boxes, so selecting first would leave
        // _selectedBox null and the centring and sizing tools disabled.
        screen.Hotspots.Add(hotspot);
        MarkEdited();
        AddHotspotVisual(hotspot);
        SelectHotspot(hotspot);
    }

    /// <summary>
    /// How much one canvas pixel is worth on the screen.
    ///
    /// Measured rather than worked out, so it stays right through every transform between the
    /// canvas and the window without any of them being known here.
    /// </summary>
    double CanvasScale()
    {
        try
        {
            // Throws InvalidOperationException when the canvas is not yet a descendant of this
            // window, which the catch below handles.
            var toScreen = HotspotCanvas.TransformToAncestor(this);
            var origin = toScreen.Transform(new System.Windows.Point(0, 0));
            var across = toScreen.Transform(new System.Windows.Point(100, 0));
            double ratio = (across.X - origin.X) / 100;
            // A zero or negative ratio falls back to 1, so the threshold division never divides by
            // zero or flips sign.
            return ratio > 0.0001 ? ratio : 1;
        }
        catch (System.InvalidOperationException)
        {
            return 1;   // not laid out yet
        }
    }

    /// <summary>
    /// Clicking outside the screen, backdrop included, selects nothing.
    ///
    /// Clicks that land on the screen itself, a scroll bar or a ruler are left alone, since
    /// MouseDown on a box both selects it and begins moving it.
    /// </summary>
    void CanvasArea_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var screen = _selectedScreen;
        // With nothing selected there is nothing to clear, so the tree walk is skipped.
        if (screen == null || (_selectedBox == null && _selectedHotspot == null)) return;
        // Walks up from the element actually hit. Reaching CanvasHost, a scroll bar or a ruler
        // means the click belongs to them.
        for (DependencyObject node = e.OriginalSource as DependencyObject; node != null; node = ParentOf(node))
        {
            if (ReferenceEquals(node, CanvasHost) || node is System.Windows.Controls.Primitives.ScrollBar || node is PixelRuler) return;
        }
        DeselectEverything(screen);
    }

    /// <summary>
    /// Content elements such as a Run are not Visuals, and VisualTreeHelper.GetParent throws for
    /// them, so those take their logical parent instead.
    /// </summary>
    static DependencyObject? ParentOf(DependencyObject node) =>
        node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);

    void DeselectEverything(Screen screen)
    {
        _selectedBox = null;
        _selectedHotspot = null;
        foreach (var b in _boxes) b.Highlight(false);
        RefreshSelectionTools();
        ShowScreenProperties(screen);
    }

    static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 10, 0, 4), FontSize = 12, FontWeight = FontWeights.Medium, Foreground = FlowSectionInk, TextWrapping = TextWrapping.Wrap };
    UIElement BuildRouteOverrideNotice(Screen screen)
    {
        // Only a screen whose on-enter steps start the countdown gets a notice; any other screen
        // gets null.
        if (_profile == null || !screen.OnEnterActions.Any(a => a.Type == ActionType.StartCountdown)) return null;
        var modes = _profile.CaptureModes;
        var overrides = modes.Overrides(_profile.Session).ToList();
        if (overrides.Count == 0)
        {
            // No per-kind destination at all. If there is still more than one kind of session to
            // send somewhere, this screen does not name where they go, and that has to be said.
            var kinds = modes.EnabledKindsFor(_profile.Session).ToList();
            // With fewer than two enabled kinds there is nothing to tell apart, so no note is
            // shown.
            return kinds.Count < 2 ? null : Note(
                $"Every kind of session ({string.Join(", ", kinds.Select(CaptureModes.NameOf))}) follows this. " +
                "To send one kind somewhere else after its last shot, set its destination in the " +
                "\"Start the countdown\" step above or under Session.");
        }
        var parts = overrides.Select(o => $"{CaptureModes.NameOf(o.Kind)} goes to {ScreenDisplayName(o.TargetScreenId)}");
        var kindNames = overrides.Select(o => CaptureModes.NameOf(o.Kind)).ToList();
        // One kind reads "X sessions do" and two read "X and Y sessions do". More kinds are joined
        // the same way with "and".
        string subject = kindNames.Count == 1 ? kindNames[0] + " sessions do" : string.Join(" and ", kindNames) + " sessions do";
        string text = $"{subject} not follow this. After the last shot, " + string.Join(", ", parts) +
            ". Change that in the \"Start the countdown\" step above or under Session.";
        // A piece of design rather than a run of text: a yellow panel with the warning in it, still
        // plainly a warning. Wrapped in a Border so it sits where a note would have sat.
        var panel = new Border
        {
            Background = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.WarningSoft"),
            BorderBrush = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.Warning"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 10, 0, 0),
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var mark = new TextBlock
        {
            Text = "⚠", Foreground = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.WarningText"),
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
        Grid.SetColumn(body, 1);
        row.Children.Add(mark);
        row.Children.Add(body);
        panel.Child = row;
        return panel;
    }
    static TextBlock Note(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = FlowSecondary, FontSize = 11.5,
        Margin = new Thickness(0, 3, 0, 0),
    };

    /// <summary>
    /// Picks the screen a discount code is taken on.
    ///
    /// A list of this profile's own screens rather than a free text box, so a renamed screen is followed
    /// (the id is kept underneath) and a typo cannot leave the booth asking nowhere. The empty entry is
    /// there because not every booth takes codes.
    /// </summary>
    FrameworkElement DiscountScreenPicker(BoothAction action)
    {
        var panel = new StackPanel();
        var screens = _profile?.Screens ?? new List<Screen>();
        var combo = new ComboBox();
        combo.Items.Add(new ComboBoxItem { Content = "No discount codes", Tag = null });
        // A screen counts as taking codes if any button, on-enter, keybind or form-submit step
        // asks for a discount code. A screen without a form contributes an empty list.
        var taking = screens.Where(s => s.Hotspots.SelectMany(h => h.Actions).Concat(s.OnEnterActions).Concat(s.Keybinds.SelectMany(k => k.Actions))
                .Concat(s.Form?.OnSubmitActions ?? new List<BoothAction>()).Any(a => a.Type == ActionType.AskForDiscountCode)).ToList();
        foreach (var screen in taking)
            combo.Items.Add(new ComboBoxItem
            {
                Content = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name, Tag = screen.Id,
            });
        // A screen can be saved before it gains the step that asks for a code. It stays selected
        // rather than being corrected, and the note below explains rather than nags.
        if (!string.IsNullOrEmpty(action.DiscountScreen) && taking.All(s => s.Id != action.DiscountScreen))
            combo.Items.Add(new ComboBoxItem { Content = action.DiscountScreen + " (asks for no code)", Tag = action.DiscountScreen });
        // Matches Tag to the stored id ordinally. A null or unmatched DiscountScreen falls back to
        // the first item, "No discount codes", whose Tag is null.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, action.DiscountScreen, StringComparison.Ordinal)) ?? combo.Items[0];
        // Attached only after the initial selection is set, so building the picker does not mark
        // the profile edited.
        combo.SelectionChanged += (_, _) =>
        {
            action.DiscountScreen = SelectedTag(combo);
            MarkEdited();
        };
        panel.Children.Add(combo);
        // The codes-off note wins even when some screen does ask for a code.
        if (_profile is { } p && !p.PaymentOptions.DiscountCodesEnabled)
            panel.Children.Add(Note("Discount codes are off. Check \"Accept discount codes\" under Payment."));
        else if (taking.Count == 0)
            panel.Children.Add(Note("No screen asks for a code yet. Give a button an \"Ask for a discount code\" step."));
        else
            panel.Children.Add(Note("A code typed on that screen comes off this price. 100% off makes the session free."));
        return panel;
    }

    // ---------------- play a sound ----------------

    FrameworkElement BuildPlaySoundEditor(BoothAction action)
    {
        var panel = new StackPanel();
        var name = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        void RefreshName()
        {
            // A sound whose file has gone says so rather than playing silence under a stale label.
            var file = _profile is null ? "" : ProfileLoader.ResolveAsset(_profile, action.Target);
            name.Text = string.IsNullOrWhiteSpace(action.Target) ? "Choose a sound"
                : System.IO.Path.GetFileName(action.Target) + (System.IO.File.Exists(file) ? "" : "  —  missing from the profile");
        }
        RefreshName();
        panel.Children.Add(name);
        var choose = new Button
        {
            Content = "Choose a sound...", Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0),
        };
        choose.Click += (_, _) =>
        {
            if (_profile == null || _profileDirectory == null) return;
            // A cancelled pick leaves the step untouched.
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a sound", Filter = "Sounds|*.wav;*.mp3;*.wma;*.m4a|All files|*.*" };
            if (dialog.ShowDialog(this) != true) return;
            try { action.Target = ProfileAssets.CopyInto(_profileDirectory, "sounds", dialog.FileName); }
            catch (Exception ex) { MessageBox.Show(this, $"Could not add that sound: {ex.Message}", "Add failed"); return; }
            MarkEdited();
            RefreshName();
            // Hearing it is the whole point of choosing one, and nobody thinks to test a sound
            // against a booth that may not be standing here. Played through the same player the
            // step uses, on whichever speaker Sound says. Stop it first so a second audition does
            // not overlap the first.
            try
            {
                _audition?.Stop();
                if (_audition is null)
                {
                    var player = _audition = new GalnoRel.Printing.Audio.WaveOutPlayer(() => _profile.Audio.Speaker);
                    Closed += (_, _) => player.Dispose();
                }
                _audition.Play(ProfileLoader.ResolveAsset(_profile, action.Target), false);
            }
            catch (Exception ex) { StatusText.Text = "The sound could not be played here: " + ex.Message; }
        };
        panel.Children.Add(choose);
        var loop = new CheckBox
        {
            Content = "Loop until stopped", IsChecked = action.Loop, Margin = new Thickness(0, 8, 0, 0),
        };
        // Checked and Unchecked are separate events, and both are needed so that clearing the box
        // writes false back.
        loop.Checked += (_, _) => { action.Loop = true; MarkEdited(); };
        loop.Unchecked += (_, _) => { action.Loop = false; MarkEdited(); };
        panel.Children.Add(loop);
        panel.Children.Add(Note("Plays through the speaker chosen under Sound. A loop stops at a Stop the sound step, another Play a sound, or the end of the visit."));
        return panel;
    }

    /// <summary>The player a chosen sound is tried on, kept so the next try stops this one.</summary>
    private GalnoRel.Printing.Audio.WaveOutPlayer? _audition;
}
