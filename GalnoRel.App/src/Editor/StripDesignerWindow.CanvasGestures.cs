/*
 * Turns mouse input on the strip canvas into selection changes and geometry edits, and keeps the
 * item visuals, selection handles, size badge and marquee in step with the fractional item
 * geometry. A left press records the start state in shared fields (_pressAt, _primaryStart,
 * _startBounds, _handleId, _gestureMoved), sets _gesture and captures the mouse. Strip_MouseMove
 * promotes pending gestures once the pointer travels 3 pixels, then applies the move, resize,
 * rotate or marquee step. Button release or lost capture both lead to FinishGesture, which clears
 * the gesture, releases capture and either withdraws the undo snapshot or commits the change.
 * RefreshCanvasSelection can only place the overlay elements that BuildHandles has already
 * created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// The interactive strip designer: a WYSIWYG canvas over the real printed strip.
///
/// Geometry is fractional 0..1 over the strip, and gestures snap and clamp within it.
/// A single selected item that is not locked gets eight 9-pixel resize handles and a
/// round rotation handle above its top edge, with a size badge below it.
public partial class StripDesignerWindow : Window, IColorPickerHost
{
    /// <summary>
    /// Scales the item's 0..1 geometry by CanvasW and CanvasH onto its Border, so X = 0.25 on a
    /// 400-pixel canvas puts the left edge at 100; an item with no visual is ignored.
    /// </summary>
    private void PositionVisual(StripItem item)
    {
        if (!_visuals.TryGetValue(item.Model, out var visual))
        {
            return;
        }

        Canvas.SetLeft(visual, item.X * CanvasW);
        Canvas.SetTop(visual, item.Y * CanvasH);
        // The 2-pixel floor keeps a tiny item drawable, and HitItem and RefreshCanvasSelection use
        // the same floor so hit tests and handles line up with what is drawn.
        visual.Width = Math.Max(2, item.Width * CanvasW);
        visual.Height = Math.Max(2, item.Height * CanvasH);

        // Rotations under 0.01 degree count as none, and the transform is removed rather than kept
        // at a near-zero angle.
        if (Math.Abs(item.Rotation) < 0.01)
        {
            visual.RenderTransform = null;
            return;
        }

        // An unfrozen RotateTransform with a zero center, the kind created below, is reused by
        // changing its Angle; a frozen one cannot be changed and one with another center would
        // pivot differently, so both are replaced.
        if (visual.RenderTransform is RotateTransform rotate && !rotate.IsFrozen && rotate.CenterX == 0 && rotate.CenterY == 0)
        {
            rotate.Angle = item.Rotation;
            return;
        }

        visual.RenderTransform = new RotateTransform(item.Rotation);
    }

    /// <summary>
    /// Parses a colour string with WPF's BrushConverter and freezes the result; any exception
    /// during parsing gives white instead of propagating.
    /// </summary>
    private static Brush BrushFromHtml(string value)
    {
        try
        {
            var brush = (Brush)new BrushConverter().ConvertFromString(value);
            brush.Freeze();
            return brush;
        }
        catch (Exception)
        {
            return Brushes.White;
        }
    }

    /// <summary>
    /// Creates the overlay elements once: a handle layer holding the rotation stem and one handle
    /// per id in HandleIds, the size badge and the marquee, all starting collapsed.
    /// </summary>
    private void BuildHandles()
    {
        _handleLayer.Visibility = Visibility.Collapsed;
        // The relative origin makes the layer rotate about its own center, and since the layer is
        // sized to the selected item's box, the handles turn with the item.
        _handleLayer.RenderTransformOrigin = new Point(0.5, 0.5);

        _rotationStem.Stroke = Accent;
        _rotationStem.StrokeThickness = 1;
        _rotationStem.IsHitTestVisible = false;
        // The stem is added before the handles so it draws beneath them.
        _handleLayer.Children.Add(_rotationStem);

        foreach (var id in HandleIds)
        {
            FrameworkElement handle;
            // The "rot" id gets an 11-pixel circle with a hand cursor, and every other id gets a
            // 9-pixel square with a directional resize cursor.
            if (id != "rot")
            {
                handle = new Rectangle
                {
                    Width = 9,
                    Height = 9,
                    Fill = Brushes.White,
                    Stroke = Accent,
                    StrokeThickness = 1.5,
                    RadiusX = 1.5,
                    RadiusY = 1.5,
                    Cursor = CursorFor(id),
                };
            }
            else
            {
                handle = new Ellipse
                {
                    Width = 11,
                    Height = 11,
                    Fill = Brushes.White,
                    Stroke = Accent,
                    StrokeThickness = 1.5,
                    Cursor = Cursors.Hand,
                };
            }

            // The id in Tag is how the press handler recognises a handle from OriginalSource and
            // how RefreshCanvasSelection picks each handle's anchor.
            handle.Tag = id;
            _handles.Add(handle);
            _handleLayer.Children.Add(handle);
        }

        _sizeBadgeText.Foreground = Brushes.White;
        _sizeBadgeText.FontSize = 9.5;
        _sizeBadgeText.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _sizeBadge.Child = _sizeBadgeText;
        _sizeBadge.Background = Accent;
        _sizeBadge.CornerRadius = new CornerRadius(3);
        _sizeBadge.Padding = new Thickness(5, 1, 5, 1);
        // The badge and marquee ignore hit testing so they never swallow presses meant for the
        // canvas underneath.
        _sizeBadge.IsHitTestVisible = false;
        _sizeBadge.Visibility = Visibility.Collapsed;

        _marquee.Stroke = Accent;
        _marquee.StrokeThickness = 1;
        _marquee.StrokeDashArray = new DoubleCollection { 3, 3 };
        _marquee.Fill = Frozen(Color.FromArgb(34, 37, 99, 235));
        _marquee.IsHitTestVisible = false;
        _marquee.Visibility = Visibility.Collapsed;

        // Later children draw on top, so the marquee sits above the badge and the handle layer.
        OverlayCanvas.Children.Add(_handleLayer);
        OverlayCanvas.Children.Add(_sizeBadge);
        OverlayCanvas.Children.Add(_marquee);
    }

    /// <summary>
    /// Maps compass ids to resize cursors; "w", "e" and any other id fall through to SizeWE, though
    /// "rot" never asks because BuildHandles gives it the hand cursor.
    /// </summary>
    private static Cursor CursorFor(string id) => id switch
    {
        "nw" or "se" => Cursors.SizeNWSE,
        "ne" or "sw" => Cursors.SizeNESW,
        "n" or "s" => Cursors.SizeNS,
        _ => Cursors.SizeWE,
    };

    /// <summary>
    /// Restyles every visual for the current selection, then places the handle layer, handles, stem
    /// and size badge over the single selected item or hides them.
    /// </summary>
    private void RefreshCanvasSelection()
    {
        foreach (var (model, border) in _visuals)
        {
            var item = (StripItem)border.Tag;
            bool selected = _selection.Any(i => i.Is(model));
            var brush = selected ? Accent : KindBrush(item.Kind);
            // Brushes are compared by reference and assigned only on change, which avoids
            // redundant property updates on every mouse move.
            if (border.BorderBrush != brush)
            {
                border.BorderBrush = brush;
            }

            // With nothing selected every item is fully opaque; once anything is selected,
            // unselected items dim to 0.8.
            double opacity = selected || _selection.Count == 0 ? 1 : 0.8;
            if (border.Opacity != opacity)
            {
                border.Opacity = opacity;
            }
        }

        var primary = Primary;
        // Handles and badge appear only for exactly one selected item that is unlocked and has a
        // visual; multi-selection, locked items and an empty selection hide them.
        if (primary == null || _selection.Count != 1 || _lockedModels.Contains(primary.Model) || !_visuals.ContainsKey(primary.Model))
        {
            _handleLayer.Visibility = Visibility.Collapsed;
            _sizeBadge.Visibility = Visibility.Collapsed;
            return;
        }

        double left = primary.X * CanvasW;
        double top = primary.Y * CanvasH;
        double width = Math.Max(2, primary.Width * CanvasW);
        double height = Math.Max(2, primary.Height * CanvasH);

        _handleLayer.Width = width;
        _handleLayer.Height = height;
        Canvas.SetLeft(_handleLayer, left);
        Canvas.SetTop(_handleLayer, top);

        // Uses the same reuse-or-replace rule for the transform as PositionVisual.
        if (Math.Abs(primary.Rotation) < 0.01)
        {
            _handleLayer.RenderTransform = null;
        }
        else if (_handleLayer.RenderTransform is RotateTransform rotate && !rotate.IsFrozen && rotate.CenterX == 0 && rotate.CenterY == 0)
        {
            rotate.Angle = primary.Rotation;
        }
        else
        {
            _handleLayer.RenderTransform = new RotateTransform(primary.Rotation);
        }

        _handleLayer.Visibility = Visibility.Visible;

        foreach (var handle in _handles)
        {
            var id = (string)handle.Tag;
            // Subtracting half the handle width centers it on its anchor, so a 9-pixel square at
            // the "se" corner starts 4.5 pixels up and left of it.
            double half = handle.Width / 2;
            // Anchors are in the layer's unrotated local space; any id outside the eight compass
            // ids, meaning "rot", sits 22 pixels above the top center.
            var (x, y) = id switch
            {
                "nw" => (0d, 0d),
                "n" => (width / 2, 0d),
                "ne" => (width, 0d),
                "w" => (0d, height / 2),
                "e" => (width, height / 2),
                "sw" => (0d, height),
                "s" => (width / 2, height),
                "se" => (width, height),
                _ => (width / 2, -22d),
            };
            Canvas.SetLeft(handle, x - half);
            Canvas.SetTop(handle, y - half);
        }

        _rotationStem.X1 = width / 2;
        _rotationStem.Y1 = 0;
        _rotationStem.X2 = width / 2;
        // The stem runs from the top edge to -17.5, the lower rim of the 11-pixel rotation circle
        // centered at -22 (-22 + 5.5).
        _rotationStem.Y2 = -17.5;

        // Fractions become inches, so a width of 0.5 on a 2-inch strip reads 1.00.
        _sizeBadgeText.Text = $"{primary.Width * _layout.StripWidthInches:0.00} × {primary.Height * _layout.StripHeightInches:0.00} in";
        // The badge starts 34 pixels left of the item's horizontal center.
        Canvas.SetLeft(_sizeBadge, left + width / 2 - 34);
        // The badge sits 6 pixels below the item but never lower than 18 pixels above the canvas
        // bottom.
        Canvas.SetTop(_sizeBadge, Math.Min(CanvasH - 18, top + height + 6));
        _sizeBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Uses the badge's inch conversion but leaves off the unit.
    /// </summary>
    private string SizeLabel(StripItem item) =>
        $"{item.Width * _layout.StripWidthInches:0.00} × {item.Height * _layout.StripHeightInches:0.00}";

    /// <summary>
    /// Walks the Borders in reverse child order so the topmost item wins, and returns null when
    /// nothing is under the point.
    /// </summary>
    private StripItem HitItem(Point p)
    {
        foreach (var border in StripCanvas.Children.OfType<Border>().Reverse())
        {
            var item = (StripItem)border.Tag;
            var rect = new Rect(item.X * CanvasW, item.Y * CanvasH, Math.Max(2, item.Width * CanvasW), Math.Max(2, item.Height * CanvasH));
            var local = p;
            // For a rotated item the pointer is turned back by -Rotation about the item center, so
            // the plain rectangle test works in the item's unrotated frame.
            if (Math.Abs(item.Rotation) > 0.01)
            {
                var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                local = new RotateTransform(-item.Rotation, center.X, center.Y).Transform(p);
            }

            if (rect.Contains(local))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// A press on a handle starts resize or rotate, a press on empty canvas starts a pending
    /// marquee, and a press on an item updates the selection and starts a pending move.
    /// </summary>
    private void Strip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        StripHost.Focus();
        var position = e.GetPosition(StripCanvas);
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // The HandleIds check keeps other elements with string tags from being treated as handles.
        if (e.OriginalSource is FrameworkElement source && source.Tag is string handleId && HandleIds.Contains(handleId))
        {
            var primary = Primary;
            if (primary != null)
            {
                // _gestureMoved starts false so that a press and release with no drag can drop the
                // snapshot taken just below.
                _handleId = handleId;
                _primaryStart = primary.Bounds;
                _rotationStart = primary.Rotation;
                _pressAt = position;
                _gesture = handleId == "rot" ? Gesture.Rotate : Gesture.Resize;
                _gestureMoved = false;
                Snapshot();
                StripHost.CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        var hit = HitItem(position);
        // Empty space only arms the marquee; it becomes a real drag after 3 pixels of travel.
        if (hit == null)
        {
            _pressAt = position;
            _gesture = Gesture.PendingMarquee;
            StripHost.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (shift)
        {
            // RemoveAll returns 0 when the item was not selected, so Shift-click toggles it in or
            // out.
            if (_selection.RemoveAll(i => i.Is(hit.Model)) == 0)
            {
                _selection.Add(hit);
            }
            Select(_selection.ToList());
        }
        else if (!_selection.Any(i => i.Is(hit.Model)))
        {
            Select(new[] { hit });
        }
        else
        {
            // Clicking an already selected item moves it to the end of the list while keeping the
            // rest, so the group can still be dragged together.
            _selection.RemoveAll(i => i.Is(hit.Model));
            _selection.Add(hit);
            Select(_selection.ToList());
        }

        // A double-click on text hands focus to the text editor and starts no drag.
        if (e.ClickCount == 2 && hit.Kind == StripItemKind.Text)
        {
            FocusTextContent();
            e.Handled = true;
            return;
        }

        // Locked items can be selected but never start a move.
        if (_lockedModels.Contains(hit.Model))
        {
            e.Handled = true;
            return;
        }

        _pressAt = position;
        _gesture = Gesture.PendingMove;
        // Every selected item's start bounds are recorded, so each move step applies one total
        // delta from these originals instead of adding up small steps.
        _startBounds.Clear();
        foreach (var item in _selection)
        {
            _startBounds[item.Model] = item.Bounds;
        }
        // _primaryStart holds the clicked item's bounds, and snapping during the move is worked
        // out for this rectangle.
        _primaryStart = hit.Bounds;
        StripHost.CaptureMouse();
        e.Handled = true;
    }

    private void Strip_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(StripCanvas);
        var hit = HitItem(position);
        // Right-clicking a selected item keeps the current multi-selection; an unselected item
        // replaces it.
        if (hit != null && !_selection.Any(i => i.Is(hit.Model)))
        {
            Select(new[] { hit });
        }

        var menu = new ContextMenu();
        if (hit != null)
        {
            menu.Items.Add(MenuItemFor("Duplicate", "Ctrl+D", (_, _) => DuplicateSelection()));
            menu.Items.Add(MenuItemFor("Bring forward", "]", (_, _) => NudgeLayer(1)));
            menu.Items.Add(MenuItemFor("Send back", "[", (_, _) => NudgeLayer(-1)));
            if (hit.Kind != StripItemKind.Photo)
            {
                // Photos stay in their own band, so only other kinds offer the option to move
                // above or below the photos.
                menu.Items.Add(MenuItemFor(hit.AbovePhotos ? "Put under the photos" : "Put over the photos", "", (_, _) => MoveToBand(hit, !hit.AbovePhotos)));
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor("Remove", "Delete", (_, _) => RemoveSelection()));
        }
        else
        {
            menu.Items.Add(MenuItemFor("Select all", "Ctrl+A", (_, _) => SelectAll()));
            menu.Items.Add(MenuItemFor("Add photo slot", "", (_, _) => AddSlot_Click(this, new RoutedEventArgs())));
            menu.Items.Add(MenuItemFor("Add text", "", (_, _) => AddText_Click(this, new RoutedEventArgs())));
            menu.Items.Add(MenuItemFor("Add logo or image…", "", (_, _) => AddImage_Click(this, new RoutedEventArgs())));
        }

        menu.PlacementTarget = StripHost;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// InputGestureText only shows the shortcut beside the header; it does not bind any key.
    /// </summary>
    private static MenuItem MenuItemFor(string header, string gesture, RoutedEventHandler onClick)
    {
        var item = new MenuItem
        {
            Header = header,
            InputGestureText = gesture,
        };
        item.Click += onClick;
        return item;
    }

    private void Strip_MouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(StripCanvas);
        // The pointer readout is skipped while the canvas has no size, which avoids dividing by
        // zero.
        if (CanvasW > 0 && CanvasH > 0)
        {
            StatusPointer.Text = $"pointer {position.X / CanvasW * _layout.StripWidthInches:0.00}, {position.Y / CanvasH * _layout.StripHeightInches:0.00} in";
        }

        if (_gesture == Gesture.None || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var delta = position - _pressAt;
        // Snapping is off while Alt is held or the snap toggle is unchecked or null.
        bool free = (Keyboard.Modifiers & ModifierKeys.Alt) != 0 || SnapToggle.IsChecked != true;

        if (_gesture == Gesture.PendingMove)
        {
            // The undo snapshot for a move is taken only once the 3-pixel dead zone is passed, so
            // a plain click leaves no undo step.
            if (Math.Abs(delta.X) < 3 && Math.Abs(delta.Y) < 3)
            {
                return;
            }
            _gesture = Gesture.Move;
            Snapshot();
        }
        else if (_gesture == Gesture.PendingMarquee)
        {
            if (Math.Abs(delta.X) < 3 && Math.Abs(delta.Y) < 3)
            {
                return;
            }
            _gesture = Gesture.Marquee;
            _marquee.Visibility = Visibility.Visible;
        }

        switch (_gesture)
        {
            case Gesture.Move:
            {
                // The pixel delta becomes a fraction: 40 pixels on a 400-pixel canvas is 0.1.
                double dx = delta.X / CanvasW;
                double dy = delta.Y / CanvasH;
                var moved = new Rect(_primaryStart.X + dx, _primaryStart.Y + dy, _primaryStart.Width, _primaryStart.Height);
                if (free)
                {
                    HideSmartGuides();
                }
                else
                {
                    var guidesX = new List<double>();
                    var guidesY = new List<double>();
                    // The snap offsets for the primary rectangle are added to the shared delta, so
                    // the whole group shifts by the same snapped amount.
                    var (snapX, snapY) = SnapMove(moved, guidesX, guidesY);
                    dx += snapX;
                    dy += snapY;
                    ShowSmartGuides((guidesX, guidesY));
                }

                // Clamping against each start rectangle keeps every selected item within 0..1;
                // with start X 0.8 and width 0.15, dx can be at most 0.05. Math.Max stops the
                // upper bound from dropping below the lower one for an item wider than the strip.
                foreach (var start in _startBounds.Values)
                {
                    dx = Math.Clamp(dx, -start.X, Math.Max(-start.X, 1 - start.Width - start.X));
                    dy = Math.Clamp(dy, -start.Y, Math.Max(-start.Y, 1 - start.Height - start.Y));
                }

                foreach (var item in _selection)
                {
                    // Locked items in the selection have recorded bounds but are never moved.
                    if (_startBounds.TryGetValue(item.Model, out var start) && !_lockedModels.Contains(item.Model))
                    {
                        item.X = start.X + dx;
                        item.Y = start.Y + dy;
                        PositionVisual(item);
                    }
                }

                RefreshCanvasSelection();
                RefreshPropertyValues();
                return;
            }

            case Gesture.Resize:
                _gestureMoved = true;
                // Holding Shift while resizing keeps the aspect ratio.
                ApplyResize(position, free, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                RefreshCanvasSelection();
                RefreshPropertyValues();
                return;

            case Gesture.Rotate:
            {
                var primary = Primary;
                if (primary == null)
                {
                    return;
                }

                _gestureMoved = true;
                // The pivot is the center of the start bounds in pixels. Adding 90 to the atan2
                // angle makes a pointer straight above the center read 0 degrees and one straight
                // to the right read 90.
                var center = new Point((_primaryStart.X + _primaryStart.Width / 2) * CanvasW, (_primaryStart.Y + _primaryStart.Height / 2) * CanvasH);
                double angle = Math.Atan2(position.Y - center.Y, position.X - center.X) * 180 / Math.PI + 90;
                if (!free)
                {
                    // Snaps to the nearest multiple of 15 only within 4 degrees: 47 becomes 45,
                    // while 52 stays 52 because it is 7 away.
                    double snapped = Math.Round(angle / 15) * 15;
                    if (Math.Abs(snapped - angle) < 4)
                    {
                        angle = snapped;
                    }
                }

                primary.Rotation = Wrap(Math.Round(angle));
                PositionVisual(primary);
                RefreshCanvasSelection();
                RefreshPropertyValues();
                SetStatus($"{primary.Rotation:0}°");
                return;
            }

            case Gesture.Marquee:
            {
                // Building a Rect from two points keeps the width and height positive whichever
                // way the user drags.
                var box = new Rect(_pressAt, position);
                Canvas.SetLeft(_marquee, box.X);
                Canvas.SetTop(_marquee, box.Y);
                _marquee.Width = box.Width;
                _marquee.Height = box.Height;
                return;
            }
        }
    }

    private void Strip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        FinishGesture(e.GetPosition(StripCanvas));
    }

    /// <summary>
    /// Losing capture also ends the gesture, at the current pointer position.
    /// </summary>
    private void Strip_LostMouseCapture(object sender, MouseEventArgs e)
    {
        FinishGesture(Mouse.GetPosition(StripCanvas));
    }

    private void FinishGesture(Point pointer)
    {
        if (_gesture == Gesture.None)
        {
            return;
        }

        var finished = _gesture;
        // Clearing _gesture before releasing capture makes the LostMouseCapture call that the
        // release triggers return at once.
        _gesture = Gesture.None;
        if (StripHost.IsMouseCaptured)
        {
            StripHost.ReleaseMouseCapture();
        }
        HideSmartGuides();

        // A resize or rotate press with no drag withdraws its snapshot, so no empty undo step is
        // left; a pending move never took one.
        if (finished is Gesture.Resize or Gesture.Rotate && !_gestureMoved)
        {
            WithdrawSnapshot();
            return;
        }

        switch (finished)
        {
            case Gesture.Move:
            case Gesture.Resize:
            case Gesture.Rotate:
                AfterGeometryChange();
                SetStatus(finished switch
                {
                    Gesture.Move => "Moved " + Primary?.Name + ". Press Save to keep it.",
                    Gesture.Resize => "Resized " + Primary?.Name + ". Press Save to keep it.",
                    _ => $"Turned {Primary?.Name} to {Primary?.Rotation:0}°. Press Save to keep it.",
                });
                return;

            case Gesture.PendingMarquee:
                // A click on empty canvas clears the selection unless Shift is held.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
                {
                    Select(Array.Empty<StripItem>());
                }
                return;

            case Gesture.Marquee:
            {
                _marquee.Visibility = Visibility.Collapsed;
                var drawn = new Rect(_pressAt, pointer);
                // The pixel box becomes fractions, and every visible item whose unrotated bounds
                // touch it is picked, even when only partly inside.
                var box = new Rect(drawn.X / CanvasW, drawn.Y / CanvasH, drawn.Width / CanvasW, drawn.Height / CanvasH);
                var picked = VisibleItems().Where(item => box.IntersectsWith(item.Bounds)).ToList();
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // With Shift held, the new picks follow the existing selection and items
                    // already selected are not added twice.
                    picked = _selection.Concat(picked.Where(c => !_selection.Any(s => s.Is(c.Model)))).ToList();
                }
                Select(picked);
                return;
            }
        }
    }

    /// <summary>
    /// Turns the pointer back into the item's unrotated frame about its start center and converts
    /// it to fractions; the letters in the handle id choose which edges follow the pointer, and the
    /// other edges stay at their start positions.
    /// </summary>
    private void ApplyResize(Point pointer, bool free, bool shift)
    {
        var item = Primary;
        if (item == null)
        {
            return;
        }

        var start = _primaryStart;
        var local = pointer;
        if (Math.Abs(item.Rotation) > 0.01)
        {
            var center = new Point((start.X + start.Width / 2) * CanvasW, (start.Y + start.Height / 2) * CanvasH);
            local = new RotateTransform(-item.Rotation, center.X, center.Y).Transform(pointer);
        }

        double px = local.X / CanvasW;
        double py = local.Y / CanvasH;
        double left = start.X;
        double top = start.Y;
        double right = start.X + start.Width;
        double bottom = start.Y + start.Height;

        string id = _handleId;
        bool west = id.Contains('w');
        bool east = id.Contains('e');
        bool north = id.Contains('n');
        bool south = id.Contains('s');

        if (west)
        {
            // Each dragged edge stays inside the strip and at least MinSize from the opposite
            // edge.
            left = Math.Clamp(px, 0, right - MinSize);
        }
        if (east)
        {
            right = Math.Clamp(px, left + MinSize, 1);
        }
        if (north)
        {
            top = Math.Clamp(py, 0, bottom - MinSize);
        }
        if (south)
        {
            bottom = Math.Clamp(py, top + MinSize, 1);
        }

        if (!free)
        {
            var guidesX = new List<double>();
            var guidesY = new List<double>();
            if (west)
            {
                left = SnapValue(left, XCandidates(item), StepX, guidesX);
            }
            if (east)
            {
                right = SnapValue(right, XCandidates(item), StepX, guidesX);
            }
            if (north)
            {
                top = SnapValue(top, YCandidates(item), StepY, guidesY);
            }
            if (south)
            {
                bottom = SnapValue(bottom, YCandidates(item), StepY, guidesY);
            }
            ShowSmartGuides((guidesX, guidesY));

            // Snapping can pull the edges closer than MinSize, so the dragged edge is pushed back
            // out to restore it.
            if (right - left < MinSize)
            {
                if (west)
                {
                    left = right - MinSize;
                }
                else
                {
                    right = left + MinSize;
                }
            }
            if (bottom - top < MinSize)
            {
                if (north)
                {
                    top = bottom - MinSize;
                }
                else
                {
                    bottom = top + MinSize;
                }
            }
        }

        // The ratio is kept only for corner handles and is measured in inches. A start of 0.5 ×
        // 0.25 on a 2 × 3 inch strip gives 1.333, so a width of 0.6 (1.2 in) needs a height of 0.9
        // in, or 0.3.
        if ((shift || _keepAspectModels.Contains(item.Model)) && (west || east) && (north || south) && start.Width > 0 && start.Height > 0)
        {
            double aspect = start.Width * _layout.StripWidthInches / (start.Height * _layout.StripHeightInches);
            double width = right - left;
            double height = width * _layout.StripWidthInches / aspect / _layout.StripHeightInches;
            if (north)
            {
                top = Math.Max(0, bottom - height);
            }
            else
            {
                bottom = Math.Min(1, top + height);
            }

            // The width is worked out again from the height after the strip clamp, so hitting an
            // edge still keeps the ratio.
            height = bottom - top;
            width = height * _layout.StripHeightInches * aspect / _layout.StripWidthInches;
            if (west)
            {
                left = Math.Max(0, right - width);
            }
            else
            {
                right = Math.Min(1, left + width);
            }
        }

        item.X = left;
        item.Y = top;
        // The final MinSize floor catches any size that shrank after the clamps.
        item.Width = Math.Max(MinSize, right - left);
        item.Height = Math.Max(MinSize, bottom - top);
        PositionVisual(item);
    }

    /// <summary>
    /// Turns the snap step from inches into a fraction of the strip, with the divisor floored at
    /// 0.5 inch; 0.125 inch on a 2-inch strip gives 0.0625.
    /// </summary>
    private double StepX => _snapInches / Math.Max(0.5, _layout.StripWidthInches);

    private double StepY => _snapInches / Math.Max(0.5, _layout.StripHeightInches);
}
