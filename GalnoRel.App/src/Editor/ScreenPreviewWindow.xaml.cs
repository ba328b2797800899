using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Editor;

/// <summary>
/// What a finished design looks like on the shop's own TV, with its
/// buttons working, before anyone would see it at an event.
///
/// Nothing here is saved: it builds a copy of the layout for this
/// window and throws it away. Pressing a button shows, in plain words,
/// what the booth would do, rather than pretending to do it, because
/// asking for a print here would print from a screen the printer
/// driver is not even pointed at.
///
/// The live camera picture is the real thing. That is the point of it:
/// "does the camera image land where I think it does" is the question
/// the layout editor alone cannot answer.
/// </summary>
public partial class ScreenPreviewWindow : Window
{
    private readonly Profile _profile;
    private readonly Screen _screen;
    private readonly string _profileDirectory;
    private ICameraProvider? _camera;
    private Image? _liveImage;
    private LiveFilterPreview? _liveFilter;

    private long _lastFrameTicks;
    private DispatcherTimer? _toastTimer;
    private bool _closed;

    public ScreenPreviewWindow(Profile profile, Screen screen, string profileDirectory)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);
        _profile = profile;
        _screen = screen;
        _profileDirectory = profileDirectory;

        InitializeComponent();

        // Cover the monitor the booth is set to run on, and not this
        // one: the right area for that monitor's type.
        Left = 0;
        Top = 0;
        // When the chosen monitor is not found, the primary screen is covered instead.
        Rect area = BoothMonitors.BoundsFor(EditorPreferences.Load().BoothMonitor)
                    ?? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        Left = area.X;
        Top = area.Y;
        Width = area.Width;
        Height = area.Height;

        // At the size the panel really is, inside the same monitor:
        // the part this window covered should not stick out past it.
        PanelSizeView.Apply(this, RootGrid, profile.Display, EditorPreferences.Load().ShowAtPanelSize);

        // Set before the design loads, so a problem found there, or a missing overlay, replaces
        // this line with its own message.
        SubHintText.Text = $"{screen.Name} ({screen.Id}). Buttons work here. Nothing is saved.";

        ShowDesign(screen, profileDirectory);
        ShowRegions(screen);
        ShowOverlay(screen.DefaultOverlayId);
        ShowHotspots(screen);

        // With no window chrome the window has to be given focus for Esc to reach Window_KeyDown.
        Loaded += (_, _) => { Activate(); Focus(); };
        // _closed is set first so a camera connect still in flight disposes its own provider. The
        // timers are stopped so they do not tick into a closed window, and clearing the video
        // source lets go of the file.
        Closed += (_, _) =>
        {
            _closed = true;
            _frameWatch?.Stop();
            _toastTimer?.Stop();
            CloseCamera();
            _designGif?.Dispose();
            _overlayGif?.Dispose();
            BackgroundVideo.Stop();
            BackgroundVideo.Source = null;
        };
    }

    // --- the design ----------------------------------------------------

    private void ShowDesign(Screen screen, string profileDirectory)
    {
        if (string.IsNullOrWhiteSpace(screen.BackgroundImage))
        {
            SubHintText.Text = "This screen has no design. A guest would see black.";
            return;
        }

        string path = Path.Combine(profileDirectory, screen.BackgroundImage);
        if (!File.Exists(path))
        {
            SubHintText.Text = "The design is missing: " + screen.BackgroundImage;
            return;
        }

        // Same decision the booth makes: a design the camera is
        // meant to sit behind goes on top of it instead.
        bool overTheCamera = screen.ShowLiveView && screen.DesignAboveLiveView;

        try
        {
            switch (screen.BackgroundKind)
            {
                case ScreenMediaKind.Video:
                    BackgroundVideo.Source = new Uri(path, UriKind.Absolute);
                    BackgroundVideo.Visibility = Visibility.Visible;
                    BackgroundVideo.Play();
                    break;
                case ScreenMediaKind.AnimatedGif:
                    // One player for the design, reused if this runs again.
                    _designGif ??= new AnimatedGifPlayer(BackgroundGifImage);
                    BackgroundGifImage.Visibility = Visibility.Visible;
                    _designGif.Play(path);
                    break;
                default:
                    BitmapImage still = LoadStill(path);
                    if (overTheCamera)
                    {
                        DesignOverlayImage.Source = still;
                        DesignOverlayImage.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BackgroundImage.Source = still;
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Replaces the screen-name line, so the problem is the first thing read.
            SubHintText.Text = "That design could not be opened: " + ex.Message;
        }
    }

    // --- things pinned over the design ---------------------------------
    // The live view, each strip of the photos, and the photos already
    // taken: the same regions the booth fills in, so the layout this
    // window is checking is the layout it will actually use.

    /// A still image, read once and without holding the file open.
    private static BitmapImage LoadStill(string path)
    {
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;   // the file is not held open
        // Reads the file afresh even if the same path was loaded before, so a design just changed
        // on disk shows as it is now.
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void ShowRegions(Screen screen)
    {
        if (screen.ShowLiveView)
        {
            AddLiveView(screen.LiveViewRegion);
            // Not awaited. A failed connect is turned into a message inside the method. It runs
            // after AddLiveView because it writes into the waiting box and starts the timer that
            // AddLiveView creates.
            OpenCameraAsync();
        }

        // Each tells the guest what the picture is asking of them,
        // the way the booth words it.
        if (screen.ShowStripPreview)
        {
            // Used while the strip has no placement of its own.
            AddRegion(screen.StripPreviewRegion ?? ScreenElements.UnplacedStripRegion(),
                "Photo strip", "The strip the guest has just made");
        }
        if (screen.ShowAnimationPreview)
        {
            AddRegion(screen.AnimationPreviewRegion ?? ScreenElements.UnplacedStripRegion(),
                "▶  GIF, boomerang or clip", "What the guest just made, playing");
        }
        foreach (PhotoPane pane in screen.PhotoPanes)
        {
            AddRegion(pane.Region, pane.Describe(),
                pane.IsStrip ? "The guest's photos in this design" : "One of the session's photos");
        }

        // Their own past visits, drawn the way the booth runs them.
        if (screen.SessionBrowser != SessionBrowserMode.None)
        {
            AddRegion(screen.SessionBrowserRegion, "Past sessions", "A grid of previous visits");
        }

        // The running video, where the booth draws it: its own
        // placement, playing the visit recorded this session, played
        // once and looped silently. Only where the visit is recording,
        // because only then does the screen give the area to it.
        if (screen.ShowSessionVideo && PluginGates.SessionRecording)
        {
            AddRegion(screen.SessionVideoRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.SessionVideo),
                "▶  Session recording",
                "This visit's recording plays here, heard once then looped silently");
        }

        // This lays out the hotspots and the overlay too. The call right after it does nothing
        // while the window has no size yet.
        RegionCanvas.SizeChanged += (_, _) => LayoutRegions();
        LayoutRegions();
    }

    private async Task OpenCameraAsync()
    {
        ICameraProvider? opened = null;
        try
        {
            // Provider names match in any letter case; any other name opens a webcam.
            opened = _profile.Camera.Provider.ToLowerInvariant() switch
            {
                "canonedsdk" => new CanonEdsdkProvider(_profile.Camera.Settings,
                    _profile.LiveView.PreviewFps),
                // Sony and Nikon run through their vendors' SDKs.
                "sonycrsdk" => new Camera.Sony.SonyCameraProvider(_profile.Camera.Settings,
                    _profile.LiveView.PreviewFps),
                "nikonsdk" => new Camera.Nikon.NikonCameraProvider(_profile.Camera.Settings,
                    _profile.LiveView.PreviewFps),
                _ => new WebcamProvider(_profile.Camera.Settings,
                    _profile.LiveView.PreviewFps, _profile.LiveView.JpegQuality),
            };
            // Resuming on the window's thread is needed: everything after this touches the
            // dispatcher, the decoder field and the frame-watch timer.
            await opened.ConnectAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            (opened as IDisposable)?.Dispose();
            SayNoCamera("No camera on this PC right now. The booth fills this from its camera.");
            return;
        }

        // The window may have closed while the camera was connecting. The Closed handler then
        // found no camera to close, so this provider is disposed here, or it would stay open with
        // nobody listening to it.
        if (_closed)
        {
            (opened as IDisposable)?.Dispose();
            return;
        }

        // This window decodes its own frames, and owns the decoder
        // that does it.
        _liveFrames ??= new LiveFrameDecoder(Dispatcher, ShowLiveFrame, "Screen preview decoder");

        opened.LiveFrameAvailable += OnLiveFrame;
        _camera = opened;

        // The two-second watch starts only once the camera has connected, so a slow connect is not
        // mistaken for a silent camera.
        _frameWatch?.Start();
    }

    /// Says, in the waiting box, why no picture will come.
    private void SayNoCamera(string why)
    {
        // Needs the waiting box with its detail line as the second child. Without a live view box
        // there is nowhere to say it, and nothing happens.
        if (_liveWaiting is not { Children.Count: > 1 } waiting
            || waiting.Children[1] is not TextBlock detail)
            return;

        detail.Text = why;
        detail.TextWrapping = TextWrapping.Wrap;
        detail.TextAlignment = TextAlignment.Center;
        detail.MaxWidth = 420;
    }

    private void CloseCamera()
    {
        // Unhooked before disposing, so no late frame reaches a decoder being torn down. The
        // decoder goes last, together with the camera.
        if (_camera is null) return;
        _camera.LiveFrameAvailable -= OnLiveFrame;
        (_camera as IDisposable)?.Dispose();
        _camera = null;
        _liveFrames?.Dispose();
        _liveFrames = null;
    }

    /// The real live picture, in the layout's box at its aspect: the
    /// thing this whole window exists to check lands where intended.
    private StackPanel? _liveWaiting;
    private DispatcherTimer? _frameWatch;
    private LiveFrameDecoder? _liveFrames;
    // The design's own moving parts: a GIF plays inside its picture, a
    // video element plays in its own.
    private AnimatedGifPlayer? _designGif;
    private AnimatedGifPlayer? _overlayGif;

    private void AddLiveView(LayoutRegion? region)
    {
        // UniformToFill fills the box and crops the overflow; ClipToBounds on the box keeps the
        // crop inside it.
        _liveImage = new Image { Stretch = Stretch.UniformToFill };

        // Dark until the first frame arrives, which on a cold start is
        // the first couple of seconds: say so, so it reads as loading.
        _liveWaiting = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "Live camera view",
                    Foreground = Brushes.White,
                    FontSize = 22,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = "Waiting for the first frame...",
                    Foreground = new SolidColorBrush(Color.FromRgb(152, 162, 179)),
                    FontSize = 13,
                    Margin = new Thickness(0, 5, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };

        Border box = new()
        {
            Tag = region ?? LayoutRegion.Full(),
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0x10, 0x18, 0x28)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(2),
            ClipToBounds = true,
            Child = new Grid { Children = { _liveWaiting, _liveImage } },
        };
        RegionCanvas.Children.Add(box);

        // Two seconds with no frame: say the camera is there but
        // silent, so "black box" never looks like a hang.
        DispatcherTimer giveUp = new() { Interval = TimeSpan.FromSeconds(2) };
        _frameWatch = giveUp;
        giveUp.Tick += (_, _) =>
        {
            // One-shot: the message is written once at most.
            giveUp.Stop();
            // A frame already arrived and hid the waiting box, so there is nothing to say.
            if (_liveWaiting is not { Visibility: Visibility.Visible }) return;
            if (_liveWaiting.Children[1] is TextBlock detail)
            {
                detail.Text = "The camera opened but is not sending pictures. Something else may be using it.";
                detail.TextWrapping = TextWrapping.Wrap;
                detail.TextAlignment = TextAlignment.Center;
                detail.MaxWidth = 420;
            }
        };
    }

    private void OnLiveFrame(object? sender, byte[] jpeg)
    {
        // At most one frame every 66ms, about fifteen a second, is
        // handed on to be decoded and shown.
        long now = Environment.TickCount64;
        // A camera sending thirty frames a second, one about every 33ms, gets roughly every other
        // frame through. _lastFrameTicks starts at zero, so the first frame passes.
        if (now - _lastFrameTicks < 66) return;
        _lastFrameTicks = now;

        _liveFrames?.Offer(jpeg, 0);
    }

    /// A frame that made it through. Still only when whatever is
    /// showing it is the screen someone is actually looking at.
    private void ShowLiveFrame(System.Windows.Media.Imaging.BitmapSource bitmap)
    {
        // A LiveView image is an Image: the picked filter and the
        // screen's filter-strength setting act on the picture itself.
        if (_liveImage is null || !IsLoaded) return;

        // The filter picked by a SelectFilter button, or none.
        BitmapSource shown = _liveFilter is null ? bitmap : _liveFilter.Apply(bitmap);
        // Skips reassigning when the filter hands back the picture already showing.
        if (!ReferenceEquals(_liveImage.Source, shown)) _liveImage.Source = shown;
        // The first frame hides the waiting text; the two-second timer checks this visibility
        // before saying anything.
        if (_liveWaiting is not null) _liveWaiting.Visibility = Visibility.Collapsed;
    }

    /// A placeholder in a photo region, labelled the way the list shows
    /// it, with a short line saying what the guest sees there.
    private void AddRegion(LayoutRegion region, string label, string detail)
    {
        Border box = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0x10, 0x18, 0x28)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(2),
            Tag = region ?? LayoutRegion.Full(),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        Foreground = Brushes.White,
                        FontSize = 22,
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = detail,
                        Foreground = new SolidColorBrush(Color.FromRgb(152, 162, 179)),
                        FontSize = 13,
                        Margin = new Thickness(0, 5, 0, 0),
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            },
        };
        RegionCanvas.Children.Add(box);
    }

    /// A canvas child knows only a left and a top. The placement is
    /// kept in its Tag and the on-screen size worked out from it each
    /// time the window changes size, so the proportions hold.
    private void LayoutRegions() { Place(RegionCanvas); Place(HotspotCanvas); LayoutOverlay(); }

    private static void Place(Canvas canvas)
    {
        double width = canvas.ActualWidth;
        double height = canvas.ActualHeight;
        // Before the first layout pass the canvas measures zero and nothing is placed; the
        // SizeChanged handler places everything once it has a size.
        if (width <= 0 || height <= 0) return;

        foreach (object child in canvas.Children)
        {
            if (child is not FrameworkElement element) continue;
            if (element.Tag is not LayoutRegion region) continue;

            // Regions are fractions of the canvas. Width 0.5 and X 0.25 on a 1920-pixel canvas
            // give a 960-pixel box starting at 480. A zero-sized region still gets one pixel.
            element.Width = Math.Max(1, region.Width * width);
            element.Height = Math.Max(1, region.Height * height);
            Canvas.SetLeft(element, region.X * width);
            Canvas.SetTop(element, region.Y * height);
        }
    }

    // --- asset overlays -------------------------------------------------
    // The picture a button's "Show an asset overlay" choice switches to,
    // over the design, above the camera. Shown and changed the way the
    // booth does it, so a screen's picture clicks read true.

    private void ShowOverlay(string? overlayId)
    {
        // Both pictures are cleared first, so switching from a GIF to a still, or to nothing,
        // never leaves the old one showing. A blank id ends here as no overlay.
        OverlayImage.Visibility = Visibility.Collapsed;
        OverlayImage.Source = null;
        _overlayGif?.Stop();
        OverlayGifImage.Visibility = Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(overlayId)) return;

        ScreenOverlay? overlay = _screen.Overlays
            .FirstOrDefault(o => string.Equals(o.Id, overlayId, StringComparison.Ordinal));
        if (overlay is null || string.IsNullOrWhiteSpace(overlay.Path)) return;

        string path = Path.Combine(_profileDirectory, overlay.Path);
        if (!File.Exists(path))
        {
            SubHintText.Text = "The asset overlay is missing: " + overlay.Path;
            return;
        }

        LayoutRegion region = overlay.Region ?? LayoutRegion.Full();
        // Opacity outside 0 to 1 is pulled back in: 1.5 shows as 1, -0.2 as 0.
        double opacity = Math.Clamp(overlay.Opacity, 0, 1);
        try
        {
            // A kind other than GIF or still image shows nothing, both having been cleared above.
            if (ScreenMedia.KindOf(overlay.Path) == ScreenMediaKind.AnimatedGif)
            {
                _overlayGif ??= new AnimatedGifPlayer(OverlayGifImage);
                OverlayGifImage.Opacity = opacity;
                OverlayGifImage.Tag = region;
                OverlayGifImage.Visibility = Visibility.Visible;
                _overlayGif.Play(path);
            }
            else if (ScreenMedia.KindOf(overlay.Path) == ScreenMediaKind.Image)
            {
                OverlayImage.Source = LoadStill(path);
                OverlayImage.Opacity = opacity;
                OverlayImage.Tag = region;
                OverlayImage.Visibility = Visibility.Visible;
            }
            // Switching the overlay from a button brings no size change, so the new picture is
            // placed here straight away.
            LayoutOverlay();
        }
        catch (Exception)
        {
            // A picture that cannot be read is just left off.
        }
    }

    private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        // LoadedBehavior is Manual, so looping is done here: rewind, then play again.
        BackgroundVideo.Position = TimeSpan.Zero;
        BackgroundVideo.Play();
    }

    private void LayoutOverlay()
    {
        double width = OverlayCanvas.ActualWidth;
        double height = OverlayCanvas.ActualHeight;
        if (width <= 0 || height <= 0) return;

        // OverlayCanvas has no SizeChanged handler of its own. This runs from LayoutRegions when
        // RegionCanvas resizes, relying on both canvases filling the same grid cell.
        foreach (Image element in new[] { OverlayImage, OverlayGifImage })
        {
            if (element.Tag is not LayoutRegion region) continue;
            element.Width = Math.Max(1, region.Width * width);
            element.Height = Math.Max(1, region.Height * height);
            Canvas.SetLeft(element, region.X * width);
            Canvas.SetTop(element, region.Y * height);
        }
    }

    // --- buttons --------------------------------------------------------

    /// <summary>Draws each visible button as a real button, kept with
    /// its placement so it can be laid out at the window's size.</summary>
    private void ShowHotspots(Screen screen)
    {
        // Hidden buttons are not drawn and cannot be pressed here.
        foreach (Hotspot hotspot in screen.Hotspots.Where(h => !h.Hidden))
        {
            // A button with a label is a plain word button, which is how
            // most of them are. One without is an invisible hit region
            // laid over artwork, so it is drawn with a faint fill and a
            // thicker outline: an invisible button is easy to forget is
            // even there, and this is the only place the shop sees it
            // until a guest walks up to it.
            bool labelled = !string.IsNullOrWhiteSpace(hotspot.Label);

            Button button = new()
            {
                Tag = hotspot,
                Content = hotspot.Label,
                Cursor = Cursors.Hand,
                FontSize = 20,
                Foreground = Brushes.White,
                Background = labelled
                    ? new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x23, 0x30))
                    : new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(
                    labelled ? (byte)0x88 : (byte)0x55, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(labelled ? 1 : 2),
                ToolTip = DescribeActions(hotspot),
            };
            button.Click += (_, _) => RunHotspot(hotspot);

            // The Border carries the placement and is what gets sized; the button fills it.
            Border frame = new() { Tag = hotspot, Child = button };
            HotspotCanvas.Children.Add(frame);
        }

        // Hotspot frames carry a Hotspot, not a LayoutRegion, so Place skips them and they are
        // sized here.
        HotspotCanvas.SizeChanged += (_, _) => LayoutHotspots();
        LayoutHotspots();
    }

    private void LayoutHotspots()
    {
        double width = HotspotCanvas.ActualWidth;
        double height = HotspotCanvas.ActualHeight;
        if (width <= 0 || height <= 0) return;

        foreach (object child in HotspotCanvas.Children)
        {
            if (child is not Border border || border.Tag is not Hotspot hotspot) continue;

            border.Width = Math.Max(1, hotspot.Width * width);
            border.Height = Math.Max(1, hotspot.Height * height);
            Canvas.SetLeft(border, hotspot.X * width);
            Canvas.SetTop(border, hotspot.Y * height);
        }
    }

    private string DescribeActions(Hotspot hotspot)
    {
        if (hotspot.Actions.Count == 0) return "This button has no actions on it yet.";
        // One bulleted line per action, in list order, shown as the button's tooltip.
        return string.Join("\n", hotspot.Actions.Select(a => "• " + ActionCatalog.NameOf(a.Type)));
    }

    /// <summary>
    /// What the session writes look like right now. Saving one changes
    /// what a LATER value condition decides, exactly as it does in the
    /// session itself: an earlier branch's save must be visible to a
    /// later branch's rule rather than losing to "no value".
    /// </summary>
    private readonly Dictionary<string, string?> _previewValues =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks a button's whole list the way the session walks a click's:
    /// an If-led list stops at the first OTHERWISE the rules refuse, and
    /// its AND-steps go with it. One branch per click, never two.
    /// </summary>
    private void RunHotspot(Hotspot hotspot)
    {
        if (hotspot.Actions.Count == 0)
        {
            Toast("Nothing on this button yet", "Add an action to it under Configure.");
            return;
        }

        List<string> said = [];
        // Built fresh for each click, but ValueOf reads _previewValues, which lasts as long as the
        // window: a value saved by one button changes what a rule decides on a later click.
        RuleFacts facts = new()
        {
            Kind = SessionKind.Stills,
            Now = DateTime.Now,
            ValueOf = name => _previewValues.TryGetValue(name, out string? value) ? value : null,
        };
        BranchWalk walk = new();

        foreach (BoothAction action in hotspot.Actions)
        {
            // A step outside the branch the walk admits is passed over without a word, unlike a
            // When gate below, which is reported as skipped.
            if (!walk.Admit(action, rule => RuleChecker.Holds(rule, facts))) continue;

            if (action.When is { } gate && !RuleChecker.Holds(gate, facts))
            {
                said.Add($"skipped \"{ActionCatalog.NameOf(action.Type)}\", which runs only if {RuleText.Describe(gate, _profile)}");
                continue;
            }

            switch (action.Type)
            {
                case ActionType.ShowOverlay:
                {
                    ScreenOverlay? shown = _screen.Overlays
                        .FirstOrDefault(o => string.Equals(o.Id, action.Target, StringComparison.Ordinal));

                    // At the booth a saved picture click pointing at an
                    // option that no longer exists just leaves things as
                    // they are.
                    if (string.IsNullOrWhiteSpace(action.Target))
                    {
                        ShowOverlay(null);
                        said.Add("cleared the asset overlay");
                        break;
                    }
                    if (shown is null)
                    {
                        Toast("That asset overlay is not on this screen",
                            $"This button shows '{action.Target}', which '{_screen.Id}' does not have. " +
                            "At the booth nothing would happen.");
                        // Returning drops whatever this click already said; only the
                        // missing-overlay message is shown.
                        return;
                    }

                    ShowOverlay(action.Target);
                    said.Add("switched the asset overlay to " + shown.DisplayName);
                    break;
                }

                case ActionType.SaveValue:
                {
                    string name = SessionValueCatalog.CleanName(action.Target);
                    if (name.Length == 0)
                    {
                        said.Add("skipped a \"Save a value\" with no name");
                        break;
                    }
                    // A blank value saves "no value", the same as not
                    // saving it at all, so it is shown that way too.
                    string clean = action.Value?.Trim() ?? "";
                    // The trimmed value is what later rules and print counts read.
                    _previewValues[name] = clean;
                    said.Add("saved " + name + " = " + (string.IsNullOrWhiteSpace(action.Value) ? "(nothing)" : action.Value.Trim()));
                    break;
                }

                case ActionType.SetPrintAmount:
                {
                    string name = SessionValueCatalog.CleanName(action.Target);
                    string how = action.PrintUnit == PrintCountUnit.Sheets ? "sheets" : "prints";
                    // A named value shows what has been saved under it
                    // here, or its name in braces when nothing has.
                    said.Add(name.Length > 0
                        ? "set the print amount to "
                            + (_previewValues.TryGetValue(name, out string? chosen) ? chosen : "{" + name + "}")
                            + " " + how
                        : "set the print amount to " + action.Value + " " + how);
                    break;
                }

                case ActionType.SelectFilter:
                    ApplyFilter(action.Target);
                    // The filter is kept even with no camera, so a camera that connects later
                    // shows it on its frames.
                    said.Add(_camera is null
                        ? "picked " + FilterName(action.Target) + ", with no camera here to show it on"
                        : "put " + FilterName(action.Target) + " on the live view");
                    break;

                default:
                    // Any other action takes over the screen at the booth, so the walk stops here.
                    // Later actions on the button are not described, and the outcome toast carries
                    // what was already said instead of "Done".
                    ShowOutcome(action, said);
                    return;   // everything else takes over the screen
            }
        }

        // Nothing is shown when every step was passed over by the walk.
        if (said.Count > 0) Toast("Done", Capitalise(JoinWords(said)) + ".");
    }

    /// <summary>
    /// Puts a filter on the live view the way the session does: by its
    /// id, read back from the profile's own filter list, plus any
    /// custom filter the studio has saved.
    /// </summary>
    private void ApplyFilter(string? filterId)
    {
        float[]? coefficients = PhotoFilters.CoefficientsFor(filterId, _profile.CustomFilters);
        // With no coefficients the live view shows the camera picture unfiltered.
        _liveFilter = coefficients is null ? null : new LiveFilterPreview(coefficients);
    }

    private void ShowOutcome(BoothAction action, IReadOnlyList<string> already)
    {
        // done stands alone for outcomes with their own sentence; then leads into one. With said
        // holding "saved size = 2" and "cleared the asset overlay", then reads "Saved size = 2 and
        // cleared the asset overlay, then ".
        string? done = already.Count == 0 ? null : Capitalise(JoinWords(already)) + ".";
        string then = already.Count == 0 ? "" : Capitalise(JoinWords(already)) + ", then ";

        switch (action.Type)
        {
            case ActionType.GoToScreen:
                Toast("This button leads to " + ScreenName(action.Target), done);
                break;

            case ActionType.ReturnToIdle:
                Toast("This button ends the visit and goes back to " + ScreenName(_profile.StartScreenId),
                    (done == null ? "" : done + " ") + "Everything the guest picked is cleared.");
                break;

            case ActionType.TriggerCapture:
                Toast("This button takes the photo", then + "the booth would fire the shutter here.");
                break;

            case ActionType.StartCountdown:
                Toast("This button starts the countdown", then + "the guest would see the numbers count down to the shot.");
                break;

            case ActionType.TriggerPrint:
                Toast("This button prints", then + "the session would go to the printer.");
                break;

            case ActionType.TriggerDelivery:
                if (action.Send == DeliveryContent.SessionVideo)
                    Toast("This button sends the session video by " + Describe(action.Target),
                        then + "the recording would stop if it is still running, and go to the guest.");
                else
                    Toast("This button sends the photos by " + Describe(action.Target),
                        then + "the booth would ask the guest for their details first.");
                break;

            case ActionType.StartRecording:
                Toast("This button starts the session recording",
                    then + "the video would run across screens until a Stop, its limit, or the end of the visit.");
                break;

            case ActionType.StopRecording:
                Toast("This button stops the session recording",
                    then + "the video would be kept, ready to upload or send.");
                break;

            case ActionType.UploadSessionVideo:
                Toast("This button uploads the session video",
                    then + "the video would go on the guest's cloud page with their photos.");
                break;

            case ActionType.AskForNumber:
                Toast("This button asks the guest for a number",
                    then + (action.Number is { } prompt
                        ? $"{prompt.TitleOrDefault()} ({prompt.SafeRange().Item1} to {prompt.SafeRange().Item2})."
                        : "The picker has not been set up yet."));
                break;

            case ActionType.ChoosePrintCount:
                Toast("This button asks how many prints", then + "then prints that many.");
                break;

            case ActionType.AskToConfirm:
                Toast("This button asks the guest to confirm",
                    then + "\"" + (action.Number ?? new NumberPrompt { Confirm = true }).TitleOrDefault()
                         + "\" with Yes and No. No stops the rest of the steps.");
                break;

            case ActionType.BeginPaymentSession:
            {
                PriceRule? rule = action.Price;
                if (rule is not null)
                {
                    // The same resolution the timetable runs, with the
                    // session's values standing in so a {placeholder}
                    // amount shows what it would really charge.
                    PriceResult preview = PriceRules.Resolve(rule,
                        name => _previewValues.TryGetValue(name, out string? value) ? value : null);
                    if (preview.Amount is { } amount)
                    {
                        Toast($"This button asks for ${SessionValueNumbers.Money(amount)}",
                            then + "the card reader would arm for that and wait for a tap.");
                    }
                    else
                    {
                        Toast("This button asks for payment",
                            then + $"the price comes from '{rule.ValueName}', which nothing has saved in this preview. At the booth: {preview.Problem}");
                    }
                    break;
                }

                // The named ladder the old Custom action shared with
                // the old AskForPayment: still met in saved timetables,
                // and still reading as charging nothing when its amount
                // is blank or $0.00.
                if (action.PriceId is string ladderId)
                {
                    CustomPrice? ladder = _profile?.PaymentOptions.FindCustomPrice(ladderId);
                    // A missing price or a blank amount counts as $0.00. An amount above zero
                    // comes only from a price that was found, which is why ladder is read there.
                    decimal ladderAmount = ladder?.Amount ?? 0m;
                    Toast(ladderAmount > 0
                            ? $"This button asks for ${SessionValueNumbers.Money(ladderAmount)} ({ladder!.DisplayName})"
                            : "This button asks for payment",
                        then + (ladderAmount > 0
                            ? "the card reader would arm for that and wait for a tap."
                            : "its custom price is missing or $0.00 under Payment > Prices, so the booth would refuse it."));
                    break;
                }

                // No amount, zero or a negative amount all read as asking for payment with no
                // figure.
                decimal fixedAmount = action.Amount is > 0 ? action.Amount.Value : 0m;
                Toast(fixedAmount > 0 ? $"This button asks for {fixedAmount:C}" : "This button asks for payment",
                    then + "the card reader would arm and wait for a tap.");
                break;
            }

            case ActionType.ConfirmVend:
                Toast("This button takes the money", then + "the approved session would be charged.");
                break;

            case ActionType.CloseSession:
                Toast("This button closes the payment session", then + "the reader would be told the visit is over.");
                break;

            case ActionType.SelectStripDesign:
                Toast(string.IsNullOrWhiteSpace(action.Target)
                        ? "This button prints the default print"
                        : "This button prints with the " + action.Target + " design",
                    then + "the strip is composed at the end of the session, so there is nothing to show yet.");
                break;

            case ActionType.SelectAiFilter:
                Toast("This button picks the AI look " + AiFilterName(action.Target),
                    then + "photos go to the AI service after they are taken.");
                break;

            case ActionType.SelectCaptureMode:
                Toast("This button makes it a " + Describe(action.Target) + " session",
                    then + "it decides how the shots are taken and where the guest goes afterwards.");
                break;

            case ActionType.RetakePhotos:
                Toast("This button retakes photos",
                    then + PhotoSelection.Describe(action.Target) + " would be thrown away and taken again.");
                break;

            case ActionType.WaitForAi:
                Toast("This screen waits for the AI photos", then + "it holds here until every photo is back.");
                break;

            case ActionType.PlaySound:
                Toast(string.IsNullOrWhiteSpace(action.Target)
                        ? "This button plays a sound (none chosen yet)"
                        : "This button plays " + Path.GetFileName(action.Target),
                    then + (action.Loop ? "it would loop until stopped." : "it would play once."));
                break;

            case ActionType.StopSound:
                Toast("This button stops the sound", done);
                break;

            case ActionType.RecordAudio:
                Toast("This button records audio",
                    then + (action.Seconds > 0 ? $"the microphone would record for {action.Seconds} seconds." : "the microphone would record until stopped."));
                break;

            case ActionType.StopAudioRecording:
                Toast("This button stops recording audio", done);
                break;

            case ActionType.Wait:
                // WaitMs of 1500 shows as "1.5", 2000 as "2", 1234 as "1.23".
                Toast($"This button waits {action.WaitMs / 1000.0:0.##} seconds",
                    then + "the rest of the button carries on after the pause.");
                break;

            default:
                Toast("This button runs " + ActionCatalog.NameOf(action.Type), done);
                break;
        }
    }

    private string AiFilterName(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "(nothing chosen)";
        return _profile.FindAiFilter(id)?.Name ?? id;
    }

    private string ScreenName(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "nowhere, because no screen is set";

        Screen? screen = _profile.FindScreen(id);
        if (screen is null) return $"'{id}', which is not in this profile";

        return string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : $"{screen.Name} ({screen.Id})";
    }

    /// <summary>A target a designer leaves empty means "nothing chosen":
    /// in the sentences above it must read that way, rather than as a
    /// blank space pretending to be a value.</summary>
    private static string Describe(string? target) =>
        string.IsNullOrWhiteSpace(target) ? "(nothing chosen)" : target;

    private string FilterName(string? id)
    {
        // "original" and an empty id both mean no change: say so plainly
        // rather than printing the word "original" like a filter exists.
        if (string.IsNullOrWhiteSpace(id) || Profile.IsOriginalFilter(id)) return "no filter";
        // A filter listed with a blank name shows its id.
        return _profile.Filters.TryGetValue(id, out string? name) && !string.IsNullOrWhiteSpace(name) ? name : id;
    }

    /// <summary>
    /// "a", "b" and "c" give "a, b and c"; a single part comes back as it is.
    /// </summary>
    private static string JoinWords(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
    };

    /// <summary>
    /// Only the first character is raised, the same in every culture.
    /// </summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    private void Toast(string title, string? detail)
    {
        ToastTitle.Text = title;
        ToastDetail.Text = detail ?? "";
        // A blank detail is collapsed so its top margin leaves no gap.
        ToastDetail.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
        ToastPanel.Visibility = Visibility.Visible;

        // Each toast gets a new timer and the old one is stopped, so a second click within 3.2
        // seconds gets its full time instead of vanishing when the first runs out.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer?.Stop();
            _toastTimer = null;
            ToastPanel.Visibility = Visibility.Collapsed;
        };
        _toastTimer.Start();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
