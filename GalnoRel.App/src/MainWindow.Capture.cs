using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GalnoRel.App.Editor;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.App;

/// <summary>
/// Taking the pictures: the countdown, the recording's time left, each photo as it comes in
/// and its review, and the live view with its framing, mirror and trial watermark.
/// </summary>
public partial class MainWindow
{
    /// <summary>The photo whose countdown is running, so a countdown GIF restarts at each shot.</summary>
    private int _countdownPhoto;

    /// <summary>
    /// The countdown's look for this screen: the profile's font, size, colour and panel, in
    /// the screen's countdown spot, with the countdown picture when there is one.
    /// </summary>
    private void StyleCountdown(Screen screen)
    {
        var look = _profile.Session;
        var colour = BrushFromHex(look.CountdownColor, "#FFFFFF");
        var size = SessionSettings.SafeCountdownFontSize(look.CountdownFontSize);
        CountdownText.FontFamily = AppFonts.Resolve(_profile, look.CountdownFont);
        CountdownText.FontSize = size;
        CountdownText.Foreground = colour;
        CountdownLead.FontFamily = CountdownText.FontFamily;
        CountdownLead.FontSize = Math.Max(SessionSettings.MinCountdownFontSize, size / 3.0);
        CountdownLead.Foreground = colour;
        CountdownCounter.Foreground = colour;
        // The panel is drawn at about 70%, so the camera still shows through.
        var panel = look.CountdownBackground.Length == 7 && look.CountdownBackground[0] == '#'
            ? "#B3" + look.CountdownBackground[1..]
            : look.CountdownBackground;
        CountdownBackdrop.Background = BrushFromHex(panel, "#00000000");
        CountdownRing.Stroke = colour;
        CountdownRing.Width = CountdownRing.Height = size * 1.6;
        CountdownRing.Visibility = look.CountdownStyle == CountdownStyle.Circle ? Visibility.Visible : Visibility.Collapsed;
        StyledInlines.SetStyled(CountdownLead, look.CountdownLeadText, _stateMachine.ScreenTokens);
        CountdownLead.Visibility = Visibility.Collapsed;
        CountdownCounter.Visibility = Visibility.Collapsed;
        CountdownText.Text = "";

        StopCountdownGif();
        if (look.HasCountdownImage)
        {
            try
            {
                var path = ProfileLoader.ResolveAsset(_profile, look.CountdownImage);
                if (File.Exists(path))
                {
                    CountdownImage.Height = SessionSettings.SafeCountdownImageHeight(look.CountdownImageHeight);
                    if (ScreenMedia.KindOf(path) == ScreenMediaKind.AnimatedGif) _countdownGifPath = path;
                    else CountdownImage.Source = LoadImage(path);
                }
                else
                {
                    _eventLogger.Log(_profile.Id, "Error", $"The countdown picture is missing: {look.CountdownImage}");
                }
            }
            catch (Exception ex)
            {
                _eventLogger.Log(_profile.Id, "Error", $"The countdown picture failed to load: {ex.Message}");
            }
        }
        _countdownPhoto = 0;
        PlaceOnRoot(CountdownPanel, screen.CountdownRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.Countdown));
    }

    private void StopCountdownGif()
    {
        _countdownGif?.Stop();
        _countdownGifPath = null;
        CountdownImage.Source = null;
        CountdownImage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// One second of the countdown: the number (or the picture in its place), which photo is
    /// coming, and at zero the words said as the shot is taken.
    /// </summary>
    private void ShowCountdown(CountdownTick tick)
    {
        var screen = _stateMachine.CurrentScreen;
        if (!Shows(screen, "countdown")) return;
        // A button can start a countdown on a screen that doesn't open with one.
        if (CountdownPanel.Visibility != Visibility.Visible)
        {
            StyleCountdown(screen);
            CountdownPanel.Visibility = Visibility.Visible;
        }
        var look = _profile.Session;
        var picture = CountdownImage.Source is not null || _countdownGifPath is not null;
        if (tick.PhotoNumber != _countdownPhoto)
        {
            // A GIF starts again at each shot's countdown.
            _countdownPhoto = tick.PhotoNumber;
            if (_countdownGifPath is { } gif)
            {
                _countdownGif ??= new AnimatedGifPlayer(CountdownImage);
                _countdownGif.Play(gif);
            }
        }

        CountdownCounter.Text = $"Photo {tick.PhotoNumber} of {tick.PhotoCount}";
        CountdownCounter.Visibility = look.CountdownShowsPhotoCounter && tick.PhotoCount > 1
            ? Visibility.Visible : Visibility.Collapsed;
        if (tick.IsCapturingNow)
        {
            // At the shot the words show in place of the picture and the numbers.
            CountdownImage.Visibility = Visibility.Collapsed;
            CountdownLead.Visibility = Visibility.Collapsed;
            StyledInlines.SetStyled(CountdownText, look.CountdownText.Replace("{photos}", tick.PhotoCount.ToString()),
                _stateMachine.ScreenTokens);
            CountdownText.Visibility = Visibility.Visible;
            return;
        }

        CountdownImage.Visibility = picture ? Visibility.Visible : Visibility.Collapsed;
        CountdownLead.Visibility = string.IsNullOrWhiteSpace(look.CountdownLeadText) ? Visibility.Collapsed : Visibility.Visible;
        CountdownText.Text = tick.SecondsRemaining.ToString();
        // A picture stands in for the numbers unless they are drawn onto it.
        CountdownText.Visibility = !picture || look.CountdownNumbersOverImage ? Visibility.Visible : Visibility.Collapsed;
        if (look.CountdownStyle == CountdownStyle.Pulse)
        {
            var pop = new DoubleAnimation(1.35, 1, TimeSpan.FromMilliseconds(350)) { EasingFunction = new QuadraticEase() };
            CountdownPulse.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            CountdownPulse.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }
    }

    /// <summary>A timed recording's time left, until it finishes.</summary>
    private void ShowRecording(RecordingTick tick)
    {
        if (tick.Finished)
        {
            RecordingBadge.Visibility = Visibility.Collapsed;
            return;
        }
        _lastActivityAt = DateTime.UtcNow;
        RecordingBadgeText.Text = $"● REC  {tick.SecondsRemaining} s";
        RecordingBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A photo was taken: the panes that follow the latest shot show it, and the strip and the
    /// screen's words catch up with it.
    /// </summary>
    private void OnPhotoCaptured(byte[] photo)
    {
        _lastActivityAt = DateTime.UtcNow;
        var screen = _stateMachine.CurrentScreen;
        try
        {
            ImageSource? shown = null;
            foreach (var (pane, host) in _photoPanes)
                if (pane.FollowsTheLatestShot && host is Image image)
                    image.Source = shown ??= LoadImageFromBytes(photo);
        }
        catch (Exception ex)
        {
            _eventLogger.Log(_profile.Id, "Error", $"Could not show the photo just taken: {ex.Message}");
        }
        if (_sessionRecord is { } record) PersistSession(record);
        if (screen.ShowStripPreview) RenderStripPreview(screen);
        RefreshScreenTexts();
    }

    /// <summary>
    /// Shows the photo just taken for as long as the capture mode says, then puts it away; the
    /// booth waits for it before the next countdown.
    /// </summary>
    private async Task ShowPhotoReviewAsync(byte[] photo, int durationMs, CancellationToken ct)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            var screen = _stateMachine.CurrentScreen;
            if (!Shows(screen, "review")) return;
            PhotoReviewImage.Source = LoadImageFromBytes(photo);
            PlaceInLayers(PhotoReviewBorder, screen.PhotoReviewRegion ?? ScreenElements.DefaultRegionFor(ScreenElementKind.PhotoReview));
            // The screen's layer order names no review (its review panes are "photo:" keys), so
            // the shot is put above every layer while it shows, not under the live view.
            Panel.SetZIndex(PhotoReviewBorder, int.MaxValue);
            PhotoReviewBorder.Visibility = Visibility.Visible;
        });
        try
        {
            await Task.Delay(Math.Max(0, durationMs), ct);
        }
        finally
        {
            await Dispatcher.InvokeAsync(() =>
            {
                PhotoReviewBorder.Visibility = Visibility.Collapsed;
                PhotoReviewImage.Source = null;
            });
        }
    }

    /// <summary>
    /// A decoded live-view frame: through the chosen filter, onto the kiosk when it shows the
    /// live view, and onto the second screen when that does.
    /// </summary>
    private void ShowLiveFrame(BitmapSource frame)
    {
        _liveFrameShownAt = Environment.TickCount64;
        var shown = _liveFilter is null ? frame : _liveFilter.Apply(frame);
        if (Volatile.Read(ref _liveViewShown) != 0)
        {
            if (_liveFrameSize.Width != frame.PixelWidth || _liveFrameSize.Height != frame.PixelHeight)
            {
                _liveFrameSize = new Size(frame.PixelWidth, frame.PixelHeight);
                LayoutLiveViewFraming();
            }
            if (!ReferenceEquals(LiveViewImage.Source, shown)) LiveViewImage.Source = shown;
        }
        _outside?.ShowFrame(shown);
    }

    /// <summary>The live view follows its spot's size, so the framing is laid out again when it changes.</summary>
    private void ApplyLiveViewFraming()
    {
        LiveViewClip.SizeChanged += (_, _) => LayoutLiveViewFraming();
        LayoutLiveViewFraming();
    }

    /// <summary>
    /// Lays the frame out so the part the photo keeps fills the live view's spot, as the
    /// capture will be cropped; the rest of the frame falls outside and is clipped.
    /// </summary>
    private void LayoutLiveViewFraming()
    {
        double width = LiveViewClip.ActualWidth, height = LiveViewClip.ActualHeight;
        double frameWidth = _liveFrameSize.Width, frameHeight = _liveFrameSize.Height;
        if (width <= 0 || height <= 0 || frameWidth <= 0 || frameHeight <= 0) return;
        // After a switch to the backup camera the capture is not cropped, so neither is the view.
        var framing = _profile.Framing;
        bool crops = framing.CropsTheCapture && !_stateMachine.PhotoCameraReplaced;
        double x = crops ? framing.X : 0, y = crops ? framing.Y : 0;
        double keptWidth = (crops ? framing.Width : 1) * frameWidth, keptHeight = (crops ? framing.Height : 1) * frameHeight;
        // The kept part covers the spot, as a photo filling a box does.
        var scale = Math.Max(width / keptWidth, height / keptHeight);
        LiveViewFrame.Width = width;
        LiveViewFrame.Height = height;
        LiveViewImage.Width = frameWidth * scale;
        LiveViewImage.Height = frameHeight * scale;
        Canvas.SetLeft(LiveViewImage, (width - keptWidth * scale) / 2 - x * frameWidth * scale);
        Canvas.SetTop(LiveViewImage, (height - keptHeight * scale) / 2 - y * frameHeight * scale);
    }

    /// <summary>
    /// On a booth still in trial the live view carries the watermark the photos will, so the
    /// guest sees it before paying; it goes when the licence comes in.
    /// </summary>
    private void ApplyTrialWatermarkOverlay()
    {
        void Apply() => LiveViewWatermark.Visibility =
            App.License.State.IsWatermarked ? Visibility.Visible : Visibility.Collapsed;
        Apply();
        EventHandler<GalnoRel.Core.Licensing.LicenseState> changed = (_, _) => Dispatcher.BeginInvoke(new Action(Apply));
        App.License.StateChanged += changed;
        Closed += (_, _) => App.License.StateChanged -= changed;
    }

    /// <summary>Writes the camera settings calibrated for this profile back to the camera.</summary>
    private void ApplyCameraTuning()
    {
        if (_cameraProvider is not ICameraControls controls || _profile.CameraTuning.Controls.Count == 0) return;
        try
        {
            var applied = CameraTuningApplier.Apply(controls, _profile.CameraTuning);
            _eventLogger.Log(_profile.Id, "CameraTuned", $"{applied} of {_profile.CameraTuning.Controls.Count} camera settings applied");
        }
        catch (Exception ex)
        {
            _eventLogger.Log(_profile.Id, "Error", $"The camera settings could not be applied: {ex.Message}");
        }
    }
}
