using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Ios;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

// The zoom, the snapping, the grid, the ruler, and the preview-as view, split out so the window's
// main wiring stays in one place.
public partial class ProfileEditorWindow
{
    // Select a screen from the list, and show what it is in the canvas and the properties panel.
    private void SelectScreen(Screen screen)
    {
        _selectedScreen = screen;
        // Reset so a newly picked screen is fitted to the view, whatever zoom the last one had.
        _zoomedByHand = false;
        _selectedHotspot = null;
        RefreshScreenButtons(screen);
        RenderCanvasForScreen(screen);
        ShowScreenProperties(screen);

        // List items are wrappers matched by reference. If none wraps this screen, the list
        // selection is left as it was.
        foreach (var item in ScreensListBox.Items)
        {
            if (item is not ScreenListItem wrapped || wrapped.Screen != screen) continue;
            ScreensListBox.SelectedItem = wrapped;
            return;
        }
    }

    // Show a screen's background image in the canvas, or a blank canvas when it has none. The size settings drive it.
    private void RenderCanvasForScreen(Screen screen)
    {
        // Cleared first so a missing file or failed load never leaves the previous screen's
        // picture showing.
        BackgroundImage.Source = null;

        var isVideo = false;
        // A video shows only one frame, and the canvas keeps the design size below rather than the
        // frame's size.
        if (_profileDirectory is not null && !string.IsNullOrWhiteSpace(screen.BackgroundImage) && screen.BackgroundKind == ScreenMediaKind.Video)
        {
            var videoPath = Path.Combine(_profileDirectory, screen.BackgroundImage);
            if (File.Exists(videoPath))
            {
                var frame = _artwork.LoadVideoFrame(videoPath);
                if (frame != null)
                {
                    BackgroundImage.Source = frame;
                    isVideo = true;
                }
            }
        }

        if (_profileDirectory is not null && !string.IsNullOrWhiteSpace(screen.BackgroundImage) && screen.BackgroundKind != ScreenMediaKind.Video)
        {
            var artPath = Path.Combine(_profileDirectory, screen.BackgroundImage);
            if (File.Exists(artPath))
            {
                try
                {
                    var image = _artwork.Load(artPath);
                    BackgroundImage.Source = image;
                    // A still image sizes the canvas to its own pixels. A load that throws leaves
                    // no source, so the design size is used instead.
                    CanvasHost.Width = image.PixelWidth;
                    CanvasHost.Height = image.PixelHeight;
                }
                catch (Exception) { BackgroundImage.Source = null; }
            }
        }

        if (_profile?.IsIos == true)
        {
            // An iOS booth always uses the design size, even over an image's own size.
            CanvasHost.Width = _profile.Display.DesignWidth;
            CanvasHost.Height = _profile.Display.DesignHeight;
        }
        else if (BackgroundImage.Source is null || isVideo)
        {
            // 1920 by 1080 is used only when there is no profile to give a design size.
            CanvasHost.Width = _profile?.Display.DesignWidth ?? 1920;
            CanvasHost.Height = _profile?.Display.DesignHeight ?? 1080;
        }

        CanvasHost.Background = BackgroundImage.Source is null ? new SolidColorBrush(Color.FromRgb(244, 245, 247)) : Brushes.Transparent;
        // Drawn after the canvas is sized, because the edges are measured from its width and
        // height.
        DrawUnsafeEdges();
        StopCountdownPreview();
        HotspotCanvas.Children.Clear();
        // The boxes are rebuilt below, so the old ones and the old selection are dropped.
        _boxes.Clear();
        _selectedBox = null;
        RefreshSelectionTools();

        // The ready-made gallery is one screen the booth draws itself, so nothing of it is drawn on the canvas.
        if (!screen.PreConfigured)
        {
            // The overlays this screen shows.
            foreach (var overlay in screen.Overlays) AddOverlayVisual(screen, overlay);

            // The exit button is not among the elements; it is added below on its own.
            foreach (var element in PluginGates.Shown(ScreenElements.Of(screen)))
            {
                AddElementVisual(screen, element);
            }

            AddExitButtonVisual(screen);
        }

        DrawGrid();
        // Runs after the boxes are added, since it ghosts each one.
        ApplyPreviewAs(screen);
        if (!_zoomedByHand) ZoomToFit();
        RefreshRulers();
        // Fitted again once layout has run. Before that the scroller may have no size and
        // ZoomToFit does nothing. A hand zoom made in between is kept.
        Dispatcher.BeginInvoke(() => { if (!_zoomedByHand) ZoomToFit(); }, DispatcherPriority.Loaded);
    }

    // The countdown artwork on the canvas plays while its screen is shown, and stops with it.
    private void StopCountdownPreview()
    {
        _countdownPreviewGif?.Dispose();
        _countdownPreviewGif = null;
    }

    // -- Zoom and pan --

    private void SetZoom(double scale, bool byHand)
    {
        // Zoom stays between 5% and 400%. For example, 3.5 × 1.25 = 4.375 is held at 4.0.
        scale = Math.Clamp(scale, 0.05, 4.0);
        CanvasZoom.ScaleX = scale;
        CanvasZoom.ScaleY = scale;
        ZoomLabel.Text = $"{Math.Round(scale * 100)}%";
        // A fit clears the flag, so later resizes and screen changes keep refitting.
        _zoomedByHand = byHand;
        RefreshRulers();
    }

    // Fit the whole canvas on screen.
    private void ZoomToFit()
    {
        // A 40-unit margin is kept on each axis. A 1000×600 scroller and a 1920×1080 canvas give
        // min(960/1920, 560/1080) = 0.5, then × 0.995 = 0.4975, shown as 50%.
        var available = CanvasScroller.ActualWidth - 40;
        var availableHeight = CanvasScroller.ActualHeight - 40;
        // Before layout the sizes are zero, and nothing is changed.
        if (available <= 0 || availableHeight <= 0 || CanvasHost.Width <= 0 || CanvasHost.Height <= 0) return;
        SetZoom(Math.Min(available / CanvasHost.Width, availableHeight / CanvasHost.Height) * 0.995, false);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(CanvasZoom.ScaleX * 1.25, true);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(CanvasZoom.ScaleX / 1.25, true);
    private void ZoomFit_Click(object sender, RoutedEventArgs e) => ZoomToFit();

    // Keep the rulers lined up with the canvas as it scrolls.
    private void CanvasScroller_ScrollChanged(object sender, ScrollChangedEventArgs e) => RefreshRulers();

    // The layer list is capped at 42% of the right column, so a long layer list scrolls and a short
    // one stays the size it is.
    private void RightColumn_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (LayersScroller == null) return;
        // Never below 96. A 500-high column gives 210; a 200-high one gives 84, raised to 96.
        LayersScroller.MaxHeight = Math.Max(96, e.NewSize.Height * 0.42);
    }

    private void CanvasScroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only refits while the user has not zoomed by hand.
        if (!_zoomedByHand)
        {
            ZoomToFit();
            Dispatcher.BeginInvoke(() => { if (!_zoomedByHand) ZoomToFit(); }, DispatcherPriority.Loaded);
        }
        RefreshRulers();
    }

    // Point the rulers at the canvas's current scale and scroll position.
    private void RefreshRulers()
    {
        if (RulerTop is null || RulerLeft is null) return;
        var scale = CanvasZoom.ScaleX;
        // The offset is moved back by 16 units at the current scale, so at 0.5 a scroll of 100
        // gives 92.
        var corner = 16.0 * scale;
        RulerTop.Set(CanvasHost.Width, scale, CanvasScroller.HorizontalOffset - corner);
        RulerLeft.Set(CanvasHost.Height, scale, CanvasScroller.VerticalOffset - corner);
    }

    // -- The snap grid --

    // Put back the snap step, whether the grid is showing and the panel-size choice, which last time's session left.
    private void RestoreSnapPreferences()
    {
        var prefs = EditorPreferences.Load();
        // While set, the change handlers skip saving, so setting the controls does not write back
        // half-restored preferences. The finally clears it even if restoring throws.
        _restoringPreferences = true;
        try
        {
            // The step is matched within 0.001. If no item matches, the current step stays picked.
            var savedStep = SnapCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(item =>
                item.Tag is string s && double.TryParse(s, out var p) && Math.Abs(p - prefs.ScreenSnapPixels) < 0.001);
            if (savedStep != null) SnapCombo.SelectedItem = savedStep;
            GridCheck.IsChecked = prefs.ScreenGrid;
            RealSizeCheck.IsChecked = prefs.ShowAtPanelSize;
        }
        finally { _restoringPreferences = false; }
        ApplySnapStep();
        DrawGrid();
    }

    // Snap to whatever step is picked.
    private void ApplySnapStep()
    {
        // A tag that does not parse leaves the snap step unchanged.
        if (SnapCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag && double.TryParse(tag, out var step))
        {
            EditableBox.SnapStep = step;
        }
    }

    // Remember the snap step and whether the grid shows, so reopening the editor starts where this one left it.
    private void RememberSnapPreferences()
    {
        if (_restoringPreferences) return;
        // The stored preferences are loaded and only these fields are changed, so the panel-size
        // choice saved elsewhere is kept.
        var prefs = EditorPreferences.Load();
        prefs.ScreenSnapPixels = EditableBox.SnapStep;
        prefs.ScreenGrid = GridCheck?.IsChecked ?? false;
        prefs.Save();
    }

    // Remember whether the editor is showing at panel size or design size, so reopening it keeps the choice.
    private void RealSize_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped before load, so the control's starting state never overwrites the saved choice.
        if (_restoringPreferences || !IsLoaded) return;
        var prefs = EditorPreferences.Load();
        prefs.ShowAtPanelSize = RealSizeCheck.IsChecked == true;
        prefs.Save();
    }

    private void Snap_Changed(object sender, SelectionChangedEventArgs e)
    {
        ApplySnapStep();
        DrawGrid();
        if (IsLoaded) RememberSnapPreferences();
    }

    private void Grid_Changed(object sender, RoutedEventArgs e)
    {
        DrawGrid();
        if (IsLoaded) RememberSnapPreferences();
    }

    // On an iOS booth part of the frame is not safe to use: the device's edges and its rounded corners.
    // Shade that area red so buttons and words are kept out of it.
    private void DrawUnsafeEdges()
    {
        UnsafeEdgeOverlay.Children.Clear();
        var profile = _profile;
        if (profile == null || !profile.IsIos || CanvasHost.Width <= 0 || CanvasHost.Height <= 0) return;

        var width = CanvasHost.Width;
        var height = CanvasHost.Height;
        var (left, top, right, bottom) = IosDevices.EdgeFractions(profile.Display);
        var device = IosDevices.For(profile.Display);
        // A square display counts as portrait.
        var portrait = profile.Display.ResolutionHeight >= profile.Display.ResolutionWidth;

        // The corner curve is measured against the glass the device is cut with, so it scales the same way
        // the edges do when the screen is drawn smaller than its own pixels.
        var corner = device.Edges(portrait).Corner * (width / device.Pixels(portrait).Item1);

        var outer = new RectangleGeometry(new Rect(0, 0, width, height), corner, corner);
        var inner = new RectangleGeometry(new Rect(left * width, top * height, width * (1 - left - right), height * (1 - top - bottom)));
        // The safe area is the inset rectangle, trimmed by the rounded outline of the device.
        var safe = new CombinedGeometry(GeometryCombineMode.Intersect, outer, inner);

        // Everything outside the safe area gets the shade.
        var rest = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, width, height)), safe);
        rest.Freeze();

        UnsafeEdgeOverlay.Children.Add(new System.Windows.Shapes.Path
        {
            Data = rest,
            Fill = new SolidColorBrush(Color.FromArgb(0x5A, 0xF0, 0x44, 0x38)),
            ToolTip = "Unsafe edge on the " + device.Name + ": keep buttons and words out of the red."
        });
    }

    // Draw a faint grid over the canvas, one line each way every snap step, so it is obvious what the
    // snapping will land on.
    private void DrawGrid()
    {
        if (GridOverlay is null) return;
        GridOverlay.Children.Clear();

        // A step of zero would never advance the loops below, so a step that is not positive draws
        // at 64.
        var step = EditableBox.SnapStep > 0 ? EditableBox.SnapStep : 64.0;
        var visible = GridCheck?.IsChecked == true;
        GridOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Lines run from 0 up to and including the last step that fits. A width of 1920 at
            // step 64 gives 31 vertical lines.
            for (var x = 0.0; x <= CanvasHost.Width; x += step)
            {
                // Each line is its own open, unfilled figure, all in one geometry drawn by a
                // single path.
                ctx.BeginFigure(new Point(x, 0), false, false);
                ctx.LineTo(new Point(x, CanvasHost.Height), true, false);
            }
            for (var y = 0.0; y <= CanvasHost.Height; y += step)
            {
                ctx.BeginFigure(new Point(0, y), false, false);
                ctx.LineTo(new Point(CanvasHost.Width, y), true, false);
            }
        }
        geometry.Freeze();
        GridOverlay.Children.Add(new System.Windows.Shapes.Path { Data = geometry, Stroke = new SolidColorBrush(Color.FromArgb(0x46, 0xFF, 0xFF, 0xFF)), StrokeThickness = 1 });
    }

    // -- Preview as --

    // Show the selected screen as a chosen kind of session will see it, dimming what would be hidden.
    private void PreviewAs_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_selectedScreen is { } screen) ApplyPreviewAs(screen);
    }

    // Everything stays drawn in full, so that ticking a condition on or off never takes something out of
    // its z-order; what would be hidden is ghosted instead.
    private void ApplyPreviewAs(Screen screen)
    {
        if (PreviewAsCombo is null) return;

        // With nothing picked, the preview shows everything.
        var pick = (PreviewAsCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        var facts = PretendFacts();

        foreach (var box in _boxes)
        {
            // Showing all with no pretend facts ghosts nothing.
            if (pick == "all" && facts is null) { box.Ghost(false); continue; }

            var id = box.Tag switch
            {
                Hotspot h => $"button:{h.Id}",
                ScreenAsset a => $"asset:{a.Id}",
                ScreenText t => $"text:{t.Id}",
                ScreenOverlay o => $"overlay:{o.Id}",
                ScreenElementKind k => ScreenLayers.KeyOf(ScreenElements.Of(screen).FirstOrDefault(e => e.Kind == k) ?? new ScreenElement(k, "", "", null)),
                _ => null,
            };

            // Boxes of any other kind are never ghosted.
            if (id is null) { box.Ghost(false); continue; }

            // Pretend facts, when set, decide in place of the pick.
            if (facts is not null)
            {
                box.Ghost(!PretendShows(screen, id, facts));
                continue;
            }

            var when = ScreenConditions.Of(screen, id);

            // Any pick not listed, the recording picks among them, uses Stills, a printing night and no AI.
            var (kind, mode, hasAi) = pick switch
            {
                "stills" => (SessionKind.Stills, BoothMode.PrintAndDigital, false),
                "gif" => (SessionKind.Gif, BoothMode.PrintAndDigital, false),
                "boomerang" => (SessionKind.Boomerang, BoothMode.PrintAndDigital, false),
                "video" => (SessionKind.Video, BoothMode.PrintAndDigital, false),
                "digital" => (SessionKind.Stills, BoothMode.DigitalOnly, false),
                "ai" => (SessionKind.Stills, BoothMode.PrintAndDigital, true),
                _ => (SessionKind.Stills, BoothMode.PrintAndDigital, false),
            };

            // Only the three recording picks set a recording state; every other pick uses None.
            var recording = pick switch
            {
                "recording" => new RecordingState(true, true, false),
                "recorded" => new RecordingState(false, true, false),
                "videosent" => new RecordingState(false, true, true),
                _ => RecordingState.None,
            };
            box.Ghost(!ScreenConditions.Applies(when, kind, mode, hasAi, recording));
        }
    }
}
