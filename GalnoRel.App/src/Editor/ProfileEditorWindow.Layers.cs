/*
 * Builds the editor's layers panel: one row per shown screen element, listed front-most first,
 * where the user can select, raise, lower, drag to reorder or remove an element. It also builds
 * the properties card for photo panes and the "Shows" choice that swaps what a session media box
 * plays. Every change follows the same order: take an undo snapshot where one is taken, change the
 * model through ScreenLayers or SessionMedia, call MarkEdited, re-render the canvas, and then
 * reselect. Reselecting finds the element's canvas box in _boxes by its tag. Selection state lives
 * in _selectedBox and _selectedHotspot, and undo coalescing uses _undoSnapshot and
 * _undoCoalescedOn.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : Window, IColorPickerHost
{
    // True when removing this element would change something in the booth,
    // not just tidy the stack.
    private static bool WouldRemoveSomething(Screen screen, ScreenElementKind kind, Hotspot? hotspot) => kind switch
    {
        ScreenElementKind.Button => hotspot != null && screen.Hotspots.Contains(hotspot),
        ScreenElementKind.LiveView => screen.ShowLiveView || screen.LiveViewRegion != null,
        ScreenElementKind.PhotoStrip => screen.ShowStripPreview || screen.StripPreviewRegion != null,
        ScreenElementKind.PastSessions => screen.SessionBrowser != SessionBrowserMode.None || screen.SessionBrowserRegion != null,
        ScreenElementKind.Form => screen.Form != null || screen.FormRegion != null,
        ScreenElementKind.Countdown => screen.CountdownRegion != null,
        ScreenElementKind.QrCode => ScreenElements.DrawsQrBox(screen) || screen.QrRegion != null,
        ScreenElementKind.NumberPicker => ScreenElements.DrawsNumberPickerBox(screen),
        ScreenElementKind.AnimationPreview => screen.ShowAnimationPreview || screen.AnimationPreviewRegion != null,
        ScreenElementKind.SessionVideo => screen.ShowSessionVideo || screen.SessionVideoRegion != null,
        _ => false,
    };

    /// <summary>
    /// Removes one photo pane from the screen. The pane's key, "photo:" plus its Id, is also
    /// dropped from the layer order, and it has the same form as the key handed to the show-when
    /// picker.
    /// </summary>
    private void RemovePhotoPane(Screen screen, PhotoPane pane)
    {
        // A pane that is not on this screen leaves everything untouched: no undo step is taken and
        // nothing is marked edited.
        if (!screen.PhotoPanes.Contains(pane))
        {
            return;
        }

        // The snapshot is taken before the pane is removed, so undo brings back the state that
        // still has it.
        SnapshotForUndo("remove photo");
        screen.PhotoPanes.Remove(pane);
        ScreenLayers.Forget(screen, "photo:" + pane.Id);
        MarkEdited();
        // The selection is cleared because the selected box may be the pane that was just removed.
        _selectedBox = null;
        _selectedHotspot = null;
        RenderCanvasForScreen(screen);
        ShowScreenProperties(screen);
        StatusText.Text = "Removed. Undo puts it back.";
    }

    /// <summary>
    /// Rebuilds the layer rows from scratch. PluginGates.Shown filters the elements, so the header
    /// count covers only the rows on display and not the exit button row.
    /// </summary>
    private void BuildElementList(Screen screen)
    {
        var elements = PluginGates.Shown(ScreenElements.Of(screen));
        LayersPanel.Children.Clear();
        // The exit button row goes in before the empty check, so it still appears on a screen with
        // no other elements.
        var exit = BuildExitButtonLayerRow(screen);
        if (exit != null)
        {
            LayersPanel.Children.Add(exit);
        }
        LayersHeader.Text = $"Layers ({elements.Count})";
        LayersHint.Text = elements.Count == 0 ? "" : "front-most at top · drag to reorder";

        if (elements.Count == 0)
        {
            LayersPanel.Children.Add(new TextBlock
            {
                Text = "Nothing yet. Click a widget on the left, or drag a rectangle on the screen to draw a button.",
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeResources.Res(this, "Brush.TextSecondary"),
            });
            return;
        }

        // The model keeps its stack back to front, because that is the order
        // things are drawn. The panel has to read the other way round.
        var topFirst = elements.Reverse().ToList();

        // The row index counts from the top and is passed with the total. With 3 rows, row 0 gets
        // a disabled raise button and row 2 a disabled lower button.
        for (var i = 0; i < topFirst.Count; i++)
        {
            LayersPanel.Children.Add(BuildElementRow(screen, topFirst[i], i, topFirst.Count));
        }
    }

    /// <summary>
    /// Builds one row with a grip, a colour stripe, the name and detail, and raise, lower and
    /// remove buttons. The row is wired for clicking and for drag-and-drop reordering.
    /// </summary>
    private FrameworkElement BuildElementRow(Screen screen, ScreenElement element, int rowIndex, int rowCount)
    {
        var key = ScreenLayers.KeyOf(element);
        // The stack keys are captured once, when the row is built. The drop handler finds
        // positions in this full stack, which can include elements that have no row.
        var stackKeys = ScreenLayers.OrderedKeys(screen);

        // What it is called and roughly what it does.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = element.Hidden ? element.Name + "  (hidden)" : element.Name,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ThemeResources.Res(this, element.Hidden ? "Brush.TextSecondary" : "Brush.TextPrimary"),
        });
        text.Children.Add(new TextBlock
        {
            Text = element.Detail,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeResources.Res(this, "Brush.TextSecondary"),
            Margin = new Thickness(0, 2, 0, 0),
        });

        var grip = new TextBlock
        {
            Text = "⋮⋮",
            FontSize = 14,
            Foreground = ThemeResources.Res(this, "Brush.TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Drag to move this layer up or down the stack",
        };

        var stripe = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(ElementColour(element.Kind)),
            Opacity = element.Hidden ? 0.35 : 1,
            Margin = new Thickness(0, 0, 10, 0),
        };

        // Bring forward is disabled on the top row because nothing sits in front of it.
        var raise = new Button
        {
            Content = "▲",
            Padding = new Thickness(6, 1, 6, 1),
            FontSize = 10,
            IsEnabled = rowIndex > 0,
            ToolTip = "Bring forward",
        };
        var lower = new Button
        {
            Content = "▼",
            Padding = new Thickness(6, 1, 6, 1),
            FontSize = 10,
            Margin = new Thickness(4, 0, 0, 0),
            IsEnabled = rowIndex < rowCount - 1,
            ToolTip = "Send back",
        };
        // Raising passes +1 and lowering passes -1 to the model. Handled is set so the click does
        // not also reach the row button and select the element.
        raise.Click += (_, e) => { e.Handled = true; MoveLayer(screen, key, 1, element); };
        lower.Click += (_, e) => { e.Handled = true; MoveLayer(screen, key, -1, element); };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        buttons.Children.Add(raise);
        buttons.Children.Add(lower);

        var remove = new Button
        {
            Content = "✕",
            Padding = new Thickness(6, 1, 6, 1),
            FontSize = 10,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = "Remove from this screen",
        };
        AutomationProperties.SetName(remove, "Remove " + element.Name);
        remove.Click += (_, e) =>
        {
            e.Handled = true;
            // The tag is the first non-null of Hotspot, Asset, Text, Overlay and PhotoPane, and
            // falls back to Kind. The object? casts give the ?? chain one common type so the enum
            // can end it. The same chain is used for the highlight check below.
            RemoveByTag(screen, (object?)element.Hotspot ?? element.Asset ?? element.Text ?? element.Overlay ?? (object?)element.PhotoPane ?? element.Kind);
        };
        buttons.Children.Add(remove);

        var grid = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(grip, Dock.Left);
        DockPanel.SetDock(stripe, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        grid.Children.Add(grip);
        grid.Children.Add(stripe);
        grid.Children.Add(buttons);
        grid.Children.Add(text);

        // The row is highlighted when the selected canvas box carries the same tag. Equals
        // compares the Kind fallback by value, which reference equality would not do for a boxed
        // enum.
        var selected = _selectedBox != null && Equals(_selectedBox.Tag, (object?)element.Hotspot ?? element.Asset ?? element.Text ?? element.Overlay ?? (object?)element.PhotoPane ?? element.Kind);
        var row = new Border
        {
            Child = grid,
            Background = selected ? ThemeResources.Res(this, "Brush.AccentSoft") : Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 5, 6, 5),
            Cursor = Cursors.Hand,
            AllowDrop = true,
            Tag = key,
        };

        // The whole row is one flat button: a click selects the element.
        var rowButton = FlatButton.Wrap(row, () =>
        {
            SelectElement(screen, element);
            FocusCanvas();
        }, element.Name);
        // The drop events are attached to the wrapper, so it needs AllowDrop as well as the inner
        // row.
        rowButton.AllowDrop = true;

        // The press position is kept so a drag only starts once the pointer
        // has moved past a small threshold.
        Point? pressedAt = null;
        // The press point is recorded in the row button's own coordinates, and the move handler
        // measures against that point.
        rowButton.PreviewMouseLeftButtonDown += (_, e) =>
        {
            pressedAt = e.GetPosition(rowButton);
        };
        rowButton.PreviewMouseMove += (_, e) =>
        {
            // If no press has been recorded, or the left button is no longer down, the move is
            // ignored.
            if (pressedAt is not { } start || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var moved = e.GetPosition(rowButton) - start;
            // A drag starts only once the pointer has moved 6 pixels or more on either axis. A
            // move of (3, 5) stays a click, while (0, 7) starts a drag.
            if (System.Math.Abs(moved.Y) < 6 && System.Math.Abs(moved.X) < 6)
            {
                return;
            }
            // Clearing pressedAt means one press starts at most one drag. The button's mouse
            // capture is released before the drag starts.
            pressedAt = null;
            rowButton.ReleaseMouseCapture();
            // Ghost the row while it is being dragged.
            row.Opacity = 0.5;
            try
            {
                // DoDragDrop does not return until the drag ends, so the finally block restores
                // the row's opacity whether the drop succeeds, is cancelled or throws.
                DragDrop.DoDragDrop(rowButton, new DataObject(LayerDragFormat, key), DragDropEffects.Move);
            }
            finally
            {
                row.Opacity = 1;
            }
        };
        // Releasing the button forgets the press, so later moves without a press start nothing.
        rowButton.PreviewMouseLeftButtonUp += (_, _) => pressedAt = null;
        rowButton.DragOver += (_, e) =>
        {
            // Only data in the layer drag format is accepted, and any other payload shows the
            // no-drop effect.
            e.Effects = e.Data.GetDataPresent(LayerDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            if (e.Effects == DragDropEffects.Move)
            {
                row.BorderBrush = ThemeResources.Res(this, "Brush.Accent");
            }
            e.Handled = true;
        };
        // Leaving the row clears the accent border that DragOver set.
        rowButton.DragLeave += (_, _) => row.BorderBrush = Brushes.Transparent;
        rowButton.Drop += (_, e) =>
        {
            row.BorderBrush = Brushes.Transparent;
            // A payload that is not a string key, or a row dropped onto itself, changes nothing.
            if (e.Data.GetData(LayerDragFormat) is not string dragged || dragged == key)
            {
                return;
            }
            // The row dropped onto takes the dragged one's place. Positions
            // are over the whole stack, not the rows on display, because rows
            // can be hidden plugin elements.
            var at = stackKeys.ToList().IndexOf(key);
            // If the target's key is not in the captured stack, the drop does nothing.
            if (at < 0)
            {
                return;
            }
            // The dragged key is moved to the target's index in the full stack. With a stack of
            // [a, b, c], dropping c onto a calls Move with c and 0.
            ScreenLayers.Move(screen, dragged, at);
            MarkEdited();
            RenderCanvasForScreen(screen);
            ShowScreenProperties(screen);
            e.Handled = true;
        };
        return rowButton;
    }

    /// <summary>
    /// Nudges the layer one step, re-renders the canvas, and then reselects the element so the
    /// highlight and properties follow it.
    /// </summary>
    private void MoveLayer(Screen screen, string key, int direction, ScreenElement element)
    {
        ScreenLayers.Nudge(screen, key, direction);
        MarkEdited();
        RenderCanvasForScreen(screen);
        SelectElement(screen, element);
    }

    /// <summary>
    /// Chooses the selection routine with the same priority as the tag chain. Elements that have
    /// none of the five objects are selected by their Kind.
    /// </summary>
    private void SelectElement(Screen screen, ScreenElement element)
    {
        if (element.Hotspot is { } hotspot)
        {
            SelectHotspot(hotspot);
        }
        else if (element.Asset is { } image)
        {
            SelectAsset(screen, image);
        }
        else if (element.Text is { } words)
        {
            SelectText(screen, words);
        }
        else if (element.Overlay is { } overlay)
        {
            SelectOverlay(screen, overlay);
        }
        else if (element.PhotoPane is { } photo)
        {
            SelectPhotoPaneBox(screen, photo);
        }
        else
        {
            SelectElementBox(screen, element.Kind);
        }
    }

    /// <summary>
    /// Finds the pane's box by reference. If no box matches, _selectedBox becomes null and every
    /// box is drawn unhighlighted.
    /// </summary>
    private void SelectPhotoPaneBox(Screen screen, PhotoPane pane)
    {
        _selectedHotspot = null;
        _selectedBox = _boxes.FirstOrDefault(b => ReferenceEquals(b.Tag, pane));
        foreach (var box in _boxes)
        {
            box.Highlight(ReferenceEquals(box, _selectedBox));
        }
        RefreshSelectionTools();
        ShowPhotoPaneProperties(screen, pane);
    }

    /// <summary>
    /// Rebuilds the whole properties panel. The layers list is rebuilt here too, so the highlighted
    /// row matches the new selection.
    /// </summary>
    private void ShowPhotoPaneProperties(Screen screen, PhotoPane pane)
    {
        PropertiesPanel.Children.Clear();
        BuildAddSection(screen);
        BuildElementList(screen);

        var card = Card(
            "Session media",
            (pane.IsStrip ? "" : "One photo: ") + pane.Describe()
            + ". Selected. Drag its box on the screen to move or resize it.");
        card.Children.Add(BuildSessionMediaChoice(screen, pane.IsStrip ? ScreenElementKind.PhotoStrip : ScreenElementKind.PhotoReview, pane));
        // The which-photo choice is offered only for panes that show a single photo, not for
        // strips.
        if (!pane.IsStrip)
        {
            BuildWhichPhotoChoice(screen, pane, card);
        }

        // The picker is given a callback that reselects this pane.
        card.Children.Add(BuildShowWhenPicker(screen, "photo:" + pane.Id,
            () => SelectPhotoPaneBox(screen, pane)));

        var remove = new Button
        {
            Content = "Remove from this screen",
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 6, 12, 6),
        };
        remove.Click += (_, _) => RemovePhotoPane(screen, pane);
        card.Children.Add(remove);

        FoldScreenSections(screen);
    }

    private void BuildWhichPhotoChoice(Screen screen, PhotoPane pane, System.Windows.Controls.Panel body)
    {
        body.Children.Add(Label("Which photo"));
        // The frame count comes from the profile's default capture mode and is never below 1. With
        // no profile loaded, 3 is used.
        var frames = _profile == null ? 3 : Math.Max(1, _profile.CaptureModes.For(_profile.CaptureModes.EffectiveDefault).FrameCount);
        var which = new System.Windows.Controls.ComboBox();
        foreach (var value in PhotoSelection.Choices(frames))
        {
            which.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = PhotoSelection.Describe(value),
                Tag = value,
            });
        }
        AddPhotoChoiceIfMissing(which, pane.Photo);
        // If no item's tag equals the pane's current value, the first item is selected, and First
        // throws if the list is empty.
        which.SelectedItem = which.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, pane.Photo))
                ?? which.Items.Cast<System.Windows.Controls.ComboBoxItem>().First();
        // The handler is attached after the initial selection is set, so building the combo does
        // not count as an edit.
        which.SelectionChanged += (_, _) =>
        {
            if (which.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string value })
            {
                // Repeated changes to the same pane are folded into one undo step.
                SnapshotForUndoCoalesced(pane);
                pane.Photo = value;
                MarkEdited();
                RenderCanvasForScreen(screen);
            }
        };
        body.Children.Add(which);
        body.Children.Add(Note(
            "\"The last photo taken\" plays each shot back as it is taken. A photo number holds that one photo, so you can put one box per photo with a Retake photos button over each. \"Every photo\" fits them all in this box."));
    }

    /// <summary>
    /// What a session media box plays: the strip, the GIF or clip, one photo, or the recording.
    /// Picking another kind swaps the box in place, keeping its spot and its layer.
    /// </summary>
    private FrameworkElement BuildSessionMediaChoice(Screen screen, ScreenElementKind kind, PhotoPane? reselect)
    {
        // Builds the "Shows" combo for a session media box. The reselect argument is the pane
        // being edited, or null when the box is not a photo pane.
        var panel = new StackPanel();
        panel.Children.Add(Label("Shows"));
        var combo = new System.Windows.Controls.ComboBox();
        foreach (var choice in SessionMedia.Kinds)
        {
            // The recording is offered with its plugin, or when the box already shows it.
            if (choice == ScreenElementKind.SessionVideo && !PluginGates.SessionRecording && kind != choice) continue;
            // The current kind is always enabled, and with no profile every kind is enabled.
            // Otherwise CanAdd decides, and a disabled choice shows the reason as its tooltip.
            var can = choice == kind || _profile is null || ScreenElements.CanAdd(_profile, screen, choice);
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = SessionMedia.ChoiceName(choice),
                Tag = choice,
                IsEnabled = can,
                ToolTip = can || _profile is null ? null : ScreenElements.WhyCannotAdd(_profile, screen, choice),
            });
        }
        // The selection is set before SelectionChanged is wired, so showing the current kind does
        // not trigger a swap.
        combo.SelectedItem = combo.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, kind));
        AutomationProperties.SetName(combo, "What this box shows");
        combo.SelectionChanged += (_, _) =>
        {
            // Choosing the kind already shown does nothing.
            if (combo.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: ScreenElementKind to } || to == kind) return;
            // The swapped box keeps the pane's region if there is one, then the stored region for
            // the old kind, and otherwise the default region for that kind.
            var region = reselect?.Region ?? ScreenElements.StoredRegion(screen, kind) ?? ScreenElements.DefaultRegionFor(kind);
            SnapshotForUndo("change what a box shows");
            // With no profile, an empty design string is passed.
            var design = _profile is null ? "" : SessionMedia.NextStripDesign(_profile, screen);
            var pane = SessionMedia.Swap(screen, kind, reselect, to, region, design);
            MarkEdited();
            RenderCanvasForScreen(screen);
            // Swap returns a pane when the new kind is a photo pane, and that pane is selected by
            // reference. Otherwise the box is selected by its new kind.
            if (pane is not null) SelectPhotoPaneBox(screen, pane);
            else SelectElementBox(screen, to);
        };
        panel.Children.Add(combo);
        return panel;
    }

    /// <summary>
    /// One undo step for a run of changes to the same thing: the first change takes the snapshot,
    /// and the ones after it keep that snapshot rather than clearing it.
    /// </summary>
    private void SnapshotForUndoCoalesced(object target)
    {
        // The coalescing check passes only when the target is the same object and _undoSnapshot is
        // still the snapshot taken for it. Any other undo step in between breaks the run.
        if (_undoCoalescedOn is { } last && ReferenceEquals(last.Target, target) && ReferenceEquals(last.Snapshot, _undoSnapshot))
        {
            _undoAwaitingRemoval = true;
            return;
        }
        // A new run starts with a fresh snapshot, and the target is paired with the snapshot
        // SnapshotForUndo left in _undoSnapshot.
        SnapshotForUndo("change which photo a box shows");
        _undoCoalescedOn = (target, _undoSnapshot!);
    }

    /// <summary>
    /// Holds the target of the current coalesced run and its snapshot. It stays null until the
    /// first coalesced change.
    /// </summary>
    private (object Target, Profile Snapshot)? _undoCoalescedOn;

    /// <summary>
    /// Selects the canvas box whose tag is this element kind, compared by value, and highlights
    /// only that box.
    /// </summary>
    private void SelectElementBox(Screen screen, ScreenElementKind kind)
    {
        _selectedHotspot = null;
        _selectedBox = _boxes.FirstOrDefault(b => b.Tag is ScreenElementKind k && k == kind);
        foreach (var box in _boxes)
        {
            box.Highlight(ReferenceEquals(box, _selectedBox));
        }
        RefreshSelectionTools();
        ShowElementProperties(screen, kind);
    }
}
