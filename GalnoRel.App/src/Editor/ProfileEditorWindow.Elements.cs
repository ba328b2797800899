/*
 * Builds the profile editor's "add element" palette tiles and handles adding, selecting and
 * removing elements on a screen: buttons, texts, pictures, overlays and the built-in session
 * widgets. A tile's click runs its add action. AddElement then takes the kind's default region,
 * fits session media to its own shape and writes the kind's flags and region onto the Screen.
 * Every successful change then calls MarkEdited, re-renders the canvas and selects the new box.
 * Selection finds the rendered EditableBox whose Tag is the model object, highlights it and
 * rebuilds the properties panel. Removal snapshots for undo before it changes the model, and new
 * ids skip any whose layer key ScreenLayers still remembers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow : IColorPickerHost
{
    /// <summary>
    /// Enabled tiles come back wrapped in a FlatButton that runs add and carries automationName.
    /// Disabled tiles (canAdd false) come back as a bare faded Border with no click action.
    /// </summary>
    private FrameworkElement BuildTile(
        string name, string detail, string glyph, System.Windows.Media.Color colour, bool canAdd, string? whyNot, Action add, string automationName)
    {
        var icon = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        icon.Children.Add(new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new System.Windows.CornerRadius(6),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(canAdd ? (byte)255 : (byte)90, colour.R, colour.G, colour.B)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = glyph,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        icon.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 10.5,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = ThemeResources.Res(this, canAdd ? "Brush.TextPrimary" : "Brush.TextMuted")
        });
        Border tile = new()
        {
            Child = icon,
            Padding = new Thickness(4, 8, 4, 8),
            Margin = new Thickness(0, 0, 4, 4),
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = ThemeResources.Res(this, "Brush.Card"),
            BorderBrush = ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            Cursor = canAdd ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
            Opacity = canAdd ? 1.0 : 0.6,
            ToolTip = canAdd || whyNot is null ? detail : whyNot
        };
        // Disabled tiles leave here, before the hover tint and the button wrapper, so they can
        // neither be clicked nor light up.
        if (!canAdd)
        {
            return tile;
        }
        // `Border` has no hover style of its own; a small per-tile handler
        // tints the border on hover instead, keeping the theme's idle look.
        tile.MouseEnter += (_, _) => tile.BorderBrush = new SolidColorBrush(colour);
        tile.MouseLeave += (_, _) => tile.BorderBrush = ThemeResources.Res(this, "Brush.Border");
        Button wrapper = FlatButton.Wrap(tile, add, automationName);
        // The spacing moves from the tile to the wrapper, so an enabled tile takes the same room
        // in the palette as a disabled one; leaving both margins would double the gap.
        wrapper.Margin = new Thickness(0, 0, 4, 4);
        tile.Margin = new Thickness(0);
        return wrapper;
    }

    /// <summary>
    /// One display character per kind; any kind not listed falls back to a bullet.
    /// </summary>
    private static string TileGlyph(ScreenElementKind kind) => kind switch
    {
        ScreenElementKind.Button => "▣",
        ScreenElementKind.LiveView => "◉",
        ScreenElementKind.PhotoStrip => "▮",
        ScreenElementKind.AnimationPreview => "▶",
        ScreenElementKind.SessionVideo => "●",
        ScreenElementKind.PhotoReview => "▢",
        ScreenElementKind.PastSessions => "▦",
        ScreenElementKind.DesignAsset => "✦",
        ScreenElementKind.Text => "T",
        ScreenElementKind.Form => "≡",
        ScreenElementKind.QrCode => "▩",
        ScreenElementKind.Countdown => "3",
        ScreenElementKind.NumberPicker => "#",
        _ => "•"
    };

    /// <summary>
    /// Most kinds fall through to the shared tail that marks, renders and selects by kind. Button,
    /// Text, DesignAsset and an extra photo strip return early because they select a specific
    /// object or run their own dialog.
    /// </summary>
    private void AddElement(Screen screen, ScreenElementKind kind)
    {
        // Session media (strip, recap, video) keeps its own shape rather than being
        // stretched to fill the widget's default box.
        LayoutRegion region = ScreenElements.DefaultRegionFor(kind);
        // The fit needs the profile for the media's aspect, so without a loaded profile the plain
        // default box is used.
        if (SessionMedia.Is(kind) && _profile is not null)
        {
            region = SessionMedia.Fit(region, SessionMedia.AspectOf(_profile, kind), ScreenAspect);
        }

        switch (kind)
        {
            case ScreenElementKind.Button:
                // The new button takes the fitted region directly as its position and size.
                Hotspot hotspot = new()
                {
                    Id = NextHotspotId(screen),
                    Label = "New button",
                    X = region.X,
                    Y = region.Y,
                    Width = region.Width,
                    Height = region.Height
                };
                screen.Hotspots.Add(hotspot);
                MarkEdited();
                RenderCanvasForScreen(screen);
                SelectHotspot(hotspot);
                return;

            case ScreenElementKind.LiveView:
                screen.ShowLiveView = true;
                screen.LiveViewRegion = region;
                break;

            case ScreenElementKind.PhotoStrip:
            {
                // The first strip box is the screen's own strip preview; every one added
                // after that is an extra PhotoPane placed beside the last strip.
                if (_profile is not null)
                {
                    // An empty design string is allowed here; it is stored as null for the
                    // screen's own strip below.
                    string design = SessionMedia.NextStripDesign(_profile, screen);
                    region = SessionMedia.Fit(region, SessionMedia.AspectOf(_profile, kind, design), ScreenAspect);
                    if (screen.ShowStripPreview)
                    {
                        // The new strip goes next to the last extra strip pane, else next to the
                        // screen's own strip preview, else next to the unplaced strip box.
                        LayoutRegion spot = screen.PhotoPanes.LastOrDefault(p => p.IsStrip)?.Region
                            ?? screen.StripPreviewRegion
                            ?? ScreenElements.UnplacedStripRegion();
                        region = SessionMedia.Fit(spot, SessionMedia.AspectOf(_profile, kind, design), ScreenAspect);
                        // Worked example: spot X=0.5, Width=0.3 gives right=0.82; a fitted width
                        // of 0.15 ends at 0.97 and fits, so x=0.82. A width of 0.2 would end at
                        // 1.02, so it goes left at max(0, 0.5−0.02−0.2)=0.28, and is pinned at 0
                        // when neither side has room.
                        const double offset = 0.02;
                        double right = spot.X + spot.Width + offset;
                        double x = right + region.Width <= 1 ? right : Math.Max(0, spot.X - offset - region.Width);
                        region = new LayoutRegion { X = x, Y = spot.Y, Width = region.Width, Height = region.Height };

                        PhotoPane pane = new()
                        {
                            Id = PhotoPane.NextId(screen),
                            Region = region,
                            StripDesign = design
                        };
                        screen.PhotoPanes.Add(pane);
                        MarkEdited();
                        RenderCanvasForScreen(screen);
                        SelectPhotoPaneBox(screen, pane);
                        return;
                    }

                    // No strip preview yet, so this box becomes the screen's own preview rather
                    // than a PhotoPane, and selection happens in the shared tail by kind. Without
                    // a profile nothing is set, but the tail still runs.
                    screen.ShowStripPreview = true;
                    screen.StripPreviewRegion = region;
                    screen.StripPreviewDesign = design.Length == 0 ? null : design;
                }

                break;
            }

            case ScreenElementKind.PhotoReview:
            {
                // One box per frame of the profile's default capture mode; each new box
                // shows the next photo that no box shows yet.
                HashSet<string> taken = screen.PhotoPanes.Select(existing => existing.Photo).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Three frames are assumed without a profile; otherwise the default capture mode's
                // frame count is used, with at least one.
                int frameCount = _profile is null ? 3 : Math.Max(1, _profile.CaptureModes.For(_profile.CaptureModes.EffectiveDefault).FrameCount);
                // Example: with 3 frames and a pane already showing photo 1, this picks the
                // selection for photo 2. When every frame is already shown, FirstOrDefault yields
                // null and the box falls back to "last".
                string? next = Enumerable.Range(1, frameCount).Select(PhotoSelection.ForPhoto).FirstOrDefault(candidate => !taken.Contains(candidate)) ?? "last";
                screen.PhotoPanes.Add(new PhotoPane { Id = PhotoPane.NextId(screen), Region = region, Photo = next });
                break;
            }

            case ScreenElementKind.PastSessions:
                screen.SessionBrowser = SessionBrowserMode.Gallery;
                screen.SessionBrowserRegion = region;
                break;

            case ScreenElementKind.QrCode:
                // The flag is set only when no button sends by QR; in that case the removal
                // warning below says the booth shows the code anyway. The region is stored either
                // way.
                if (!ScreenElements.SendsByQr(screen))
                {
                    screen.ShowQrCode = true;
                }
                // Placing a code here undoes an earlier Remove of this screen's own code.
                ScreenElements.Undismiss(screen, kind);
                screen.QrRegion = region;
                break;

            case ScreenElementKind.NumberPicker:
                ScreenElements.AddStandaloneNumberPicker(screen);
                screen.NumberPickerRegion = region;
                break;

            case ScreenElementKind.DesignAsset:
                // The file path does its own marking, rendering and selecting, and a cancelled
                // dialog must leave the screen untouched, so the shared tail is skipped.
                AddDesignAssetFromFile(screen);
                return;

            case ScreenElementKind.Text:
            {
                ScreenText text = new()
                {
                    Id = NextTextId(screen),
                    X = region.X,
                    Y = region.Y,
                    Width = region.Width,
                    Height = region.Height
                };
                screen.Texts.Add(text);
                MarkEdited();
                RenderCanvasForScreen(screen);
                SelectText(screen, text);
                return;
            }

            case ScreenElementKind.Countdown:
                screen.CountdownRegion = region;
                break;

            case ScreenElementKind.AnimationPreview:
                screen.ShowAnimationPreview = true;
                screen.AnimationPreviewRegion = region;
                // The animation element carries its own condition on the "animation" token.
                ScreenConditions.Set(screen, "animation", ShowWhen.Always);
                break;

            case ScreenElementKind.SessionVideo:
                screen.ShowSessionVideo = true;
                screen.SessionVideoRegion = region;
                break;

            case ScreenElementKind.Form:
                // Any existing form is replaced by a fresh one holding a single required "name"
                // text field.
                screen.Form = new GuestForm
                {
                    Fields = { new FormField { Id = "name", Label = "Your name", Kind = FormFieldKind.Text, Required = true } }
                };
                screen.FormRegion = region;
                break;
        }

        // Shared tail for kinds that only set flags and regions on the screen itself.
        MarkEdited();
        RenderCanvasForScreen(screen);
        // Select the newly added widget so it can be edited right away.
        if (kind == ScreenElementKind.PhotoReview && screen.PhotoPanes.Count > 0)
        {
            // The new photo box is always the last pane.
            SelectPhotoPaneBox(screen, screen.PhotoPanes[^1]);
        }
        else
        {
            SelectElementBox(screen, kind);
        }
    }

    /// <summary>
    /// Without a profile directory there is nowhere to copy the file, so nothing happens; a
    /// cancelled dialog also changes nothing.
    /// </summary>
    private void AddDesignAssetFromFile(Screen screen)
    {
        if (_profileDirectory is null)
        {
            return;
        }

        OpenFileDialog dialog = new()
        {
            Title = "Choose a picture, GIF or video to place on this screen",
            Filter = ScreenMedia.FileDialogFilter
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Files that can always be on become design assets; anything else is added
        // as an overlay.
        if (DesignAssets.CanBeAlwaysOn(dialog.FileName))
        {
            AddAssetFile(screen, dialog.FileName);
        }
        else
        {
            AddOverlayFile(screen, dialog.FileName);
        }
    }

    /// <summary>How wide the screen is for its height, as the canvas is drawn.</summary>
    private double ScreenAspect => CanvasHost.Width / Math.Max(1, CanvasHost.Height);

    /// <summary>
    /// A GIF or video can only play as an asset overlay, so it is added as one: copied into the
    /// profile, up when the screen opens, over the whole screen until it is dragged smaller.
    /// </summary>
    private void AddOverlayFile(Screen screen, string fileName)
    {
        if (_profileDirectory is null)
        {
            return;
        }

        try
        {
            // The returned path, not the picked file's location, is what the overlay stores.
            string path = ProfileAssets.CopyInto(_profileDirectory, "assets", fileName);
            string name = System.IO.Path.GetFileNameWithoutExtension(fileName);
            ScreenOverlay overlay = new()
            {
                Id = DesignAssets.NextOverlayId(screen, name),
                Name = name,
                Path = path,
            };
            screen.Overlays.Add(overlay);
            // A screen opens with one asset overlay, so the first one added is that one.
            screen.DefaultOverlayId ??= overlay.Id;
            MarkEdited();
            RenderCanvasForScreen(screen);
            SelectOverlay(screen, overlay);
        }
        catch (Exception ex)
        {
            // Any failure while copying or building the overlay is reported in a message box
            // instead of being thrown out of the click handler.
            System.Windows.MessageBox.Show(this, $"Could not add that file: {ex.Message}", "Add failed");
        }
    }

    /// <summary>A picture the profile names, from the cache, or null when it is missing or unreadable.</summary>
    private BitmapImage? LoadArtwork(string path)
    {
        if (_profile is null)
        {
            return null;
        }

        // The profile resolves the name first; a relative result is joined to the profile
        // directory, while an empty result is left as is and fails the File.Exists check below.
        string file = ProfileLoader.ResolveAsset(_profile, path);
        if (file.Length > 0 && !System.IO.Path.IsPathRooted(file) && _profileDirectory is not null)
        {
            file = System.IO.Path.Combine(_profileDirectory, file);
        }
        try
        {
            // A missing file or a load that throws both give null, so callers treat unreadable
            // artwork as having no size.
            return System.IO.File.Exists(file) ? _artwork.Load(file) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void AddAssetFile(Screen screen, string fileName)
    {
        if (_profileDirectory is null)
        {
            return;
        }

        try
        {
            // Kept inside the profile's own folder ("assets/<name>") rather than referenced in
            // place (see ProfileAssets.CopyInto).
            string path = ProfileAssets.CopyInto(_profileDirectory, "assets", fileName);
            // The default box's width and height are the starting size, used unchanged when the
            // picture can't be read.
            LayoutRegion defaultRegion = ScreenElements.DefaultRegionFor(ScreenElementKind.DesignAsset);
            double width = defaultRegion.Width, height = defaultRegion.Height;
            // Keep the picture's own shape instead of stretching it to the default box,
            // and cap the height so it can't swallow the whole screen.
            BitmapImage? picked = LoadArtwork(path);
            if (picked is not null && picked.PixelWidth > 0 && picked.PixelHeight > 0)
            {
                // Region sizes are fractions of the screen, so height = width × (pixel height ÷
                // pixel width) × (canvas width ÷ height). Example on a 1600×900 canvas with a
                // width of 0.3: a 1000×500 picture gets 0.3×0.5×1.78≈0.27. A 500×1000 picture
                // would get 1.07, so height is capped at 0.6 and width becomes 0.6÷1.78×0.5≈0.17.
                double screenAspect = CanvasHost.Width / Math.Max(1, CanvasHost.Height);
                height = width * (picked.PixelHeight / (double)picked.PixelWidth) * screenAspect;
                if (height > 0.6)
                {
                    height = 0.6;
                    width = height / screenAspect * (picked.PixelWidth / (double)picked.PixelHeight);
                }
            }
            ScreenAsset asset = new()
            {
                Id = DesignAssets.NextAssetId(screen),
                Path = path,
                X = Math.Clamp(1 - width - 0.04, 0, 1),
                Y = defaultRegion.Y,
                Width = Math.Clamp(width, 0.02, 1),
                Height = Math.Clamp(height, 0.02, 1)
            };
            screen.Assets.Add(asset);
            MarkEdited();
            RenderCanvasForScreen(screen);
            SelectAsset(screen, asset);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, $"Could not add that picture: {ex.Message}", "Add failed");
        }
    }

    /// <summary>
    /// Counting starts at the number of texts plus one and skips any id that is in use or whose
    /// "text:" layer key ScreenLayers still remembers. Example: with text1 and text3 on screen, it
    /// tries text3, finds it taken, and returns text4.
    /// </summary>
    private static string NextTextId(Screen screen)
    {
        int number = screen.Texts.Count + 1;
        while (true)
        {
            string candidate = $"text{number}";
            string layerKey = "text:" + candidate;
            if (screen.Texts.All(t => t.Id != candidate) && !ScreenLayers.IsRemembered(screen, layerKey))
            {
                return candidate;
            }
            number++;
        }
    }

    private void RemoveText(Screen screen, ScreenText text)
    {
        // The snapshot is taken before the list changes, so Undo restores the text as it was.
        SnapshotForUndo("remove text");
        screen.Texts.Remove(text);
        ScreenLayers.Forget(screen, "text:" + text.Id);
        MarkEdited();
        // Selection is cleared before re-rendering, since the removed text's box no longer exists.
        _selectedBox = null;
        _selectedHotspot = null;
        RenderCanvasForScreen(screen);
        ShowScreenProperties(screen);
    }

    /// <summary>
    /// The box is matched by reference on its Tag, so the canvas must already be rendered with this
    /// text. If no box matches, nothing is highlighted but the properties still show.
    /// </summary>
    private void SelectText(Screen screen, ScreenText text)
    {
        _selectedHotspot = null;
        _selectedBox = _boxes.FirstOrDefault(b => ReferenceEquals(b.Tag, text));
        foreach (EditableBox box in _boxes)
        {
            box.Highlight(ReferenceEquals(box, _selectedBox));
        }

        RefreshSelectionTools();
        ShowTextProperties(screen, text);
    }

    /// <summary>
    /// The whole panel is rebuilt: add section, element list, then this card. Each control writes
    /// straight into the text, marks the profile edited and re-renders the canvas.
    /// </summary>
    private void ShowTextProperties(Screen screen, ScreenText text)
    {
        PropertiesPanel.Children.Clear();
        BuildAddSection(screen);
        BuildElementList(screen);
        System.Windows.Controls.StackPanel panel = Card("Text", "Selected. Drag its box on the screen to move or resize it.");
        panel.Children.Add(Label("Words"));
        StyledTextBox styledText = new(
            text.Text,
            value => { text.Text = value; MarkEdited(); RenderCanvasForScreen(screen); },
            "Words",
            multiLine: true,
            background: null,
            ink: text.Color,
            profile: _profile,
            font: text.FontFamily);
        panel.Children.Add(styledText);
        panel.Children.Add(BuildInsertValuePicker(styledText));
        panel.Children.Add(Note($"Anything in {{braces}} is filled in at the booth, like \"You picked {{prints}} prints for ${{price}}\"."));
        panel.Children.Add(Label("Font"));
        panel.Children.Add(FontPicker.Create(_profile, text.FontFamily, value => { text.FontFamily = value; MarkEdited(); RenderCanvasForScreen(screen); }, width: 240));
        System.Windows.Controls.CheckBox bold = new() { Content = "Bold", IsChecked = text.Bold, Margin = new Thickness(0, 8, 0, 0) };
        bold.Checked += (_, _) => { text.Bold = true; MarkEdited(); RenderCanvasForScreen(screen); };
        bold.Unchecked += (_, _) => { text.Bold = false; MarkEdited(); RenderCanvasForScreen(screen); };
        panel.Children.Add(bold);
        panel.Children.Add(Label("Size"));
        System.Windows.Controls.StackPanel sizeRow = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The stored size is clamped only for display; it is written back only once the slider
        // actually moves.
        System.Windows.Controls.Slider sizeSlider = new() { Minimum = 0.02, Maximum = 0.25, Value = Math.Clamp(text.FontSize, 0.02, 0.25), Width = 220, VerticalAlignment = VerticalAlignment.Center };
        OneEditPerGesture(sizeSlider); // one Undo click per drag, not one per notch
        System.Windows.Controls.TextBlock sizeLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        void UpdateSizeLabel() => sizeLabel.Text = $"{sizeSlider.Value:0.0}%";
        UpdateSizeLabel();
        sizeSlider.ValueChanged += (_, _) =>
        {
            UpdateSizeLabel();
            text.FontSize = sizeSlider.Value;
            MarkEdited();
            RenderCanvasForScreen(screen);
        };
        sizeRow.Children.Add(sizeSlider);
        sizeRow.Children.Add(sizeLabel);
        panel.Children.Add(sizeRow);
        panel.Children.Add(Label("Color"));
        panel.Children.Add(ColorField.Create(text.Color, value => { text.Color = value; MarkEdited(); RenderCanvasForScreen(screen); }));
        panel.Children.Add(Label("Align"));
        System.Windows.Controls.ComboBox align = new() { Width = 120, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (TextAlign item in Enum.GetValues<TextAlign>())
        {
            align.Items.Add(item);
        }

        // The current alignment is set before the handler is attached, so filling the box does not
        // count as an edit; the check boxes likewise get IsChecked in their initializers.
        align.SelectedItem = text.Align;
        align.SelectionChanged += (_, _) =>
        {
            if (align.SelectedItem is TextAlign chosen)
            {
                text.Align = chosen;
                MarkEdited();
                RenderCanvasForScreen(screen);
            }
        };
        panel.Children.Add(align);
        panel.Children.Add(BuildRotationControl(() => text.Rotation, value => text.Rotation = value));
        // The show-when condition is keyed on "text:" plus the id, the same key used for the
        // text's layer.
        panel.Children.Add(BuildShowWhenPicker(screen, "text:" + text.Id, () => RenderCanvasForScreen(screen)));
        System.Windows.Controls.CheckBox hidden = new() { Content = "Hide this text", IsChecked = text.Hidden, Margin = new Thickness(0, 14, 0, 0) };
        hidden.Checked += (_, _) => { text.Hidden = true; MarkEdited(); RenderCanvasForScreen(screen); };
        hidden.Unchecked += (_, _) => { text.Hidden = false; MarkEdited(); RenderCanvasForScreen(screen); };
        panel.Children.Add(hidden);
        System.Windows.Controls.Button remove = new()
        {
            Content = "Remove from this screen",
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(12, 6, 12, 6)
        };
        remove.Click += (_, _) => RemoveText(screen, text);
        panel.Children.Add(remove);
        FoldScreenSections(screen);
    }

    /// <summary>
    /// Mirrors RemoveText, using the "asset:" layer key.
    /// </summary>
    private void RemoveAsset(Screen screen, ScreenAsset asset)
    {
        SnapshotForUndo("remove picture");
        screen.Assets.Remove(asset);
        ScreenLayers.Forget(screen, "asset:" + asset.Id);
        MarkEdited();
        _selectedBox = null;
        _selectedHotspot = null;
        RenderCanvasForScreen(screen);
        ShowScreenProperties(screen);
    }

    /// <summary>
    /// Matches the rendered box by reference, the same way SelectText does.
    /// </summary>
    private void SelectAsset(Screen screen, ScreenAsset asset)
    {
        _selectedHotspot = null;
        _selectedBox = _boxes.FirstOrDefault(b => ReferenceEquals(b.Tag, asset));
        foreach (EditableBox box in _boxes)
        {
            box.Highlight(ReferenceEquals(box, _selectedBox));
        }

        RefreshSelectionTools();
        ShowAssetProperties(screen, asset);
    }

    /// <summary>
    /// Same scheme as NextTextId with "button" ids and "button:" layer keys; with button1 and
    /// button2 present it returns button3, unless that layer key is still remembered.
    /// </summary>
    private static string NextHotspotId(Screen screen)
    {
        int number = screen.Hotspots.Count + 1;
        while (true)
        {
            string candidate = "button" + number;
            string layerKey = "button:" + candidate;
            if (screen.Hotspots.All(h => h.Id != candidate) && !ScreenLayers.IsRemembered(screen, layerKey))
            {
                return candidate;
            }
            number++;
        }
    }

    /// <summary>Drops whatever "this element is on this screen" piece each kind is made of
    /// — see <see cref="ScreenElements.Describe"/>'s table for what each one is.</summary>
    private void RemoveElement(Screen screen, ScreenElementKind kind, Hotspot? hotspot)
    {
        // Nothing to remove: say so instead of recording an empty undo step.
        if (!WouldRemoveSomething(screen, kind, hotspot))
        {
            // This switch has no PhotoReview case, so the message points the user at the photo box
            // itself.
            StatusText.Text = kind == ScreenElementKind.PhotoReview ? "Select the photo box itself to remove it." : "That is already off this screen.";
            return;
        }
        // The undo label names a button by its label, or by its id when the label is blank.
        SnapshotForUndo(hotspot is not null
            ? $"delete button '{(string.IsNullOrWhiteSpace(hotspot.Label) ? hotspot.Id : hotspot.Label)}'"
            : $"remove {ScreenElements.Describe(kind).Name.ToLowerInvariant()}");
        // Set when the booth will still show this element in its default place.
        string? keepWarning = null;
        // Kinds without a case here (Text, DesignAsset, PhotoReview) change nothing in this
        // switch.
        switch (kind)
        {
            case ScreenElementKind.Button:
                if (hotspot is not null)
                {
                    screen.Hotspots.Remove(hotspot);
                }

                break;

            case ScreenElementKind.LiveView:
                screen.ShowLiveView = false;
                screen.LiveViewRegion = null;
                break;

            case ScreenElementKind.PhotoStrip:
                screen.ShowStripPreview = false;
                screen.StripPreviewRegion = null;
                screen.StripPreviewDesign = null;
                break;

            case ScreenElementKind.PastSessions:
                screen.SessionBrowser = SessionBrowserMode.None;
                screen.SessionBrowserRegion = null;
                break;

            case ScreenElementKind.Form:
                screen.Form = null;
                screen.FormRegion = null;
                break;

            case ScreenElementKind.Countdown:
                screen.CountdownRegion = null;
                break;

            case ScreenElementKind.QrCode:
                // Marks the default box as explicitly dismissed rather than just clearing
                // whatever's saved here.
                ScreenElements.DismissBox(screen, kind);
                if (ScreenElements.SendsByQr(screen))
                {
                    keepWarning = "A button here still sends by QR code, so the booth shows the code in its default place.";
                }

                break;

            case ScreenElementKind.NumberPicker:
                ScreenElements.DismissBox(screen, kind);
                if (ScreenElements.AsksForNumber(screen))
                {
                    keepWarning = "A button here still asks for a number, so the booth puts the picker up in the middle of the screen.";
                }

                break;

            case ScreenElementKind.AnimationPreview:
                screen.ShowAnimationPreview = false;
                screen.AnimationPreviewRegion = null;
                break;

            case ScreenElementKind.SessionVideo:
                screen.ShowSessionVideo = false;
                screen.SessionVideoRegion = null;
                break;
        }

        // Forget this element's layer only once its box is truly gone from the screen.
        string? layerKey = hotspot is not null
            ? "button:" + hotspot.Id
            : ScreenLayers.KeyOf(new ScreenElement(kind, "", "", null));
        // The layer is forgotten only when no warning applies and the key no longer appears in the
        // screen's ordered layers. An element the booth still shows keeps its place in the
        // stacking order.
        if (keepWarning is null && !ScreenLayers.OrderedKeys(screen).Contains(layerKey, StringComparer.Ordinal))
        {
            ScreenLayers.Forget(screen, layerKey);
        }

        MarkEdited();
        _selectedBox = null;
        _selectedHotspot = null;
        RenderCanvasForScreen(screen);
        ShowScreenProperties(screen);
        // The status line says whether the element is really gone or only off the canvas, and why.
        StatusText.Text = keepWarning is null
            ? "Removed. Undo puts it back."
            : $"Removed from the canvas. {keepWarning} Add the {ScreenElements.Describe(kind).Name} widget to place it again.";
    }
}
