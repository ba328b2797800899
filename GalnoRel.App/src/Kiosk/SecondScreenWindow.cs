using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using GalnoRel.App.Editor;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// What is shown on the room's own screen: a plain window, kept off the taskbar and from
/// taking focus, that draws what the booth's current screen is set to on that second screen.
///
/// It only ever CHOOSES what is visible; it draws nothing of its own, so it is only as good
/// as the editor's rendering.
/// </summary>
internal sealed class SecondScreenWindow : Window
{
    private readonly Profile _profile;
    private readonly Func<Screen, string, bool> _shows;

    private readonly Grid _root;
    private readonly Image _background;
    private readonly Image _gif;
    private readonly System.Windows.Controls.MediaElement _video;
    private readonly System.Windows.Controls.Canvas _layers;
    private readonly Image _live;
    private readonly System.Windows.Controls.Border _liveBox;
    private AnimatedGifPlayer? _gifPlayer;

    private Screen? _shown;
    private IReadOnlyDictionary<string, string> _tokens = new Dictionary<string, string>();

    /// <param name="bounds">The screen it covers, in WPF units, as the window places itself.</param>
    /// <param name="mirror">Whether the live view is mirrored horizontally.</param>
    public SecondScreenWindow(Profile profile, Rect bounds, bool mirror,
        Func<Screen, string, bool> shows)
    {
        _profile = profile;
        _shows = shows;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        Background = Brushes.Black;
        Title = "GalnoRel second screen";

        Left = bounds.X;
        Top = bounds.Y;
        Width = bounds.Width;
        Height = bounds.Height;

        _root = new Grid { Background = Brushes.Black, IsHitTestVisible = false };
        _background = new Image { Stretch = Stretch.Fill };
        _gif = new Image { Stretch = Stretch.Fill };
        // Manual, so it plays only when Draw calls Play. Muted, so a clip makes no sound in the
        // room.
        _video = new System.Windows.Controls.MediaElement
        {
            Stretch = Stretch.Fill,
            LoadedBehavior = System.Windows.Controls.MediaState.Manual,
            IsMuted = true,
        };
        _layers = new System.Windows.Controls.Canvas { ClipToBounds = true };
        _live = new Image { Stretch = Stretch.UniformToFill };
        // UniformToFill fills the region and overflows it; this border's clip keeps that overflow
        // inside the region.
        _liveBox = new System.Windows.Controls.Border { ClipToBounds = true };

        // A looping clip: start it again when it reaches the end, and give up on it (and
        // leave the screen's own backdrop behind it) when it cannot be played.
        _video.MediaEnded += (_, _) => { _video.Position = TimeSpan.Zero; _video.Play(); };
        _video.MediaFailed += (_, _) => _video.Visibility = Visibility.Collapsed;

        // Mirrored the way the kiosk shows it, so that what one sees on the room's screen is
        // what one sees on one's own: "left" means left.
        if (mirror)
        {
            _live.RenderTransformOrigin = new Point(0.5, 0.5);
            _live.RenderTransform = new System.Windows.Media.ScaleTransform(-1, 1);
        }

        _liveBox.Child = _live;

        // Later children draw over earlier ones: the still image, then the GIF, then the clip, and
        // the layers above all three.
        _root.Children.Add(_background);
        _root.Children.Add(_gif);
        _root.Children.Add(_video);
        _root.Children.Add(_layers);
        Content = _root;

        // Draw may run before the canvas has a size, and then Layout places nothing. This lays
        // everything out once the canvas has a size, and again each time it is resized.
        _layers.SizeChanged += (_, _) => Layout();

        // Not an activated window, so that putting it up does not steal the keyboard from the
        // kiosk, and off the taskbar and Alt+Tab.
        SourceInitialized += (_, _) =>
        {
            // The handle exists from SourceInitialized on, before the window is first shown, so
            // these styles are in place before it could be activated.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GwlExStyle,
                GetWindowLong(handle, GwlExStyle) | WsExNoActivate | WsExToolWindow);
        };

        // Stops any clip or GIF and drops the layers once the window is gone.
        Closed += (_, _) => Clear();
    }

    /// <summary>Whether the screen being drawn shows the live view, and so needs frames fed in.</summary>
    public bool WantsLiveView { get; private set; }

    /// <summary>
    /// Shows a screen, drawn the way the booth draws it. Showing the screen already shown
    /// only refreshes its texts.
    /// </summary>
    public void ShowScreen(Screen screen, IReadOnlyDictionary<string, string> tokens)
    {
        _tokens = tokens;

        // Only the same instance counts as already shown; an equal copy is rebuilt. A null screen
        // while nothing is shown also lands here and only records the tokens.
        if (ReferenceEquals(screen, _shown))
        {
            RefreshTexts(tokens);
            return;
        }

        // Clear resets _shown, so it must run before _shown is set.
        Clear();
        _shown = screen;
        if (screen is null)
            return;

        // A screen that fails to draw is logged, not thrown. Whatever was added before the fault
        // stays up, and _shown still holds the screen, so showing it again only refreshes its
        // texts.
        try
        {
            Draw(screen);
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, $"Drawing second screen '{screen.Id}'");
        }
    }

    /// <summary>
    /// Refreshes the text of what is already there, without rebuilding it: the booth changes
    /// its text constantly (the timer, the preview name), and a second screen that flickered on
    /// each change would be worse than none.
    /// </summary>
    public void RefreshTexts(IReadOnlyDictionary<string, string> tokens)
    {
        _tokens = tokens;
        foreach (Grid holder in _layers.Children.OfType<Grid>())
        {
            // Matches only the holders Draw builds: the ScreenText as Tag and its TextBlock as
            // first child. Anything else is left as it is.
            if (holder.Tag is ScreenText text && holder.Children.Count > 0
                && holder.Children[0] is TextBlock block)
                block.SetStyled(text.Text, tokens);
        }
    }

    /// <summary>Shows a live-view frame, when this screen is showing the live view.</summary>
    public void ShowFrame(BitmapSource frame)
    {
        // Frames are dropped while the screen has no live view, and a frame handed in twice is not
        // set again.
        if (!WantsLiveView || ReferenceEquals(_live.Source, frame))
            return;
        _live.Source = frame;
    }

    private void Draw(Screen screen)
    {
        // The backdrop: a clip, a GIF or a still image, by the kind of file.
        if (!string.IsNullOrWhiteSpace(screen.BackgroundImage))
        {
            // A backdrop whose file is missing leaves the window's black showing.
            string path = ProfileLoader.ResolveAsset(_profile, screen.BackgroundImage);
            if (File.Exists(path))
                switch (ScreenMedia.KindOf(screen.BackgroundImage))
                {
                    case ScreenMediaKind.Video:
                        _video.Source = new Uri(path);
                        _video.Visibility = Visibility.Visible;
                        _video.Play();
                        break;
                    case ScreenMediaKind.AnimatedGif:
                        // One player for the window's life, reused by every screen that has a GIF
                        // backdrop.
                        _gifPlayer ??= new AnimatedGifPlayer(_gif);
                        _gif.Visibility = Visibility.Visible;
                        _gifPlayer.Play(path);
                        break;
                    default:
                        _background.Source = Load(path);
                        _background.Visibility = Visibility.Visible;
                        break;
                }
        }

        // What stays in front of it, in the screen's layer order; what is not in that order
        // goes above it, in the order it comes.
        int z = 0;
        var order = ScreenLayers.OrderedKeys(screen)
            .Select((key, i) => (key, i)).ToDictionary(p => p.key, p => p.i);
        // Ranked keys get their rank, from 0 upward. Each unranked key gets the next of 1001, 1002
        // and so on, in the order asked for. That keeps it above every ranked key while there are
        // no more than a thousand of those.
        int ZFor(string key) => order.TryGetValue(key, out int rank) ? rank : ++z + 1000;

        // The live view first, when this screen shows it, so the things on the other screen
        // sit in the same places relative to it as they do on the booth.
        WantsLiveView = screen.ShowLiveView && _profile.LiveView.Enabled
            && _shows(screen, "live");
        if (WantsLiveView)
        {
            // Layout takes a LayoutRegion tag as this box's region. With none set on the screen,
            // the box covers the whole screen.
            _liveBox.Tag = screen.LiveViewRegion ?? LayoutRegion.Full();
            System.Windows.Controls.Panel.SetZIndex(_liveBox, ZFor("live"));
            _layers.Children.Add(_liveBox);
        }

        // Hidden assets, assets with no path, assets the predicate turns down and assets whose
        // file is missing are all left out without a word.
        foreach (ScreenAsset asset in screen.Assets.Where(a =>
            !a.Hidden && !string.IsNullOrWhiteSpace(a.Path)
            && _shows(screen, "asset:" + a.Id)))
        {
            string path = ProfileLoader.ResolveAsset(_profile, asset.Path);
            if (!File.Exists(path))
                continue;
            var img = new Image
            {
                Source = Load(path),
                Stretch = Stretch.Uniform,
                Tag = asset,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.RotateTransform(asset.Rotation),
            };
            System.Windows.Controls.Panel.SetZIndex(img, ZFor("asset:" + asset.Id));
            _layers.Children.Add(img);
        }

        foreach (ScreenText text in screen.Texts.Where(t =>
            !t.Hidden && _shows(screen, "text:" + t.Id)))
        {
            var block = new TextBlock
            {
                FontFamily = AppFonts.Resolve(_profile, text.FontFamily),
                FontWeight = text.Bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = ColorPickerWindow.BrushFrom(text.Color, allowAlpha: false) ?? Brushes.White,
                TextAlignment = text.Align switch
                {
                    Core.Models.TextAlign.Left => TextAlignment.Left,
                    Core.Models.TextAlign.Right => TextAlignment.Right,
                    _ => TextAlignment.Center,
                },
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            block.SetStyled(text.Text, _tokens);

            var holder = new Grid
            {
                Tag = text,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.RotateTransform(text.Rotation),
            };
            holder.Children.Add(block);
            // Unranked texts add 500 more. With one unranked asset (1001) and then one unranked
            // text, the text gets 1502 and stays above the asset.
            System.Windows.Controls.Panel.SetZIndex(holder,
                ZFor("text:" + text.Id) + (order.ContainsKey("text:" + text.Id) ? 0 : 500));
            _layers.Children.Add(holder);
        }

        Layout();
    }

    /// <summary>
    /// Sizes what is on the layers from their regions, so that it scales with the second
    /// screen exactly as it does with the booth's own.
    /// </summary>
    private void Layout()
    {
        double w = _layers.ActualWidth;
        double h = _layers.ActualHeight;
        if (w <= 0 || h <= 0)
            return;

        foreach (FrameworkElement child in _layers.Children)
        {
            // A child whose Tag gives no region keeps its place and size unchanged.
            LayoutRegion? region = child.Tag switch
            {
                ScreenAsset a => a.Region,
                ScreenText t => t.Region,
                LayoutRegion r => r,
                _ => null,
            };
            if (region is null)
                continue;

            // Regions are fractions of the canvas: an X of 0.25 on a 1920-wide screen puts the
            // left edge at 480.
            System.Windows.Controls.Canvas.SetLeft(child, region.X * w);
            System.Windows.Controls.Canvas.SetTop(child, region.Y * h);
            child.Width = region.Width * w;
            child.Height = region.Height * h;

            // Text is sized by its height, as it is on the booth.
            if (child.Tag is ScreenText text && child is Grid holder
                && holder.Children.Count > 0 && holder.Children[0] is TextBlock block)
                block.FontSize = Math.Max(4, text.FontSize * h);
        }
    }

    private void Clear()
    {
        _gifPlayer?.Stop();
        _gif.Visibility = Visibility.Collapsed;
        _video.Stop();
        _video.Source = null;
        _video.Visibility = Visibility.Collapsed;
        _background.Source = null;
        _background.Visibility = Visibility.Collapsed;
        _layers.Children.Clear();
        // Drops the last frame, so the next screen with a live view does not open on the previous
        // screen's picture.
        _live.Source = null;
        // No frames are taken again until a screen that wants them is drawn.
        WantsLiveView = false;
        _shown = null;
    }

    private static BitmapImage Load(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        // Freezing makes the bitmap unchangeable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    protected override void OnClosed(EventArgs e)
    {
        _gifPlayer?.Dispose();
        base.OnClosed(e);
    }

    // -- Where to put it ------------------------------------------------------

    /// <summary>
    /// Where the room's screen is, on this PC: the monitor that preference names, in WPF
    /// units, or <c>null</c> when there is no second one to put it on. It is never the one
    /// the booth is on, so the booth is not drawn over.
    /// When <c>null</c>, the reason is given, so that the settings window can say it.
    /// </summary>
    public static Rect? BoundsOnThisPc(out string why)
    {
        EditorPreferences prefs = EditorPreferences.Load();
        var monitors = BoothMonitors.All();

        // Device names match regardless of case. A blank preference gives the first reason below,
        // and a name that no monitor has gives the second.
        BoothMonitors.Monitor? chosen = monitors.FirstOrDefault(m =>
            string.Equals(m.DeviceName, prefs.SecondScreenMonitor, StringComparison.OrdinalIgnoreCase));
        if (chosen is null)
        {
            why = string.IsNullOrWhiteSpace(prefs.SecondScreenMonitor)
                ? "no monitor is chosen for it on this PC"
                : "its monitor is not plugged in";
            return null;
        }

        // The booth's monitor is the one its preference names, or else the primary.
        BoothMonitors.Monitor? booth = monitors.FirstOrDefault(m =>
                string.Equals(m.DeviceName, prefs.BoothMonitor, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(m => m.Primary);
        // When neither is found, nothing rules the chosen monitor out.
        if (booth is not null && booth.DeviceName == chosen.DeviceName)
        {
            why = "it is set to the same monitor as the booth";
            return null;
        }

        // Set on every path, as an out parameter must be; empty when a place is found.
        why = "";

        // Its own monitor's bounds, not the kiosk window's: the booth may be on yet a third
        // one, and drawing over it is the thing not to do.
        return BoothMonitors.BoundsFor(chosen.DeviceName)
            ?? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
    }

    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
