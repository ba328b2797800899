using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App;

public partial class MainWindow
{
    /// <summary>Places the inline number selector over the screen's pick-a-number wheel.</summary>
    private void LayoutInlinePicker()
    {
        var w = InlinePickerCanvas.ActualWidth;
        var h = InlinePickerCanvas.ActualHeight;
        // Layout waits until the canvas has a size and the picker is shown. SizeChanged runs it
        // again later.
        if (w <= 0 || h <= 0 || InlinePicker.Visibility != Visibility.Visible) return;
        var region = ScreenElements.KeptOnScreen(_stateMachine.CurrentScreen.NumberPickerRegion
            ?? ScreenElements.DefaultRegionFor(ScreenElementKind.NumberPicker));
        // Region values are fractions of the canvas. An X of 0.25 on a 1920 pixel canvas puts the
        // picker at 480.
        Canvas.SetLeft(InlinePicker, region.X * w);
        Canvas.SetTop(InlinePicker, region.Y * h);
        // The minimum size keeps the selector usable when the region is tiny. A 0.05 wide region
        // on a 1920 pixel canvas gives 96, which is raised to 120.
        InlinePicker.Width = Math.Max(120, region.Width * w);
        InlinePicker.Height = Math.Max(80, region.Height * h);
    }

    private void InlinePickerCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutInlinePicker();

    private void InlinePickerMinus_Click(object sender, RoutedEventArgs e) => StepInlinePicker(up: false);

    private void InlinePickerPlus_Click(object sender, RoutedEventArgs e) => StepInlinePicker(up: true);

    /// <summary>
    /// Steps the inline selector one number along the kiosk's wheel. The choice is shown at
    /// once and then confirmed by the booth.
    /// </summary>
    private async void StepInlinePicker(bool up)
    {
        _lastActivityAt = DateTime.UtcNow;
        var prompt = _stateMachine.CurrentScreen.NumberPicker;
        if (prompt == null) return;
        var offered = _stateMachine.AsOffered(prompt);
        // Before any number is chosen, the step starts from the offered wheel's start.
        var current = _stateMachine.ChosenNumber ?? offered.SafeStart();
        var chosen = up ? offered.Next(current) : offered.Previous(current);
        // The step is shown before the booth confirms it, so the tap answers at once. A null
        // confirmation leaves the shown value as it is.
        ShowInlinePickerValue(chosen);
        try
        {
            // This method is async void, so without the catch a failure here would escape to the
            // dispatcher.
            var confirmed = await _stateMachine.PickNumberAsync(chosen);
            if (confirmed != null) ShowInlinePickerValue(confirmed.Value);
        }
        catch (Exception ex)
        {
            // Keep what the guest picked on the screen.
            App.LogHandled(ex, "Keeping the number picked on the screen");
        }
    }

    /// <summary>Draws the status message while the booth is waiting.</summary>
    private void RenderStatusDetail(Screen screen)
    {
        // The banner needs all four conditions. The text is set even when the banner stays hidden.
        var visible = (_stateMachine.IsShowingStatus || _stateMachine.IsInterrupted)
            && screen.IsInterruption
            && screen.ShowStatusDetail
            && !string.IsNullOrWhiteSpace(_stateMachine.StatusDetail);
        StatusDetailText.Text = _stateMachine.StatusDetail;
        StatusDetailBanner.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the screen's design as its background - a picture, an animation or a video that
    /// plays on loop - or clears it when the screen has none. A video already playing for the
    /// same design keeps playing.
    /// </summary>
    private void RenderBackground(Screen screen, bool visible)
    {
        var design = screen.BackgroundImage;
        // The current event's start-screen image takes the place of the design set in the
        // profile for the first screen.
        if (screen.Id == _profile.StartScreenId)
        {
            var eventImage = CurrentEvent()?.StartScreenImage;
            // The event image is used only when it is set and its file exists. Otherwise the
            // profile's design stays.
            if (!string.IsNullOrEmpty(eventImage)
                && File.Exists(ProfileLoader.ResolveAsset(_profile, eventImage)))
            {
                design = eventImage;
            }
        }

        var kind = ScreenMedia.KindOf(design);
        // A looping clip of the same design is a transition between two screens that share it,
        // so it simply keeps playing.
        if (visible && !string.IsNullOrWhiteSpace(design) && kind == ScreenMediaKind.Video
            && BackgroundVideo.Visibility == Visibility.Visible)
        {
            var playing = BackgroundVideo.Source;
            if (playing != null && playing.IsFile
                && string.Equals(playing.LocalPath, ProfileLoader.ResolveAsset(_profile, design),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // The frame must be held before the media is stopped. HoldScreenFrame reads the video or
        // picture that is still visible, and StopBackgroundMedia collapses both.
        HoldScreenFrame();
        StopBackgroundMedia();
        if (!visible || string.IsNullOrWhiteSpace(design)) return;

        try
        {
            var path = ProfileLoader.ResolveAsset(_profile, design);
            // A missing design is reported as a fault, and the screen is left without a
            // background.
            if (!File.Exists(path))
            {
                OnFault(new BoothFault(BoothComponent.Ui, "", $"Screen {screen.Id} design is missing: {design}"));
                return;
            }

            switch (kind)
            {
                case ScreenMediaKind.Video:
                    // Keep the last shown frame on screen, and over the new clip, while it opens.
                    ShowHeldFrame();
                    CoverOpeningVideo();
                    // Each newly opened design gets its own single retry in
                    // BackgroundVideo_MediaFailed.
                    _videoRetried = false;
                    BackgroundVideo.Source = new Uri(path, UriKind.Absolute);
                    BackgroundVideo.Visibility = Visibility.Visible;
                    BackgroundVideo.Play();
                    break;
                case ScreenMediaKind.AnimatedGif:
                    // A still or animation has no opening delay to cover, so the held frame is
                    // dropped.
                    _heldFrame = null;
                    _gifPlayer ??= CreateGifPlayer();
                    BackgroundGifImage.Visibility = Visibility.Visible;
                    _gifPlayer.Play(path);
                    break;
                default:
                    _heldFrame = null;
                    BackgroundImage.Source = LoadDesign(path);
                    BackgroundImage.Visibility = Visibility.Visible;
                    break;
            }
        }
        catch (Exception ex)
        {
            OnFault(new BoothFault(BoothComponent.Ui, "", $"Screen {screen.Id} design failed to load: {ex.Message}"));
        }
    }

    private AnimatedGifPlayer CreateGifPlayer()
    {
        var player = new AnimatedGifPlayer(BackgroundGifImage);
        player.PlaybackDegraded += (_, message) => _eventLogger.Log(_profile.Id, "Error", message);
        return player;
    }

    private void StopBackgroundMedia()
    {
        _gifPlayer?.Stop();
        BackgroundGifImage.Visibility = Visibility.Collapsed;
        BackgroundGifImage.Source = null;       // frees the frame images for collection on a busy kiosk PC
        // This stops a pending kick so it cannot rewind the next clip or lift a cover meant for
        // it.
        _videoKick.Stop();
        LiftVideoCover();
        BackgroundVideo.Stop();
        BackgroundVideo.Source = null;
        BackgroundVideo.Visibility = Visibility.Collapsed;
        BackgroundImage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Loops the design video from its start, keeping its last frame on screen while the
    /// replay begins.
    /// </summary>
    private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        // The video is still visible here, so the captured frame is its last one. That frame sits
        // behind the video while it seeks back and replays.
        HoldScreenFrame();
        ShowHeldFrame();
        BackgroundVideo.Position = TimeSpan.Zero;
        BackgroundVideo.Play();
    }

    /// <summary>
    /// Lays the held frame over a video that is opening. The cover is lifted once the video
    /// draws, or after three seconds if it never does.
    /// </summary>
    private void CoverOpeningVideo()
    {
        if (_heldFrame == null) return;

        VideoCover.Source = _heldFrame;
        VideoCover.Visibility = Visibility.Visible;
        // The interval is set back to 3 seconds because KickBackgroundVideo shortens it to 250 ms.
        // Stop then Start restarts the countdown.
        _coverLift.Interval = TimeSpan.FromSeconds(3);
        _coverLift.Stop();
        _coverLift.Start();
    }

    private void LiftVideoCover()
    {
        _coverLift.Stop();
        VideoCover.Visibility = Visibility.Collapsed;
        VideoCover.Source = null;
    }

    /// <summary>Once the design video has opened, starts the timer that rewinds it.</summary>
    private void BackgroundVideo_MediaOpened(object sender, RoutedEventArgs e)
    {
        _videoKick.Stop();
        _videoKick.Start();
    }

    private void KickBackgroundVideo()
    {
        _videoKick.Stop();
        if (BackgroundVideo.Visibility == Visibility.Visible && BackgroundVideo.Source != null)
        {
            BackgroundVideo.Position = TimeSpan.Zero;
        }
        if (VideoCover.Visibility == Visibility.Visible)
        {
            // The video is drawing now - lift the cover shortly.
            _coverLift.Stop();
            // Once the video has drawn, the cover lifts 250 ms later instead of waiting out the 3
            // second fallback.
            _coverLift.Interval = TimeSpan.FromMilliseconds(250);
            _coverLift.Start();
        }
    }

    private void HoldScreenFrame()
    {
        if (BackgroundVideo.Visibility != Visibility.Visible)
        {
            // Without a video, the held frame is the still picture on show, or null for an
            // animation or an empty background, and then no cover is laid.
            _heldFrame = BackgroundImage.Visibility == Visibility.Visible ? BackgroundImage.Source : null;
            return;
        }
        // A zero-sized bitmap cannot be rendered. In that case the previously held frame is kept.
        if (BackgroundVideo.ActualWidth < 1 || BackgroundVideo.ActualHeight < 1) return;

        try
        {
            var dpi = VisualTreeHelper.GetDpi(BackgroundVideo);
            // The bitmap is sized in device pixels. A 1920x1080 video at 150% scaling gives
            // 2880x1620.
            var target = new RenderTargetBitmap(
                (int)Math.Ceiling(BackgroundVideo.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(BackgroundVideo.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            target.Render(BackgroundVideo);
            target.Freeze();
            _heldFrame = target;
        }
        catch (Exception ex)
        {
            // On failure the previously held frame, if any, stays in use.
            App.LogHandled(ex, "Holding the screen video's frame");
        }
    }

    private void ShowHeldFrame()
    {
        if (_heldFrame == null) return;
        BackgroundImage.Source = _heldFrame;
        BackgroundImage.Visibility = Visibility.Visible;
    }

    private void BackgroundVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // A design video that fails to open is opened once more; a second failure is the real
        // fault and the booth routes it.
        var source = BackgroundVideo.Source;
        // The retry happens only once, and only for a local file that still exists. A missing file
        // goes straight to the fault.
        if (!_videoRetried && source is { IsFile: true } && File.Exists(source.LocalPath))
        {
            _videoRetried = true;
            App.LogHandled(e.ErrorException ?? new IOException("Screen video failed"),
                $"Screen video failed once, opening it again: {source.LocalPath}");
            BackgroundVideo.Source = null;       // drop the failed media so the fresh open goes through
            BackgroundVideo.Source = source;
            BackgroundVideo.Play();
            return;
        }

        // This is the second failure, or a source that cannot be retried. The cover is lifted so
        // the held frame does not stay up over a hidden video.
        LiftVideoCover();
        BackgroundVideo.Visibility = Visibility.Collapsed;
        OnFault(new BoothFault(BoothComponent.Ui, "", $"Screen video failed to play: {e.ErrorException?.Message}"));
    }

    /// <summary>The strip as it is composed, shown on the flow's preview screen.</summary>
    private void RenderStripPreview(Screen screen)
    {
        // The preview is cleared first, so a screen that shows none never keeps the previous
        // strip.
        StripPreviewImage.Source = null;
        StripPreviewBorder.Visibility = Visibility.Collapsed;

        if (!screen.ShowStripPreview || !Shows(screen, "strip")) return;

        // A video capture whose clip is on this booth and can be played is previewed by the
        // screen's animation preview instead of a still.
        if (CaptureModes.IsVideo(_stateMachine.SelectedCapture) && screen.ShowAnimationPreview
            && Shows(screen, "animation") && !_clipWouldNotPlay
            && _stateMachine.SessionVideoPath is { } storedClip && File.Exists(storedClip))
        {
            // The border stays collapsed here, and the animation preview takes the space.
            return;
        }

        try
        {
            var bitmap = StripImageFor(screen.StripPreviewDesign);
            if (bitmap == null) return;
            StripPreviewImage.Source = bitmap;
            _stripPreviewRegion = screen.StripPreviewRegion ?? DefaultStripPreviewRegion();
            StripPreviewBorder.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            OnFault(new BoothFault(BoothComponent.Ui, "", $"Could not show the strip preview: {ex.Message}"));
        }
    }

    private static LayoutRegion DefaultStripPreviewRegion() => ScreenElements.UnplacedStripRegion();

    /// <summary>
    /// The picture a preview screen shows for a design, or null when the design has no
    /// preview of its own. It is rendered at screen resolution and cached per design and
    /// set of shots.
    /// </summary>
    private BitmapImage? StripImageFor(string? design)
    {
        if (string.IsNullOrEmpty(design))
        {
            var fallback = _stateMachine.TryGetSessionImage();
            return fallback == null ? null : LoadImageFromBytes(fallback);
        }

        // A video capture never gets a strip layout, so only the reviewed session image path can
        // give it a picture.
        var canvasLayout = CaptureModes.IsVideo(_stateMachine.SelectedCapture)
            ? null
            : SessionMedia.StripLayoutFor(_profile, design);
        if (canvasLayout == null) return null;

        var reviewed = _stateMachine.OutputPhotos;
        // The cache key is the design, the identity of the layout object, the photo count and the
        // identity of the last photo, for example "classic|41|3|77". A reloaded layout or a new
        // last photo therefore misses the cache even when its content is the same.
        var key = $"{design}|{RuntimeHelpers.GetHashCode(canvasLayout)}|{reviewed.Count}|{(reviewed.Count == 0 ? 0 : RuntimeHelpers.GetHashCode(reviewed[^1]))}";
        if (_stripBoxImages.TryGetValue(key, out var cached)) return cached;
        // The cache holds at most 32 strips and is emptied all at once when full, so the next
        // screens re-render from scratch.
        if (_stripBoxImages.Count >= 32)
        {
            _stripBoxImages.Clear();
        }

        // The canvas this screen actually draws at.
        var forScreen = canvasLayout.Clone();
        // The screen canvas aims for about 1200 pixels along the strip's longest side and is never
        // finer than the print layout or coarser than 60 dpi. A 6 inch strip gets 200 dpi, and a
        // 30 inch banner gets 60. The 0.5 inch floor keeps a zero-sized layout from dividing by
        // zero.
        var longestSide = Math.Max(0.5, Math.Max(forScreen.StripWidthInches, forScreen.StripHeightInches));
        forScreen.Dpi = Math.Min(canvasLayout.Dpi, Math.Max(60, (int)(1200 / longestSide)));

        // With no reviewed photos there is nothing to compose, so a 1200 pixel thumbnail of the
        // bare layout is drawn instead. Once there are photos, the composer draws onto the
        // reduced-dpi clone.
        var memoryBitmap = LoadImageFromBytes(reviewed.Count == 0
            ? StripPreviewRenderer.RenderStripThumbnail(canvasLayout, ResolveAsset, _stateMachine.PrintTokens, 1200)
            : new SessionImageComposer(() => forScreen, ResolveAsset, _profile.PrintOptions.SharpenAmount,
                () => TrialWatermarkText).Compose(reviewed, _stateMachine.PrintTokens));
        _stripBoxImages[key] = memoryBitmap;
        return memoryBitmap;
    }

    /// <summary>
    /// The guest gallery behind a Select: this booth's recent strips as tiles that open full
    /// size, or that reprint on a reprint screen. A showcase gallery takes its look and size
    /// from the profile's gallery settings.
    /// </summary>
    private void RenderSessionBrowser(Screen screen)
    {
        // The old tiles and any open viewer are cleared before the mode is checked, so an Off
        // screen shows nothing.
        SessionBrowserTiles.Children.Clear();
        SessionBrowserPanel.Visibility = Visibility.Collapsed;
        HideSessionViewer();

        if (screen.SessionBrowser == SessionBrowserMode.None
            || !Shows(screen, "sessions")) return;

        _sessionBrowserRegion = screen.SessionBrowserRegion ?? LayoutRegion.Full();
        SessionBrowserPanel.Visibility = Visibility.Visible;
        var showcase = screen.SessionBrowser == SessionBrowserMode.GuestGallery;
        var gallery = _profile.GuestGallery;
        if (showcase)
        {
            SessionBrowserPanel.Background = BrushFromHex(gallery.Background, "#E60B0E14");
            SessionBrowserEmpty.Foreground = BrushFromHex(gallery.TextColor, "#C7CCDA");
            Kiosk.StyledInlines.SetStyled(SessionBrowserEmpty, gallery.EmptyMessage);
        }
        else
        {
            SessionBrowserPanel.Background = BrushFromHex("#E60B0E14", "#E60B0E14");
            SessionBrowserEmpty.Foreground = BrushFromHex("#C7CCDA", "#C7CCDA");
        }
        var reprinting = screen.SessionBrowser == SessionBrowserMode.Reprint;

        // With reprints turned off, the message is shown in place of any tiles.
        if (reprinting && !_profile.PrintOptions.AllowReprints)
        {
            ShowSessionBrowserMessage("Reprints are off on this booth.");
            LayoutSessionBrowser();
            return;
        }

        // A showcase lists at least one session even if its setting is zero. Other modes list the
        // 60 most recent.
        var sessions = showcase
            ? _stateMachine.RecentSessions(Math.Max(1, gallery.MaxSessions), gallery.CurrentEventOnly)
            : _stateMachine.RecentSessions(60);
        if (sessions.Count == 0)
        {
            ShowSessionBrowserMessage(showcase ? gallery.EmptyMessage
                : reprinting ? "No photos to reprint yet." : "No photos yet. Be the first!");
            LayoutSessionBrowser();
            return;
        }

        SessionBrowserEmpty.Visibility = Visibility.Collapsed;
        var tileHeight = showcase ? Math.Max(80, gallery.TileHeight) : SessionTileHeight;
        foreach (var session in sessions)
        {
            SessionBrowserTiles.Children.Add(BuildSessionTile(session, reprinting, showcase, tileHeight));
        }
        LayoutSessionBrowser();
    }

    private void ShowSessionBrowserMessage(string message)
    {
        Kiosk.StyledInlines.SetStyled(SessionBrowserEmpty, message);
        SessionBrowserEmpty.Visibility = Visibility.Visible;
    }

    private FrameworkElement BuildSessionTile(ArchivedSession session, bool reprinting, bool readyMade, double tileHeight)
    {
        var image = new Image { Stretch = Stretch.Uniform, Height = tileHeight };
        try
        {
            // Decoded at twice the tile height for high-DPI screens; the file on disk stays full size.
            if (session.StripPath is { } tilePath)
                image.Source = LoadImageFromFile(tilePath, (int)Math.Ceiling(tileHeight * 2));
        }
        catch (Exception)
        {
            // A missing or half-written strip shows as an empty tile rather than crashing the gallery.
        }

        FrameworkElement thumbnail = image;
        if (session.AnimationPath != null || session.IsVideo)
        {
            // Marks a tile that plays an animation or a video - the still is only a stand-in for it.
            var play = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 3),
                Margin = new Thickness(6),
                IsHitTestVisible = false,
                Child = new TextBlock { Text = "▶", Foreground = Brushes.White, FontSize = 15 }
            };
            thumbnail = new Grid { Children = { image, play } };
        }

        var caption = new TextBlock
        {
            Text = session.Code + "   " + session.WhenUtc.ToLocalTime().ToString("h:mm tt"),
            Foreground = Brushes.White,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var panel = new StackPanel { Children = { thumbnail, caption } };

        var tile = new Button
        {
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
            Padding = new Thickness(10),
            Cursor = Cursors.Hand,
            Content = panel
        };
        // On a reprint screen a tap reprints straight away. Elsewhere it opens the viewer, which
        // has actions only in a showcase.
        tile.Click += async (_, _) =>
        {
            _lastActivityAt = DateTime.UtcNow;
            if (reprinting)
            {
                await ReprintSessionAsync(session);
            }
            else
            {
                ShowSessionFullSize(session, readyMade);
            }
        };
        return tile;
    }

    /// <summary>
    /// The gallery's reprint action: sends the session to the printer again, after the print
    /// confirmation step when the profile asks for one. Returns true when the copies were sent.
    /// </summary>
    private async Task<bool> ReprintSessionAsync(ArchivedSession session)
    {
        if (_reprinting) return false;          // one reprint at a time, whatever the surface asked
        _reprinting = true;
        try
        {
            if (_profile.PrintOptions.ConfirmBeforePrint)
            {
                var approved = await RequestPrintConfirmationAsync(
                    _profile.PrintOptions.ConfirmTimeoutSeconds, CancellationToken.None);
                // A declined or timed-out confirmation sends nothing and shows no toast.
                if (!approved) return false;
            }

            if (!await _stateMachine.ReprintAsync(session)) return false;

            ShowSessionBrowserToast($"Printing {session.Code} again...");
            return true;
        }
        finally
        {
            _reprinting = false;
        }
    }

    private void ShowSessionBrowserToast(string message)
    {
        ShowSessionBrowserMessage(message);
        // Each toast has its own timer. The message is hidden after 4 seconds only when tiles are
        // showing, so an empty-gallery message stays up.
        var hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        hide.Tick += (_, _) =>
        {
            hide.Stop();
            if (SessionBrowserTiles.Children.Count > 0)
                SessionBrowserEmpty.Visibility = Visibility.Collapsed;
        };
        hide.Start();
    }

    /// <summary>
    /// The guest's own photos, bigger: a video or an animation plays, a still opens enlarged,
    /// and close puts the gallery back.
    /// </summary>
    private void ShowSessionFullSize(ArchivedSession session, bool readyMade = false)
    {
        var strip = session.StripPath;
        // A session without a strip never opens, even if it has a video.
        if (strip == null) return;

        try
        {
            // Earlier playback is stopped before anything new opens in the viewer.
            _viewerAnimation?.Stop();
            StopViewerVideo();
            // A video is tried first, then the animation, then the still strip.
            if (session.VideoPath is { } videoPath && TryPlayVideoInViewer(videoPath))
            {
                SessionViewerCaption.Text = session.Code + "  -  "
                    + session.WhenUtc.ToLocalTime().ToString("MMM d, h:mm tt");
                SessionViewerStatus.Visibility = Visibility.Collapsed;
                SessionViewerActions.Children.Clear();
                if (readyMade)
                {
                    BuildGalleryActions(session);
                }
                SessionViewerOverlay.Visibility = Visibility.Visible;
                return;
            }
            var animation = session.AnimationPath;
            if (animation == null || !TryPlayInViewer(animation))
            {
                SessionViewerImage.Source = LoadImageFromFile(strip);
            }
            SessionViewerCaption.Text = session.Code + "  -  "
                + session.WhenUtc.ToLocalTime().ToString("MMM d, h:mm tt");
            SessionViewerStatus.Visibility = Visibility.Collapsed;
            // The actions are rebuilt on every open, so they always belong to this session.
            SessionViewerActions.Children.Clear();
            if (readyMade)
            {
                BuildGalleryActions(session);
            }
            SessionViewerOverlay.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            OnFault(new BoothFault(BoothComponent.Ui, "", $"Could not open that strip: {ex.Message}"));
        }
    }

    /// <summary>
    /// What a guest may do with a past photo, as the gallery settings allow: send it, print it
    /// again, or delete it.
    /// </summary>
    private void BuildGalleryActions(ArchivedSession session)
    {
        var gallery = _profile.GuestGallery;
        // An action appears only when the gallery allows it and a delivery provider for that
        // channel is registered.
        if (gallery.AllowText && HasChannel("Sms"))
        {
            SessionViewerActions.Children.Add(GalleryAction("Text it to me", () => SendFromGalleryAsync(session, "Sms")));
        }
        if (gallery.AllowEmail && HasChannel("Email"))
        {
            SessionViewerActions.Children.Add(GalleryAction("Email it to me", () => SendFromGalleryAsync(session, "Email")));
        }
        if (gallery.AllowQr && HasChannel("Qr"))
        {
            SessionViewerActions.Children.Add(GalleryAction("QR code", () => SendFromGalleryAsync(session, "Qr")));
        }
        // Reprints are also offered only when the booth allows them, and never for a video
        // session.
        if (gallery.AllowReprint && _profile.PrintOptions.AllowReprints && !session.IsVideo)
        {
            SessionViewerActions.Children.Add(GalleryAction("Print again", async () =>
            {
                if (await ReprintSessionAsync(session))
                {
                    ShowViewerStatus($"Printing {session.Code} again...");
                }
            }));
        }
        if (gallery.AllowDelete)
        {
            SessionViewerActions.Children.Add(GalleryAction("Delete", () => DeleteFromGalleryAsync(session)));
        }
    }

    private bool HasChannel(string channel) =>
        _deliveryProviders.Any(p => string.Equals(p.Channel, channel, StringComparison.OrdinalIgnoreCase));

    private Button GalleryAction(string label, Func<Task> work)
    {
        var button = new Button
        {
            Content = label,
            Padding = new Thickness(24, 12, 24, 12),
            FontSize = 19,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Each button keeps its own flag, so different actions may still run side by side.
        var running = false;
        button.Click += async (_, _) =>
        {
            if (running) return;                    // a slow send cannot be started twice by an impatient tap
            running = true;
            try
            {
                _lastActivityAt = DateTime.UtcNow;
                await work();
            }
            finally
            {
                running = false;
            }
        };
        return button;
    }

    private void ShowViewerStatus(string message)
    {
        SessionViewerStatus.Text = message;
        SessionViewerStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Sends a past photo to the guest by text, email or QR code, asking for the phone number
    /// or address on the touch keyboard first.
    /// </summary>
    private async Task SendFromGalleryAsync(ArchivedSession session, string channel)
    {
        // A QR code needs no destination, so it is sent with an empty one.
        var destination = "";
        if (!channel.Equals("Qr", StringComparison.OrdinalIgnoreCase))
        {
            var isText = channel.Equals("Sms", StringComparison.OrdinalIgnoreCase);
            var keyboard = GuestKeyboard(isText ? "Enter your phone number" : "Enter your email address",
                isText ? TouchKeyboardMode.Numeric : TouchKeyboardMode.Email);
            if (isText)
            {
                keyboard.WithPhoneCountry(_profile.Messaging.PhoneCountry);
            }
            // A cancelled or blank entry sends nothing.
            if (!ShowPanel(keyboard) || string.IsNullOrWhiteSpace(keyboard.Result)) return;
            destination = keyboard.Result.Trim();
        }

        _qrForViewer = channel.Equals("Qr", StringComparison.OrdinalIgnoreCase);
        // These fields are set only while the send runs. The finally clears the code even when the
        // send throws.
        _archivedSendCode = session.Code;
        try
        {
            var ok = await _stateMachine.SendArchivedAsync(session, channel, destination);
            if (ok) ShowViewerStatus(channel.Equals("Qr", StringComparison.OrdinalIgnoreCase) ? "Scan the code" : "Sent.");
        }
        finally
        {
            _archivedSendCode = null;
        }
    }

    private async Task DeleteFromGalleryAsync(ArchivedSession session)
    {
        if (_profile.GuestGallery.RequirePinToDelete &&
            !await AttendantApprovesAsync("Attendant password to delete this photo")) return;

        // The viewer may be showing this very strip - its file is about to go.
        StopViewerVideo();
        // If the deletion fails, the viewer and gallery stay as they are.
        if (!_stateMachine.DeleteSession(session)) return;
        HideSessionViewer();
        // The gallery is rebuilt for the current screen so the deleted tile disappears.
        RenderSessionBrowser(_stateMachine.CurrentScreen);
        ShowSessionBrowserToast("Photo removed.");
    }

    private void SessionViewerClose_Click(object sender, RoutedEventArgs e)
    {
        _lastActivityAt = DateTime.UtcNow;
        HideSessionViewer();
    }
}
