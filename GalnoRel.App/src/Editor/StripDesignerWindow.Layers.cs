/*
 * Builds the rows of the strip designer's Layers panel and turns drag and drop on them into edits
 * to the layout. Band rows and layer rows both accept drops in the LayerDragFormat data format,
 * but the item being dragged travels in the shared _draggedLayer field, which is set just before
 * DoDragDrop and cleared after it. A drop either moves a text or image to the other side of the
 * photos (MoveToBand, DropLayer) or reorders it within its kind's layout list through MoveTo. Band
 * and stack moves take a Snapshot first and then redraw the canvas, rebuild the list and refresh
 * canvas selection. Built rows are kept in _layerRows so highlights and size readouts can be
 * updated in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.Ai;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class StripDesignerWindow
{
    // The Layers panel ------------------------------------

    /// <summary>The band (above/below) divider each drag can land on.</summary>
    private void AddBand(string title, bool? above)
    {
        // Holds the band's side for the Drop handler; it is only assigned when above has a value.
        bool bandAbove;
        // With above null the row is a plain heading: AllowDrop is false and no drag handlers are
        // attached below.
        var row = new DockPanel { Margin = new Thickness(12, 8, 12, 3), AllowDrop = above.HasValue };
        var line = new Border
        {
            Height = 1,
            Background = (Brush)ThemeResources.Res(this, "Brush.Border"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        var label = new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted"),
        };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(line);
        if (above is { } b)
        {
            bandAbove = b;
            row.DragOver += (_, e) =>
            {
                // Photos cannot change band, so a dragged photo gets DragDropEffects.None and the
                // no-drop cursor.
                e.Effects = e.Data.GetDataPresent(LayerDragFormat) && _draggedLayer is { } dragged && dragged.Kind != StripItemKind.Photo
                    ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            row.Drop += (_, e) =>
            {
                // Drop checks the same conditions again rather than relying on the DragOver
                // result.
                if (!e.Data.GetDataPresent(LayerDragFormat) || _draggedLayer is not { } item || item.Kind == StripItemKind.Photo)
                {
                    return;
                }
                MoveToBand(item, bandAbove);
                e.Handled = true;
            };
        }
        LayersPanel.Children.Add(row);
    }

    /// <summary>Puts an item above, or below, the photos, kind aside.</summary>
    private void MoveToBand(StripItem item, bool above)
    {
        // Already on that side means nothing to do, so no undo snapshot is taken and nothing is
        // redrawn.
        if (item.AbovePhotos == above)
        {
            return;
        }
        // The snapshot must come before AbovePhotos changes so that undo restores the old side.
        Snapshot();
        item.AbovePhotos = above;
        RenderItems();
        RefreshLayers();
        RefreshCanvasSelection();
        Changed(above ? $"{item.Name} now sits over the photos" : $"{item.Name} now sits under the photos");
    }

    /// <summary>Artwork has no model to select, so it attaches to the strip itself.</summary>
    private Border ArtworkRow(string what, string detail)
    {
        var content = new DockPanel { LastChildFill = true };
        var dot = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromRgb(0x12, 0xB7, 0x6A)),
            Margin = new Thickness(20, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(dot, Dock.Left);
        var coversMark = new TextBlock
        {
            Text = "●",
            FontSize = 9,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Covers the whole strip. Change it under Design.",
        };
        DockPanel.SetDock(coversMark, Dock.Right);
        content.Children.Add(dot);
        content.Children.Add(coversMark);
        content.Children.Add(new TextBlock
        {
            Text = $"{what} · {Path.GetFileName(detail)}",
            FontSize = 12.5,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var row = new Border
        {
            Child = content,
            Padding = new Thickness(4, 5, 10, 5),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        // Clicking calls Select with no arguments rather than passing a model.
        row.MouseLeftButtonUp += (_, _) => Select();
        return row;
    }

    /// <summary>
    /// One photo, text or image. Click selects, shift-click adds it to or
    /// takes it out of the selection, dragging the row reorders. The eye and
    /// lock are toggles per item.
    /// </summary>
    private Border LayerRow(StripItem item)
    {
        // Both flags are read once when the row is built; the toggles below rebuild the list
        // through RefreshLayers so glyphs and dimming match the new state.
        var hidden = _hiddenModels.Contains(item.Model);
        var locked = _lockedModels.Contains(item.Model);

        var content = new DockPanel { LastChildFill = true };

        var grip = new TextBlock
        {
            Text = "⋮⋮",
            FontSize = 13,
            Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Drag to move this layer up or down, or onto another band",
        };
        DockPanel.SetDock(grip, Dock.Left);

        // A dot in the kind's colour, dimmed while the item is hidden.
        var dot = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(StripItem.ColorOf(item.Kind)),
            Opacity = hidden ? 0.35 : 1,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(dot, Dock.Left);

        // Eye and lock are small, always-visible toggles of their own model,
        // never a context menu you have to go and find.
        var eye = SmallIconButton(hidden ? "○" : "◉", hidden ? "Hidden while you work. Click to show it." : "Hide while you work. It still prints.");
        eye.Click += (_, e) =>
        {
            e.Handled = true;
            // Remove returns false when the model was not hidden, so one call either unhides it or
            // signals that it must be added. Hiding also drops it from the selection, so a hidden
            // item cannot stay selected.
            if (!_hiddenModels.Remove(item.Model))
            {
                _hiddenModels.Add(item.Model);
                _selection.RemoveAll(i => i.Is(item.Model));
            }
            RenderItems();
            RefreshLayers();
            RefreshSelectionChrome();
            RefreshProperties();
        };
        DockPanel.SetDock(eye, Dock.Right);
        var lockButton = SmallIconButton(locked ? "●" : "○", locked ? "Locked. Click to unlock." : "Lock, so it cannot be dragged by accident.");
        lockButton.Click += (_, e) =>
        {
            e.Handled = true;
            // Same toggle pattern as the eye; only the layer list is rebuilt here, not the canvas
            // or the properties.
            if (!_lockedModels.Remove(item.Model))
            {
                _lockedModels.Add(item.Model);
            }
            RefreshLayers();
        };
        DockPanel.SetDock(lockButton, Dock.Right);

        var size = new TextBlock
        {
            Style = (Style)ThemeResources.Res(this, "Text.Mono"),
            Text = SizeLabel(item),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 4, 0),
        };
        DockPanel.SetDock(size, Dock.Right);

        // Text items are labelled by their content, flattened by StyledText.Plain with
        // SampleTokens, instead of by their name.
        var name = new TextBlock
        {
            Text = item.Kind == StripItemKind.Text ? StyledText.Plain(item.Text.Text, SampleTokens) : item.Name,
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)ThemeResources.Res(this, hidden ? "Brush.TextMuted" : "Brush.TextPrimary"),
        };
        // DockPanel places children in this order: grip and dot from the left, then lock at the
        // far right, eye to its left and size left of that, with the name filling what remains
        // because LastChildFill is true.
        content.Children.Add(grip);
        content.Children.Add(dot);
        content.Children.Add(lockButton);
        content.Children.Add(eye);
        content.Children.Add(size);
        content.Children.Add(name);

        var row = new Border
        {
            Child = content,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            // A left rail, coloured on the selected row.
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(6, 5, 6, 5),
            Cursor = Cursors.Hand,
            AllowDrop = true,
        };
        // Kept so RefreshLayerHighlights and RefreshLayerLabels can reach this row's border and
        // size text later.
        _layerRows.Add((item, row, size));

        // Press position for this row only, captured by the handlers below; null means no click or
        // drag is pending.
        Point? pressedAt = null;
        row.MouseLeftButtonDown += (_, e) => pressedAt = e.GetPosition(row);
        row.MouseMove += (_, e) =>
        {
            if (pressedAt is not { } start || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var drag = e.GetPosition(row) - start;
            // Movement under 6 pixels on both axes stays a click: a move of (4, 5) is ignored,
            // while (0, 7) starts a drag.
            if (Math.Abs(drag.Y) < 6 && Math.Abs(drag.X) < 6)
            {
                return;
            }
            // Clearing the press here means the button-up that ends the drag is not also treated
            // as a click.
            pressedAt = null;
            row.Opacity = 0.5;
            try
            {
                var data = new DataObject();
                data.SetData(LayerDragFormat, "layer");
                _draggedLayer = item;
                // DoDragDrop does not return until the drag ends, so the finally block clears
                // _draggedLayer and restores the row's opacity whether the drop succeeds, is
                // cancelled or throws.
                DragDrop.DoDragDrop(row, data, DragDropEffects.Move);
            }
            finally
            {
                _draggedLayer = null;
                row.Opacity = 1;
            }
        };
        row.MouseLeftButtonUp += (_, _) =>
        {
            if (pressedAt is null)
            {
                return;
            }
            pressedAt = null;
            // Shift-click toggles membership: RemoveAll returns 0 when the item was not selected,
            // and only then is it added. Select receives a copy of the list.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                if (_selection.RemoveAll(i => i.Is(item.Model)) == 0)
                {
                    _selection.Add(item);
                }
                Select([.. _selection]);
            }
            else
            {
                Select(item);
            }
        };
        row.DragOver += (_, e) =>
        {
            // Any layer drag is accepted here, photos included; DropLayer decides what a drop
            // actually changes.
            e.Effects = e.Data.GetDataPresent(LayerDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            if (e.Effects == DragDropEffects.Move)
            {
                // The accent rail marks the hovered target; DragLeave and Drop repaint every row
                // from the selection, which clears it again.
                row.BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Accent");
            }
            e.Handled = true;
        };
        row.DragLeave += (_, _) => RefreshLayerHighlights();
        row.Drop += (_, e) =>
        {
            RefreshLayerHighlights();
            // Dropping a row onto itself does nothing.
            if (!e.Data.GetDataPresent(LayerDragFormat) || _draggedLayer is not { } dragged || dragged.Is(item.Model))
            {
                return;
            }
            DropLayer(dragged, item);
            e.Handled = true;
        };

        return row;
    }

    /// <summary>A quiet icon toggle that does not read as a button at rest.</summary>
    private Button SmallIconButton(string glyph, string tip) => new()
    {
        Content = glyph,
        FontSize = 10,
        Padding = new Thickness(4, 0, 4, 0),
        Margin = new Thickness(2, 0, 0, 0),
        Background = Brushes.Transparent,
        BorderBrush = Brushes.Transparent,
        Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted"),
        ToolTip = tip,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Reorders within a kind, and moves text and images to the other side of
    /// the photos when dropped there.
    /// </summary>
    private void DropLayer(StripItem dragged, StripItem target)
    {
        // Snapshot is taken up front and withdrawn below when no move happens, so a no-op drop
        // leaves no undo step.
        Snapshot();
        var moved = false;

        // Dropped onto a text or image on the other side of the photos, it
        // takes the target's side.
        if (dragged.Kind != StripItemKind.Photo && target.Kind != StripItemKind.Photo && dragged.AbovePhotos != target.AbovePhotos)
        {
            dragged.AbovePhotos = target.AbovePhotos;
            moved = true;
        }
        // Dragged from under the photos onto a photo itself, it moves over them.
        else if (dragged.Kind != StripItemKind.Photo && target.Kind == StripItemKind.Photo && !dragged.AbovePhotos)
        {
            dragged.AbovePhotos = true;
            moved = true;
        }
        // Kinds match here, so the cast of target.Model assumes both models have the same type. A
        // text dropped onto a text on the other side both changes side and is reordered.
        if (dragged.Kind == target.Kind)
        {
            moved |= dragged.Model switch
            {
                StripSlot slot => MoveTo(_layout.Slots, slot, (StripSlot)target.Model),
                StripAsset asset => MoveTo(_layout.Assets, asset, (StripAsset)target.Model),
                StripText text => MoveTo(_layout.Texts, text, (StripText)target.Model),
                _ => false,
            };
        }
        // Both a side change and a reorder count as a move; with neither, the snapshot is
        // discarded.
        if (!moved)
        {
            WithdrawSnapshot();
            return;
        }
        RenderItems();
        RefreshLayers();
        RefreshCanvasSelection();
        Changed($"Moved {dragged.Name} in the stack");
    }

    /// <summary>Removes one from its collection and inserts it at another's place.</summary>
    private static bool MoveTo<T>(List<T> list, T item, T target) where T : class
    {
        // For [A, B, C, D], moving A onto C gives from 0 and to 2; after removal the list is [B,
        // C, D], and inserting at 2 gives [B, C, A, D], so A lands after C. Moving D onto B gives
        // [A, D, B, C], so D lands before B.
        var from = list.IndexOf(item);
        var to = list.IndexOf(target);
        // The move fails when either item is missing from the list or both have the same index.
        if (from < 0 || to < 0 || from == to)
        {
            return false;
        }
        list.RemoveAt(from);
        list.Insert(to, item);
        return true;
    }

    /// <summary>Re-colours every row by the selection without rebuilding the list.</summary>
    private void RefreshLayerHighlights()
    {
        foreach (var (item, border, _) in _layerRows)
        {
            // A row counts as selected when any selected item refers to the same model, which is
            // checked with Is rather than by reference.
            var selected = _selection.Any(i => i.Is(item.Model));
            border.Background = selected ? (Brush)ThemeResources.Res(this, "Brush.AccentSoft") : Brushes.Transparent;
            border.BorderBrush = selected ? (Brush)ThemeResources.Res(this, "Brush.Accent") : Brushes.Transparent;
        }
    }

    /// <summary>Updates every row's size readout without rebuilding the list.</summary>
    private void RefreshLayerLabels()
    {
        foreach (var (item, _, readout) in _layerRows)
        {
            // Recomputes each readout from the item's current state through SizeLabel.
            readout.Text = SizeLabel(item);
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // "Default print" is passed as the name when _designName is null.
        StripSheetPreview.Show(this, _profile, _layout, _designName ?? "Default print");
    }

    private void RightColumn_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The size is not set while LayersScroller is still null.
        if (LayersScroller is null)
        {
            return;
        }
        // At most about 40% of the column, so the properties below it are
        // always reachable.
        LayersScroller.MaxHeight = Math.Clamp(e.NewSize.Height * 0.4, 96, 340);
    }
}
