using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.Core;

namespace GalnoRel.App.Editor;

/// <summary>
/// The two side columns of a split-view editor, laid out on the three-column grid
/// every one of them uses: left panel, grip, canvas, grip, right panel. Dragging a
/// grip is what makes the panels configurable, because a fixed width is always
/// somebody's wrong one, and every change is remembered in user settings keyed to
/// the editor that owns it.
///
/// There is no resize loop here. The canvas is the only column with a star size,
/// so it takes every slack pixel and a panel dragged near the limit cannot shove
/// the others aside. The canvas's own minimum is published as MinWidth: when a
/// panel is dragged so far that a grip would have to give way to it, the grip
/// stops and holds, like any other editor.
///
/// Double-clicking a grip folds its column shut, and the toggle button a caller
/// marks for the same move swaps its glyph, one that points to where the column
/// lives and points at it while it is away. A folded panel's grip is hidden with
/// it, so the toggle button is the way to open it again.
/// </summary>
public sealed class SideColumns
{
    /// <summary>
    /// Codepoints in the Segoe MDL2 Assets font, which RefreshToggle sets on the glyph; they only
    /// render as icons in that font.
    /// </summary>
    private static readonly string OpenPaneGlyph = char.ConvertFromUtf32(0xE8A0);
    private static readonly string ClosePaneGlyph = char.ConvertFromUtf32(0xE89F);

    private readonly Grid _grid;
    private readonly string _key;
    private readonly Side _left, _right;
    private readonly ColumnDefinition _center;
    private readonly double _centerMinimum;
    private bool _applying;

    /// <summary>Raised after a drag or a fold, so the host can put the layout to disk.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The grid needs at least five column definitions in the order the summary gives. Its Parent
    /// must be a FrameworkElement, because the indexing below and the casts in Available and on
    /// SizeChanged depend on both.
    /// </summary>
    public SideColumns(Grid grid, string key,
        FrameworkElement leftContent, GridSplitter leftSplitter, double leftDefault,
        double leftCompact, double leftMinimum, string leftDescription,
        FrameworkElement rightContent, GridSplitter rightSplitter, double rightDefault,
        double rightCompact, double rightMinimum, string rightDescription, double centerMinimum)
    {
        _grid = grid;
        _key = key;
        _centerMinimum = centerMinimum;
        var c = grid.ColumnDefinitions;

        _left = new Side
        {
            Name = "left",
            Column = c[0], SplitterColumn = c[1], Content = leftContent, Splitter = leftSplitter,
            Minimum = leftMinimum, Default = leftDefault, Compact = leftCompact,
            Description = leftDescription
        };
        _center = c[2];
        _right = new Side
        {
            Name = "right",
            Column = c[4], SplitterColumn = c[3], Content = rightContent, Splitter = rightSplitter,
            Minimum = rightMinimum, Default = rightDefault, Compact = rightCompact,
            Description = rightDescription
        };

        foreach (var s in new[] { _left, _right })
        {
            s.Column.MinWidth = 0; // the grid may take a panel below its minimum when it has to

            // Saved once when the drag ends, not on every step of it.
            s.Splitter.DragCompleted += (_, _) => Remember(s);
            s.Splitter.MouseDoubleClick += (_, e) =>
            {
                e.Handled = true; // a menu bar beside it must never see this click
                Fold(s, !s.Folded);
            };
            s.Splitter.ToolTip = "Drag to resize. Double-click to fold this column away.";
        }

        // Widths are restored only once, on the first resize that gives the grid real room. Before
        // layout ActualWidth is 0, and the compact-or-default choice would have nothing to go on.
        var restored = false;
        ((FrameworkElement)grid.Parent).SizeChanged += (_, _) =>
        {
            if (!restored && Available > 0)
            {
                restored = true;
                Restore(Available); // narrow screens start from the compact widths
            }
            // Runs on every resize, so panels give way as the window narrows and grow back as it
            // widens, since Apply never changes Preferred.
            Apply();
        };
    }

    /// <summary>Width inside the margins, which is what the grid will actually get.</summary>
    private double Available => ((FrameworkElement)_grid.Parent).ActualWidth - _grid.Margin.Left - _grid.Margin.Right;

    /// <summary>
    /// The button a column folds and unfolds with, pointing at where the column
    /// is: away from the canvas when it is open, at the canvas once it is gone.
    /// </summary>
    public void UseToggle(ButtonBase button, bool left)
    {
        var side = left ? _left : _right;
        side.Toggle = button;
        button.Click += (_, _) => Fold(side, !side.Folded);
        // Brought in line at once, since Restore may already have folded the column before the
        // button was attached.
        RefreshToggle(side);
    }

    private void Restore(double gridWidth)
    {
        var saved = WindowLayoutSettings.Load().Panels;
        // Below 1300 units of grid width, sides with no saved value start from their compact
        // widths.
        var compact = gridWidth < 1300;
        foreach (var s in new[] { _left, _right })
        {
            s.Preferred = compact ? s.Compact : s.Default;
            // A saved value carries the fold in its sign and the width in its size, so -280 with a
            // minimum of 200 restores folded at 280. A missing key or a size below the minimum, 0
            // included, keeps the width chosen above.
            if (saved.TryGetValue(_key + "." + s.Name, out var x) && Math.Abs(x) >= s.Minimum)
            {
                s.Folded = x < 0;
                s.Preferred = Math.Abs(x);
            }
            RefreshToggle(s);
        }
    }

    private void Fold(Side side, bool folded)
    {
        // Preferred is left alone, so unfolding returns the column to the width it had.
        side.Folded = folded;
        RefreshToggle(side);
        Apply();
        Save(side);
        // Raised last, so the host is told only once the fold is applied and saved.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Remember(Side side)
    {
        if (_applying || side.Folded) return; // the Width setter reports through SizeChanged, not a drag
        // Column.MinWidth is 0, so a drag can end below the minimum, and the stored width is
        // raised to it: 120 against a minimum of 180 becomes 180. This also keeps the saved value
        // passing Restore's minimum check.
        side.Preferred = Math.Max(side.Minimum, side.Column.ActualWidth);
        Apply(); // settle the leftovers before the numbers go to disk
        Save(side);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Save(Side side)
    {
        // Loaded afresh and changed in one key, so entries saved by other editors and by the other
        // side are kept.
        var layout = WindowLayoutSettings.Load();
        layout.Panels[_key + "." + side.Name] = side.Folded ? -side.Preferred : side.Preferred;
        layout.Save();
    }

    /// <summary>
    /// Lays the columns out for the room there is. The canvas's star column takes
    /// every slack pixel and keeps at least its minimum or two fifths of the room;
    /// when the panels want more than is left, they give way down to their own
    /// minimums, the right one first.
    /// </summary>
    private void Apply()
    {
        var total = Available;
        // No room means layout has not happened yet, and sizing against it would squeeze both
        // panels down to their minimums.
        if (total <= 0) return;
        _applying = true;
        try
        {
            var fixedWidth = 0.0;
            foreach (var s in new[] { _left, _right })
            {
                s.Content.Visibility = s.Folded ? Visibility.Collapsed : Visibility.Visible;
                s.Splitter.Visibility = s.Folded ? Visibility.Collapsed : Visibility.Visible;
                // A folded side's grip column goes to 0, so no empty strip is left beside the
                // canvas.
                s.SplitterColumn.Width = new(s.Folded ? 0.0 : s.Splitter.Width);
                fixedWidth += s.Folded ? 0.0 : s.Splitter.Width;
            }

            var leftWidth = _left.Folded ? 0.0 : _left.Preferred;
            var rightWidth = _right.Folded ? 0.0 : _right.Preferred;
            // The canvas keeps the larger of its own minimum and 40% of the room: 1500 wide with a
            // minimum of 400 gives 600.
            var canvasMinimum = Math.Max(_centerMinimum, total * 0.4);
            var slack = total - fixedWidth - canvasMinimum - leftWidth - rightWidth;
            // At 1100 wide with two 12-wide grips, a canvas minimum of 440 and panels of 320 and
            // 360, slack is -44. With a right minimum of 300, the right panel drops to 316 and the
            // left keeps 320.
            if (slack < 0 && !_right.Folded)
            {
                // too much panel for the room: the right side gives first
                var take = Math.Min(-slack, rightWidth - _right.Minimum);
                rightWidth -= take;
                slack += take;
            }
            // The left panel only gives what the right could not. Once both reach their minimums
            // and slack is still negative, the canvas gets less than its minimum.
            if (slack < 0 && !_left.Folded) leftWidth -= Math.Min(-slack, leftWidth - _left.Minimum);

            _left.Column.Width = new(leftWidth);
            _right.Column.Width = new(rightWidth);
            // Capped by what the panels leave and never negative, so the grid is never asked for
            // more than it has. GridSplitter stops where an adjacent column's MinWidth would be
            // broken, which is what holds a grip at the canvas edge.
            _center.MinWidth = Math.Min(canvasMinimum, Math.Max(0, total - fixedWidth - leftWidth - rightWidth));
        }
        finally
        {
            _applying = false;
        }
    }

    private void RefreshToggle(Side side)
    {
        // Nothing to refresh until UseToggle attaches a button.
        if (side.Toggle is null) return;
        side.Toggle.ToolTip = side.Folded
            ? "Show the " + side.Description + " column"
            : "Hide the " + side.Description + " column for more room on the canvas";
        side.Toggle.Content = new TextBlock
        {
            FontFamily = new("Segoe MDL2 Assets"),
            FontSize = 13,
            Text = side.Folded ? OpenPaneGlyph : ClosePaneGlyph,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            // the right column's glyph is flipped rather than shipping two copies
            // of the same arrow
            RenderTransformOrigin = new(0.5, 0.5),
            RenderTransform = side == _right ? new ScaleTransform(-1, 1) : Transform.Identity
        };
    }

    /// <summary>
    /// A grip a designer would have laid out: no hatching between the panels, and
    /// a thin marker that only comes forward where the pointer does. Without this
    /// the platform's default thumb reads as a decorative divider and nobody
    /// discovers that the things either side of the canvas are adjustable.
    /// </summary>
    public static GridSplitter MakeSplitter()
    {
        var template = new ControlTemplate(typeof(GridSplitter));
        var backing = new FrameworkElementFactory(typeof(Border));
        // A transparent brush, unlike no brush, still takes hit tests, so the whole 12-unit width
        // can be grabbed while nothing shows.
        backing.SetValue(Border.BackgroundProperty, Brushes.Transparent);

        // Named so the trigger setters below can reach it by TargetName.
        var grip = new FrameworkElementFactory(typeof(Border), "Grip");
        grip.SetValue(FrameworkElement.WidthProperty, 3.0);
        grip.SetValue(Border.CornerRadiusProperty, new CornerRadius(1.5));
        grip.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        grip.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 24, 0, 24));
        grip.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        backing.AppendChild(grip);
        template.VisualTree = backing;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(152, 162, 179)), "Grip"));
        template.Triggers.Add(hover);

        // Added after the hover trigger because, when both set the same property, the later
        // trigger wins. That way a drag shows its own colour even under the pointer.
        var dragging = new Trigger { Property = Thumb.IsDraggingProperty, Value = true };
        dragging.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(37, 99, 235)), "Grip"));
        template.Triggers.Add(dragging);

        // Width 12 is also what Apply gives the grip column. PreviousAndNext resizes the columns
        // either side of the grip's own column, so each grip must sit in a column between a panel
        // and the canvas.
        return new()
        {
            Width = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = GridResizeDirection.Columns,
            Cursor = Cursors.SizeWE,
            Focusable = false,
            Template = template
        };
    }

    private sealed class Side
    {
        /// <summary>
        /// Appended to the editor key as "key.left" or "key.right" to form the settings entry.
        /// </summary>
        public required string Name { get; init; }
        public required ColumnDefinition Column { get; init; }
        public required ColumnDefinition SplitterColumn { get; init; }
        public required FrameworkElement Content { get; init; }
        public required GridSplitter Splitter { get; init; }
        public required double Minimum { get; init; }
        public required double Default { get; init; }
        public required double Compact { get; init; }
        public required string Description { get; init; }
        public ButtonBase? Toggle { get; set; }
        /// <summary>Remembered width, which the fold gesture returns to.</summary>
        public double Preferred { get; set; }
        public bool Folded { get; set; }
    }
}
