/*
 * Handles the strip designer's editing commands and its auto-layout panel. Artwork is copied into
 * the profile and placed on the strip, selected items are removed or duplicated, and arrange
 * commands align, spread, size-match and rotate items. Layers are nudged, sliders and typed boxes
 * are kept in step, photo slots are rebuilt from the grid settings or a preset, and the layers
 * list is redrawn. Positions and sizes are fractions of the strip's width and height, so 0 to 1
 * spans the strip. Nearly every edit calls Snapshot() before touching _layout, then re-renders and
 * refreshes the panels, then reports through Changed or SetStatus. Arrange commands all go through
 * ApplyToTargets, which picks its items with Targets.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class StripDesignerWindow : Window, IColorPickerHost
{
    // ---- artwork -----------------------------------------------------------------

    /// <summary>
    /// Copy an image into the profile and place it on the strip. Artwork shaped like
    /// the strip covers it whole; anything else keeps its own proportions and sits
    /// in the footer, or where it was dropped.
    /// </summary>
    private void AddImageFromFile(string sourcePath, Point? dropAt)
    {
        try
        {
            // The copied path, not the source path, is stored on the asset and later resolved
            // against the profile to read the image size.
            var path = CopyIntoProfile(sourcePath);
            // Defaults for an image whose size can't be read: 60% of the strip wide, centred, and
            // filling the footer band less 0.03. For example, a Footer of 0.2 gives height 0.17, x
            // 0.2 and y 0.81.
            var width = 0.6;
            var height = Math.Max(0.05, _layout.AutoLayout.Footer - 0.03);
            var x = Math.Clamp(0.5 - width / 2, 0, 1);
            var y = Math.Clamp(1 - _layout.AutoLayout.Footer + 0.01, 0, 1);

            var size = ReadImageSize(ProfileLoader.ResolveAsset(_profile, path));
            // Only a readable size with both sides positive reaches the fitting below. Otherwise
            // the default footer box stands and a drop point is not used.
            if (size is { Width: > 0, Height: > 0 } pixels)
            {
                // The ratio of strip width to height in inches, with the height floored at 0.01 so
                // the division can't be by zero.
                var stripAspect = _layout.StripWidthInches / Math.Max(0.01, _layout.StripHeightInches);
                var imageAspect = (double)pixels.Width / pixels.Height;
                if (StripLayoutOps.MatchesStripShape(imageAspect, _layout.StripWidthInches,
                        _layout.StripHeightInches, 4))
                {
                    x = 0;
                    y = 0;
                    width = 1;
                    height = 1;
                }
                else
                {
                    // Width and height are fractions of different lengths, so the pixel ratio is
                    // scaled by the strip's. On a 2×6 in strip (ratio 0.333), a 3:2 image at width
                    // 0.6 gets height 0.6/1.5×0.333 ≈ 0.133, which is 1.2 in by 0.8 in.
                    height = width / imageAspect * stripAspect;
                    var room = Math.Max(0.05, _layout.AutoLayout.Footer - 0.03);
                    // If the image is too tall for the footer band, the height is capped and the
                    // width recomputed to keep the ratio. With Footer 0.1 the room is 0.07, so the
                    // 3:2 example becomes width 0.07×1.5/0.333 ≈ 0.315.
                    if (height > room)
                    {
                        height = room;
                        width = height * imageAspect / stripAspect;
                    }

                    x = Math.Clamp(0.5 - width / 2, 0, 1);
                    // The drop point becomes the image's centre, clamped so the whole image stays
                    // on the strip. Without a drop, y keeps the footer default.
                    if (dropAt is Point at)
                    {
                        x = Math.Clamp(at.X - width / 2, 0, Math.Max(0, 1 - width));
                        y = Math.Clamp(at.Y - height / 2, 0, Math.Max(0, 1 - height));
                    }
                }
            }

            // The undo point is taken after the file copy and fitting but before the layout is
            // changed.
            Snapshot();
            var asset = new StripAsset
            {
                Path = path,
                X = x,
                Y = y,
                Width = Math.Clamp(width, MinSize, 1),
                Height = Math.Clamp(height, MinSize, 1)
            };
            _layout.Assets.Add(asset);
            // New artwork is put in the keep-aspect set, and duplicates of it inherit that
            // membership.
            _keepAspectModels.Add(asset);
            RenderItems();
            RefreshLayers();
            Select(new[] { new StripItem(asset) });
            Changed("Added '" + asset.Name + "'");
        }
        catch (Exception ex)
        {
            // Any failure while copying, resolving or adding is shown in a dialog instead of
            // escaping the handler.
            MessageBox.Show(this, "Could not add that image: " + ex.Message, "Add failed");
        }
    }

    /// <summary>
    /// Assets go into an "assets" folder under the profile's source directory, or under
    /// _profileDirectory when the profile has none.
    /// </summary>
    private string CopyIntoProfile(string sourcePath) =>
        ProfileAssets.CopyInto(_profile.SourceDirectory ?? _profileDirectory, "assets", sourcePath);

    /// <summary>Pixel size of an image, read from its header only; null when it can't be read.</summary>
    private static (int Width, int Height)? ReadImageSize(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // The decoder is created without caching or colour-profile handling, and only the
            // first frame's pixel size is used.
            var frame = BitmapDecoder.Create(stream,
                BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None).Frames[0];
            return (frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception)
        {
            // Any read or decode error yields null, which leaves AddImageFromFile with its default
            // footer placement.
            return null;
        }
    }

    // ---- selection edits ---------------------------------------------------------

    private void RemoveSelection()
    {
        if (_selection.Count == 0)
        {
            return;
        }

        Snapshot();
        // The message is built before removal, while the selection still holds the items and their
        // names.
        var message = _selection.Count == 1
            ? "Removed " + _selection[0].Name
            : $"Removed {_selection.Count} items";
        // The loop walks a copy of the selection, and each item removes its own model from the
        // layout.
        foreach (var item in _selection.ToList())
        {
            item.RemoveFrom(_layout);
        }

        // The removed items can't stay selected, so the selection is emptied before the chrome,
        // properties and status are redrawn.
        _selection.Clear();
        RenderItems();
        RefreshLayers();
        RefreshSelectionChrome();
        RefreshProperties();
        RefreshStatus();
        Changed(message);
    }

    /// <summary>Copies land an eighth of an inch down and to the right of their originals.</summary>
    private void DuplicateSelection()
    {
        if (_selection.Count == 0)
        {
            return;
        }

        Snapshot();
        var copies = new List<StripItem>();
        // An eighth of an inch becomes a fraction of each strip side. On a 2 in wide strip offsetX
        // is 0.0625.
        var offsetX = 0.125 / _layout.StripWidthInches;
        var offsetY = 0.125 / _layout.StripHeightInches;
        foreach (var item in _selection.ToList())
        {
            var copy = item.DuplicateInto(_layout);
            // The copy is clamped inside the strip, so a copy of an item already at the right or
            // bottom edge may land exactly on its original.
            copy.X = Math.Clamp(copy.X + offsetX, 0, Math.Max(0, 1 - copy.Width));
            copy.Y = Math.Clamp(copy.Y + offsetY, 0, Math.Max(0, 1 - copy.Height));
            // A copy keeps its original's keep-aspect membership.
            if (_keepAspectModels.Contains(item.Model))
            {
                _keepAspectModels.Add(copy.Model);
            }
            copies.Add(copy);
        }

        RenderItems();
        RefreshLayers();
        // The new copies replace the originals as the selection, so the next command acts on them.
        Select(copies);
        Changed(copies.Count == 1 ? "Duplicated " + copies[0].Name : $"Duplicated {copies.Count} items");
    }

    // ---- arrange -----------------------------------------------------------------

    /// <summary>
    /// What an arrange command works on: the unlocked part of the selection, or
    /// every photo when nothing is selected.
    /// </summary>
    private List<StripItem> Targets()
    {
        // With nothing selected, every photo slot is a target, wrapped in a new StripItem. The
        // lock set is not checked on this path.
        if (_selection.Count <= 0)
        {
            return _layout.Slots.Select(s => new StripItem(s)).ToList();
        }

        // Locked items are left out. If every selected item is locked, the list is empty and the
        // command does nothing.
        return _selection.Where(i => !_lockedModels.Contains(i.Model)).ToList();
    }

    private void ApplyToTargets(string what, Action<List<StripItem>> operation)
    {
        var items = Targets();
        // With no targets there is no snapshot and no status, so no empty undo step is recorded.
        if (items.Count == 0)
        {
            return;
        }

        Snapshot();
        operation(items);
        foreach (var item in items)
        {
            // Only the moved items' visuals are repositioned, not a full re-render.
            PositionVisual(item);
        }
        AfterGeometryChange();
        SetStatus(what + ". Press Save to keep it.");
    }

    // A single item aligns to the strip; several align to each other.

    private void AlignLeft_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Aligned left", items =>
        {
            // One item goes to the strip's left edge. Several go to the leftmost X among them.
            var left = items.Count == 1 ? 0 : items.Min(i => i.X);
            foreach (var item in items)
            {
                item.X = left;
            }
        });

    private void AlignCenter_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Centered across", items =>
        {
            // Several items centre on the middle of their joint span. For X 0.1 w 0.2 and X 0.5 w
            // 0.3 the span is 0.1 to 0.8, so the centre is 0.45 and the new X values are 0.35 and
            // 0.3.
            var center = items.Count == 1 ? 0.5 : (items.Min(i => i.X) + items.Max(i => i.X + i.Width)) / 2;
            foreach (var item in items)
            {
                item.X = Math.Clamp(center - item.Width / 2, 0, Math.Max(0, 1 - item.Width));
            }
        });

    private void AlignRight_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Aligned right", items =>
        {
            var right = items.Count == 1 ? 1 : items.Max(i => i.X + i.Width);
            foreach (var item in items)
            {
                // Right edges meet at the target, but an X that would go below 0 is held at 0.
                item.X = Math.Max(0, right - item.Width);
            }
        });

    private void AlignTop_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Aligned to the top", items =>
        {
            // One item goes to the top edge. Several go to the highest Y among them.
            var top = items.Count == 1 ? 0 : items.Min(i => i.Y);
            foreach (var item in items)
            {
                item.Y = top;
            }
        });

    private void AlignMiddle_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Centered down", items =>
        {
            // This is the vertical twin of centring across: the middle of the joint span, clamped
            // inside the strip.
            var middle = items.Count == 1 ? 0.5 : (items.Min(i => i.Y) + items.Max(i => i.Y + i.Height)) / 2;
            foreach (var item in items)
            {
                item.Y = Math.Clamp(middle - item.Height / 2, 0, Math.Max(0, 1 - item.Height));
            }
        });

    private void AlignBottom_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Aligned to the bottom", items =>
        {
            var bottom = items.Count == 1 ? 1 : items.Max(i => i.Y + i.Height);
            foreach (var item in items)
            {
                // Bottom edges meet at the target, with Y floored at 0.
                item.Y = Math.Max(0, bottom - item.Height);
            }
        });

    /// <summary>Equal gaps between three or more items, keeping the outermost where they are.</summary>
    private void DistributeAcross_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Spread across", items =>
        {
            // With fewer than three items nothing moves, but ApplyToTargets still records a
            // snapshot and sets the status.
            if (items.Count < 3)
            {
                return;
            }

            var ordered = items.OrderBy(i => i.X).ToList();
            var start = ordered[0].X;
            var last = ordered[ordered.Count - 1];
            // The gap is the free space between the first start and the last item's end, shared
            // over count−1 gaps. For X 0, 0.3, 0.7 with widths 0.2, 0.1, 0.2, the span is 0.9 and
            // the widths total 0.5, so gap = 0.2 and X becomes 0, 0.4, 0.7. Overlapping items give
            // a negative gap.
            var gap = (last.X + last.Width - start - ordered.Sum(i => i.Width)) / (ordered.Count - 1);
            var x = start;
            foreach (var item in ordered)
            {
                // Items are laid left to right in their original X order, each one starting a gap
                // after the previous item's right edge.
                item.X = x;
                x += item.Width + gap;
            }
        });

    private void DistributeDown_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Spread down", items =>
        {
            if (items.Count < 3)
            {
                return;
            }

            var ordered = items.OrderBy(i => i.Y).ToList();
            var start = ordered[0].Y;
            var last = ordered[ordered.Count - 1];
            // This applies the same shared-gap sum to Y and Height, keeping the topmost and
            // bottommost starts in place.
            var gap = (last.Y + last.Height - start - ordered.Sum(i => i.Height)) / (ordered.Count - 1);
            var y = start;
            foreach (var item in ordered)
            {
                item.Y = y;
                y += item.Height + gap;
            }
        });

    /// <summary>Every item takes the widest width, staying centred where it was.</summary>
    private void MatchWidths_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Matched widths", items =>
        {
            var width = items.Max(i => i.Width);
            foreach (var item in items)
            {
                var center = item.X + item.Width / 2;
                item.Width = width;
                // Each item keeps its centre, except where the wider box would cross a strip edge,
                // in which case it is clamped inside.
                item.X = Math.Clamp(center - width / 2, 0, Math.Max(0, 1 - width));
            }
        });

    private void MatchHeights_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Matched heights", items =>
        {
            var height = items.Max(i => i.Height);
            foreach (var item in items)
            {
                var middle = item.Y + item.Height / 2;
                item.Height = height;
                // Each item keeps its middle, clamped so the taller box stays within the strip.
                item.Y = Math.Clamp(middle - height / 2, 0, Math.Max(0, 1 - height));
            }
        });

    // ---- rotate ------------------------------------------------------------------

    private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotateSelectionBy(-90);

    private void RotateRight_Click(object sender, RoutedEventArgs e) => RotateSelectionBy(90);

    private void RotateReset_Click(object sender, RoutedEventArgs e) =>
        ApplyToTargets("Straightened", items =>
        {
            foreach (var item in items)
            {
                // The rotation is set to 0 for every target, including unlocked items that were
                // already straight.
                item.Rotation = 0;
            }
        });

    private void RotateSelectionBy(double turn) =>
        ApplyToTargets($"Turned {turn:+0;-0}°", items =>
        {
            foreach (var item in items)
            {
                // The new angle is wrapped after each turn so stored rotations stay within ±180.
                item.Rotation = Wrap(item.Rotation + turn);
            }
        });

    /// <summary>An angle brought into the range -180 to 180 degrees.</summary>
    private static double Wrap(double degrees)
    {
        // The limits are inclusive: 270 becomes -90, -270 becomes 90, and both 180 and -180 are
        // kept as they are.
        while (degrees > 180)
        {
            degrees -= 360;
        }
        while (degrees < -180)
        {
            degrees += 360;
        }
        return degrees;
    }

    // ---- stacking ----------------------------------------------------------------

    private void LayerForward_Click(object sender, RoutedEventArgs e) => NudgeLayer(1);

    private void LayerBack_Click(object sender, RoutedEventArgs e) => NudgeLayer(-1);

    private void NudgeLayer(int direction)
    {
        // Only the primary item is moved in the stacking order, even when several items are
        // selected.
        var item = Primary;
        if (item is null)
        {
            return;
        }

        Snapshot();
        // Nudge reports whether the item actually moved, and the render and Changed only run when
        // it did.
        if (!item.Nudge(_layout, direction))
        {
            WithdrawSnapshot(); // already at the end of its band: nothing to undo
            return;
        }

        RenderItems();
        RefreshLayers();
        RefreshCanvasSelection();
        Changed(direction > 0 ? "Brought " + item.Name + " forward" : "Sent " + item.Name + " back");
    }

    private void SyncSlidersFromLayout()
    {
        var layout = _layout.AutoLayout;
        // Each stored layout value is clamped into its slider's range before it is shown.
        ScaleSlider.Value = Math.Clamp(layout.PhotoScale,
            ScaleSlider.Minimum, ScaleSlider.Maximum);
        GapSlider.Value = Math.Clamp(layout.Gap, GapSlider.Minimum, GapSlider.Maximum);
        LeftMarginSlider.Value = Math.Clamp(layout.LeftMargin,
            LeftMarginSlider.Minimum, LeftMarginSlider.Maximum);
        RightMarginSlider.Value = Math.Clamp(layout.RightMargin,
            RightMarginSlider.Minimum, RightMarginSlider.Maximum);
        TopMarginSlider.Value = Math.Clamp(layout.TopMargin,
            TopMarginSlider.Minimum, TopMarginSlider.Maximum);
        FooterSlider.Value = Math.Clamp(layout.Footer,
            FooterSlider.Minimum, FooterSlider.Maximum);
        ColumnsSlider.Value = Math.Clamp(layout.Columns,
            ColumnsSlider.Minimum, ColumnsSlider.Maximum);
        // The typed boxes are refreshed to match the slider values just set.
        UpdateSliderLabels();
    }

    // ---- numbers you can type ---------------------------------------------------

    private void AddSliderBoxes()
    {
        // The perUnit function turns a slider value into the unit shown in the box. The photo
        // scale shows as a percent (×100), spacing and top and footer sizes as strip-height
        // inches, left and right margins as strip-width inches, and columns as they are.
        AddSliderBox("Photo size", ScaleSlider, "%", 1, "0", () => 100);
        AddSliderBox("Spacing", GapSlider, "in", 0.01, "0.00", () => _layout.StripHeightInches);
        AddSliderBox("Left margin", LeftMarginSlider, "in", 0.01, "0.00",
            () => _layout.StripWidthInches);
        AddSliderBox("Right margin", RightMarginSlider, "in", 0.01, "0.00",
            () => _layout.StripWidthInches);
        AddSliderBox("Top margin", TopMarginSlider, "in", 0.01, "0.00", () => _layout.StripHeightInches);
        AddSliderBox("Footer", FooterSlider, "in", 0.01, "0.00", () => _layout.StripHeightInches);
        AddSliderBox("Columns", ColumnsSlider, "", 1, "0", () => 1);
    }

    /// <summary>
    /// A box beside a slider, so the number a person wants is one they can type
    /// instead of one they hunt for by dragging. Two-way: typing moves the slider,
    /// moving the slider updates the box (without disturbing what they're typing).
    /// </summary>
    private void AddSliderBox(string name, Slider slider, string unit, double step, string format,
        Func<double> perUnit)
    {
        // The box is declared first so the callback below can refer to the box it belongs to.
        TextBox box = null!;
        box = NumberBox("", unit, step, format, typed =>
        {
            // Typed values go back to slider units. Typing 0.30 in of spacing on a 6 in strip sets
            // the slider to 0.05.
            var value = typed / perUnit();
            // Sliders that snap to ticks get a whole number here, rounded instead of left
            // fractional.
            slider.Value = slider.IsSnapToTickEnabled ? Math.Round(value) : value;
            // Passing the box rewrites its text in the slider's format, so a typed value shows as
            // the slider actually took it.
            UpdateSliderLabels(box);
        });
        box.Width = 52;
        box.Padding = new Thickness(6, 2, 6, 2);
        box.Margin = new Thickness(8, 2, 0, 2);
        System.Windows.Automation.AutomationProperties.SetName(box, name);

        // the slider's own column, on the slider's own line
        var holder = Inline(box,
            new System.Windows.Controls.TextBlock
            {
                Text = unit,
                Style = (Style)ThemeResources.Res(this, "Text.Mono"),
                MinWidth = 14,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        // The box and its unit label go in column 2 of the slider's own grid row.
        Grid.SetRow(holder, Grid.GetRow(slider));
        Grid.SetColumn(holder, 2);
        AutoLayoutGrid.Children.Add(holder);

        // Registered boxes are what UpdateSliderLabels walks to write values back.
        _sliderBoxes.Add((slider, box, perUnit, format));
    }

    private void UpdateSliderLabels(TextBox? typedIn = null)
    {
        // The flag is raised while the boxes are written, and its earlier value is restored in
        // finally so a nested call can't clear an outer caller's flag.
        var previous = _syncingPanel;
        _syncingPanel = true;
        try
        {
            foreach (var (slider, box, perUnit, format) in _sliderBoxes)
            {
                // For example, a gap slider at 0.02 on a 6 in strip shows 0.12.
                var value = slider.Value * perUnit(); // the displayed quantity, in its own unit
                if (box == typedIn)
                {
                    box.Text = value.ToString(format); // correct what they typed
                }
                else
                {
                    SetIfIdle(box, value, format); // never between their keystrokes
                }
            }
        }
        finally
        {
            _syncingPanel = previous;
        }
    }

    // ---- undo gestures -----------------------------------------------------------

    private void EndSliderGesture(object? sender, EventArgs e) => _sliderSnapshotTaken = false;

    private void AutoSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Boxes are refreshed even during loading, before the guard below returns.
        UpdateSliderLabels();
        if (_loading || StripCanvas is null)
        {
            return;
        }

        // Keyboard adjustments and the box both land here one change at a time,
        // so each step is its own undo point; a dragged thumb is one gesture.
        var oneChange = !_sliderSnapshotTaken || Mouse.LeftButton != MouseButtonState.Pressed;
        if (oneChange)
        {
            Snapshot();
            _sliderSnapshotTaken = Mouse.LeftButton == MouseButtonState.Pressed;
        }

        var layout = _layout.AutoLayout;
        layout.PhotoScale = ScaleSlider.Value;
        layout.Gap = GapSlider.Value;
        layout.LeftMargin = LeftMarginSlider.Value;
        layout.RightMargin = RightMarginSlider.Value;
        layout.TopMargin = TopMarginSlider.Value;
        layout.Footer = FooterSlider.Value;
        layout.Columns = (int)ColumnsSlider.Value;

        // Photo slots are rebuilt from the grid settings, keeping the slot count (at least one),
        // so hand-placed photo positions are replaced.
        _layout.Slots = StripLayoutOps.BuildSlots(Math.Max(1, _layout.Slots.Count), layout);
        // Photo entries are dropped from the selection because the slots they wrapped have just
        // been replaced.
        _selection.RemoveAll(i => i.Kind == StripItemKind.Photo);
        RenderGuides();
        RenderItems();
        RefreshLayers();
        RefreshSelectionChrome();
        RefreshProperties();
        RefreshStatus();
        // Changed is reported only for steps that took a snapshot, so a drag reports once, at its
        // start.
        if (oneChange)
        {
            Changed(null);
        }
    }

    private void Reflow_Click(object s, RoutedEventArgs e)
    {
        Snapshot();
        // The slots are rebuilt from the stored auto-layout settings without reading the sliders,
        // keeping the current photo count.
        _layout.Slots = StripLayoutOps.BuildSlots(Math.Max(1, _layout.Slots.Count), _layout.AutoLayout);
        _selection.RemoveAll(i => i.Kind == StripItemKind.Photo);
        RenderItems();
        RefreshLayers();
        RefreshSelectionChrome();
        RefreshProperties();
        RefreshStatus();
        Changed("Photos put back on the grid");
    }

    private void MatchSession_Click(object s, RoutedEventArgs e)
    {
        Snapshot();
        // The slot count is set to the session's photo count instead of the current one.
        _layout.RegenerateSlots(SessionPhotoCount);
        _selection.RemoveAll(i => i.Kind == StripItemKind.Photo);
        RenderItems();
        RefreshLayers();
        RefreshSelectionChrome();
        RefreshProperties();
        RefreshStatus();
        Changed($"Laid out for {SessionPhotoCount} photos");
    }

    // ---- presets -------------------------------------------------------------------

    /// <summary>
    /// Highlight the preset the open layout matches, so the choice reflects what is
    /// on show, including layouts the designer did not build itself.
    /// </summary>
    private void SelectPresetFromLayout()
    {
        var preset = StripPresets.MatchOf(_layout);
        // A layout that matches no preset selects the index one past the last preset.
        var index = preset is null ? StripPresets.All.Count : StripPresets.All.ToList().IndexOf(preset);
        PresetCombo.SelectedIndex = index;
        // That extra index shows the custom hint instead of a preset's hint.
        PresetHint.Text = index < StripPresets.All.Count
            ? StripPresets.All[index].Hint
            : "Your own size and arrangement. Set the print size under Design.";
    }

    private void Preset_Changed(object s, SelectionChangedEventArgs e)
    {
        // The hint follows the combo even while loading, before the guard below returns.
        if (PresetCombo.SelectedIndex >= 0 && PresetCombo.SelectedIndex < StripPresets.All.Count)
        {
            PresetHint.Text = StripPresets.All[PresetCombo.SelectedIndex].Hint;
        }

        if (_loading || StripCanvas is null)
        {
            return;
        }

        if (PresetCombo.SelectedIndex < 0 || PresetCombo.SelectedIndex >= StripPresets.All.Count)
        {
            return; // "Custom" is a label for what people have already drawn
        }

        var preset = StripPresets.All[PresetCombo.SelectedIndex];

        Snapshot();
        // The preset is built for the session's photo count and applied in one undoable step.
        _layout.ApplyPreset(preset.Build(SessionPhotoCount));
        _selection.Clear();
        // The view is refitted because a preset can change the strip's size.
        FitToViewport();
        RefreshAll();
        Changed("Laid out as " + preset.Name);
    }

    // ---- layers panel ----------------------------------------------------------------

    private void RefreshLayers()
    {
        // Rows and their lookup list are rebuilt from scratch on every refresh.
        LayersPanel.Children.Clear();
        _layerRows.Clear();

        var items = StripItem.AllOf(_layout);
        // The count covers the items from StripItem.AllOf, not the frame, background or paper
        // rows.
        LayersTitle.Text = $"Layers ({items.Count})";

        // Top first, because that is how a person reads a layer list.
        AddBand("Above photos", true);
        // The frame row appears only when a foreground image is set, and it sits above every item
        // row.
        if (!string.IsNullOrWhiteSpace(_layout.ForegroundImage))
        {
            LayersPanel.Children.Add(ArtworkRow("Frame", _layout.ForegroundImage));
        }

        // Within each band the order from AllOf is reversed, so its last item is listed first.
        foreach (var item in items.Where(i => i.Kind != StripItemKind.Photo && i.AbovePhotos).Reverse())
        {
            LayersPanel.Children.Add(LayerRow(item));
        }

        AddBand("Photos", null);
        foreach (var item in items.Where(i => i.Kind == StripItemKind.Photo).Reverse())
        {
            LayersPanel.Children.Add(LayerRow(item));
        }

        AddBand("Under photos", false);
        foreach (var item in items.Where(i => i.Kind != StripItemKind.Photo && !i.AbovePhotos).Reverse())
        {
            LayersPanel.Children.Add(LayerRow(item));
        }

        if (!string.IsNullOrWhiteSpace(_layout.BackgroundImage))
        {
            LayersPanel.Children.Add(ArtworkRow("Background", _layout.BackgroundImage));
        }

        // Behind everything, like the canvas paints its own colour
        LayersPanel.Children.Add(ArtworkRow("Paper", _layout.BackgroundColor));

        // Highlights are reapplied because every row was just recreated.
        RefreshLayerHighlights();
    }
}
