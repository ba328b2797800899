using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalnoRel.App.CustomCode;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Ios;
using GalnoRel.Core.Models;

namespace GalnoRel.App;

/// <summary>
/// The screen's frame: drawing a screen, placing what it shows, the buttons and keys a guest
/// presses, the exit button, the QR code, the gallery's viewer and the pictures it all loads.
/// </summary>
public partial class MainWindow
{
    private DispatcherTimer? _popupTimer;

    /// <summary>
    /// Draws the screen the booth moved to. A screen that fails to draw is a fault on the
    /// screen, not a booth that stops.
    /// </summary>
    private void RenderScreen(Screen screen)
    {
        try
        {
            RenderScreenCore(screen);
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, $"Drawing screen '{screen.Id}'");
            OnFault(new BoothFault(BoothComponent.Ui, "", $"Screen {screen.Id} could not be drawn: {ex.Message}"));
        }
    }

    /// <summary>
    /// A guest pressed one of the screen's buttons: its actions run in the booth, as long as
    /// the booth is still on the screen the button belongs to.
    /// </summary>
    private async Task RunHotspotAsync(Hotspot hotspot)
    {
        // The tap that closed a panel can land on the button under it a moment later.
        if (JustClosedAPanel)
        {
            _eventLogger.Log(_profile.Id, "TapIgnored", $"button '{hotspot.Id}' - a panel had just closed");
            return;
        }
        _lastActivityAt = DateTime.UtcNow;
        var screen = _stateMachine.CurrentScreen;
        if (!screen.Hotspots.Contains(hotspot)) return;
        Interlocked.Increment(ref _chainsRunning);
        try
        {
            await GuardedAsync(() => _stateMachine.ActivateHotspotAsync(hotspot.Id, screen),
                $"The '{hotspot.Label ?? hotspot.Id}' button");
        }
        finally
        {
            Interlocked.Decrement(ref _chainsRunning);
        }
    }

    /// <summary>
    /// A key on a keyboard or a button box: the profile's key bindings run it. In the demo,
    /// Esc closes the window.
    /// </summary>
    private async void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_demo && e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        if (e.IsRepeat || KeyNames.Describe(e) is not { } key) return;
        var busy = _stateMachine.IsAskingForPayment || _stateMachine.IsRunningScreenSteps;
        if (Keybind.Find(_profile, _stateMachine.CurrentScreen, key, busy) is null) return;
        e.Handled = true;
        _lastActivityAt = DateTime.UtcNow;
        Interlocked.Increment(ref _chainsRunning);
        try
        {
            await GuardedAsync(() => _stateMachine.ActivateKeybindAsync(key), $"The {key} key");
        }
        finally
        {
            Interlocked.Decrement(ref _chainsRunning);
        }
    }

    /// <summary>
    /// The exit button: shown where the profile asks for it, and still there to tap, unseen,
    /// where it is hidden, as long as the password guards leaving.
    /// </summary>
    private void ApplyExitButton(Screen screen)
    {
        if (_demo || !KioskExitButton.IsInUse(_profile))
        {
            ExitButton.Visibility = Visibility.Collapsed;
            return;
        }
        var shows = KioskExitButton.ShowsOn(_profile, screen);
        ExitButton.Background = shows ? new SolidColorBrush(Color.FromArgb(0xE6, 0xB4, 0x23, 0x18)) : Brushes.Transparent;
        ExitButton.Foreground = shows ? Brushes.White : Brushes.Transparent;
        ExitButton.Tag = KioskExitButton.RegionFor(screen);
        ExitButton.Visibility = Visibility.Visible;
        PlaceOnRoot(ExitButton, KioskExitButton.RegionFor(screen));
    }

    private async void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        if (JustClosedAPanel) return;
        if (!await AttendantApprovesAsync("Attendant password to leave the booth")) return;
        _eventLogger.Log(_profile.Id, "KioskExited", "The attendant left the booth with the exit button.");
        Close();
    }

    /// <summary>
    /// Asks for the attendant password on the touch keyboard. A booth with no password in use
    /// asks nothing and lets the attendant through.
    /// </summary>
    private Task<bool> AttendantApprovesAsync(string prompt)
    {
        var security = _profile.Security;
        if (!security.PasswordActive) return Task.FromResult(true);
        var keyboard = GuestKeyboard(prompt, TouchKeyboardMode.Password);
        if (!ShowPanel(keyboard, "Attendant password") || keyboard.Result is not { } typed) return Task.FromResult(false);
        if (security.VerifyPassword(typed))
        {
            _eventLogger.Log(_profile.Id, "AttendantApproved", prompt);
            return Task.FromResult(true);
        }
        _eventLogger.Log(_profile.Id, "AttendantRefused", prompt + " - the password did not match");
        ShowFaultBanner("That password is not right.");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Shows the screen's Custom Code page when it has one and the page is switched on on this
    /// PC; any other screen puts the page that was showing away.
    /// </summary>
    private void RenderCustomCode(Screen screen)
    {
        if (screen.CustomCode is not null && _stateMachine.CustomCodeAllowed)
        {
            _customCode ??= new CustomCodeView(_profile, _stateMachine, CustomCodeLayer,
                message => _eventLogger.Log(_profile.Id, "CustomCode", message, sessionCode: SessionCodeOrNull),
                agreed => RecordRepostAnswer(agreed, _stateMachine.Visit),
                () =>
                {
                    _screenWantsLiveView = Volatile.Read(ref _liveViewShown) != 0 || _customCode is { WantsFrames: true };
                    ApplyLiveViewWanted();
                });
            _customCode.Show(screen);
            return;
        }
        _customCode?.Dispose();
        _customCode = null;
    }

    /// <summary>
    /// Over a live view that fills the screen, the design goes on top when the screen asks,
    /// so its windows frame the guest.
    /// </summary>
    private void RenderDesignOverlay(Screen screen, bool overViewport)
    {
        DesignOverlayImage.Source = null;
        DesignOverlayImage.Visibility = Visibility.Collapsed;
        if (!overViewport || string.IsNullOrWhiteSpace(screen.BackgroundImage)) return;
        try
        {
            var path = ProfileLoader.ResolveAsset(_profile, screen.BackgroundImage);
            if (!File.Exists(path))
            {
                OnFault(new BoothFault(BoothComponent.Ui, "", $"Screen {screen.Id} design is missing: {screen.BackgroundImage}"));
                return;
            }
            DesignOverlayImage.Source = LoadDesign(path);
            DesignOverlayImage.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            OnFault(new BoothFault(BoothComponent.Ui, "", $"Screen {screen.Id} design failed to load: {ex.Message}"));
        }
    }

    /// <summary>
    /// The screen's strip panes: the guest's photos in each design the screen offers, so the
    /// buttons over them pick one.
    /// </summary>
    private void RenderStripDesignChoices(Screen screen)
    {
        foreach (var pane in screen.PhotoPanes.Where(p => p.IsStrip && Shows(screen, "photo:" + p.Id)))
        {
            try
            {
                if (StripImageFor(pane.StripDesign) is not { } strip) continue;
                AddPhotoPane(pane, strip);
            }
            catch (Exception ex)
            {
                OnFault(new BoothFault(BoothComponent.Ui, "", $"Could not show the '{pane.StripDesign}' strip: {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Where the review of each photo goes, and the screen's photo panes with the photos they
    /// pick.
    /// </summary>
    private void PlacePhotoReview(Screen screen)
    {
        PlaceInLayers(PhotoReviewBorder, screen.PhotoReviewRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.PhotoReview));
        var photos = _stateMachine.OutputPhotos;
        foreach (var pane in screen.PhotoPanes.Where(p => !p.IsStrip && Shows(screen, "photo:" + p.Id)))
        {
            var slots = PhotoSelection.SlotsFor(pane.FollowsTheLatestShot ? PhotoSelection.Last : pane.Photo, photos.Count);
            var photo = slots.Count > 0 && slots[^1] < photos.Count ? photos[slots[^1]] : null;
            try
            {
                AddPhotoPane(pane, photo is null ? null : LoadImageFromBytes(photo));
            }
            catch (Exception ex)
            {
                OnFault(new BoothFault(BoothComponent.Ui, "", $"Could not show a photo in '{pane.Id}': {ex.Message}"));
            }
        }
    }

    private void AddPhotoPane(PhotoPane pane, ImageSource? picture)
    {
        var host = new Image { Source = picture, Stretch = Stretch.Uniform, Tag = pane };
        RenderOptions.SetBitmapScalingMode(host, DesignScaling);
        PhotoPaneHost.Children.Add(host);
        _photoPanes.Add((pane, host));
        PlaceInLayers(host, pane.Region);
    }

    private void LayersHost_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutOverlays();

    /// <summary>
    /// Puts everything placed by region where its region says, at the window's size: called
    /// after a screen is drawn and whenever the window changes size.
    /// </summary>
    private void LayoutOverlays()
    {
        PlaceInLayers(LiveViewClip, _liveViewRegion);
        PlaceInLayers(LiveViewWatermarkBox, _liveViewRegion);
        LayoutLiveViewFraming();
        PlaceInLayers(StripPreviewBorder, _stripPreviewRegion);
        PlaceInLayers(AnimationPreviewBorder, _animationRegion);
        PlaceInLayers(SessionVideoBorder, _sessionVideoRegion);
        var screen = _stateMachine.CurrentScreen;
        PlaceInLayers(PhotoReviewBorder, screen.PhotoReviewRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.PhotoReview));
        foreach (var (pane, host) in _photoPanes) PlaceInLayers(host, pane.Region);
        LayoutSessionBrowser();
        LayoutOverlayLayer();
        LayoutForm();
        LayoutInlinePicker();
        LayoutDesignAssets();
        LayoutHotspots();
        if (CountdownPanel.Visibility == Visibility.Visible)
            PlaceOnRoot(CountdownPanel, screen.CountdownRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.Countdown));
        if (QrCodeBorder.Visibility == Visibility.Visible) PlaceQrCode();
        if (ExitButton.Tag is LayoutRegion exit) PlaceOnRoot(ExitButton, exit);
    }

    /// <summary>Each button over its spot on the design.</summary>
    private void LayoutHotspots()
    {
        foreach (var button in _dynamicLayers.SelectMany(l => l.Children.OfType<Button>()))
        {
            if (button.Tag is not Hotspot hotspot) continue;
            PlaceInLayers(button, new LayoutRegion { X = hotspot.X, Y = hotspot.Y, Width = hotspot.Width, Height = hotspot.Height });
        }
    }

    private void LayoutSessionBrowser() => PlaceInLayers(SessionBrowserPanel, _sessionBrowserRegion);

    /// <summary>The QR code, square, in the middle of the spot the screen gives it.</summary>
    private void PlaceQrCode()
    {
        var region = ScreenElements.QrPlacement(_stateMachine.CurrentScreen);
        var width = RootGrid.ActualWidth;
        var height = RootGrid.ActualHeight;
        if (width <= 0 || height <= 0) return;
        var side = Math.Max(60, Math.Min(region.Width * width, region.Height * height));
        QrCodeBorder.Width = side;
        QrCodeBorder.Height = side;
        QrCodeBorder.Margin = new Thickness(
            region.X * width + (region.Width * width - side) / 2,
            region.Y * height + (region.Height * height - side) / 2, 0, 0);
    }

    /// <summary>
    /// The photo link's code is ready: in the pop-up the screen asks for, in its spot on the
    /// screen, or over the gallery's viewer when a past photo is being sent.
    /// </summary>
    private void ShowQrCode(byte[] png)
    {
        var code = LoadImageFromBytes(png);
        if (_qrForViewer)
        {
            ShowQrPopup(new NumberPrompt(), code);
            return;
        }
        var screen = _stateMachine.CurrentScreen;
        if (!Shows(screen, "qr")) return;
        if (screen.QrPopup is { } popup)
        {
            ShowQrPopup(popup, code);
            return;
        }
        // A code made for a screen the guest has left is not put on one with no place for it.
        if (!ReferenceEquals(_qrExpectedScreen, screen) && !ScreenElements.DrawsQrBox(screen)) return;
        QrCodeImage.Source = code;
        PlaceQrCode();
        QrCodeBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A pop-up that closes by itself: after <paramref name="seconds"/> (none for zero) it is
    /// answered as though <paramref name="timeoutAnswer"/> had been pressed.
    /// </summary>
    private void BeginTimedPopup(int seconds, string what, string timeoutAnswer)
    {
        EndTimedPopup();
        if (seconds <= 0) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) =>
        {
            EndTimedPopup();
            _eventLogger.Log(_profile.Id, "PopupTimedOut",
                $"{what}: nobody answered in {seconds} s, so {timeoutAnswer}", sessionCode: SessionCodeOrNull);
            // Done keeps the number showing; anything else is a cancel.
            _pendingNumber?.TrySetResult(timeoutAnswer == "Done" ? _numberValue : null);
        };
        _popupTimer = timer;
        timer.Start();
    }

    private void EndTimedPopup()
    {
        _popupTimer?.Stop();
        _popupTimer = null;
    }

    /// <summary>The gallery's viewer put away, with anything it was playing.</summary>
    private void HideSessionViewer()
    {
        _viewerAnimation?.Stop();
        StopViewerVideo();
        SessionViewerImage.Source = null;
        SessionViewerActions.Children.Clear();
        SessionViewerOverlay.Visibility = Visibility.Collapsed;
        _qrForViewer = false;
        CloseQrPopup();
    }

    private void StopViewerVideo()
    {
        SessionViewerVideo.Stop();
        SessionViewerVideo.Close();
        SessionViewerVideo.Source = null;
        SessionViewerVideo.Visibility = Visibility.Collapsed;
        SessionViewerImage.Visibility = Visibility.Visible;
    }

    /// <summary>Plays a past session's animation in the viewer; false when it can't.</summary>
    private bool TryPlayInViewer(string animationPath)
    {
        if (!File.Exists(animationPath)) return false;
        try
        {
            if (_viewerAnimation is null)
            {
                _viewerAnimation = new AnimatedGifPlayer(SessionViewerImage);
                _viewerAnimation.PlaybackDegraded += (_, message) => _eventLogger.Log(_profile.Id, "Error", message);
            }
            _viewerAnimation.Play(animationPath);
            return true;
        }
        catch (Exception ex)
        {
            _eventLogger.Log(_profile.Id, "Error", $"Could not play that animation: {ex.Message}");
            return false;
        }
    }

    /// <summary>Plays a past session's video in the viewer, sound on; false when it can't.</summary>
    private bool TryPlayVideoInViewer(string videoPath)
    {
        if (!File.Exists(videoPath)) return false;
        try
        {
            SessionViewerImage.Source = null;
            SessionViewerImage.Visibility = Visibility.Collapsed;
            SessionViewerVideo.IsMuted = false;
            SessionViewerVideo.Source = new Uri(videoPath, UriKind.Absolute);
            SessionViewerVideo.Visibility = Visibility.Visible;
            SessionViewerVideo.Play();
            return true;
        }
        catch (Exception ex)
        {
            StopViewerVideo();
            _eventLogger.Log(_profile.Id, "Error", $"Could not play that video: {ex.Message}");
            return false;
        }
    }

    private void SessionViewerVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Later loops play muted, as the session video does.
        SessionViewerVideo.IsMuted = true;
        SessionViewerVideo.Position = TimeSpan.Zero;
        SessionViewerVideo.Play();
    }

    private void SessionViewerVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        _eventLogger.Log(_profile.Id, "Error", $"A past session's video would not play: {e.ErrorException?.Message}");
        StopViewerVideo();
        ShowViewerStatus("That video can't be played here.");
    }

    /// <summary>
    /// The demo shows the booth at the size of the iPhone or iPad the profile is made for,
    /// as large as fits in the middle of the monitor.
    /// </summary>
    private void SizeAsDevice()
    {
        var (width, height) = IosDevices.For(_profile.Display).Pixels(_profile.Display.IsPortrait);
        if (width <= 0 || height <= 0) return;
        var fit = Math.Min(Width * 0.9 / width, Height * 0.9 / height);
        Left += (Width - width * fit) / 2;
        Top += (Height - height * fit) / 2;
        Width = width * fit;
        Height = height * fit;
    }

    /// <summary>Designs are drawn smooth; the live view, decoded every frame, stays quick.</summary>
    private void ApplyDesignQuality()
    {
        foreach (var design in new[] { BackgroundImage, BackgroundGifImage, VideoCover, DesignOverlayImage,
                     OverlayImage, OverlayGifImage, StripPreviewImage, AnimationPreviewImage, PhotoReviewImage, SessionViewerImage })
            RenderOptions.SetBitmapScalingMode(design, DesignScaling);
    }

    /// <summary>A screen's design, decoded at the window's width: a design is never shown bigger.</summary>
    private ImageSource LoadDesign(string path) => LoadImageFromFile(path, 0, (int)Math.Ceiling(Math.Max(ActualWidth, Width)));

    /// <summary>A picture the screen places (an asset, a backdrop), decoded whole.</summary>
    private ImageSource LoadImage(string path) => LoadImageFromFile(path);

    /// <summary>Pictures in memory - a photo, a strip, a code - as a frozen image.</summary>
    private static BitmapImage LoadImageFromBytes(byte[] bytes)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(bytes, false))
        {
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A picture file, read whole and let go of at once so the file can be replaced or
    /// deleted, decoded no taller than <paramref name="decodeHeight"/> when one is given.
    /// </summary>
    private static BitmapImage LoadImageFromFile(string path, int decodeHeight = 0) => LoadImageFromFile(path, decodeHeight, 0);

    private static BitmapImage LoadImageFromFile(string path, int decodeHeight, int decodeWidth)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        if (decodeHeight > 0) bitmap.DecodePixelHeight = decodeHeight;
        else if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Places an element in the layer surface by a region: in its canvas by position, or over
    /// the surface by margin.
    /// </summary>
    private void PlaceInLayers(FrameworkElement element, LayoutRegion region) =>
        Place(element, region, LayersHost.ActualWidth, LayersHost.ActualHeight);

    /// <summary>Places one of the window's own panels by a region of the whole window.</summary>
    private void PlaceOnRoot(FrameworkElement element, LayoutRegion region) =>
        Place(element, region, RootGrid.ActualWidth, RootGrid.ActualHeight);

    private static void Place(FrameworkElement element, LayoutRegion region, double width, double height)
    {
        // Before the first layout pass there is no size; SizeChanged places it again.
        if (width <= 0 || height <= 0) return;
        element.Width = Math.Max(1, region.Width * width);
        element.Height = Math.Max(1, region.Height * height);
        if (element.Parent is Canvas)
        {
            Canvas.SetLeft(element, region.X * width);
            Canvas.SetTop(element, region.Y * height);
        }
        else
        {
            element.HorizontalAlignment = HorizontalAlignment.Left;
            element.VerticalAlignment = VerticalAlignment.Top;
            element.Margin = new Thickness(region.X * width, region.Y * height, 0, 0);
        }
    }
}
