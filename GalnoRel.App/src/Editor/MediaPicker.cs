using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// What every "Choose a picture" button opens: the profile's media library first, so a logo added
/// once is one click away on every page, and any file on this PC after it.
/// </summary>
internal static class MediaPicker
{
    /// <summary>
    /// The full path of the file chosen, or null when none was. Library files that the filter's
    /// first pattern would not take are left out; with none left, the file dialog opens at once.
    /// </summary>
    public static string? Pick(Window? owner, Profile profile, string? profileDirectory, string title, string filter)
    {
        var folder = profileDirectory ?? profile.SourceDirectory;
        var takes = Extensions(filter);
        var library = folder is null
            ? []
            : profile.Media
                .Select(item => (item.Name, Path: Path.Combine(folder, item.File)))
                .Where(m => File.Exists(m.Path) && (takes is null || takes.Contains(Path.GetExtension(m.Path))))
                .ToList();
        if (library.Count == 0)
        {
            return Browse(owner, title, filter);
        }

        string? chosen = null;
        var window = new Window
        {
            Title = title,
            Owner = owner,
            Width = 640,
            Height = 520,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var tiles = new WrapPanel { Margin = new Thickness(12) };
        foreach (var (name, path) in library)
        {
            var caption = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) };
            var tile = new Button
            {
                Content = new StackPanel { Width = 132, Children = { Thumb(path, 132, 96), caption } },
                Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 10, 10),
                ToolTip = path,
            };
            tile.Click += (_, _) =>
            {
                chosen = path;
                window.DialogResult = true;
            };
            tiles.Children.Add(tile);
        }

        var browse = new Button { Content = "Another file on this PC…", Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left };
        browse.Click += (_, _) =>
        {
            // A file chosen in the dialog closes the picker too; cancelling the dialog leaves the
            // library on show.
            chosen = Browse(window, title, filter);
            if (chosen is not null)
            {
                window.DialogResult = true;
            }
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90, Padding = new Thickness(10, 5, 10, 5) };
        var bottom = new DockPanel { Margin = new Thickness(12, 0, 12, 12) };
        DockPanel.SetDock(cancel, Dock.Right);
        bottom.Children.Add(cancel);
        bottom.Children.Add(browse);

        var head = new TextBlock { Text = "From this profile's media library", FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 12, 12, 0) };
        var layout = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(head);
        layout.Children.Add(bottom);
        layout.Children.Add(new ScrollViewer { Content = tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = layout;
        return window.ShowDialog() == true ? chosen : null;
    }

    /// <summary>
    /// A picture's thumbnail, decoded at twice its shown width. A video, or a file that will not
    /// open, shows its kind instead.
    /// </summary>
    public static FrameworkElement Thumb(string path, double width, double height)
    {
        var box = new Border { Width = width, Height = height, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(242, 244, 247)) };
        try
        {
            if (ScreenMedia.KindOf(path) != ScreenMediaKind.Video && File.Exists(path))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so no handle stays open on it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = (int)Math.Ceiling(width * 2);
                image.UriSource = new Uri(Path.GetFullPath(path));
                image.EndInit();
                image.Freeze();
                box.Child = new Image { Source = image, Stretch = Stretch.Uniform };
                return box;
            }
        }
        catch (Exception)
        {
            // Falls through to the kind below.
        }
        box.Child = new TextBlock
        {
            Text = Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return box;
    }

    private static string? Browse(Window? owner, string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        var picked = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        return picked == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The extensions of the filter's first pattern, ".png" and ".jpg" from "Images|*.png;*.jpg|All
    /// files|*.*"; null when that pattern takes any file.
    /// </summary>
    private static HashSet<string>? Extensions(string filter)
    {
        var parts = filter.Split('|');
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in (parts.Length > 1 ? parts[1] : parts[0]).Split(';'))
        {
            var extension = Path.GetExtension(pattern.Trim());
            if (extension is "" or ".*")
            {
                return null;
            }
            extensions.Add(extension);
        }
        return extensions;
    }
}
