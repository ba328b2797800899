using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace GalnoRel.App.Editor;

/// <summary>
/// Editor for the machine-authored photobooth strip — the art printed beside the people's pictures.
/// It draws its own rulers and shows the safe margin, the snap grid and the sheet the strip is
/// printed on. Everything around it is laid out in inches.
/// </summary>
public partial class StripDesignerWindow : Window, IColorPickerHost
{
    // ---- geometry ----
    private const double MinSize = 0.02;
    private const double HandleSize = 9;
    private const double RotationReach = 22;
    /// <summary>The eight resize handles, named by the edges they pull, and the rotation ring.</summary>
    private static readonly string[] HandleIds = ["nw", "n", "ne", "w", "e", "sw", "s", "se", "rot"];
    /// <summary>What the snap step list offers; the second is the default.</summary>
    private static readonly (string Label, double Inches)[] SnapSteps =
        [("1/16 in", 1.0 / 16), ("1/8 in", 1.0 / 8), ("1/4 in", 1.0 / 4), ("1/2 in", 1.0 / 2)];

    private Gesture _gesture;
    private Point _pressAt;
    private Rect _primaryStart;
    private double _rotationStart;
    private bool _gestureMoved;
    // The property sheet is rebuilt per item; rebroadcasting the same selection must not rebuild it
    // again, or it wipes the TextBox the writer is standing in mid-word.
    private object? _panelFor;
    // Property sheet fields kept for updating from the canvas.
    private TextBox? _xBox, _yBox, _wBox, _hBox;
    private TextBox? _rotationBox;
    private Slider? _rotationSlider;
    private TextBox? _textContentBox;
    private TextBlock? _printsAs;
    private bool _syncingPanel;
    private bool _textSnapshotPending;
    /// <summary>True while the canvas is waiting on a colour pick.</summary>
    private bool _colorPicking;

    // ---- design ----
    private readonly Profile _profile;
    private readonly string _profileDirectory;
    private StripLayout _layout;
    private string _designName;
    private const int UndoDepth = 100;
    /// <summary>Inset for the unprinted beauty margin, drawn as the safe rectangle.</summary>
    private const double SafeInches = 0.1;
    private Dictionary<string, string>? _sampleTokens;

    /// <summary>The media the printer reports; null when nothing has been read back.</summary>
    private IReadOnlyList<PrintMedia>? _printerMedia;
    private string? _printerMediaReading;
    private StripLayout[]? _redoClearedBySnapshot;
    /// <summary>Set when a value slider starts dragging, so the whole drag takes one undo snapshot.</summary>
    private bool _sliderSnapshotTaken;

    // ---- layers ----
    private const string LayerDragFormat = "GalnoRel.StripItem";
    private StripItem? _draggedLayer;

    // ---- wiring ----
    // The canvas's own inks: selection, badges, the cut between copies, the ghost copies, the grid
    // and the stand-in for a photo.
    private static readonly Brush Accent = Frozen(Color.FromRgb(37, 99, 235));
    private static readonly Brush BadgeInk = Frozen(Color.FromArgb(200, 16, 24, 40));
    private static readonly Brush CutStroke = Frozen(Color.FromRgb(225, 29, 72));
    private static readonly Brush GhostStroke = Frozen(Color.FromRgb(152, 162, 179));
    private static readonly Brush GridDot = Frozen(Color.FromArgb(120, 100, 116, 139));
    private static readonly Brush PaperGhost = Frozen(Color.FromArgb(40, 255, 255, 255));
    private static readonly Brush SlotFill = Frozen(Color.FromArgb(56, 96, 165, 250));
    private static readonly Brush SlotIcon = Frozen(Color.FromArgb(150, 96, 165, 250));
    private static readonly Dictionary<StripItemKind, SolidColorBrush> KindBrushes = new();

    /// <summary>A camera, body and lens, drawn in a photo slot.</summary>
    private static readonly Geometry CameraGlyph = Geometry.Parse("F0 M2,7 H7 L9,4 H15 L17,7 H22 V20 H2 Z M12,9 A4.5,4.5 0 1 0 12,18 A4.5,4.5 0 1 0 12,9 Z");

    private double CanvasW => StripCanvas.Width;
    private double CanvasH => StripCanvas.Height;

    /// <summary>Frozen recolour of the design's solid hexes.</summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is immutable and can be shared across threads and reused without change
        // tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Sizes the strip to the space beside the canvas: the whole strip on a strip, the whole sheet in
    /// sheet view — a strip view that has to scroll is not a view. Room for the rulers and the
    /// rotation reserve is taken off first, because they sit outside the strip itself.
    /// </summary>
    private void FitToViewport()
    {
        // Before the first layout pass the scroller reports no viewport, so its actual size stands
        // in. If both are still zero, the method returns and the current scale is kept.
        var viewportWidth = CanvasScroller.ViewportWidth > 0 ? CanvasScroller.ViewportWidth : CanvasScroller.ActualWidth;
        var viewportHeight = CanvasScroller.ViewportHeight > 0 ? CanvasScroller.ViewportHeight : CanvasScroller.ActualHeight;
        if (viewportWidth <= 0 || viewportHeight <= 0)
        {
            return;
        }
        // In sheet view the fit covers every copy side by side. A StripsPerSheet of zero or less
        // counts as one.
        var strips = SheetToggle.IsChecked == true ? Math.Max(1, _layout.StripsPerSheet) : 1;
        // The half-inch floor keeps a zero or tiny strip from dividing by zero or blowing the
        // scale up. The same floor is used when the surface is sized.
        var extentInches = Math.Max(0.5, _layout.StripWidthInches) * strips;
        var heightInches = Math.Max(0.5, _layout.StripHeightInches);
        // The 120 px floor keeps the scale positive in a very small window. Example: an 800x600
        // viewport and a 2x6 inch strip give (800-22-48-24)/2 = 353 and (600-22-48-40)/6 ≈ 81.7,
        // so the scale is about 81.7 px per inch.
        var widthPool = Math.Max(120, viewportWidth - RotationReach - 48 - 24);
        var heightPool = Math.Max(120, viewportHeight - RotationReach - 48 - 40);
        _ppi = Math.Clamp(Math.Min(widthPool / extentInches, heightPool / heightInches), 12, 600);
        // A fit always resets the zoom to exactly 1. The resize handler reads that value as "still
        // fitted".
        SetZoom(1);
    }

    private void SetZoom(double zoom)
    {
        // Repeated zoom steps stop at a quarter size and at four times size.
        zoom = Math.Clamp(zoom, 0.25, 4);
        CanvasZoom.ScaleX = zoom;
        CanvasZoom.ScaleY = zoom;
        ZoomLabel.Text = $"{zoom * 100:0}%";
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(CanvasZoom.ScaleX * 1.2);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(CanvasZoom.ScaleX / 1.2);
    private void ZoomFit_Click(object sender, RoutedEventArgs e) { FitToViewport(); RenderAll(); }

    /// <summary>
    /// Ctrl+wheel zooms and stops the scroll viewer taking it; a plain wheel keeps scrolling the
    /// design, so a strip zoomed past its viewport is still reachable.
    /// </summary>
    private void CanvasScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Control the event is left unhandled, so the scroll viewer scrolls as usual.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }
        // Only the wheel's direction counts. Each event is one 10% step, whatever its delta.
        SetZoom(CanvasZoom.ScaleX * (e.Delta > 0 ? 1.1 : 1 / 1.1));
        e.Handled = true;
    }

    /// <summary>
    /// The workspace column reflows this canvas; refit it so the strip is never bigger than the space
    /// there is. A zoom the writer chose holds — only the "fit" position follows the viewport.
    /// </summary>
    private void CanvasScroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Resizes that arrive before the window has loaded, or while a design is loading, are
        // ignored.
        if (!IsLoaded || _loading)
        {
            return;
        }
        // Any zoom within 0.001 of 1 counts as the fit position. This includes returning to 100%
        // with equal in and out steps, and then a resize refits again.
        if (Math.Abs(CanvasZoom.ScaleX - 1) < 0.001)
        {
            FitToViewport();
            RenderAll();
        }
    }

    private void View_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Opening the sheet widens the page and the machine carries that width; close it again and
        // the strip should still be as big as this space allows, not as big as when the sheet opened.
        if (sender == SheetToggle)
        {
            // Only the sheet toggle changes the extent being fitted. The other toggles only
            // redraw.
            FitToViewport();
        }
        RenderAll();
        if (sender == SnapToggle || sender == GridToggle)
        {
            // The step itself is remembered in the snap step's handler.
            RememberSnapPreferences();
        }
    }

    /// <summary>The snap step, which the grid is drawn at too so the grid is the rungs snapping lands on.</summary>
    private void SnapStep_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A selection of -1, as happens while the list is being reset, is ignored.
        if (SnapStepCombo.SelectedIndex < 0 || SnapStepCombo.SelectedIndex >= SnapSteps.Length)
        {
            return;
        }
        _snapInches = SnapSteps[SnapStepCombo.SelectedIndex].Inches;
        // While loading, restoring the preferences fires this handler, so drawing and saving are
        // skipped.
        if (!_loading && IsLoaded)
        {
            RenderGrid();
            RememberSnapPreferences();
        }
    }

    /// <summary>Restores the remembered snap and grid preferences.</summary>
    private void RestoreSnapPreferences()
    {
        var prefs = EditorPreferences.Load();
        var index = Array.FindIndex(SnapSteps,
            s => Math.Abs(s.Inches - prefs.StripSnapInches) < 0.0001);
        // An unknown remembered step falls back to the second entry.
        SnapStepCombo.SelectedIndex = index >= 0 ? index : 1;
        // Set directly because SelectionChanged does not fire when the index is already the chosen
        // one.
        _snapInches = SnapSteps[SnapStepCombo.SelectedIndex].Inches;
        SnapToggle.IsChecked = prefs.StripSnap;
        GridToggle.IsChecked = prefs.StripGrid;
    }

    private void RememberSnapPreferences()
    {
        // The stored preferences are loaded fresh, so settings outside these three are saved back
        // unchanged.
        var prefs = EditorPreferences.Load();
        prefs.StripSnapInches = _snapInches;
        prefs.StripSnap = SnapToggle.IsChecked == true;
        prefs.StripGrid = GridToggle.IsChecked == true;
        prefs.Save();
    }

    /// <summary>
    /// Sizes the strip surface and its rulers from the layout's own inches — the surface is the page,
    /// so its width is what sheets count and its height is what the copies share.
    /// </summary>
    private void RenderAll()
    {
        var width = Math.Max(0.5, _layout.StripWidthInches) * _ppi;
        var height = Math.Max(0.5, _layout.StripHeightInches) * _ppi;
        StripHost.Width = width;
        StripHost.Height = height;
        StripCanvas.Width = width;
        StripCanvas.Height = height;
        OverlayCanvas.Width = width;
        OverlayCanvas.Height = height;

        RulerTop.Width = width;
        RulerTop.Set(_layout.StripWidthInches, _ppi);
        RulerLeft.Height = height;
        RulerLeft.Set(_layout.StripHeightInches, _ppi);

        StripHost.Background = BrushFromHtml(_layout.BackgroundColor);
        // The artwork, grid and guides read the canvas size, so the surfaces must be sized above
        // first.
        RenderArtwork();
        RenderGrid();
        RenderGuides();
        // The safe inset is in inches, converted to pixels. Example: 0.1 in at 300 px per inch is
        // a 30 px margin.
        SafeRect.Margin = new Thickness(SafeInches * _ppi);
        SafeRect.Visibility = SafeToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RenderGhosts();
        RenderItems();
        RefreshCanvasSelection();
    }

    private void RenderArtwork()
    {
        var show = ArtworkToggle.IsChecked == true;
        // Decoded at roughly twice the strip's on-screen width.
        var decodeWidth = (int)Math.Clamp(CanvasW * 2, 200, 1400);
        UnderImage.Source = show ? LoadArt(_layout.BackgroundImage, decodeWidth) : null;
        OverImage.Source = show ? LoadArt(_layout.ForegroundImage, decodeWidth) : null;
    }

    private BitmapImage? LoadArt(string? relativePath, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }
        // Keyed by path and decode width; two widths are kept for an asset.
        var key = relativePath + "@" + decodeWidth;
        // A missing or undecodable file is cached as null too. It is not retried until the cache
        // is cleared.
        if (_artCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        BitmapImage? image = null;
        try
        {
            var path = ProfileLoader.ResolveAsset(_profile, relativePath);
            if (File.Exists(path))
            {
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so no stream stays open.
                // IgnoreImageCache makes a decode read the file again instead of reusing WPF's own
                // cache of that URI.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Only the width is set, so the decoder keeps the image's aspect ratio.
                image.DecodePixelWidth = decodeWidth;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
            }
        }
        catch (Exception)
        {
            image = null;
        }
        _artCache[key] = image;
        ForgetOtherWidths(relativePath, decodeWidth);
        return image;
    }

    /// <summary>An asset keeps its two most recently used widths; older decodes are discarded.</summary>
    private void ForgetOtherWidths(string relativePath, int decodeWidth)
    {
        if (!_artWidths.TryGetValue(relativePath, out var widths))
        {
            _artWidths[relativePath] = widths = new List<int>();
        }
        // Removing and re-adding moves this width to the end, so the list runs oldest to newest.
        // Example: [600, 800] plus 1000 drops the 600 decode.
        widths.Remove(decodeWidth);
        widths.Add(decodeWidth);
        while (widths.Count > 2)
        {
            _artCache.Remove(relativePath + "@" + widths[0]);
            widths.RemoveAt(0);
        }
    }

    /// <summary>Drops every cached decode.</summary>
    private void ForgetArtwork()
    {
        _artCache.Clear();
        _artWidths.Clear();
    }

    /// <summary>
    /// A dot grid over the page. Drawn at the snap step, so the dots are the rungs a moved item
    /// snaps to.
    /// </summary>
    private void RenderGrid()
    {
        GridRect.Visibility = GridToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (GridRect.Visibility != Visibility.Visible)
        {
            return;
        }
        // One cell is one snap step. The 4 px floor keeps the tiling from getting absurdly dense
        // at a low scale. Example: a 0.125 in step at 80 px per inch is a 10 px cell.
        var cell = Math.Max(4, _snapInches * _ppi);
        // Viewbox matches Viewport, so the dot is drawn at pixel scale: a 0.75 px radius near each
        // cell's top-left corner.
        var brush = new DrawingBrush(new GeometryDrawing(GridDot, null,
            new EllipseGeometry(new Point(0.5, 0.5), 0.75, 0.75)))
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, cell, cell),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, cell, cell),
            ViewboxUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        GridRect.Fill = brush;
    }

    /// <summary>
    /// The auto layout's margin lines — left, right, top and, when there is one, the footer — and
    /// the strip's vertical centre.
    /// </summary>
    private void RenderGuides()
    {
        var show = GuidesToggle.IsChecked == true;
        GuidePath.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        CenterPath.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            return;
        }

        var w = CanvasW;
        var h = CanvasH;
        var auto = _layout.AutoLayout;
        var guides = new StreamGeometry();
        using (var gc = guides.Open())
        {
            void Line(double x1, double y1, double x2, double y2)
            {
                // Half-pixel offsets keep 1px strokes crisp at any zoom.
                gc.BeginFigure(new Point(Math.Round(x1) + 0.5, Math.Round(y1) + 0.5), false, false);
                gc.LineTo(new Point(Math.Round(x2) + 0.5, Math.Round(y2) + 0.5), true, false);
            }

            // Margins are fractions of the strip's width or height. Right and footer are measured
            // in from the far edge. Example: a LeftMargin of 0.05 on a 400 px strip is drawn at x
            // = 20.
            Line((auto.LeftMargin * w), 0, auto.LeftMargin * w, h);
            Line((1 - auto.RightMargin) * w, 0, (1 - auto.RightMargin) * w, h);
            Line(0, auto.TopMargin * h, w, auto.TopMargin * h);
            // A footer of zero or less draws no line.
            if (auto.Footer > 0)
            {
                Line(0, (1 - auto.Footer) * h, w, (1 - auto.Footer) * h);
            }
        }
        guides.Freeze();
        GuidePath.Data = guides;
        GuidePath.Stroke = (Brush)ThemeResources.Res(this, "Brush.BorderStrong");

        // The strip's vertical centre.
        var center = new StreamGeometry();
        using (var c = center.Open())
        {
            c.BeginFigure(new Point(Math.Round(w / 2) + 0.5, 0), false, false);
            c.LineTo(new Point(Math.Round(w / 2) + 0.5, h), true, false);
        }
        center.Freeze();
        CenterPath.Data = center;
        CenterPath.Stroke = Accent;
    }

    /// <summary>
    /// Faint extra copies beside the strip, so "what is one strip and what gets cut" reads as a picture:
    /// the strip stays the whole editing surface, and only its position in the sheet is drawn. A cut
    /// separator lines each seam with a centred "copy N" tag.
    /// </summary>
    private void RenderGhosts()
    {
        GhostPanel.Children.Clear();
        if (SheetToggle.IsChecked != true)
        {
            return;
        }
        var copies = Math.Max(1, _layout.StripsPerSheet);
        // Copy 1 is the editable strip itself, so the ghosts start at the second copy. A sheet of
        // one strip draws no ghosts.
        for (var copy = 1; copy < copies; copy++)
        {
            var ghost = new Grid { Width = CanvasW, Height = CanvasH };
            ghost.Children.Add(new Rectangle
            {
                Fill = PaperGhost,
                Stroke = GhostStroke,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            });
            // The seam sits on the ghost's left edge at x = 0.5 and runs 10 px past the top and
            // bottom.
            ghost.Children.Add(new Line
            {
                X1 = 0.5, Y1 = -10, X2 = 0.5, Y2 = CanvasH + 10,
                Stroke = CutStroke, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                HorizontalAlignment = HorizontalAlignment.Left
            });
            ghost.Children.Add(new TextBlock
            {
                Text = copy == 1 ? "cut" : "",
                Foreground = CutStroke, FontSize = 9, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(3, -14, 0, 0)
            });
            ghost.Children.Add(new TextBlock
            {
                Text = $"copy {copy + 1}",
                Foreground = GhostStroke, FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            GhostPanel.Children.Add(ghost);
        }
    }

    private void RenderItems()
    {
        StripCanvas.Children.Clear();
        _visuals.Clear();

        foreach (var item in StripItem.AllOf(_layout))
        {
            // Hidden items get no visual and no entry in _visuals, so lookups by model can miss.
            if (_hiddenModels.Contains(item.Model))
            {
                continue;
            }
            var visual = CreateVisual(item);
            // Visuals are keyed by the model object, so the text refresh finds a visual by its
            // StripText.
            _visuals[item.Model] = visual;
            StripCanvas.Children.Add(visual);
            PositionVisual(item);
        }
        RefreshCanvasSelection();
    }

    private Border CreateVisual(StripItem item)
    {
        // The content is display only; the container takes the canvas gestures.
        var content = new Grid { IsHitTestVisible = false, ClipToBounds = true };
        var badgeText = "";
        switch (item.Kind)
        {
            case StripItemKind.Photo:
                // A placeholder that cannot be mistaken for designed art: the photo is dropped into
                // this rectangle when the strip is printed.
                content.Children.Add(new Viewbox
                {
                    MaxWidth = 46, MaxHeight = 46, Stretch = Stretch.Uniform,
                    Margin = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Child = new Path { Fill = SlotIcon, Data = CameraGlyph }
                });
                badgeText = item.Slot.PhotoIndex.ToString();
                break;

            case StripItemKind.Image:
                // Artwork stretched to this item's rectangle — a header band at the strip's full
                // width is the common case.
                var decodeWidth = (int)Math.Clamp(Math.Ceiling(item.Width * CanvasW * 2 / 128) * 128, 128, 1024);
                var image = ArtworkToggle.IsChecked == true ? LoadArt(item.Asset.Path, decodeWidth) : null;
                if (image is not null)
                {
                    content.Children.Add(new Image { Source = image, Stretch = Stretch.Fill });
                }
                badgeText = item.Name;
                break;

            case StripItemKind.Text:
                var words = new TextBlock();
                ApplyTextStyle(words, item.Text);
                content.Children.Add(words);
                badgeText = "T";
                break;
        }

        var badge = new Border
        {
            Background = BadgeInk,
            CornerRadius = new CornerRadius(item.Kind == StripItemKind.Photo ? 9 : 3),
            Padding = new Thickness(item.Kind == StripItemKind.Photo ? 0 : 4, 0, item.Kind == StripItemKind.Photo ? 0 : 4, 0),
            MinWidth = item.Kind == StripItemKind.Photo ? 18 : 0,
            Height = item.Kind == StripItemKind.Photo ? 18 : 14,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(3),
            Child = new TextBlock
            {
                Text = badgeText, Foreground = Brushes.White,
                FontSize = item.Kind == StripItemKind.Photo ? 10 : 9, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 90
            }
        };
        content.Children.Add(badge);

        var container = new Border
        {
            Tag = item,
            Child = content,
            Background = item.Kind == StripItemKind.Photo && ArtworkToggle.IsChecked == true ? SlotFill : Brushes.Transparent,
            BorderBrush = new SolidColorBrush(StripItem.ColorOf(item.Kind)),
            BorderThickness = new Thickness(item.Kind == StripItemKind.Text ? 1.5 : 2),
            CornerRadius = new CornerRadius(2),
            Cursor = _lockedModels.Contains(item.Model) ? Cursors.Arrow : Cursors.SizeAll,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        return container;
    }

    // Styles the words as the strip prints them: sample tokens filled in and the size relative to
    // the strip's height. TextTrimming is what keeps a long line inside its box.
    private void ApplyTextStyle(TextBlock words, StripText text)
    {
        words.Text = GalnoRel.Core.StyledText.Plain(text.Text, SampleTokens);
        words.FontFamily = AppFonts.Resolve(_profile, text.FontFamily);
        // The size is a fraction of the strip's height, with a 3 px floor. Example: 0.04 on a 600
        // px strip is 24 px.
        words.FontSize = Math.Max(3, text.FontSize * CanvasH);
        words.FontWeight = text.Bold ? FontWeights.Bold : FontWeights.Normal;
        words.Foreground = BrushFromHtml(text.Color);
        words.TextAlignment = text.Align switch
        {
            TextAlign.Left => TextAlignment.Left,
            TextAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Center
        };
        words.TextWrapping = TextWrapping.Wrap;
        words.TextTrimming = TextTrimming.CharacterEllipsis;
        words.VerticalAlignment = VerticalAlignment.Center;
        words.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    private void RefreshTextVisual(StripText text)
    {
        if (_visuals.TryGetValue(text, out var container) && container.Child is Grid content)
        {
            // The badge's TextBlock sits inside a Border, so the only direct TextBlock child is
            // the words.
            var words = content.Children.OfType<TextBlock>().FirstOrDefault();
            if (words is not null)
            {
                ApplyTextStyle(words, text);
            }
        }
        // And the layer row's label, which names it by its words: a retype that changed a layer's
        // identity should show, not wait for the list to be rebuilt by something else.
        foreach (var (item, row, _) in _layerRows)
        {
            if (!item.Is(text) || row.Child is not DockPanel columns)
            {
                continue;
            }
            // The label is taken as the last TextBlock in the row's columns.
            var label = columns.Children.OfType<TextBlock>().LastOrDefault();
            if (label is not null)
            {
                label.Text = GalnoRel.Core.StyledText.Plain(text.Text, SampleTokens);
            }
        }
    }

    /// <summary>One frozen brush per item kind, cached.</summary>
    private static SolidColorBrush KindBrush(StripItemKind kind)
    {
        if (!KindBrushes.TryGetValue(kind, out var brush))
        {
            // Brushes are cached statically per kind and frozen, so every window can share them.
            brush = new SolidColorBrush(StripItem.ColorOf(kind));
            brush.Freeze();
            KindBrushes[kind] = brush;
        }
        return brush;
    }
}
