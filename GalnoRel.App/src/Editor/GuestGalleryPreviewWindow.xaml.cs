using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

// WYSIWYG for the screen this whole phase is about. Just the name, the
// wallpaper and the strips that would actually be offered here, laid out the
// way they'd appear (newest, at this booth, in the reprint window). The way
// out is named and described, not wired: pressing it would throw the guest
// back to the start screen, and that's one press from the editor.
public partial class GuestGalleryPreviewWindow : Window
{
    private readonly Profile _profile;
    private readonly string _profileDirectory;
    private const int SampleSessions = 24;

    public GuestGalleryPreviewWindow(Profile profile, string profileDirectory)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profile = profile;
        _profileDirectory = profileDirectory;
        InitializeComponent();
        Studio.SnapshotHook.Attach(this);

        // Pinned at the origin and sized to the primary screen. Startup location is Manual, so
        // these values are kept.
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;

        Render();

        // Nothing in the window takes focus on its own. Without this the first
        // Escape a user presses does nothing.
        Loaded += (_, _) => { Activate(); Focus(); };
    }

    private void Render()
    {
        var g = _profile.GuestGallery;

        var ink = ColorPickerWindow.BrushFrom(g.TextColor, false) ?? Brushes.White;
        GalleryPanel.Background = ColorPickerWindow.BrushFrom(g.Background, true) ??
            new SolidColorBrush(Color.FromArgb(230, 11, 14, 20));

        TitleText.Foreground = ink;
        TitleText.Text = g.ScreenName;
        EmptyText.Foreground = ink;
        EmptyText.Text = g.EmptyMessage;

        ShowBackground(g.BackgroundImage);

        // Blank close text falls back to "Done".
        CloseWayOut.Content = string.IsNullOrWhiteSpace(g.CloseText) ? "Done" : g.CloseText;

        var sessions = ReadSessions(g.MaxSessions);
        // A configured height below 80, such as 40, is raised to 80.
        var tileHeight = Math.Max(80, g.TileHeight);

        Tiles.Children.Clear();
        if (sessions.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
        }
        else
        {
            EmptyText.Visibility = Visibility.Collapsed;
            foreach (var session in sessions)
                Tiles.Children.Add(BuildTile(session, tileHeight, ink));
        }

        SubHintText.Text = DescribeWhatIsShown(sessions.Count);
    }

    // Says what this preview is actually showing, because the file picker and a
    // photo taken ten minutes ago both used to come out looking like "nothing
    // capturable", and the two are nothing alike.
    private string DescribeWhatIsShown(int count)
    {
        var window = _profile.GuestGallery.CurrentEventOnly
            ? "at the booth it shows the running event's photos only"
            : "at the booth it shows everything within the reprint window";

        return count == 0
            ? "This booth has no finished sessions yet, so the gallery is showing its empty message · " + window
            : $"{count} of this booth's own strips, newest first · {window}";
    }

    // This booth's own archive, newest first, with anything with no strip on
    // disk left out, which on an old booth is most of it. The archive is tied
    // to the profile, not the booth rememberd, so this is this cabinet
    // showing its own guests' photos, onve event at a time when it's on.
    private IReadOnlyList<GalleryStrip> ReadSessions(int max)
    {
        try
        {
            // Clamps the requested count to 1 through 24: 0 or a negative asks for 1, and 100 asks
            // for 24. The strip filter runs after the count is taken, so fewer tiles than this can
            // appear.
            var count = Math.Clamp(max, 1, SampleSessions);

            // The event wasn't asked. A preview is of the profile, opened from
            // the editor, with no booth in sight, on any day including the day
            // a customer is standing in front of it, and today's sessions are
            // dated today.
            return SessionArchive.Enumerate(_profile.Id, count)
                                 .Where(s => s.StripPath is not null)
                                 .Select(s => new GalleryStrip(s.Code, s.WhenUtc, s.StripPath!, s.AnimationPath is not null))
                                 .ToList();
        }
        catch (Exception)
        {
            // Any failure reading the archive shows the empty message instead of stopping the
            // window from opening.
            return [];
        }
    }

    private void ShowBackground(string? relativePath)
    {
        // Cleared first, so a missing or unreadable wallpaper leaves black instead of an earlier
        // image.
        BackgroundImage.Source = null;
        if (string.IsNullOrWhiteSpace(relativePath)) return;

        try
        {
            // If the stored path is rooted, Path.Combine returns it unchanged and the profile
            // directory is ignored.
            var full = Path.Combine(_profileDirectory, relativePath);
            if (File.Exists(full))
                BackgroundImage.Source = LoadImage(full);
        }
        catch (Exception) { }
    }

    private FrameworkElement BuildTile(GalleryStrip session, double tileHeight, Brush text)
    {
        var image = new Image { Stretch = Stretch.Uniform, Height = tileHeight };
        // Decodes at twice the displayed height, for example a 120 tile decoded 240 pixels tall,
        // so a full page doesn't hold full-size strips. If loading fails, the tile stays with an
        // empty image and can still be clicked.
        try { image.Source = LoadImage(session.StripPath, (int)Math.Ceiling(tileHeight * 2)); }
        catch (Exception) { }

        FrameworkElement preview = image;
        if (session.Moving)
        {
            var mark = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 3),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                Child = new TextBlock { Text = "▶", Foreground = Brushes.White, FontSize = 15 }
            };
            // Sharing one grid cell puts the marker over the strip's bottom-right corner.
            preview = new Grid { Children = { image, mark } };
        }

        var caption = new TextBlock
        {
            Text = session.Code + "   " + session.WhenUtc.ToLocalTime().ToString("h:mm tt"),
            Foreground = text,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var card = new Button
        {
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Foreground = text,
            Margin = new Thickness(8),
            Padding = new Thickness(10),
            Cursor = Cursors.Hand,
            Content = new StackPanel { Children = { preview, caption } }
        };
        card.Click += (_, _) => OpenStrip(session);
        return card;
    }

    // Opens a strip the way the guest would, which is what makes this a
    // preview of the phase rather than of a picture: the photo, then the
    // actions offered under it with the ones left out on this booth shown, so
    // the presenter sees exactly what was turned on here.
    private void OpenStrip(GalleryStrip session)
    {
        // Cleared on failure so the previous strip isn't shown under this strip's caption.
        try { ViewerImage.Source = LoadImage(session.StripPath); }
        catch (Exception) { ViewerImage.Source = null; }

        ViewerCaption.Text = session.Code + "  ·  " +
                             session.WhenUtc.ToLocalTime().ToString("MMM d, h:mm tt");
        // Status and actions belong to one opened strip, so both are reset on every open.
        ViewerStatus.Visibility = Visibility.Collapsed;
        ViewerActions.Children.Clear();

        var actions = GalleryActions.All(_profile);
        foreach (var action in actions)
            ViewerActions.Children.Add(BuildAction(action));

        // All() is true on an empty list, so this covers both no actions and none offered. Count
        // picks which text is shown.
        if (actions.All(a => !a.Offered))
        {
            // Named, because a row of buttons silently doing nothing at a booth
            // is the one failure in this whole phase that looks like a bug
            // rather than a choice.
            ViewerActions.Children.Add(new TextBlock
            {
                Text = actions.Count == 0 ? "Nothing is turned on for an opened photo, so a guest can only close it again." :
                                            "None of these can be offered yet, so a guest can only close the photo again.",
                Foreground = new SolidColorBrush(Color.FromRgb(0xC7, 0xCC, 0xDA)),
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 700,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        ViewerOverlay.Visibility = Visibility.Visible;
    }

    private Button BuildAction(GalleryAction action)
    {
        var button = new Button
        {
            Content = action.Offered ? action.Label : action.Label + "  (left out)",
            Padding = new Thickness(24, 12, 24, 12),
            FontSize = 19,
            Margin = new Thickness(0, 0, 12, 8),
            IsEnabled = action.Offered,
            Opacity = action.Offered ? 1.0 : 0.55,
            ToolTip = action.Why ?? action.WouldDo
        };
        // WPF doesn't show tooltips on disabled controls by default. Without this, a left-out
        // action's reason couldn't be read.
        ToolTipService.SetShowOnDisabled(button, true);

        // Says what would happen, and doesn't do it. The actions are live at the
        // booth; the editor is a question being asked of somebody standing in
        // it, and answering that question by printing someone's photo is not
        // an answer to a question.
        button.Click += (_, _) =>
        {
            ViewerStatus.Text = action.WouldDo;
            ViewerStatus.Visibility = Visibility.Visible;
        };
        return button;
    }

    private static BitmapImage LoadImage(string path, int? decodeHeight = null)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file isn't held open after loading.
        // IgnoreImageCache makes a strip rewritten at the same path load again rather than come
        // from the cache.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        if (decodeHeight is > 0) image.DecodePixelHeight = decodeHeight.Value;
        // Uri needs an absolute path. A relative one throws here, and every caller catches that.
        image.UriSource = new Uri(path);
        image.EndInit();
        // Frozen, the bitmap can't change afterwards and can be shared across threads.
        image.Freeze();
        return image;
    }

    // Named and explained rather than wired: pressing it for real returns the
    // booth to the start screen, which from inside the editor is a thing the
    // editor let somebody change and not find out about until the next booth
    // reboot.
    private void WayOut_Click(object sender, RoutedEventArgs e)
    {
        // A missing target reads as the start screen. A screen with a blank name is shown by its
        // id.
        var target = _profile.FindScreen(_profile.GuestGallery.CloseScreenId);
        var where = target is null ? "the start screen" : $"'{(string.IsNullOrWhiteSpace(target.Name) ? target.Id : target.Name)}'";
        MessageBox.Show(this, $"At the booth this takes the guest to {where}.", "The way out");
    }

    private void ViewerClose_Click(object sender, RoutedEventArgs e) =>
        ViewerOverlay.Visibility = Visibility.Collapsed;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;

        // Escape backs out one level: first the opened strip, then the whole window.
        if (ViewerOverlay.Visibility == Visibility.Visible)
            ViewerOverlay.Visibility = Visibility.Collapsed;
        else
            Close();
    }

    private sealed record GalleryStrip(string Code, DateTime WhenUtc, string StripPath, bool Moving);
}
