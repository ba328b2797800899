/*
 * Handles moving, dropping and editing items on the strip designer's paper, where item positions
 * and sizes are fractions of the paper's width and height (0 to 1). SnapMove collects guide lines
 * from the paper, the margins and the unselected items, and SnapEdges turns the nearest one into a
 * shift for the box, falling back to the grid. ShowSmartGuides then draws those lines.
 * RefreshProperties rebuilds the side panel for the current selection and keeps references to its
 * number boxes and rotation slider, which RefreshPropertyValues later updates in place while the
 * `_syncingPanel` flag holds back their change handlers. Edits made from the panel take a Snapshot
 * before changing the model, so each edit can be undone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class StripDesignerWindow : Window, IColorPickerHost
{
    // --- smart guides and snapping ------------------------------------------

    // A couple of screen pixels widens into paper units as the paper zooms, so the snap is the same
    // tug at 50% and at 200%.
    private double ToleranceX => 6d / Math.Max(1d, CanvasW * CanvasZoom.ScaleX);
    /// <summary>
    /// Example: a 400-pixel-wide canvas at scale 1 gives 6 / 400 = 0.015 of the paper width, and at
    /// scale 2 gives 0.0075; the Max(1, …) keeps a zero-sized canvas from dividing by zero.
    /// </summary>
    private double ToleranceY => 6d / Math.Max(1d, CanvasH * CanvasZoom.ScaleY);

    // The edges that guides land on while something is being moved: the paper's own edge and middle,
    // the layout's margin and footer guides, and the edges and middles of the other items.
    private List<double> XCandidates(StripItem? except)
    {
        // Margins are read as fractions of the paper, so the right guide sits at 1 - RightMargin
        // rather than at RightMargin.
        var margins = _layout.AutoLayout;
        var xs = new List<double> { 0d, 0.5, 1d, margins.LeftMargin, 1d - margins.RightMargin };
        foreach (var other in VisibleItems())
        {
            // Selected items move with the drag, so snapping to them would pull the box onto
            // itself; `except` drops one more item. Duplicate values are allowed here and are
            // removed only when the guides are drawn.
            if (_selection.Any(s => s.Is(other.Model)) || (except != null && other.Is(except.Model)))
                continue;
            xs.Add(other.X);
            xs.Add(other.X + other.Width / 2);
            xs.Add(other.X + other.Width);
        }
        return xs;
    }

    private List<double> YCandidates(StripItem? except)
    {
        var margins = _layout.AutoLayout;
        // The bottom guide comes from the footer, not a bottom margin: the footer height is
        // measured up from the paper's bottom edge.
        var ys = new List<double> { 0d, 0.5, 1d, margins.TopMargin, 1d - margins.Footer };
        foreach (var other in VisibleItems())
        {
            if (_selection.Any(s => s.Is(other.Model)) || (except != null && other.Is(except.Model)))
                continue;
            ys.Add(other.Y);
            ys.Add(other.Y + other.Height / 2);
            ys.Add(other.Y + other.Height);
        }
        return ys;
    }

    // Shifts a whole box so the nearest edge rides a candidate guide; with none in reach it falls back to the grid.
    private (double dx, double dy) SnapMove(Rect box, List<double> guidesX, List<double> guidesY)
    {
        // Only the leading edge (left or top) is used for the grid fallback, so a grid snap aligns
        // that edge and not the centre. Passing null excludes just the current selection from the
        // candidates.
        double dx = SnapEdges([box.X, box.X + box.Width / 2, box.X + box.Width], XCandidates(null), ToleranceX, StepX, guidesX, box.X);
        double dy = SnapEdges([box.Y, box.Y + box.Height / 2, box.Y + box.Height], YCandidates(null), ToleranceY, StepY, guidesY, box.Y);
        return (dx, dy);
    }

    /// <summary>
    /// Returns how far to shift rather than a new position, and records the winning line in the
    /// caller's `guides` list as a side effect.
    /// </summary>
    private static double SnapEdges(double[] edges, List<double> candidates, double tolerance, double step, List<double> guides, double leading)
    {
        double best = double.MaxValue, bestDelta = 0d, bestLine = 0d;
        foreach (double edge in edges)
        {
            foreach (double line in candidates)
            {
                double distance = Math.Abs(line - edge);
                // Both `>=` and the strict comparison keep the first match on a tie, so an earlier
                // edge (leading, then centre) and an earlier candidate win when two distances are
                // equal.
                if (distance >= best || distance > tolerance)
                    continue;
                best = distance;
                bestDelta = line - edge;
                bestLine = line;
            }
        }
        if (best < double.MaxValue)
        {
            guides.Add(bestLine);
            return bestDelta;
        }
        if (step <= 0d)
            return 0d;
        // Grid fallback, for example: leading 0.23 with step 0.05 rounds 4.6 to 5, giving 0.25 -
        // 0.23 = +0.02. A zero or negative step turns the grid off, and the box stays where it
        // was.
        return Math.Round(leading / step) * step - leading;
    }

    /// <summary>
    /// Unlike SnapEdges, this returns the snapped value itself and uses a fixed reach of 0.012 of
    /// the paper that does not change with zoom. For example, 0.495 lands on a 0.5 candidate, and
    /// 0.48 falls through to the grid.
    /// </summary>
    private static double SnapValue(double value, List<double> candidates, double step, List<double> guides)
    {
        double best = double.MaxValue, result = value;
        foreach (double line in candidates)
        {
            double distance = Math.Abs(line - value);
            if (distance >= best || distance > 0.012d)
                continue;
            best = distance;
            result = line;
        }
        if (best < double.MaxValue)
        {
            guides.Add(result);
            return result;
        }
        return step > 0d ? Math.Round(value / step) * step : value;
    }

    private void ShowSmartGuides((List<double> xs, List<double> ys) guides)
    {
        // When no guide matched on either axis, the old lines are cleared rather than left on
        // screen.
        if (guides.xs.Count == 0 && guides.ys.Count == 0)
        {
            HideSmartGuides();
            return;
        }
        var data = new StreamGeometry();
        using (var ctx = data.Open())
        {
            // The same guide can be added by several items, so Distinct keeps each line from being
            // drawn twice.
            foreach (double x in guides.xs.Distinct())
            {
                // Rounding to a whole pixel and adding half a pixel puts a 1-pixel stroke on a
                // single device column instead of blurring it across two.
                double line = Math.Round(x * CanvasW) + 0.5;
                ctx.BeginFigure(new Point(line, 0), false, false);
                ctx.LineTo(new Point(line, CanvasH), true, false);
            }
            foreach (double y in guides.ys.Distinct())
            {
                double line = Math.Round(y * CanvasH) + 0.5;
                ctx.BeginFigure(new Point(0, line), false, false);
                ctx.LineTo(new Point(CanvasW, line), true, false);
            }
        }
        // Freezing makes the geometry read-only, so WPF can render it without tracking changes.
        data.Freeze();
        SmartPath.Data = data;
        SmartPath.Visibility = Visibility.Visible;
    }

    private void HideSmartGuides()
    {
        SmartPath.Data = null;
        SmartPath.Visibility = Visibility.Collapsed;
    }

    // --- dropping a picture straight onto the paper --------------------------

    private void Paper_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears only while the first dragged file has a supported picture
        // extension. Marking the event handled stops the default handling from overriding that
        // effect.
        e.Effects = DroppedImage(e) == null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Paper_Drop(object sender, DragEventArgs e)
    {
        string? path = DroppedImage(e);
        if (path == null)
            return;
        var at = e.GetPosition(StripCanvas);
        // The drop point becomes fractions of the paper, e.g. (150, 300) on a 300×600 canvas
        // becomes (0.5, 0.5). A drop outside the paper, or onto an unsized canvas, passes null so
        // AddImageFromFile picks the placement.
        Point? point = CanvasW > 0 && CanvasH > 0 && at.X >= 0 && at.Y >= 0 && at.X <= CanvasW && at.Y <= CanvasH
            ? new Point(at.X / CanvasW, at.Y / CanvasH)
            : null;
        AddImageFromFile(path, point);
        e.Handled = true;
    }

    private static string? DroppedImage(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            return null;
        // Only the first file of a multi-file drop is considered; the extension is lower-cased so
        // ".PNG" is accepted too.
        string path = files[0];
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" ? path : null;
    }

    private void RefreshProperties()
    {
        var item = Primary;
        // A full rebuild happens only when the primary item or the number of selected items
        // changed, or the panel is empty. Otherwise the existing controls just get fresh numbers,
        // which keeps focus and typing intact.
        if (item?.Model == _panelFor && _selection.Count == _panelCount && PropertiesPanel.Children.Count > 0)
        {
            RefreshPropertyValues();
            return;
        }
        _panelFor = item?.Model;
        _panelCount = _selection.Count;
        // The old controls are dropped along with the panel, so these references are cleared;
        // RefreshPropertyValues would otherwise write into boxes that are no longer shown.
        _xBox = _yBox = _wBox = _hBox = null;
        _rotationBox = null;
        _rotationSlider = null;
        _textContentBox = null;
        _printsAs = null;
        PropertiesPanel.Children.Clear();

        // The order of checks matters: a multi-selection wins over the primary item, and an empty
        // selection shows the design's own properties.
        if (_selection.Count > 1)
        {
            BuildMultiProperties();
            return;
        }
        if (item == null)
        {
            BuildDesignProperties();
            return;
        }
        switch (item.Kind)
        {
            case StripItemKind.Photo:
                BuildPhotoProperties(item);
                break;
            case StripItemKind.Image:
                BuildImageProperties(item);
                break;
            case StripItemKind.Text:
                BuildTextProperties(item);
                break;
        }
    }

    // The same panel, new numbers: called on every drag tick so this must not fight a box someone is typing in.
    private void RefreshPropertyValues()
    {
        var item = Primary;
        if (item == null)
            return;
        // Writing the slider's Value raises ValueChanged, and any change handler that sees this
        // flag returns early, so syncing the display does not add undo steps or feed the value
        // back into the model.
        _syncingPanel = true;
        try
        {
            SetIfIdle(_xBox, item.X * _layout.StripWidthInches);
            SetIfIdle(_yBox, item.Y * _layout.StripHeightInches);
            SetIfIdle(_wBox, item.Width * _layout.StripWidthInches);
            SetIfIdle(_hBox, item.Height * _layout.StripHeightInches);
            SetIfIdle(_rotationBox, item.Rotation, "0");
            // The half-degree threshold leaves the slider alone when it already shows almost the
            // same angle, so a slider being dragged is not yanked by rounding.
            if (_rotationSlider != null && Math.Abs(_rotationSlider.Value - item.Rotation) > 0.5)
                _rotationSlider.Value = item.Rotation;
        }
        finally
        {
            _syncingPanel = false;
        }
    }

    private static void SetIfIdle(TextBox? box, double value, string format = "0.00")
    {
        // A box with keyboard focus is skipped so the user's half-typed text is not overwritten
        // mid-drag. The text is written without its unit, which NumberBox's parser accepts.
        if (box == null || box.IsKeyboardFocusWithin)
            return;
        string text = value.ToString(format);
        if (box.Text != text)
            box.Text = text;
    }

    private void FocusTextContent()
    {
        // The panel is refreshed first so that, for a text item, the content box exists before it
        // is focused; for any other item it stays null and nothing happens.
        RefreshProperties();
        if (_textContentBox == null)
            return;
        _textContentBox.Focus();
        _textContentBox.SelectAll();
    }

    // --- panel building blocks -----------------------------------------------

    private TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 12.5,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 10, 0, 6)
    };

    private TextBlock Hint(string text) => new()
    {
        Text = text,
        Style = (Style)ThemeResources.Res(this, "Text.Hint"),
        FontSize = 11.5,
        LineHeight = 15,
        Margin = new Thickness(0, 4, 0, 0)
    };

    /// <summary>
    /// The label sits in a fixed 88-pixel column and the control fills the rest, so the controls of
    /// all rows line up; the tooltip is attached to the label only.
    /// </summary>
    private Grid Row(string label, UIElement control, string? tip = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip
        };
        grid.Children.Add(text);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    private static StackPanel Inline(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    private static WrapPanel Wrapped(params UIElement[] children)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The right and bottom margin spaces buttons apart when several wrap inside a WrapPanel.
    /// `style` is a theme resource key, looked up only when given.
    /// </summary>
    private Button Small(string content, RoutedEventHandler onClick, string? tip = null, string? style = null)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(9, 4, 9, 4),
            FontSize = 12,
            Margin = new Thickness(0, 0, 4, 4),
            ToolTip = tip
        };
        if (style != null)
            button.Style = (Style)ThemeResources.Res(this, style);
        button.Click += onClick;
        return button;
    }

    // A numeric box that steps with the arrow keys and commits on Enter or when it loses focus.
    private TextBox NumberBox(string initial, string unit, double step, string format,
        Action<double> apply, double min = double.MinValue, double max = double.MaxValue)
    {
        // `last` is captured per box and shared by Current, Adjust and Commit; it holds the last
        // committed text in invariant culture and is the fallback when typed text won't parse.
        string last = initial;
        var box = new TextBox
        {
            Text = initial,
            Width = 74,
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 12
        };
        Typography.SetNumeralAlignment(box, FontNumeralAlignment.Tabular);

        double Current()
        {
            // The box shows the number followed by its unit, so a trailing unit is dropped before
            // parsing. Typed text is read in the user's culture first, then invariant, then `last`,
            // the last committed value. If none of these parse, the value is 0.
            string text = box.Text.Trim();
            if (unit.Length > 0 && text.EndsWith(unit, StringComparison.Ordinal))
                text = text[..^unit.Length].TrimEnd();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
                ? value
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    ? value
                    : double.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                        ? value
                        : 0d;
        }

        void Adjust(double delta)
        {
            double value = Current() + delta;
            // The arrow keys land on multiples of the step, e.g. 1.00 in plus one 0.0625 step
            // gives 1.0625. That exact value goes to `apply`, while the box shows it rounded to
            // `format`.
            value = Math.Round(value / step) * step;
            value = Math.Clamp(value, min, max);
            last = value.ToString(format, CultureInfo.InvariantCulture);
            box.Text = last + " " + unit;
            // The caret goes to the end so repeated arrow presses keep editing at the same place.
            box.CaretIndex = box.Text.Length;
            if (!_syncingPanel)
                apply(value);
        }

        void Commit()
        {
            // Commit clamps but does not snap to the step, so a typed value like 1.3 is kept as
            // typed within range.
            double value = Math.Clamp(Current(), min, max);
            last = value.ToString(format, CultureInfo.InvariantCulture);
            box.Text = last + " " + unit;
            box.CaretIndex = Math.Min(box.CaretIndex, box.Text.Length);
            if (!_syncingPanel)
                apply(value);
        }

        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // Shift makes one key press move ten steps, e.g. 0.625 in for the 0.0625 step.
                Adjust(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? step * 10 : step);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                Adjust(-(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? step * 10 : step));
                e.Handled = true;
            }
        };
        // Losing focus commits, so clicking elsewhere applies what was typed just as Enter does.
        box.LostKeyboardFocus += (_, _) => Commit();
        box.TextChanged += (_, _) => { };
        return box;
    }

    private FrameworkElement WithUnit(TextBox box, string unit)
    {
        var suffix = new TextBlock
        {
            Text = unit,
            Style = (Style)ThemeResources.Res(this, "Text.Mono"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 10, 0)
        };
        var panel = Inline(box, suffix);
        panel.Margin = new Thickness(0, 2, 0, 2);
        return panel;
    }

    private ComboBox Combo(string[] options, string? selected, Action<string> onChange, double width = 200)
    {
        var combo = new ComboBox
        {
            ItemsSource = options,
            SelectedItem = options.Contains(selected) ? selected : options.FirstOrDefault(),
            Width = width,
            FontSize = 12,
            Padding = new Thickness(8, 4, 8, 4)
        };
        combo.SelectionChanged += (_, _) =>
        {
            // Changes made while the panel is syncing are ignored, as are items that are not
            // strings.
            if (!_syncingPanel && combo.SelectedItem is string value)
                onChange(value);
        };
        return combo;
    }

    // The numeric position / size / rotation rows shared by every geometry-backed item kind.
    private void AddGeometryRows(StripItem item)
    {
        // The model stores fractions of the strip, while the boxes show inches. For example, on a
        // 2-inch-wide strip X = 0.25 shows as 0.50 in, and typing 1.5 stores 1.5 / 2 = 0.75.
        double stripW = _layout.StripWidthInches, stripH = _layout.StripHeightInches;
        // A step of 0.0625 is one sixteenth of an inch. The clamp in each lambda keeps the stored
        // fraction within the paper even if the box's own range lets a larger number through.
        _xBox = NumberBox((item.X * stripW).ToString("0.00"), "in", 0.0625, "0.00",
            v => EditGeometry(item, i => i.X = Math.Clamp(v / stripW, 0, 1)), 0, stripW);
        _yBox = NumberBox((item.Y * stripH).ToString("0.00"), "in", 0.0625, "0.00",
            v => EditGeometry(item, i => i.Y = Math.Clamp(v / stripH, 0, 1)), 0, stripH);
        _wBox = NumberBox((item.Width * stripW).ToString("0.00"), "in", 0.0625, "0.00",
            v => EditGeometry(item, i => i.Width = Math.Clamp(v / stripW, MinSize, 1)), MinSize, stripW);
        _hBox = NumberBox((item.Height * stripH).ToString("0.00"), "in", 0.0625, "0.00",
            v => EditGeometry(item, i => i.Height = Math.Clamp(v / stripH, MinSize, 1)), MinSize, stripH);

        PropertiesPanel.Children.Add(Row("Position", Wrapped(WithUnit(_xBox, "in"), WithUnit(_yBox, "in")),
            "Left and top edges, from the strip's top-left corner."));
        PropertiesPanel.Children.Add(Row("Size", Wrapped(WithUnit(_wBox, "in"), WithUnit(_hBox, "in")),
            "Width and height on the paper."));

        var keep = new CheckBox
        {
            Content = "Keep proportions when resizing from a corner",
            IsChecked = _keepAspectModels.Contains(item.Model),
            FontSize = 11.5,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Keep-proportions is remembered per model in a set rather than on the item, so it follows
        // the item object, not the panel.
        keep.Checked += (_, _) => _keepAspectModels.Add(item.Model);
        keep.Unchecked += (_, _) => _keepAspectModels.Remove(item.Model);
        PropertiesPanel.Children.Add(Row("", keep, "Shift while dragging a corner does the same for one resize."));

        _rotationSlider = new Slider { Minimum = -180, Maximum = 180, Value = item.Rotation, Width = 150, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _rotationBox = NumberBox(item.Rotation.ToString("0"), "°", 1, "0",
            v => SetRotation(v), -180, 180);
        // One flag per panel build groups every ValueChanged of a single slider gesture into one
        // undo step. The first change takes the snapshot, and mouse-up, key-up or losing focus
        // clear the flag, so the next gesture gets its own step.
        bool rotationSnapshotTaken = false;
        _rotationSlider.ValueChanged += (_, e) =>
        {
            // A null Primary means the selection went away while the slider was still live, so
            // there is nothing to turn.
            if (_syncingPanel || Primary == null)
                return;
            if (!rotationSnapshotTaken)
            {
                Snapshot();
                rotationSnapshotTaken = true;
            }
            SetRotation(e.NewValue, snapshot: false);
        };
        _rotationSlider.PreviewMouseLeftButtonUp += (_, _) => rotationSnapshotTaken = false;
        _rotationSlider.KeyUp += (_, _) => rotationSnapshotTaken = false;
        _rotationSlider.LostKeyboardFocus += (_, _) => rotationSnapshotTaken = false;
        PropertiesPanel.Children.Add(Row("Turn", Inline(_rotationSlider, WithUnit(_rotationBox, "°")),
            "Degrees clockwise about the center. The ring above the item on the print does the same."));
    }

    // One undoable change to an item's geometry, redrawn straight away.
    private void EditGeometry(StripItem item, Action<StripItem> change)
    {
        // The snapshot is taken before the change so that undo restores the geometry as it was.
        // The visual is then repositioned at once instead of waiting for a full re-render.
        Snapshot();
        change(item);
        PositionVisual(item);
        AfterGeometryChange();
    }

    /// <summary>Turns the selected item to an angle, from the slider or the degree box.</summary>
    private void SetRotation(double degrees, bool snapshot = true)
    {
        var item = Primary;
        if (item == null)
            return;
        // The slider takes its one snapshot when a drag starts, so its steps pass false.
        if (snapshot)
            Snapshot();
        // The stored angle passes through Wrap, so it can differ from the slider value that was
        // sent. RefreshPropertyValues then writes it back to both the slider and the box.
        item.Rotation = Wrap(degrees);
        PositionVisual(item);
        RefreshCanvasSelection();
        RefreshPropertyValues();
        Changed($"Turned {item.Name} to {item.Rotation:0}°");
    }

    private void AddCommonActions(StripItem item)
    {
        var actions = Wrapped(
            Small("Center across", (_, _) => { Select(item); AlignCenter_Click(this, new RoutedEventArgs()); }),
            Small("Center down", (_, _) => { Select(item); AlignMiddle_Click(this, new RoutedEventArgs()); }),
            Small("Fill width", (_, _) => EditGeometry(item, i => { i.X = 0; i.Width = 1; }),
                "Stretches it edge to edge."),
            Small("Duplicate", (_, _) => DuplicateSelection(), "Ctrl+D"),
            Small("Remove", (_, _) => RemoveSelection(), "Delete", "Button.Danger"));
        actions.Margin = new Thickness(0, 8, 0, 0);
        PropertiesPanel.Children.Add(actions);
    }

    private void AddLayerRow(StripItem item)
    {
        string[] options = ["Over the photos", "Under the photos"];
        PropertiesPanel.Children.Add(Row("Layer",
            Combo(options, item.AbovePhotos ? options[0] : options[1], v => MoveToBand(item, v == options[0]), 170),
            "Over for a logo that must stay visible. Under for a backdrop behind a transparent frame."));
    }

    private void BuildPhotoProperties(StripItem item)
    {
        // A Photo item is expected to carry a slot; the null-forgiving operator relies on that.
        var slot = item.Slot!;
        PropertiesTitle.Text = $"Photo {slot.PhotoIndex}";

        // The list covers whichever is larger, the session's photo count or the count the layout
        // needs, so a slot that points past the session can still be shown and changed.
        int count = Math.Max(SessionPhotoCount, _layout.RequiredPhotoCount);
        string[] shown = Enumerable.Range(1, count).Select(n => $"Photo {n} of the session").ToArray();
        PropertiesPanel.Children.Add(Row("Shows",
            Combo(shown, $"Photo {slot.PhotoIndex} of the session", v =>
            {
                // The index is read back from the option text "Photo n of the session": the second
                // word is n. Picking the photo the slot already shows does nothing, so no empty
                // undo step is recorded.
                var parts = v.Split(' ');
                if (parts.Length < 2 || !int.TryParse(parts[1], out int n) || n == slot.PhotoIndex)
                    return;
                Snapshot();
                slot.PhotoIndex = n;
                // Changing which photo a slot shows affects the canvas, the layer list, the header
                // and the status line, so all four are refreshed.
                RenderItems();
                RefreshLayers();
                RefreshHeader();
                RefreshStatus();
                PropertiesTitle.Text = $"Photo {slot.PhotoIndex}";
                Changed($"Slot now shows photo {n}");
            }, 200), "Which photo of the session lands here. A slot past the number taken prints empty."));

        if (slot.PhotoIndex > SessionPhotoCount)
            PropertiesPanel.Children.Add(Hint(
                $"The session only takes {SessionPhotoCount} photo(s), so this slot prints empty. Use Match session under Auto layout, or change the session's photo count."));

        AddGeometryRows(item);
        AddCommonActions(item);

        PropertiesPanel.Children.Add(Hint("Photos are cropped to fill the slot. Preview print sheet shows the crop on real photos."));
    }

    private void BuildImageProperties(StripItem item)
    {
        var asset = item.Asset!;
        PropertiesTitle.Text = asset.Name;

        // `fullPath` is resolved once per panel build. After Replace, the panel is rebuilt so that
        // the path and the thumbnail match the new file.
        string fullPath = ProfileLoader.ResolveAsset(_profile, asset.Path);
        bool exists = File.Exists(fullPath);

        // A thumbnail, the file name and its pixel size, so it is obvious which art this is.
        var thumb = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(4),
            BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            Margin = new Thickness(0, 0, 10, 0)
        };
        // The thumbnail is loaded only when the file exists; otherwise the empty muted border
        // stands in for it.
        if (exists && LoadArt(asset.Path, 88) is BitmapImage thumbImage)
            thumb.Child = new Image { Source = thumbImage, Stretch = Stretch.Uniform, Margin = new Thickness(3) };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = asset.Path, Style = (Style)ThemeResources.Res(this, "Text.Mono"), TextTrimming = TextTrimming.CharacterEllipsis });
        // The pixel size line is added only when ReadImageSize returns dimensions for the file.
        if (ReadImageSize(fullPath) is (var px, var py))
            text.Children.Add(new TextBlock { Text = $"{px} × {py} px", Style = (Style)ThemeResources.Res(this, "Text.Mono") });

        var header = Inline(thumb, text);
        header.Margin = new Thickness(0, 4, 0, 4);
        PropertiesPanel.Children.Add(header);
        if (!exists)
            PropertiesPanel.Children.Add(Hint("This file is missing from the profile folder, so nothing prints here. Replace it, or remove the image."));

        PropertiesPanel.Children.Add(Wrapped(
            Small("Replace…", (_, _) =>
            {
                string? picked = MediaPicker.Pick(this, _profile, _profileDirectory, "Choose a replacement image",
                    "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*");
                if (picked == null)
                    return;
                try
                {
                    // The snapshot comes before the copy, so undo restores the old path. The
                    // cached artwork is then forgotten so the new file is drawn instead of the old
                    // picture.
                    Snapshot();
                    asset.Path = CopyIntoProfile(picked);
                    ForgetArtwork();
                    RenderItems();
                    RefreshLayers();
                    // The selected model has not changed, so without clearing `_panelFor`
                    // RefreshProperties would only refresh numbers and keep the old thumbnail and
                    // path.
                    _panelFor = null;
                    RefreshProperties();
                    Changed($"Replaced with '{asset.Name}'");
                }
                catch (Exception ex)
                {
                    // Any failure while copying or re-rendering is shown to the user instead of
                    // escaping the click handler.
                    MessageBox.Show(this, "Could not replace that image: " + ex.Message, "Replace failed");
                }
            }, "Swaps the file and keeps the position."),
            Small("Fit to its own shape", (_, _) =>
            {
                // Unknown or non-positive pixel sizes leave the item untouched, which also keeps
                // the aspect division below from dividing by zero.
                if (ReadImageSize(fullPath) is not ({ } w, { } h) || w <= 0 || h <= 0)
                    return;
                EditGeometry(item, i =>
                {
                    double assetAspect = (double)w / h;
                    double paperAspect = _layout.StripWidthInches / Math.Max(0.01, _layout.StripHeightInches);
                    // The width stays as it is, and the height is scaled by the picture's aspect
                    // and by the paper's shape. For example, a 400×200 picture (aspect 2) on a
                    // 2×6-inch strip (paper aspect 1/3) at width 0.9 gets height 0.9 / 2 × 1/3 =
                    // 0.15, i.e. 1.8 in by 0.9 in. The clamp stops the height at the paper's
                    // bottom edge.
                    i.Height = Math.Clamp(i.Width / assetAspect * paperAspect, MinSize, Math.Max(MinSize, 1 - i.Y));
                });
            }, "Sets the height to the picture's own shape, keeping the width.")));

        AddGeometryRows(item);
        AddLayerRow(item);
        AddCommonActions(item);
    }
}
