using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GalnoRel.App.Editor;

/// <summary>
/// A drop-in replacement for <see cref="UniformGrid"/> in the editor panes, laid out so every
/// label sits as close to its own field as the text allows.
/// </summary>
/// <remarks>
/// <para>
/// A uniform grid hands each cell the same width, so a short label occupied exactly as much
/// room as a long one and the gap between the label and its field changed from row to row.
/// Here the label column is <see cref="GridLength.Auto"/>, so it is sized to the widest label
/// present — every field starts at the same x and each label is flush against its own field.
/// </para>
/// <para>
/// Placement is two-staged: the kind of slot is decided when a child is <b>added</b>, the
/// horizontal arrangement when the panel is <b>measured</b>. That split is what makes the
/// single-column collapse work — the arrangement flips at 720 px without the add-site wiring
/// needing to know.
/// </para>
/// </remarks>
public sealed class FieldGrid : Grid
{
    /// <summary>
    /// Caps the label track, so a long label cannot push its control towards mid-pane.
    /// </summary>
    private const double LabelMaxWidth = 210d;

    /// <summary>Gap between a pair's field and the next pair's label.</summary>
    private const double Gutter = 28d;

    /// <summary>
    /// Below this the two-pair row stops fitting, so the panel collapses to a single column and
    /// the gutter track steps aside.
    /// </summary>
    private const double TwoColumnMinimum = 720d;

    private enum Mode { Pair, FullWithLabel, FullNoLabel, Half }

    private sealed record Placement(UIElement? Label, UIElement Control, Mode Mode);

    private readonly List<Placement> _placements = new();

    /// <summary>
    /// This starts as two-column, so a first measure narrower than 720 triggers a rebuild.
    /// </summary>
    private bool _single;
    /// <summary>
    /// 0 means the next slot opens a new row; 1 means the right slot of the last row is free.
    /// </summary>
    private int _nextColumn;
    private UIElement? _pendingLabel;

    public FieldGrid()
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = LabelMaxWidth });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Gutter) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = LabelMaxWidth });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });

        // What the uniform grid's `Margin="0,6,0,0"` gave every field grid.
        Margin = new Thickness(0, 6, 0, 0);
    }

    /// <summary>
    /// Stages a label for the next call to <see cref="Place"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="Place"/> consumes whatever is pending at that moment; <see cref="PlaceHalf"/>
    /// discards it.
    /// </remarks>
    public void QueueLabel(UIElement label)
    {
        // A second call before Place replaces the first label, and the first one is never added.
        _pendingLabel = label;
    }

    /// <summary>
    /// Places the next field. <paramref name="fullWidth"/> gives it a whole row; otherwise it
    /// joins (or opens) a <c>[label][control]</c> pair rank alongside its neighbour. A field
    /// without a staged label always takes a whole row.
    /// </summary>
    public void Place(UIElement control, bool fullWidth = false)
    {
        var pending = _pendingLabel;
        // A staged label is used by one field at most.
        _pendingLabel = null;

        if (pending is FrameworkElement l)
        {
            l.VerticalAlignment = VerticalAlignment.Center;
            l.Margin = new Thickness(0, 0, 10, 0);
        }

        if (control is FrameworkElement c)
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            c.Margin = new Thickness(0, 5, 0, 5);

            if ((c is TextBox or ComboBox) && c.HorizontalAlignment == HorizontalAlignment.Left && !double.IsNaN(c.Width))
            {
                // A text or combo box pinned to a fixed width at the left edge drops the width
                // and stretches across its track instead.
                c.Width = double.NaN;
                c.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }

        // Full-width modes and Pair dereference Label only when one was staged, so the
        // null-forgiving uses below hold.
        var mode = fullWidth
            ? (pending is null ? Mode.FullNoLabel : Mode.FullWithLabel)
            : (pending is null ? Mode.FullNoLabel : Mode.Pair);
        Add(new Placement(pending, control, mode));
    }

    /// <summary>
    /// Places a half-width control with no label.
    /// </summary>
    /// <remarks>
    /// It takes the next pair slot and spans that slot's label and control columns in two-column
    /// layout, or the whole row in single-column layout.
    /// </remarks>
    public void PlaceHalf(UIElement control)
    {
        // A half lane never carries a label, and must not inherit one staged for a later field.
        _pendingLabel = null;

        if (control is FrameworkElement c)
        {
            c.VerticalAlignment = VerticalAlignment.Top;
            c.Margin = new Thickness(0, 4, 0, 4);
        }

        Add(new Placement(null, control, Mode.Half));
    }

    private void Add(Placement placement)
    {
        // Every placement is kept in order so a rebuild can replay the same sequence.
        _placements.Add(placement);
        Lay(placement);
    }

    private void Lay(Placement p)
    {
        switch (p.Mode)
        {
            case Mode.FullNoLabel:
            {
                var row = NewRow();
                SetRow(p.Control, row);
                SetColumn(p.Control, 0);
                SetColumnSpan(p.Control, 5);
                Children.Add(p.Control);
                break;
            }
            case Mode.FullWithLabel:
            {
                var row = NewRow();
                SetRow(p.Label!, row);
                SetColumn(p.Label!, 0);
                SetColumnSpan(p.Label!, 1);
                Children.Add(p.Label!);

                SetRow(p.Control, row);
                SetColumn(p.Control, 1);
                SetColumnSpan(p.Control, 4);
                Children.Add(p.Control);
                break;
            }
            case Mode.Pair:
            {
                // Single-column reads top-to-bottom; two-column reads left-to-right. Either way
                // document order stays visual order, so keyboard focus walks it predictably.
                var (row, column) = NextSlot();
                SetRow(p.Label!, row);
                SetColumn(p.Label!, column);
                SetColumnSpan(p.Label!, 1);
                Children.Add(p.Label!);

                // In single-column layout the control runs to the last column.
                SetRow(p.Control, row);
                SetColumn(p.Control, column + 1);
                // Span 4 runs from column 1 through column 4.
                SetColumnSpan(p.Control, _single ? 4 : 1);
                Children.Add(p.Control);
                break;
            }

            case Mode.Half:
            {
                // One slot: the control takes the slot's label and control columns in
                // two-column layout, the whole row in single-column layout. No label.
                var (row, column) = NextSlot();
                SetRow(p.Control, row);
                SetColumn(p.Control, column);
                // Span 2 covers the slot's label and control columns, either 0–1 or 3–4.
                SetColumnSpan(p.Control, _single ? 5 : 2);
                Children.Add(p.Control);
                break;
            }
        }
    }

    /// <summary>
    /// Claims room for one field. Two-column, the first field of a row takes columns 0–1 and the
    /// second columns 3–4; single-column every field gets its own row.
    /// </summary>
    private (int Row, int Column) NextSlot()
    {
        if (_single || _nextColumn == 0)
        {
            var row = RowDefinitions.Count;
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Single-column leaves this at 0, so every field opens its own row. Two-column sets it
            // to 1, meaning the right slot of the new row is still free.
            _nextColumn = _single ? 0 : 1;
            return (row, 0);
        }

        _nextColumn = 0;
        // The second field joins the newest row at column 3, just past the gutter.
        return (RowDefinitions.Count - 1, 3);
    }

    private int NewRow()
    {
        var row = RowDefinitions.Count;
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A full row ends any half-filled pair row, so that row's right slot stays empty and the
        // next pair opens a new row.
        _nextColumn = 0;
        return row;
    }

    /// <summary>
    /// Rebuilds the grid for a new arrangement by clearing it and replaying every placement.
    /// </summary>
    private void Relay()
    {
        // Clearing detaches every child, so the same elements can be added again during the
        // replay.
        Children.Clear();
        RowDefinitions.Clear();
        // Starting at 0 makes the first replayed slot open a fresh row.
        _nextColumn = 0;

        foreach (var placement in _placements)
        {
            Lay(placement);
        }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // An infinite width, as under a horizontal scroller, always counts as wide enough for two
        // columns; only a finite width below 720, such as 600, collapses to one.
        var single = !double.IsInfinity(constraint.Width) && constraint.Width < TwoColumnMinimum;
        // The rebuild runs only when the arrangement flips, not on every measure, because it
        // clears and re-adds every child and row.
        if (single != _single)
        {
            _single = single;
            ColumnDefinitions[2].Width = new GridLength(single ? 0 : Gutter);
            // Column 4 keeps its 120 minimum only in two-column layout. In single-column layout it
            // is only the tail of a spanned control, so the minimum would add width nobody uses.
            ColumnDefinitions[4].MinWidth = single ? 0 : 120;
            // The children are rearranged before the base measure below runs, so that measure
            // already sees the new rows.
            Relay();
        }

        return base.MeasureOverride(constraint);
    }
}
