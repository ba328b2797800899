/*
 * Puts a box on a WPF Canvas that the user drags by its body and, when resizable, resizes through
 * eight handle rectangles placed on the same canvas. Pixel state lives in the Border's
 * Canvas.Left/Top and Width/Height. Gestures and the public edit methods change it through
 * SetPosition, SetSize or direct size writes and then call Publish. Publish raises Changed with
 * fractional Bounds while editing. Commit raises Committed when a gesture that moved something, or
 * a public edit, ends. Boxes on one canvas are tracked together so a press can go to the best fit
 * among several overlapping boxes.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalnoRel.App.Editor;

/// <summary>
/// A draggable, optionally resizable box on an editor canvas. Positions are published
/// as fractions of the canvas size.
/// </summary>
internal sealed class EditableBox
{
    /// <summary>
    /// Side length of each resize handle; handles are centred on the box outline by subtracting
    /// half of it.
    /// </summary>
    private const double HandleSize = 12d;
    /// <summary>
    /// Smallest width and height in pixels that construction, resizing and the size-setting methods
    /// allow.
    /// </summary>
    private const double MinimumPixels = 12d;

    /// <summary>
    /// Live boxes per canvas, keyed weakly so this table does not keep a canvas alive. The
    /// constructor adds to it, Remove takes out of it, and Intended reads it to find overlapping
    /// boxes.
    /// </summary>
    private static readonly ConditionalWeakTable<Canvas, List<EditableBox>> Siblings = new();

    private readonly Canvas _canvas;
    /// <summary>
    /// Canvas size is fixed at construction; every fraction and clamp uses these values, not the
    /// canvas's later actual size.
    /// </summary>
    private readonly double _canvasWidth;
    private readonly double _canvasHeight;
    private readonly Border _body;
    private readonly Brush _stroke;
    private readonly bool _resizable;
    /// <summary>
    /// Dx and Dy are -1, 0 or 1: -1 moves the left or top edge, 1 the right or bottom edge, 0
    /// leaves that axis alone.
    /// </summary>
    private readonly List<(Rectangle Handle, int Dx, int Dy)> _handles = new();
    private readonly Grid _content = new();

    /// <summary>
    /// Box that Picked should be raised on instead if the current press ends without a drag; set by
    /// BeginDrag from Intended.
    /// </summary>
    private EditableBox? _clickSelects;
    /// <summary>
    /// Press point in window coordinates, used for the 4-pixel drag threshold.
    /// </summary>
    private Point _pressPoint;
    /// <summary>
    /// Position at press, compared on release so a drag that ends where it began does not commit.
    /// </summary>
    private Point _pressPosition;
    /// <summary>
    /// Pointer minus the box's top-left, so the grabbed spot stays under the pointer while
    /// dragging.
    /// </summary>
    private Vector _grabOffset;
    private bool _dragging;
    /// <summary>
    /// Shared by drag and resize: becomes true once the gesture has actually changed the box.
    /// </summary>
    private bool _movedThisGesture;
    /// <summary>
    /// Resize gesture state: bounds and pointer at press, and which edges the handle moves.
    /// </summary>
    private Rect _resizeStart;
    private Point _resizePointer;
    private (int Dx, int Dy) _resizeEdge;
    private bool _resizing;
    /// <summary>
    /// Set by Highlight; Intended sends presses to a selected box under the pointer.
    /// </summary>
    private bool _selected;
    private double _rotation;

    /// <summary>Grid step in pixels; zero or less turns snapping off. Holding Alt also suspends it.</summary>
    public static double SnapStep { get; set; }

    public event Action<Rect>? Changed;
    public event Action? Committed;
    public event Action? Picked;

    public object? Tag { get; init; }

    public double Rotation
    {
        get => _rotation;
        set
        {
            // The transform only rotates the rendered Border about its centre; handles, clamps and
            // PixelBounds keep using the unrotated rectangle. Angles under 0.01 drop the
            // transform.
            _rotation = value;
            _body.RenderTransformOrigin = new Point(0.5, 0.5);
            _body.RenderTransform = Math.Abs(value) < 0.01 ? null : new RotateTransform(value);
        }
    }

    /// <summary>
    /// normalized is in canvas fractions, e.g. X 0.25 on an 800-pixel-wide canvas puts the left
    /// edge at 200. Size is floored at MinimumPixels; position is not clamped here.
    /// </summary>
    public EditableBox(Canvas canvas, double canvasWidth, double canvasHeight, Rect normalized,
        Color fill, Color stroke, string label, bool resizable = true, UIElement? artwork = null)
    {
        _canvas = canvas;
        var siblings = Siblings.GetOrCreateValue(canvas);
        // Drops boxes whose body is no longer attached to any parent before this one registers.
        siblings.RemoveAll(b => b._body.Parent == null);
        siblings.Add(this);

        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
        _stroke = new SolidColorBrush(stroke);
        _resizable = resizable;

        // Fill alpha is 70 of 255, so whatever lies under the box stays visible.
        _body = new Border
        {
            Width = Math.Max(MinimumPixels, normalized.Width * canvasWidth),
            Height = Math.Max(MinimumPixels, normalized.Height * canvasHeight),
            Background = new SolidColorBrush(Color.FromArgb(70, fill.R, fill.G, fill.B)),
            BorderBrush = _stroke,
            BorderThickness = new Thickness(2),
            Cursor = Cursors.SizeAll,
        };

        if (artwork != null)
        {
            // Artwork and label ignore hit tests, so presses land on the Border and reach its
            // handlers.
            artwork.IsHitTestVisible = false;
            _content.Children.Add(artwork);
        }
        // The label goes in last; SetArtwork depends on that order. It sits at the bottom when
        // artwork is shown, at the top otherwise.
        _content.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            FontSize = 14,
            Margin = new Thickness(4),
            TextWrapping = TextWrapping.Wrap,
            IsHitTestVisible = false,
            VerticalAlignment = artwork == null ? VerticalAlignment.Top : VerticalAlignment.Bottom,
        });
        _body.Child = _content;

        Canvas.SetLeft(_body, normalized.X * canvasWidth);
        Canvas.SetTop(_body, normalized.Y * canvasHeight);
        WireDragging();
        canvas.Children.Add(_body);

        if (resizable)
        {
            // Four corners and four edge midpoints; there is no (0, 0), so every handle moves at
            // least one edge.
            var edges = new (int Dx, int Dy, Cursor Cursor)[]
            {
                (-1, -1, Cursors.SizeNWSE), (0, -1, Cursors.SizeNS), (1, -1, Cursors.SizeNESW),
                (-1, 0, Cursors.SizeWE), (1, 0, Cursors.SizeWE),
                (-1, 1, Cursors.SizeNESW), (0, 1, Cursors.SizeNS), (1, 1, Cursors.SizeNWSE),
            };
            foreach (var (dx, dy, cursor) in edges)
            {
                var handle = new Rectangle
                {
                    Width = HandleSize,
                    Height = HandleSize,
                    Fill = Brushes.White,
                    Stroke = _stroke,
                    StrokeThickness = 1.5,
                    Cursor = cursor,
                    Visibility = Visibility.Collapsed,
                };
                // Raises handles above box bodies, which keep the default z-index of 0.
                Panel.SetZIndex(handle, 10);
                _handles.Add((handle, dx, dy));
                WireResizing(handle, dx, dy);
                // Handles are canvas children, not children of the Border, so PositionHandles must
                // move them and Remove must take them off.
                canvas.Children.Add(handle);
            }
        }
        // With no handles this does nothing.
        PositionHandles();
    }

    /// <summary>Box position and size as fractions of the canvas.</summary>
    public Rect Bounds => new(
        Canvas.GetLeft(_body) / _canvasWidth,
        Canvas.GetTop(_body) / _canvasHeight,
        _body.Width / _canvasWidth,
        _body.Height / _canvasHeight);

    /// <summary>
    /// Unrotated position and size in canvas pixels.
    /// </summary>
    public Rect PixelBounds => new(Canvas.GetLeft(_body), Canvas.GetTop(_body), _body.Width, _body.Height);

    public void Highlight(bool on)
    {
        // Intended reads this flag; handles appear only for a box that is both selected and
        // resizable.
        _selected = on;
        _body.BorderBrush = on ? Brushes.Orange : _stroke;
        foreach (var (handle, _, _) in _handles)
        {
            handle.Visibility = on && _resizable ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Only fades the box; a ghosted box still takes presses.
    /// </summary>
    public void Ghost(bool ghosted) => _body.Opacity = ghosted ? 0.28 : 1d;

    public void SetArtwork(UIElement? artwork)
    {
        // The label is always the last child; everything before it is artwork.
        while (_content.Children.Count > 1)
        {
            _content.Children.RemoveAt(0);
        }
        if (artwork == null)
        {
            return;
        }
        artwork.IsHitTestVisible = false;
        // Inserting at index 0 keeps the label last, so the Grid draws it above the artwork.
        _content.Children.Insert(0, artwork);
    }

    public void Remove()
    {
        if (Siblings.TryGetValue(_canvas, out var siblings))
        {
            siblings.Remove(this);
        }
        _canvas.Children.Remove(_body);
        foreach (var (handle, _, _) in _handles)
        {
            _canvas.Children.Remove(handle);
        }
    }

    /// <summary>
    /// SetPosition clamps, so a nudge past the edge stops there, yet Changed and Committed are
    /// still raised.
    /// </summary>
    public void Nudge(double dxPixels, double dyPixels)
    {
        SetPosition(Canvas.GetLeft(_body) + dxPixels, Canvas.GetTop(_body) + dyPixels);
        Publish();
        Commit();
    }

    public void NudgeSize(double dwPixels, double dhPixels)
    {
        // SetSize caps growth at the space left to the right and below, e.g. left 700 on an 800
        // canvas limits width to 100.
        SetSize(_body.Width + dwPixels, _body.Height + dhPixels);
        Publish();
        Commit();
    }

    public void Center(bool horizontally, bool vertically)
    {
        // When the box is wider than the canvas the result is negative and SetPosition clamps it
        // to 0.
        var left = horizontally ? (_canvasWidth - _body.Width) / 2d : Canvas.GetLeft(_body);
        var top = vertically ? (_canvasHeight - _body.Height) / 2d : Canvas.GetTop(_body);
        SetPosition(left, top);
        Publish();
        Commit();
    }

    /// <summary>
    /// Keeps the centre. Fractions are clamped to 0.02..1, e.g. 0.5 on an 800-pixel canvas gives
    /// 400 pixels; SetPosition may then shift the box to stay inside.
    /// </summary>
    public void SetRelativeSize(double widthFraction, double heightFraction)
    {
        var centerX = Canvas.GetLeft(_body) + _body.Width / 2d;
        var centerY = Canvas.GetTop(_body) + _body.Height / 2d;
        var width = Math.Clamp(widthFraction, 0.02, 1d) * _canvasWidth;
        var height = Math.Clamp(heightFraction, 0.02, 1d) * _canvasHeight;
        // Second clamp enforces MinimumPixels when 2% of the canvas is under 12 pixels.
        _body.Width = Math.Clamp(width, MinimumPixels, _canvasWidth);
        _body.Height = Math.Clamp(height, MinimumPixels, _canvasHeight);
        SetPosition(centerX - _body.Width / 2d, centerY - _body.Height / 2d);
        Publish();
        Commit();
    }

    public void Fill()
    {
        _body.Width = _canvasWidth;
        _body.Height = _canvasHeight;
        SetPosition(0d, 0d);
        Publish();
        Commit();
    }

    public void SetPixelBounds(Rect pixels)
    {
        // Size is set first so SetPosition clamps against the new size.
        _body.Width = Math.Clamp(pixels.Width, MinimumPixels, _canvasWidth);
        _body.Height = Math.Clamp(pixels.Height, MinimumPixels, _canvasHeight);
        SetPosition(pixels.X, pixels.Y);
        Publish();
        Commit();
    }

    /// <summary>
    /// Alt is read on each call, so pressing it mid-gesture stops snapping at once.
    /// </summary>
    private static bool SnappingNow
        => SnapStep > 0d && (Keyboard.Modifiers & ModifierKeys.Alt) == 0;

    /// <summary>
    /// Rounds to the nearest multiple with Math.Round's default ties-to-even: with step 10, 37
    /// becomes 40 and 25 becomes 20.
    /// </summary>
    private static double Snap(double value)
        => SnappingNow ? Math.Round(value / SnapStep) * SnapStep : value;

    private static double Area(EditableBox box) => box.PixelBounds.Width * box.PixelBounds.Height;

    private void WireDragging()
    {
        _body.MouseLeftButtonDown += (_, e) =>
        {
            // Handled keeps the press from bubbling to the canvas. The press is routed through
            // Intended, and the chosen box captures the mouse, so its own move and release
            // handlers run the gesture.
            e.Handled = true;
            var pointer = e.GetPosition(_canvas);
            var (target, onClick) = Intended(pointer);
            target.BeginDrag(pointer, e.GetPosition(null), onClick);
        };
        _body.MouseMove += (_, e) =>
        {
            if (!_dragging || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var pointer = e.GetPosition(_canvas);
            // Until the pointer travels 4 window pixels the gesture counts as a click; after that
            // the threshold no longer applies.
            if (!_movedThisGesture && (e.GetPosition(null) - _pressPoint).Length < 4d)
            {
                return;
            }
            // Snapping applies to the top-left corner, not to the pointer.
            SetPosition(Snap(pointer.X - _grabOffset.X), Snap(pointer.Y - _grabOffset.Y));
            _movedThisGesture = true;
            Publish();
        };
        _body.MouseLeftButtonUp += (_, _) => EndDrag();
        // Capture loss also ends the gesture; EndDrag clears _dragging before releasing capture,
        // so the repeat call this triggers does nothing.
        _body.LostMouseCapture += (_, _) => EndDrag();
    }

    private void WireResizing(Rectangle handle, int dx, int dy)
    {
        handle.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            // Resizing skips Intended: the handle's own box is picked.
            Picked?.Invoke();
            _resizeStart = PixelBounds;
            _resizePointer = e.GetPosition(_canvas);
            _resizeEdge = (dx, dy);
            _resizing = true;
            _movedThisGesture = false;
            handle.CaptureMouse();
        };
        handle.MouseMove += (_, e) =>
        {
            if (!_resizing || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            // Delta is measured from the press and applied to the start bounds, so small moves do
            // not add up rounding error.
            var delta = e.GetPosition(_canvas) - _resizePointer;
            var start = _resizeStart;
            var left = start.Left;
            var top = start.Top;
            var right = start.Right;
            var bottom = start.Bottom;
            // Only the edges this handle controls move, each snapped on its own.
            if (_resizeEdge.Dx < 0) left = Snap(start.Left + delta.X);
            if (_resizeEdge.Dx > 0) right = Snap(start.Right + delta.X);
            if (_resizeEdge.Dy < 0) top = Snap(start.Top + delta.Y);
            if (_resizeEdge.Dy > 0) bottom = Snap(start.Bottom + delta.Y);

            // Shift on a corner keeps the original aspect ratio.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _resizeEdge.Dx != 0 && _resizeEdge.Dy != 0
                && start.Width > 0d && start.Height > 0d)
            {
                // E.g. start 200x100 gives aspect 2; dragging to 300x100 gives ratio 3 > 2, so
                // height becomes 150, and the edge opposite the handle stays put.
                var aspect = start.Width / start.Height;
                var width = right - left;
                var height = bottom - top;
                // Max(1, height) avoids dividing by zero when the height collapses.
                if (Math.Abs(width / Math.Max(1d, height)) > aspect)
                {
                    height = width / aspect;
                }
                else
                {
                    width = height * aspect;
                }
                if (_resizeEdge.Dx < 0) left = right - width; else right = left + width;
                if (_resizeEdge.Dy < 0) top = bottom - height; else bottom = top + height;
            }

            // After clamping to the canvas, a too-small span is fixed by moving the dragged edge
            // back, e.g. a left edge dragged past the right lands 12 pixels left of it.
            left = Math.Clamp(left, 0d, _canvasWidth);
            right = Math.Clamp(right, 0d, _canvasWidth);
            top = Math.Clamp(top, 0d, _canvasHeight);
            bottom = Math.Clamp(bottom, 0d, _canvasHeight);
            if (right - left < MinimumPixels)
            {
                if (_resizeEdge.Dx < 0) left = right - MinimumPixels; else right = left + MinimumPixels;
            }
            if (bottom - top < MinimumPixels)
            {
                if (_resizeEdge.Dy < 0) top = bottom - MinimumPixels; else bottom = top + MinimumPixels;
            }

            // Size is written before SetPosition so the position clamp uses the new size.
            _body.Width = right - left;
            _body.Height = bottom - top;
            SetPosition(left, top);
            _movedThisGesture = true;
            Publish();
        };
        handle.MouseLeftButtonUp += (_, _) => EndResize(handle);
        handle.LostMouseCapture += (_, _) => EndResize(handle);
    }

    /// <summary>
    /// Works out which of the overlapping boxes under the pointer a press is meant for,
    /// and which box a plain click (no drag) should select instead.
    /// </summary>
    private (EditableBox Target, EditableBox? OnClick) Intended(Point pointer)
    {
        // A canvas missing from the table means the press simply acts on this box.
        if (!Siblings.TryGetValue(_canvas, out var siblings))
        {
            return (this, null);
        }
        // Candidates are attached, visible and under the pointer, smallest area first, with this
        // box first among equal areas.
        var hits = siblings
            .Where(b => b._body.Parent == _canvas && b._body.IsVisible && b.Covers(pointer))
            .OrderBy(b => b.PixelBounds.Width * b.PixelBounds.Height)
            .ThenBy(b => b == this ? 0 : 1)
            .ToList();
        if (hits.Count == 0)
        {
            return (this, null);
        }
        // This box is preferred over a smaller one within 10% of its area, e.g. 1000 px² against
        // 950: 1000 ≤ 1045, so this goes first.
        if (hits[0] != this && hits.Contains(this) && Area(this) <= Area(hits[0]) * 1.1)
        {
            hits.Remove(this);
            hits.Insert(0, this);
        }
        // A selected box under the pointer takes the drag even if smaller boxes lie on top of it.
        var selected = hits.FirstOrDefault(b => b._selected);
        var target = selected ?? hits[0];
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0 && hits.Count > 1)
        {
            // With Alt, a click steps to the next overlapping box after the target, wrapping at
            // the end of the list.
            return (target, hits[(hits.IndexOf(target) + 1) % hits.Count]);
        }
        // Otherwise a click on a selected box with a smaller box on top selects the smaller one.
        return (target, selected != null && hits[0] != selected ? hits[0] : null);
    }

    private bool Covers(Point pointer)
    {
        // Edges count as inside.
        var local = _canvas.TranslatePoint(pointer, _body);
        return local.X >= 0d && local.Y >= 0d && local.X <= _body.Width && local.Y <= _body.Height;
    }

    private void BeginDrag(Point pointer, Point onWindow, EditableBox? onClick)
    {
        // Picked is raised on press, before any move; a click may pick another box on release.
        Picked?.Invoke();
        _clickSelects = onClick;
        _pressPoint = onWindow;
        _pressPosition = new Point(Canvas.GetLeft(_body), Canvas.GetTop(_body));
        _grabOffset = pointer - new Point(Canvas.GetLeft(_body), Canvas.GetTop(_body));
        _dragging = true;
        _movedThisGesture = false;
        _body.CaptureMouse();
    }

    private void EndDrag()
    {
        // Click selection only when the press never passed the threshold; that path raises no
        // Committed.
        var clicked = _dragging && !_movedThisGesture ? _clickSelects : null;
        _clickSelects = null;
        if (clicked != null)
        {
            _dragging = false;
            if (_body.IsMouseCaptured)
            {
                _body.ReleaseMouseCapture();
            }
            clicked.Picked?.Invoke();
            return;
        }
        // A drag that returns to its start, or pushes against a canvas edge without moving,
        // commits nothing.
        var moved = _dragging && _movedThisGesture
            && new Point(Canvas.GetLeft(_body), Canvas.GetTop(_body)) != _pressPosition;
        _dragging = false;
        _movedThisGesture = false;
        if (_body.IsMouseCaptured)
        {
            _body.ReleaseMouseCapture();
        }
        if (moved)
        {
            Commit();
        }
    }

    private void EndResize(Rectangle handle)
    {
        // Like EndDrag, flags are cleared before releasing capture, so the repeat call from
        // LostMouseCapture does not commit again.
        var resized = _resizing && _movedThisGesture;
        _resizing = false;
        _movedThisGesture = false;
        if (handle.IsMouseCaptured)
        {
            handle.ReleaseMouseCapture();
        }
        if (resized)
        {
            Commit();
        }
    }

    private void SetPosition(double left, double top)
    {
        // Math.Max pins a box larger than the canvas to 0 instead of giving Clamp a maximum below
        // its minimum.
        Canvas.SetLeft(_body, Math.Clamp(left, 0d, Math.Max(0d, _canvasWidth - _body.Width)));
        Canvas.SetTop(_body, Math.Clamp(top, 0d, Math.Max(0d, _canvasHeight - _body.Height)));
        PositionHandles();
    }

    private void SetSize(double width, double height)
    {
        var left = Canvas.GetLeft(_body);
        var top = Canvas.GetTop(_body);
        // The top-left corner stays fixed; the size can only grow up to the canvas's right and
        // bottom edges.
        _body.Width = Math.Clamp(width, MinimumPixels, Math.Max(MinimumPixels, _canvasWidth - left));
        _body.Height = Math.Clamp(height, MinimumPixels, Math.Max(MinimumPixels, _canvasHeight - top));
        PositionHandles();
    }

    private void PositionHandles()
    {
        var left = Canvas.GetLeft(_body);
        var top = Canvas.GetTop(_body);
        var width = _body.Width;
        var height = _body.Height;
        foreach (var (handle, dx, dy) in _handles)
        {
            // -1 picks the near edge, 1 the far edge, 0 the midpoint, e.g. left 100 and width 200
            // put handle (1, 0) at x 294.
            var x = left + (dx < 0 ? 0d : dx > 0 ? width : width / 2d) - HandleSize / 2d;
            var y = top + (dy < 0 ? 0d : dy > 0 ? height : height / 2d) - HandleSize / 2d;
            Canvas.SetLeft(handle, x);
            Canvas.SetTop(handle, y);
        }
    }

    /// <summary>
    /// Committed marks a finished edit; Changed fires on each intermediate step.
    /// </summary>
    private void Commit() => Committed?.Invoke();

    private void Publish() => Changed?.Invoke(Bounds);
}
