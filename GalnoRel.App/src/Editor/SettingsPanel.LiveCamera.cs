using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// The camera page's live side: the camera opened while the page shows, its preview, the
/// controls it offers, the look applied to its photos, and the live view settings.
/// </summary>
public partial class SettingsPanel
{
    /// <summary>
    /// The camera this profile names, made the way the booth makes it, test mode's stand-in
    /// included. One with no camera chosen cannot be opened.
    /// </summary>
    internal static ICameraProvider CreateCamera(Profile profile) =>
        MainWindow.CreateCameraProvider(profile, TestingSettings.Load())
        ?? throw new InvalidOperationException("No camera is chosen under Camera.");

    /// <summary>
    /// Opens the profile's camera for the page. An automatic open lets a failure reach its
    /// caller; one from a button says what went wrong itself.
    /// </summary>
    private async Task OpenLiveCamera(bool automatic)
    {
        if (_liveCamera != null || _openingCamera) return;
        _openingCamera = true;
        ICameraProvider? camera = null;
        try
        {
            SetStatus("Opening the camera…");
            camera = CreateCamera(_profile);
            await camera.ConnectAsync();
            // The page was left while the camera opened: nothing on screen would ever close it.
            if (_currentCategory != "Camera & Live View")
            {
                (camera as IDisposable)?.Dispose();
                return;
            }
            _liveCamera = camera;
            _liveControls = (camera as ICameraControls)?.AvailableControls() ?? Array.Empty<CameraControl>();
            // The saved tuning goes on before the first frame is shown.
            if (camera is ICameraControls controls) CameraTuningApplier.Apply(controls, _profile.CameraTuning);
            _previewFrames = new LiveFrameDecoder(Dispatcher, ShowPreviewFrame, "settings preview");
            _framingFrames = new LiveFrameDecoder(Dispatcher, ShowFramingFrame, "settings framing");
            camera.LiveFrameAvailable += OnPreviewFrame;
            camera.LiveFrameAvailable += OnFramingFrame;
            SetStatus("The camera is connected.");
            RefreshCurrentCategory();
        }
        catch (Exception ex) when (!automatic)
        {
            (camera as IDisposable)?.Dispose();
            SetStatus("Could not open the camera: " + ex.Message);
        }
        catch
        {
            (camera as IDisposable)?.Dispose();
            throw;
        }
        finally { _openingCamera = false; }
    }

    /// <summary>Lets go of the page's camera, so the booth or another window can have it.</summary>
    public void CloseLiveCamera()
    {
        var camera = _liveCamera;
        _liveCamera = null;
        _liveControls = Array.Empty<CameraControl>();
        _previewFrames?.Dispose();
        _previewFrames = null;
        _framingFrames?.Dispose();
        _framingFrames = null;
        if (camera == null) return;
        camera.LiveFrameAvailable -= OnPreviewFrame;
        camera.LiveFrameAvailable -= OnFramingFrame;
        // A camera that takes its time to let go does so off the UI thread.
        Task.Run(() =>
        {
            try { (camera as IDisposable)?.Dispose(); }
            catch (Exception) { /* a camera that will not let go is not this page's problem */ }
        });
    }

    /// <summary>
    /// The preview card: the camera's live picture with the look applied, or a test photo, and
    /// the buttons that connect the camera and take one.
    /// </summary>
    private void BuildPreview()
    {
        var card = AddCard("Preview", _liveCamera == null
            ? "Connect the camera to see what it sees, with the look below applied."
            : "What the camera sees now, with the look below applied.");
        _previewImage = new Image { Height = 300, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        if (_previewShowsPhoto && _previewRawPhoto != null) ShowPreviewPhoto();
        card.Children.Add(new Border
        {
            Background = (Brush)ThemeResources.Res(this, "Brush.CardMuted"),
            CornerRadius = new CornerRadius(8),
            MinHeight = 120,
            Child = _previewImage,
        });
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var connect = new Button { Content = _liveCamera == null ? "Connect the camera" : "Disconnect", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        connect.Click += (_, _) =>
        {
            if (_liveCamera == null) { _ = OpenLiveCamera(false); return; }
            CloseLiveCamera();
            _cameraAutoConnectTried = true;
            RefreshCurrentCategory();
        };
        actions.Children.Add(connect);
        if (_liveCamera != null)
        {
            var shoot = new Button { Content = "Take a test photo", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), IsEnabled = !_takingPreviewPhoto };
            shoot.Click += async (_, _) => await TakePreviewPhotoAsync(shoot);
            actions.Children.Add(shoot);
        }
        if (_previewShowsPhoto)
        {
            var live = new Button { Content = "Back to the live picture", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
            live.Click += (_, _) => { _previewShowsPhoto = false; _previewRawPhoto = null; RefreshCurrentCategory(); };
            actions.Children.Add(live);
        }
        var original = new CheckBox { Content = "Show without the look", IsChecked = _previewShowsOriginal, VerticalAlignment = VerticalAlignment.Center };
        original.Checked += (_, _) => { _previewShowsOriginal = true; RefreshPreviewPhoto(); };
        original.Unchecked += (_, _) => { _previewShowsOriginal = false; RefreshPreviewPhoto(); };
        actions.Children.Add(original);
        card.Children.Add(actions);
    }

    /// <summary>A full photo from the camera, held on the preview until the live picture is asked back.</summary>
    private async Task TakePreviewPhotoAsync(Button shoot)
    {
        if (_liveCamera is not { } camera || _takingPreviewPhoto) return;
        _takingPreviewPhoto = true;
        shoot.IsEnabled = false;
        try
        {
            var jpeg = await camera.CaptureAsync();
            _previewRawPhoto = jpeg;
            _previewShowsPhoto = true;
            ShowPreviewPhoto();
            SetStatus("Test photo taken. The look below is drawn on it as you change it.");
        }
        catch (Exception ex) { SetStatus("The camera did not take the photo: " + ex.Message); }
        finally
        {
            _takingPreviewPhoto = false;
            shoot.IsEnabled = true;
        }
    }

    /// <summary>Draws the held photo again once the edits of this moment have landed.</summary>
    private void RefreshPreviewPhoto()
    {
        if (!_previewShowsPhoto || _previewRefreshQueued) return;
        _previewRefreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _previewRefreshQueued = false;
            ShowPreviewPhoto();
        }));
    }

    private void ShowPreviewPhoto()
    {
        if (_previewImage == null || _previewRawPhoto == null) return;
        try
        {
            var jpeg = _previewShowsOriginal ? _previewRawPhoto : _previewAdjuster.Apply(_previewRawPhoto, _profile.CameraTuning.Adjustments);
            _previewImage.Source = _previewSurface.Present(jpeg, 900);
        }
        catch (Exception ex) { SetStatus("The photo could not be drawn: " + ex.Message); }
    }

    /// <summary>Each live frame, at most about eight a second, with the look applied, handed to the decoder.</summary>
    private void OnPreviewFrame(object? sender, byte[] jpeg)
    {
        if (_previewShowsPhoto || _previewFrames is not { } frames) return;
        var now = Environment.TickCount64;
        if (now - _lastPreviewRenderTicks < 125) return;
        _lastPreviewRenderTicks = now;
        try
        {
            frames.Offer(_previewShowsOriginal ? jpeg : _previewAdjuster.Apply(jpeg, _profile.CameraTuning.Adjustments), 640);
        }
        catch (Exception) { /* a frame that cannot be adjusted is skipped; the next one comes soon */ }
    }

    private void ShowPreviewFrame(BitmapSource frame)
    {
        if (_previewImage != null && !_previewShowsPhoto) _previewImage.Source = frame;
    }

    /// <summary>
    /// The controls the connected camera offers (exposure, white balance, focus and the like),
    /// each saved with the profile and set on the camera as it moves.
    /// </summary>
    private void BuildCameraControls(string provider)
    {
        var tuning = _profile.CameraTuning;
        var card = AddCard("Camera settings", "Set on the camera itself, and again each time the booth opens it.");
        if (_liveCamera is not ICameraControls camera || _liveControls.Count == 0)
        {
            AddHint(card, _liveCamera == null
                ? $"Connect the camera to see what it lets you set. {tuning.Controls.Count} setting(s) are saved with this profile."
                : "This camera offers no controls of its own. Use the look below.");
            return;
        }
        var grid = AddGrid(card);
        foreach (var control in _liveControls)
        {
            var saved = tuning.Controls.TryGetValue(control.Id, out var s) ? s : null;
            var reading = camera.Read(control.Id);
            int value = saved?.Value ?? reading?.Value ?? control.Default;
            bool auto = saved?.Auto ?? reading?.Auto ?? false;
            AddLabel(grid, control.Name, control.Detail);
            if (control.IsChoice)
            {
                var picker = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
                foreach (var option in control.Options!) picker.Items.Add(new ComboBoxItem { Content = option.Label, Tag = option.Value });
                picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, value));
                picker.SelectionChanged += (_, _) =>
                {
                    if (_building || (picker.SelectedItem as ComboBoxItem)?.Tag is not int picked) return;
                    // A picked choice turns auto off for this control.
                    tuning.Controls[control.Id] = new CameraControlSetting { Value = picked, Auto = false };
                    if (!camera.Write(control.Id, new CameraControlReading(picked, false)))
                        SetStatus("The camera refused that " + control.Name.ToLowerInvariant() + ". Its mode dial may be locking it.");
                    ProfileEdited?.Invoke(this, EventArgs.Empty);
                };
                Place(grid, picker);
                continue;
            }
            var row = new DockPanel();
            var readout = new TextBlock { Width = 48, VerticalAlignment = VerticalAlignment.Center, Text = auto ? "auto" : value.ToString() };
            var slider = new Slider { Minimum = control.Minimum, Maximum = control.Maximum, Value = value, TickFrequency = Math.Max(1, control.Step), IsSnapToTickEnabled = true, IsEnabled = !auto, VerticalAlignment = VerticalAlignment.Center };
            CheckBox? autoBox = control.SupportsAuto ? new CheckBox { Content = "Auto", IsChecked = auto, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center } : null;
            int countedAt = -1;
            int lastReported = value;
            void Apply(bool isAuto)
            {
                var setting = new CameraControlSetting { Value = (int)slider.Value, Auto = isAuto };
                lastReported = setting.Value;
                tuning.Controls[control.Id] = setting;
                readout.Text = isAuto ? "auto" : setting.Value.ToString();
                slider.IsEnabled = !isAuto;
                // The profile keeps the setting whether or not the camera takes it.
                camera.Write(control.Id, new CameraControlReading(setting.Value, isAuto));
                CountOncePerSave(ref countedAt);
            }
            slider.ValueChanged += (_, _) =>
            {
                if (!_building && autoBox?.IsChecked != true && (int)slider.Value != lastReported) Apply(false);
            };
            DockPanel.SetDock(readout, Dock.Right);
            row.Children.Add(readout);
            if (autoBox != null)
            {
                autoBox.Checked += (_, _) => { if (!_building) Apply(true); };
                autoBox.Unchecked += (_, _) => { if (!_building) Apply(false); };
                DockPanel.SetDock(autoBox, Dock.Right);
                row.Children.Add(autoBox);
            }
            row.Children.Add(slider);
            Place(grid, row, fullWidth: true);
        }
        AddCheckField(card, "Re-apply these if the camera reconnects", tuning.ReapplyOnReconnect, v => tuning.ReapplyOnReconnect = v,
            "A camera that was unplugged or switched off forgets them.");
    }

    /// <summary>The look drawn on every photo: brightness, contrast, colour, warmth and sharpening.</summary>
    private void BuildImageAdjustments()
    {
        var look = _profile.CameraTuning.Adjustments;
        var card = AddCard("Photo adjustments", "Drawn on every photo the booth takes, after the camera. The preview above shows it.");
        var grid = AddGrid(card);
        void Slider(string label, int value, int min, Action<int> set)
        {
            var apply = Counted<int>(v => { set(v); RefreshPreviewPhoto(); });
            AddLabel(grid, label);
            var row = new DockPanel();
            var readout = new TextBlock { Width = 40, Text = value.ToString(), VerticalAlignment = VerticalAlignment.Center };
            var slider = new Slider { Minimum = min, Maximum = 100, Value = value, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
            slider.ValueChanged += (_, _) => { readout.Text = ((int)slider.Value).ToString(); apply((int)slider.Value); };
            DockPanel.SetDock(readout, Dock.Right);
            row.Children.Add(readout);
            row.Children.Add(slider);
            Place(grid, row, fullWidth: true);
        }
        Slider("Brightness", look.Brightness, -100, v => look.Brightness = v);
        Slider("Contrast", look.Contrast, -100, v => look.Contrast = v);
        Slider("Colour", look.Saturation, -100, v => look.Saturation = v);
        Slider("Warmth", look.Warmth, -100, v => look.Warmth = v);
        Slider("Sharpen", look.Sharpen, 0, v => look.Sharpen = v);
        var reset = new Button { Content = "Back to as the camera sees it", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        reset.Click += (_, _) =>
        {
            _profile.CameraTuning.Adjustments = new ImageAdjustments();
            ProfileEdited?.Invoke(this, EventArgs.Empty);
            RefreshCurrentCategory();
        };
        Place(card, reset, fullWidth: true);
    }

    /// <summary>The live picture guests see: whether it shows, mirrored, how often and how sharp.</summary>
    private void BuildLiveViewSettings(string provider)
    {
        var live = _profile.LiveView;
        var card = AddCard("Live view", "The moving picture guests pose to. A change takes effect when the camera is next opened.");
        var grid = AddGrid(card);
        AddCheckField(grid, "Enable live view", live.Enabled, v => live.Enabled = v, "Off: the screens show no moving picture.");
        AddCheckField(grid, "Mirror the preview", live.Mirror, v => live.Mirror = v, "Guests expect a mirror. The photo itself is never flipped.");
        // Only a tethered camera can stop its live view between guests.
        if (provider is "canonedsdk" or "nikonsdk")
            AddCheckField(grid, "Live view only when the booth needs it", live.OnlyWhenNeeded, v => live.OnlyWhenNeeded = v,
                "Rests the camera's sensor between guests. The picture takes a moment to come back.");
        AddIntField(grid, "Preview frame rate", live.PreviewFps, v => live.PreviewFps = v, "Fewer spare the PC; 24 looks smooth.", "fps", ProfileLimits.PreviewFps);
        if (provider == "webcam")
            AddIntField(grid, "JPEG quality", live.JpegQuality, v => live.JpegQuality = v, "Lower sends smaller frames.", "of 100", ProfileLimits.JpegQuality);
    }

    /// <summary>A button that lists the attached cameras again, for one plugged in since the page opened.</summary>
    private void AddRefreshDevicesButton(StackPanel body)
    {
        var refresh = new Button { Content = "Refresh the list", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        refresh.Click += (_, _) => RefreshCurrentCategory();
        body.Children.Add(refresh);
    }
}
