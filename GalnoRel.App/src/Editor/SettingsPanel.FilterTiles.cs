/*
 * Builds parts of a settings panel: a card listing AI filters, and tiles for photo filters that
 * show a filtered preview, an on/off toggle and which buttons use each filter. Everything reads
 * and edits the shared `_profile`. Each edit raises `ProfileEdited` and then calls
 * `RefreshCurrentCategory`. Previews come from one sample image held in `_filterSample`, so
 * `LoadFilterSample` must run before tiles are built; otherwise `RenderFilterSample` returns early
 * and the previews stay black. Filtering runs on a worker task, and the result is set back on the
 * calling synchronization context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using GalnoRel.App.Studio;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

public partial class SettingsPanel : UserControl, IComponentConnector
{
    /// <summary>
    /// Builds the AI filters card in three parts: a header row with an add button and a readiness
    /// line, then either a hint (no filters) or a wrap panel with one `AiFilterCard` per filter,
    /// followed by a closing hint.
    /// </summary>
    private void BuildAiFilters()
    {
        var card = AddCard("AI filters",
            "A look from a prompt you write. A guest picks one with a \"Pick an AI filter\" button, or gets it with a linked strip design. Originals are always kept.");

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var add = new Button { Content = "Add AI filter", Padding = new Thickness(12, 5, 12, 5) };
        add.Click += (_, _) =>
        {
            // The name passes through `UniqueAiFilterName`, and the id is derived from that name
            // by `AiFilter.IdFrom` and then passed through `UniqueAiFilterId`.
            var name = UniqueAiFilterName("New look");
            var created = new AiFilter
            {
                Id = UniqueAiFilterId(AiFilter.IdFrom(name)),
                Name = name,
                Prompt = "Turn this photo into a painted portrait in a bold, colorful style. " +
                         "Keep the clothing and the setting; change the medium.",
                Description = ""
            };
            _profile.AiFilters.Add(created);
            // Stores the new filter in `_openRow` before the refresh.
            _openRow = created;
            ProfileEdited?.Invoke(this, System.EventArgs.Empty);
            RefreshCurrentCategory();
        };
        // The button is docked right and added first; a `DockPanel` fills the rest with its last
        // child by default, so the status text added next takes the remaining width.
        DockPanel.SetDock(add, Dock.Right);
        top.Children.Add(add);

        // The checks run in order: the enabled flag, then the connection, and only when both pass
        // is `AiServices.Resolve` called to get the service name.
        var (readyText, readyRoleKey) = !_profile.Ai.Enabled
            ? ("AI is off · turn on \"Transform photos with AI\" under AI Setup", "Brush.Warning")
            : !_profile.Ai.HasConnection
                ? ("AI is on but has no key · add it under AI Setup", "Brush.Warning")
                : ("AI is on · " + AiServices.Resolve(_profile.Ai).Name, "Brush.Success");
        top.Children.Add(new TextBlock
        {
            Text = readyText,
            FontSize = 12,
            Foreground = ThemeResources.Ink(this, readyRoleKey),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        card.Children.Add(top);

        // With no filters, only the hint is added and the method returns, so neither the wrap
        // panel nor the closing hint appears.
        if (_profile.AiFilters.Count == 0)
        {
            AddHint(card, "No AI filters yet. Add one and try it on a picture before the event.");
            return;
        }

        var panel = new WrapPanel { Margin = new Thickness(0, 0, -12, 0) };
        // Iterates a copy, so a change to `_profile.AiFilters` while cards are built cannot break
        // the enumeration.
        foreach (var filter in _profile.AiFilters.ToList())
            panel.Children.Add(AiFilterCard(filter));
        card.Children.Add(panel);
        AddHint(card, "Write what the photo should become, try it on a picture, then link it to a button or a design.");
    }

    /// <summary>
    /// Builds one filter tile. The filter counts as on when its id is a key in `_profile.Filters`.
    /// `usedOn` collects every button whose hotspot has a `SelectFilter` action aimed at this id.
    /// Each entry is labelled by screen name, or by screen id when the name is blank.
    /// </summary>
    private Border FilterTile(PhotoFilter filter, List<(Screen Screen, Hotspot Hotspot)> buttons, Action edit = null)
    {
        var id = filter.Id;
        var enabled = _profile.Filters.ContainsKey(id);
        // The match ignores case, so an action target of "Sepia" counts for id "sepia".
        var usedOn = buttons
            .Where(b => b.Hotspot.Actions.Any(a => a.Type == ActionType.SelectFilter
                                                   && string.Equals(a.Target, id, StringComparison.OrdinalIgnoreCase)))
            .Select(b => (Screen: string.IsNullOrWhiteSpace(b.Screen.Name) ? b.Screen.Id : b.Screen.Name,
                Button: b.Hotspot.Id))
            .ToList();
        // For an original filter, the checkbox is shown checked and disabled, and its handlers do
        // nothing.
        var always = Profile.IsOriginalFilter(id);

        var stack = new StackPanel();

        var sample = new Image { Stretch = Stretch.UniformToFill, Height = 118 };
        var preview = new Border
        {
            Background = Brushes.Black,
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            Height = 118,
            Child = sample,
            Opacity = enabled || always ? 1 : 0.55
        };
        Rounded.SetRadius(preview, new CornerRadius(7, 7, 0, 0));
        stack.Children.Add(preview);
        // Rendering finishes later on a worker task, so the tile is returned before its picture
        // arrives.
        RenderFilterSample(sample, id);

        var info = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };

        var titleRow = new DockPanel();
        var toggle = new CheckBox
        {
            IsChecked = enabled || always,
            IsEnabled = !always,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        toggle.ToolTip = always ? "The untreated photo is always available."
            : enabled ? "On. A button can offer it" : "Off";
        toggle.Checked += (_, _) =>
        {
            if (_building || always) return;
            // `_profile.Filters` maps id to display name, so turning a filter on stores its
            // current name.
            _profile.Filters[id] = filter.Name;
            ProfileEdited?.Invoke(this, System.EventArgs.Empty);
            RefreshCurrentCategory();
        };
        toggle.Unchecked += (_, _) =>
        {
            if (_building || always) return;
            // Turning off a filter that a button still uses is refused: the status lists each
            // screen once, and the refresh is called with the profile entry left in place.
            if (usedOn.Count > 0)
            {
                SetStatus($"'{filter.Name}' is used by a button on '{string.Join("', '", usedOn.Select(u => u.Screen).Distinct())}'. Re-point that button under Screens first.");
                RefreshCurrentCategory();
                return;
            }
            // Removing the key is the whole "off" state; `enabled` is derived only from its
            // presence.
            _profile.Filters.Remove(id);
            ProfileEdited?.Invoke(this, System.EventArgs.Empty);
            RefreshCurrentCategory();
        };
        DockPanel.SetDock(toggle, Dock.Right);
        titleRow.Children.Add(toggle);
        titleRow.Children.Add(new TextBlock
        {
            Text = filter.Name,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 13,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        info.Children.Add(titleRow);

        var state = new TextBlock { FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        // Three cases set the line. With one use it names the button; with several it counts them
        // and lists the distinct screens, so three buttons on "Intro" and "Main" give "3 buttons
        // on Intro, Main". With none, it shows a warning when the filter is on and not original.
        if (usedOn.Count > 0)
        {
            state.Text = usedOn.Count == 1
                ? $"Button '{usedOn[0].Button}' on {usedOn[0].Screen}"
                : $"{usedOn.Count} buttons on {string.Join(", ", usedOn.Select(u => u.Screen).Distinct())}";
            state.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted");
            state.ToolTip = string.Join("\n", usedOn.Select(u => $"'{u.Button}' on {u.Screen}"));
        }
        else if (enabled && !always)
        {
            state.Text = "On, but on no button";
            state.Foreground = (Brush)ThemeResources.Res(this, "Brush.WarningText");
            state.ToolTip = "Guests cannot pick it until a button points at it.";
        }
        else
        {
            state.Text = always ? "Always available" : "Off";
            state.Foreground = (Brush)ThemeResources.Res(this, "Brush.TextMuted");
        }
        info.Children.Add(state);

        if (edit != null)
        {
            var editButton = new Button { Content = "Edit", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            editButton.Click += (_, _) => edit();
            info.Children.Add(editButton);
        }

        stack.Children.Add(info);

        // The border uses the warning brush in the same case as the warning line: on, unused and
        // not original.
        return new Border
        {
            Width = 196,
            Margin = new Thickness(0, 0, 12, 12),
            Background = (Brush)ThemeResources.Res(this, "Brush.Background"),
            BorderBrush = (Brush)ThemeResources.Res(this, enabled && usedOn.Count == 0 && !always ? "Brush.Warning" : "Brush.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = stack,
            ToolTip = filter.Description
        };
    }

    /// <summary>
    /// Fills `_filterSample` with JPEG bytes. It uses the newest session photo of the profile when
    /// one exists and loads; otherwise it draws the scene from `StandInScene`.
    /// `_filterSampleIsReal` is true only when the photo path succeeded.
    /// </summary>
    private void LoadFilterSample()
    {
        _filterSample = null;
        _filterSampleIsReal = false;
        try
        {
            var newest = CaptureLibrary.LatestSessionPhotos(_profile.Id, 1).FirstOrDefault();
            if (newest != null && File.Exists(newest))
            {
                var real = new System.Windows.Media.Imaging.BitmapImage();
                real.BeginInit();
                // `OnLoad` decodes the whole file during `EndInit`, so the file is not held open
                // afterwards.
                real.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                real.UriSource = new Uri(newest);
                // Decoding at width 320 matches the 320-unit width of the drawn scene at scale 1;
                // the height follows the photo's aspect ratio.
                real.DecodePixelWidth = 320;
                real.EndInit();
                _filterSample = EncodeJpeg(real);
                _filterSampleIsReal = true;
                return;
            }
        }
        catch
        {
            // no real photo; use the stand-in below
        }
        _filterSample = StandInScene();
    }

    /// <summary>
    /// The shape of a photo without having one: flat areas so every tone
    /// responds, a high edge and contrast pair so grain is visible, and a strong
    /// hue each so a black and white look shows the channel mix.
    /// </summary>
    internal static byte[] StandInScene(double scale = 1)
    {
        // Shapes are drawn in a 320 by 210 space, and the pushed transform scales all of them by
        // `scale`.
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new System.Windows.Media.ScaleTransform(scale, scale));
            dc.DrawRectangle(new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(111, 177, 232), System.Windows.Media.Color.FromRgb(217, 232, 246), 90),
                null, new System.Windows.Rect(0, 0, 320, 210));
            dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(246, 201, 74)),
                null, new System.Windows.Point(262, 44), 26, 26);
            // This ellipse is centred at y 260 with radius 110, so its top is at y 150 and only
            // its upper arc falls inside the 210-high area.
            dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(94, 158, 79)),
                null, new System.Windows.Point(160, 260), 260, 110);
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(194, 59, 78)),
                null, new System.Windows.Rect(112, 150, 96, 70));
            dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 184, 152)),
                null, new System.Windows.Point(160, 108), 38, 44);
            dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 50, 40)),
                null, new System.Windows.Point(160, 74), 40, 22);
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 244, 240)),
                null, new System.Windows.Rect(20, 172, 60, 38));
        }
        // The bitmap size is cast to int, which truncates: scale 1.5 gives 480 by 315, and scale
        // 0.33 gives 105 by 69.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(320 * scale), (int)(210 * scale), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return EncodeJpeg(bitmap);
    }

    /// <summary>
    /// Encodes a single frame at quality 88 and returns the bytes of the whole stream.
    /// </summary>
    internal static byte[] EncodeJpeg(System.Windows.Media.Imaging.BitmapSource source)
    {
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Shows `filterId` applied to the sample image in `target`. The sample and a copy of
    /// `CustomFilters` are captured on the calling thread, so the worker never reads the profile
    /// list.
    /// </summary>
    private void RenderFilterSample(Image target, string filterId)
    {
        var source = _filterSample;
        // Without a sample there is nothing to filter, and the preview keeps its black background.
        if (source == null) return;
        var custom = _profile.CustomFilters.ToList();
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var filtered = PhotoFilters.Apply(source, filterId, custom);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(filtered);
                image.EndInit();
                // Freezing lets an image created on the worker thread be assigned on the UI
                // thread.
                image.Freeze();
                return image;
            }
            catch
            {
                // Any failure in filtering or decoding yields null, which leaves the target's
                // current image unchanged.
                return null;
            }
        }).ContinueWith(t =>
        {
            // The continuation runs on the synchronization context current when this method was
            // called, where `target` can be set.
            if (t.Result != null)
                target.Source = t.Result;
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }
}
