using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// The AI filter cards, the framing card with its picture and readout, and the screen helpers.
/// </summary>
public partial class SettingsPanel
{
    /// <summary>
    /// One card per filter, so the whole set reads at a glance: what each changes and what uses
    /// it. The edit happens inside the card. Filters on no button and no design are flagged
    /// rather than hidden.
    /// </summary>
    private Border AiFilterCard(AiFilter filter)
    {
        // Identity, not equality, decides which card is open. A duplicate with equal fields stays
        // closed.
        bool open = ReferenceEquals(_openRow, filter);
        var body = new StackPanel();
        // An open card drops the fixed 300 width (NaN is auto), so the editor gets the full row.
        var card = new Border
        {
            Width = open ? double.NaN : 300,
            Margin = new Thickness(0, 0, 12, 12),
            Background = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.Background"),
            BorderBrush = (System.Windows.Media.Brush)ThemeResources.Res(this, open ? "Brush.Accent" : "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Child = body,
        };
        // These are read once when the card is built. The remove handler checks usage against
        // these lists, not against a fresh lookup.
        var buttons = AiFilterButtonsFor(filter.Id).ToList();
        var designs = DesignsLinkedTo(filter.Id).ToList();

        var header = new DockPanel();
        var thumb = new Image
        {
            Width = 44,
            Height = 44,
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Margin = new Thickness(0, 0, 10, 0),
            Visibility = Visibility.Collapsed,
        };
        TryShowImage(thumb, filter.SampleImage);
        // The thumbnail is only placed when TryShowImage made it visible; otherwise the header
        // holds text alone.
        if (thumb.Visibility == Visibility.Visible)
        {
            // Clipped, not just rounded: UniformToFill keeps the image's own aspect, so on corners
            // alone a portrait sample lands as a rounded rectangle hanging past the tile.
            var square = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(6),
                Child = thumb,
                Margin = new Thickness(0, 0, 10, 0),
            };
            var clip = Rounded.Clip(square, 6);
            // The 10 px gap moves to the wrapping square, so the thumb itself sits flush inside
            // the clip.
            thumb.Margin = new Thickness(0);
            DockPanel.SetDock(clip, Dock.Left);
            header.Children.Add(clip);
        }
        var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        name.Children.Add(new TextBlock
        {
            Text = filter.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (!filter.Enabled)
        {
            name.Children.Add(new TextBlock
            {
                Text = "off",
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.WarningText"),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        heading.Children.Add(name);
        if (!string.IsNullOrWhiteSpace(filter.Description))
        {
            heading.Children.Add(new TextBlock
            {
                Text = filter.Description,
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        header.Children.Add(heading);
        body.Children.Add(header);

        if (!open)
        {
            // Line breaks are flattened so the preview wraps as one paragraph. An empty or
            // whitespace-only prompt shows the placeholder instead.
            var preview = filter.Prompt.Replace('\r', ' ').Replace('\n', ' ').Trim();
            body.Children.Add(new TextBlock
            {
                Text = preview.Length == 0 ? "(no prompt yet)" : preview,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.TextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 54,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = preview,
            });

            var badges = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var design in designs)
            {
                badges.Children.Add(Badge("Design: " + design, "Badge.Accent", "Brush.AccentHover"));
            }
            foreach (var (_, hotspot) in buttons)
            {
                badges.Children.Add(Badge($"Button '{hotspot.Id}'", "Badge", "Brush.TextSecondary"));
            }
            // The warning badge appears only when the filter is on neither a design nor a button.
            if (designs.Count == 0 && buttons.Count == 0)
            {
                badges.Children.Add(Badge("On no button or design", "Badge.Warning", "Brush.Warning"));
            }
            body.Children.Add(badges);
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var edit = new Button { Content = open ? "Done" : "Edit", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        var duplicate = new Button { Content = "Duplicate", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        var remove = new Button { Content = "Remove", Style = (Style)ThemeResources.Res(this, "Button.Danger"), Padding = new Thickness(10, 4, 10, 4) };
        if (open)
        {
            edit.Style = (Style)ThemeResources.Res(this, "Button.Primary");
        }
        actions.Children.Add(edit);
        actions.Children.Add(duplicate);
        actions.Children.Add(remove);

        // A copy with a name and id of its own, placed right after the original and opened
        // for editing.
        duplicate.Click += (_, _) =>
        {
            var copy = filter.Clone();
            // The name is made unique first, and the id is then derived from that name and made
            // unique in turn.
            copy.Name = UniqueAiFilterName(filter.Name);
            copy.Id = UniqueAiFilterId(AiFilter.IdFrom(copy.Name));
            var at = _profile.AiFilters.IndexOf(filter);
            // If the original is no longer in the list, the copy goes at the end.
            _profile.AiFilters.Insert(at < 0 ? _profile.AiFilters.Count : at + 1, copy);
            _openRow = copy;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };

        // A filter still in use is not removed; the status says where it is used. Save is what
        // keeps a removal.
        remove.Click += (_, _) =>
        {
            // Each owner is named by its name, or by its id when the name is blank. It is listed
            // once however many of its buttons use the filter.
            var used = buttons.Select(x => string.IsNullOrWhiteSpace(x.Screen.Name) ? x.Screen.Id : x.Screen.Name).Distinct().ToList();
            if (used.Count > 0 || designs.Count > 0)
            {
                var where = new List<string>();
                if (used.Count > 0)
                {
                    where.Add("a button on '" + string.Join("', '", used) + "'");
                }
                if (designs.Count > 0)
                {
                    where.Add("the design '" + string.Join("', '", designs) + "'");
                }
                SetStatus($"'{filter.Name}' is used by {string.Join(" and ", where)}. Re-point those first, or turn the filter off instead.");
                return;
            }
            _profile.AiFilters.Remove(filter);
            if (ReferenceEquals(_openRow, filter))
            {
                _openRow = null;
            }
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
            SetStatus("AI filter removed. Press Save to keep it.");
        };

        if (!open)
        {
            edit.Click += (_, _) =>
            {
                _openRow = filter;
                RefreshCurrentCategory();
            };
            body.Children.Add(actions);
            return card;
        }

        // An open card keeps a snapshot of the filter taken when it opened, so Cancel can put
        // the filter's fields back as one record.
        if (!ReferenceEquals(_aiFilterEditing, filter) || _aiFilterBefore == null)
        {
            _aiFilterEditing = filter;
            _aiFilterBefore = filter.Clone();
        }
        var before = _aiFilterBefore;

        var editor = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        BuildAiFilterEditor(editor, filter);
        body.Children.Add(editor);

        var cancel = new Button { Content = "Cancel", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        cancel.Click += (_, _) =>
        {
            filter.Name = before.Name;
            filter.Prompt = before.Prompt;
            filter.Description = before.Description;
            filter.KeepFaces = before.KeepFaces;
            filter.GuestPromptFieldId = before.GuestPromptFieldId;
            filter.SampleImage = before.SampleImage;
            // This is a new list, so later edits to the filter's reference images do not reach
            // back into the snapshot, and the snapshot's list is never shared with the filter.
            filter.ReferenceImages = [.. before.ReferenceImages];
            filter.ModelOverride = before.ModelOverride;
            filter.Enabled = before.Enabled;
            _openRow = null;
            _aiFilterEditing = null;
            _aiFilterBefore = null;
            // Cancel reports an edit because it rewrites the filter's fields. Done raises no edit
            // event of its own.
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        // Done closes the card and keeps the edits; the snapshot is dropped with it.
        edit.Click += (_, _) =>
        {
            _openRow = null;
            _aiFilterEditing = null;
            _aiFilterBefore = null;
            RefreshCurrentCategory();
        };
        // Cancel goes between Done and Duplicate.
        actions.Children.Insert(1, cancel);

        actions.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(actions);
        return card;
    }

    /// <summary>The buttons whose steps pick this AI look, with the screen each is on.</summary>
    private IEnumerable<(Screen Screen, Hotspot Hotspot)> AiFilterButtonsFor(string id) =>
        _profile.Screens
            .SelectMany(s => s.Hotspots.Select(h => (Screen: s, Hotspot: h)))
            .Where(b => b.Hotspot.Actions.Any(a => a.Type == ActionType.SelectAiFilter
                                                   && string.Equals(a.Target, id, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The strip designs that apply this AI look to their photos, the default print included.</summary>
    private IEnumerable<string> DesignsLinkedTo(string id)
    {
        if (string.Equals(_profile.StripLayout.AiFilterId, id, StringComparison.OrdinalIgnoreCase)) yield return "Default print";
        foreach (var (name, layout) in _profile.StripDesigns)
            if (string.Equals(layout.AiFilterId, id, StringComparison.OrdinalIgnoreCase)) yield return name;
    }

    /// <summary>The name, or the name with the first free number after it: "Look", "Look 2", "Look 3".</summary>
    private string UniqueAiFilterName(string name)
    {
        var taken = _profile.AiFilters.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        int n = 2;
        while (taken.Contains($"{name} {n}")) n++;
        return $"{name} {n}";
    }

    /// <summary>The id, or the id with the first free number after it, so two looks never share one.</summary>
    private string UniqueAiFilterId(string id)
    {
        var taken = _profile.AiFilters.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(id)) return id;
        int n = 2;
        while (taken.Contains($"{id}-{n}")) n++;
        return $"{id}-{n}";
    }

    /// <summary>
    /// Shows a picture of the profile's on the image, or hides the image when there is none or
    /// it cannot be read.
    /// </summary>
    private void TryShowImage(Image image, string? path)
    {
        image.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(path)) return;
        var full = ProfileLoader.ResolveAsset(_profile, path);
        if (!File.Exists(full)) return;
        try
        {
            image.Source = LoadThumb(File.ReadAllBytes(full));
            image.Visibility = Visibility.Visible;
        }
        catch (Exception) { /* not a picture: it stays hidden */ }
    }

    /// <summary>A picture from its bytes, decoded small and frozen so any thread can draw it.</summary>
    private static System.Windows.Media.ImageSource LoadThumb(byte[] bytes)
    {
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 480;
        bitmap.StreamSource = new MemoryStream(bytes);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The open AI look's fields: its name and words, the guest's own words, the model, the
    /// sample and reference pictures, and a try on a photo of your own.
    /// </summary>
    private void BuildAiFilterEditor(StackPanel body, AiFilter filter)
    {
        var grid = AddGrid(body);
        AddTextField(grid, "Name", filter.Name, v => filter.Name = v.Trim(), "What the guest sees on the button and what the designs list.");
        AddTextField(grid, "Description", filter.Description, v => filter.Description = v.Trim(), "One short line under the name.");
        AddCheckField(grid, "On", filter.Enabled, v => filter.Enabled = v, "Off: buttons and designs that give it hand over the plain photo.");

        AddLabel(body, "Prompt", "What the service is asked to do with the photo. Tokens such as {name} are filled in from the guest's answers.");
        var onPrompt = Counted<string>(v => filter.Prompt = v);
        var prompt = new TextBox { Text = filter.Prompt, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90 };
        prompt.TextChanged += (_, _) => onPrompt(prompt.Text);
        Place(body, prompt, fullWidth: true);

        var more = AddGrid(body);
        AddCheckField(more, "Keep the guest's face recognizable", filter.KeepFaces, v => filter.KeepFaces = v, "Adds the keep-faces sentence from AI Setup to the prompt.");
        // The first option stands for no guest field and is stored as null.
        var fields = new List<string> { "(no guest words)" };
        fields.AddRange(_profile.Screens.Where(s => s.Form is not null).SelectMany(s => s.Form!.Fields).Select(f => f.Id).Distinct());
        AddComboField(more, "Guest's own words from", fields.ToArray(), filter.GuestPromptFieldId ?? fields[0],
            v => filter.GuestPromptFieldId = v == fields[0] ? null : v, "A form answer quoted into the prompt, so a guest can ask for their own look.");
        // The first option clears the override, so the look follows the model under AI Setup.
        var service = AiServices.Resolve(_profile.Ai);
        var models = new List<string> { "The model under AI Setup" };
        models.AddRange(service.Models.Select(m => m.Name + "  -  " + m.Cost));
        var chosen = service.Models.FirstOrDefault(m => string.Equals(m.Id, filter.ModelOverride, StringComparison.OrdinalIgnoreCase));
        AddComboField(more, "Model", models.ToArray(), chosen is null ? models[0] : chosen.Name + "  -  " + chosen.Cost,
            v => filter.ModelOverride = v == models[0] ? null : service.Models.FirstOrDefault(m => m.Name + "  -  " + m.Cost == v)?.Id ?? filter.ModelOverride,
            "A look can use a cheaper or better model than the rest of the booth.");

        AddLabel(body, "Sample", "A photo this look made, shown on its card.");
        var sampleThumb = new Image { Width = 96, Height = 64, Stretch = System.Windows.Media.Stretch.Uniform, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 8, 0) };
        TryShowImage(sampleThumb, filter.SampleImage);
        var chooseSample = new Button { Content = "Choose…", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        var clearSample = new Button { Content = "Clear", Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center };
        chooseSample.Click += (_, _) =>
        {
            var picked = MediaPicker.Pick(Window.GetWindow(this), _profile, _profileDirectory, "Choose a sample picture", "Images|*.png;*.jpg;*.jpeg;*.webp|All files|*.*");
            if (picked is null) return;
            try
            {
                filter.SampleImage = ProfileAssets.CopyInto(_profileDirectory, "assets", picked);
                TryShowImage(sampleThumb, filter.SampleImage);
                ProfileEdited?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex) { SetStatus("Could not copy the picture: " + ex.Message); }
        };
        clearSample.Click += (_, _) =>
        {
            filter.SampleImage = null;
            sampleThumb.Visibility = Visibility.Collapsed;
            ProfileEdited?.Invoke(this, EventArgs.Empty);
        };
        Place(body, new StackPanel { Orientation = Orientation.Horizontal, Children = { sampleThumb, chooseSample, clearSample } }, fullWidth: true);

        AddLabel(body, "Reference pictures (optional)", $"Sent along with the photo, up to {AiFilter.MaxReferences}. Say in the prompt what each one is for.");
        var refs = new WrapPanel();
        FillReferenceImages(filter, refs);
        Place(body, refs, fullWidth: true);

        // The try shows the chosen photo and what came back side by side.
        var tryButton = new Button { Content = "Try on a photo...", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var status = new TextBlock { Style = (Style)ThemeResources.Res(this, "Text.Hint"), TextWrapping = TextWrapping.Wrap };
        var before = new Image { Height = 160, Margin = new Thickness(0, 0, 8, 0) };
        var after = new Image { Height = 160 };
        var pair = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0), Children = { before, after } };
        tryButton.Click += (_, _) => TryFilter(filter, tryButton, pair, before, after, status);
        Place(body, tryButton, fullWidth: true);
        Place(body, status, fullWidth: true);
        Place(body, pair, fullWidth: true);
        AddHint(body, "A try is charged by the service as one photo.");
    }

    private void BuildFramingCard()
    {
        var framing = _profile.Framing;
        var card = AddCard("Framing", "Which part of the camera's view is the photo. The live view and the print both use this rectangle.");

        var editor = new CaptureFramingEditor(framing) { Height = 300, Margin = new Thickness(0, 6, 0, 0) };
        _framingEditor = editor;
        editor.FramingChanged += (_, _) =>
        {
            RestateFraming();
            // During a build, the readout is still restated, but no edit is reported.
            if (!_building)
            {
                ProfileEdited?.Invoke(this, EventArgs.Empty);
            }
        };
        var frame = new Border
        {
            BorderBrush = (System.Windows.Media.Brush)ThemeResources.Res(this, "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = editor,
        };
        card.Children.Add(frame);
        ShowFramingPicture();

        AddLabel(card, "Hold it to a shape", "Pin the rectangle to the print's slot so the photo is not cropped a second time when it prints.");
        var ratios = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
        foreach (var (label, ratio) in FramingRatios())
        {
            var choice = ratio;
            var chip = new Button
            {
                Content = label,
                Padding = new Thickness(11, 5, 11, 5),
                Margin = new Thickness(0, 0, 6, 6),
                Style = (Style)ThemeResources.Res(this, SameRatio(framing.LockRatio, choice) ? "Button.Primary" : "Button.Ghost"),
            };
            // Locking at a new shape also takes the rectangle to it at once, rather than leaving
            // the old shape until the next drag.
            chip.Click += (_, _) =>
            {
                framing.LockRatio = choice;
                // Free (null) only lifts the lock. The rectangle stays as it is.
                if (choice is { } snap)
                {
                    framing.ApplyRatio(snap, editor.FrameRatio);
                }
                ProfileEdited?.Invoke(this, EventArgs.Empty);
                RefreshCurrentCategory();
            };
            ratios.Children.Add(chip);
        }
        card.Children.Add(ratios);

        _framingReadout = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        card.Children.Add(_framingReadout);
        RestateFraming();

        var grid = AddGrid(card);
        AddCheckField(grid, "Apply it to the photo, not just the preview", framing.AppliesToCapture,
            v => { framing.AppliesToCapture = v; RestateFraming(); },
            "The photo and the printed strip are cut to the same rectangle the preview shows. Off: only the preview is cropped, so the guest sees one picture and gets another.");

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var all = new Button
        {
            Content = "Use the whole frame",
            Style = (Style)ThemeResources.Res(this, "Button.Ghost"),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0),
        };
        all.Click += (_, _) =>
        {
            // This replaces the object rather than resetting it. Only the lock and the
            // apply-to-photo choice carry over. The chips and check field built above still hold
            // the old object until the card is built again.
            _profile.Framing = new CaptureFraming { LockRatio = framing.LockRatio, AppliesToCapture = framing.AppliesToCapture };
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        actions.Children.Add(all);
        if (_liveCamera == null)
        {
            // Without a feed there is no room to set the rectangle against, so offer to connect one.
            var connect = new Button { Content = "Connect the camera to see the room", Padding = new Thickness(12, 5, 12, 5) };
            connect.Click += (_, _) => OpenLiveCamera(false);
            actions.Children.Add(connect);
        }
        card.Children.Add(actions);
    }

    /// <summary>What the chips offer: nothing, the print's slot, and common photo shapes.</summary>
    private (string Label, double? Ratio)[] FramingRatios()
    {
        var options = new List<(string, double?)> { ("Free", null) };
        if (SlotRatio() is { } slot)
        {
            // This is rounded to two places for the label only; 1.3333 shows as "1.33:1". The chip
            // keeps the full value.
            options.Add(($"The print's slot ({slot:0.##}:1)", slot));
        }
        options.AddRange([("3:2", 3.0 / 2), ("4:3", 4.0 / 3), ("1:1", 1.0), ("16:9", 16.0 / 9)]);
        return [.. options];
    }

    /// <summary>
    /// The shape of the first slot on the print, in inches. Keeping the rectangle to that shape
    /// keeps it from being cropped a second time when it is laid out.
    /// </summary>
    private double? SlotRatio()
    {
        var strip = _profile.StripLayout;
        if (!strip.Enabled || strip.Slots.Count == 0)
        {
            return null;
        }
        var slot = strip.Slots[0];
        // Slot sizes are multiplied by the strip's inches. For example, a 0.8 × 0.3 slot on a 2 ×
        // 6 in strip is 1.6 × 1.8 in, a ratio of 0.89. Only the first slot is considered.
        var w = slot.Width * strip.StripWidthInches;
        var h = slot.Height * strip.StripHeightInches;
        // A zero or negative side gives no ratio, so no slot chip is offered and nothing divides
        // by zero.
        return w > 0 && h > 0 ? w / h : null;
    }

    /// <summary>
    /// Ratios within 0.005 count as the same, so 1.333 matches 4/3. If the slot's shape is 1.5,
    /// both that chip and 3:2 show as chosen.
    /// </summary>
    private static bool SameRatio(double? a, double? b) =>
        (a == null && b == null) || (a != null && b != null && Math.Abs(a.Value - b.Value) < 0.005);

    /// <summary>What the rectangle keeps, read back in pixels and tied to the print it lands in.</summary>
    private void RestateFraming()
    {
        // The readout is null until the framing card has been built once.
        if (_framingReadout == null)
        {
            return;
        }
        var framing = _profile.Framing;
        // The readout is cleared and rebuilt on every change rather than updated in place.
        _framingReadout.Children.Clear();
        var (sw, sh) = CaptureFrameSize();
        var (_, _, w, h) = framing.PixelsIn(sw, sh);
        var keep = framing.IsWholeFrame ? "Keeping the whole frame." : "Keeping " + framing.Describe() + ".";
        // The preview-only note appears only when something is actually cropped.
        if (!framing.AppliesToCapture && !framing.IsWholeFrame)
        {
            keep += " Preview only. The photo is not cut.";
        }
        _framingReadout.Children.Add(new TextBlock
        {
            Text = keep,
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
        });
        // AreaKept is a fraction. For example, 0.5625 shows as 56%.
        _framingReadout.Children.Add(new TextBlock
        {
            Text = $"{w} × {h} px kept of {sw} × {sh}" + (framing.IsWholeFrame ? "" : $"  ·  {Math.Round(framing.AreaKept * 100)}% of the sensor"),
            Style = (Style)ThemeResources.Res(this, "Text.Mono"),
            Margin = new Thickness(0, 3, 0, 0),
        });
        // Resolution is read at the print, because that is what a kept rectangle that is too
        // small costs: below 300 dpi a photo reads soft on paper.
        if (SlotSize() is not { } slotSize)
        {
            return;
        }
        var (slotW, slotH) = slotSize;
        // The smaller of the two axes sets the figure, because the kept rectangle is stretched to
        // fill the slot. For example, 900 × 600 px kept for a 2 × 1.5 in slot gives min(450, 400)
        // = 400 dpi, which reads as close to the limit.
        var dpi = (int)Math.Round(Math.Min(w / slotW, h / slotH));
        string verdict;
        string brush;
        // There are three bands: 420 dpi and up is sharp, 300 to 419 is a warning, and under 300
        // is soft and gets the hint below.
        if (dpi >= 300)
        {
            verdict = dpi >= 420
                ? $"{dpi} dpi on the print: sharp"
                : $"{dpi} dpi on the print: close to the limit";
            brush = dpi >= 420 ? "Brush.Success" : "Brush.Warning";
        }
        else
        {
            verdict = $"{dpi} dpi on the print: soft";
            brush = "Brush.Danger";
        }
        _framingReadout.Children.Add(new TextBlock
        {
            Text = verdict + $"  ·  slot is {slotW:0.##} × {slotH:0.##} in",
            Foreground = ThemeResources.Ink(this, brush),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        if (dpi < 300)
        {
            _framingReadout.Children.Add(new TextBlock
            {
                Text = "Keep more of the frame, or choose a larger capture size above. Below 300 dpi a print looks blurred on paper even if it looks fine on screen.",
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
    }

    /// <summary>The shot's size in inches, which is the shape the rectangle is read against.</summary>
    private (double Width, double Height)? SlotSize()
    {
        var strip = _profile.StripLayout;
        if (!strip.Enabled || strip.Slots.Count == 0)
        {
            return null;
        }
        var slot = strip.Slots[0];
        var w = slot.Width * strip.StripWidthInches;
        var h = slot.Height * strip.StripHeightInches;
        // A zero or negative side gives null, which skips the dpi line and keeps the division
        // above from dividing by zero.
        return w > 0 && h > 0 ? (w, h) : null;
    }

    /// <summary>The size of what this profile's camera sends, which is the space the rectangle lives in.</summary>
    private (int Width, int Height) CaptureFrameSize()
    {
        var (w, h, _) = CameraSelection.FrameSize(_profile.Camera);
        return (w, h);
    }

    /// <summary>Seeds the card from the latest photo taken, which is a real frame of the same room.</summary>
    private void ShowFramingPicture()
    {
        // While a camera is connected, frames arrive live, so the stored photo is not loaded over
        // them.
        if (_framingEditor == null || _liveCamera != null)
        {
            // Live when the camera is connected (the frames arrive through OnFramingFrame); the
            // latest photo only stands in while there is no camera.
            return;
        }
        try
        {
            // Prefer this profile's latest photo, since it shows the same room, and fall back to
            // the latest photo of any profile.
            var item = CaptureLibrary.Enumerate(12).FirstOrDefault(i => i.IsPhoto && i.ProfileId == _profile.Id)
                ?? CaptureLibrary.Enumerate(12).FirstOrDefault(i => i.IsPhoto);
            if (item == null || !File.Exists(item.Path))
            {
                return;
            }
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file at EndInit, so the photo file is not held open
            // afterwards. Freeze makes the bitmap immutable and usable from any thread.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(item.Path);
            // Only the width is given, so the height is scaled to keep the photo's aspect.
            bitmap.DecodePixelWidth = 900;
            bitmap.EndInit();
            bitmap.Freeze();
            _framingEditor.SetPicture(bitmap);
        }
        catch (Exception)
        {
            // Without a picture the rectangle is set against an empty field, which still works.
        }
    }

    /// <summary>Every frame the camera sends while the editor is up, throttled and handed to the decoder.</summary>
    private void OnFramingFrame(object? sender, byte[] jpeg)
    {
        if (_framingEditor == null)
        {
            return;
        }
        var now = Environment.TickCount64;
        // TickCount64 counts milliseconds, so at most one frame in 125 ms passes, about 8 a
        // second. Frames arriving sooner are dropped, not queued.
        if (now - _lastFramingFrameTicks < 125)
        {
            return;
        }
        _lastFramingFrameTicks = now;
        _framingFrames?.Offer(jpeg, 900);
    }

    /// <summary>What the decoder hands back, landing as the room behind the crop.</summary>
    private void ShowFramingFrame(System.Windows.Media.Imaging.BitmapSource frame)
    {
        _framingEditor?.SetPicture(frame);
    }

    public event EventHandler<string>? ScreenFlowRequested;

    /// <summary>A screen's name, or its id when it has none.</summary>
    private static string ScreenTitle(Screen s)
    {
        if (!string.IsNullOrWhiteSpace(s.Name))
        {
            return s.Name;
        }
        return s.Id;
    }

    /// <summary>The screens that are neither preconfigured nor custom code.</summary>
    private List<Screen> KeyableScreens()
    {
        // Preconfigured screens and screens with custom code are left out.
        return _profile.Screens.Where(s => !s.PreConfigured && s.CustomCode == null).ToList();
    }
}
