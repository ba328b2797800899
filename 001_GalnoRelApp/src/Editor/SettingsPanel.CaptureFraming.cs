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
            var used = buttons.Select(x => string.IsNullOrWhiteSpace(x.Item1.Name) ? x.Item1.Id : x.Item1.Name).Distinct().ToList();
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
