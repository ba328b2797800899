using System.Drawing.Imaging;
using AForge.Video;
using AForge.Video.DirectShow;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera;

/// <summary>
/// Camera provider backed by a USB/built-in webcam via DirectShow.
/// </summary>
public sealed class WebcamProvider : ICameraProvider, ICameraControls, IDisposable
{
    /// <summary>
    /// How long the last frame may be old before the camera is judged gone. Windows keeps
    /// some dead USB cameras in the device list and hands back a feed that never produces a
    /// frame, so this is what turns that into a usable answer.
    /// </summary>
    private static readonly TimeSpan StaleFrameThreshold = TimeSpan.FromSeconds(5);

    private readonly EncoderParameters _jpegQuality;

    // Reused for every encoded frame.
    private readonly MemoryStream _encodeBuffer = new(262_144);

    /// <summary>
    /// Holds a connection back until a webcam has had time to give its device back — a UVC
    /// camera still streaming needs the old capture stopped first — so a slowly responding
    /// webcam is not reported as a failed connect. The wait is bounded; past it the old
    /// stop continues in the background and the camera catches up on its own.
    /// </summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The retry for a device that is still being let go, so a replugged camera connects
    /// as soon as it is free.
    /// </summary>
    private static readonly TimeSpan BusyRetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// With BusyRetryDelay at 500 ms, four attempts mean at most three waits, about 1.5 s, before
    /// the limit is given up.
    /// </summary>
    private const int BusyAttempts = 4;

    /// <summary>The JPEG encoder, found once rather than on every encoded frame.</summary>
    private static readonly ImageCodecInfo JpegCodec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>
    /// The device preferences — an image size, a frame rate, a device name or a moniker —
    /// gathered once when the provider is created.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _deviceSettings;

    /// <summary>
    /// Decides which live-view frames are encoded and handed out.
    /// </summary>
    private readonly LiveFrameGate _gate;

    private readonly SemaphoreSlim _connectGate = new(1, 1);

    private VideoCaptureDevice? _device;

    private DirectShowCapture? _limitedCapture;

    private int? _frameRateLimit;

    private string? _moniker;

    private IAMVideoProcAmp? _procAmp;

    private long _lastFrameTicks;

    public event EventHandler<byte[]>? LiveFrameAvailable;

    public CameraResolution? ActiveResolution { get; private set; }

    public int? ActiveFrameRate { get; private set; }

    public string DeviceName { get; private set; } = "";

    public string? FrameRateLimitProblem { get; private set; }

    private bool _disposed;

    public WebcamProvider(IReadOnlyDictionary<string, string>? deviceSettings = null, int previewFps = 15, int jpegQuality = 90)
    {
        _deviceSettings = deviceSettings ?? new Dictionary<string, string>();
        // This is the preview interval in milliseconds. For example, 15 fps gives 1000 / 15 = 66
        // ms. The clamp to 1–60 keeps a 0 from dividing by zero.
        _gate = new LiveFrameGate(1000L / Math.Clamp(previewFps, 1, 60), null);
        var parameters = new EncoderParameters(1);
        // GDI+ JPEG quality runs from 1 to 100, and out-of-range values are clamped into it.
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(jpegQuality, 1, 100));
        _jpegQuality = parameters;
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Connect, reconnect and Dispose share this gate, so only one of them touches _device and
        // _limitedCapture at a time.
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopAndWaitAsync(ct).ConfigureAwait(false);
            await ConnectCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private async Task StopAndWaitAsync(CancellationToken ct)
    {
        var waitForStop = StopDevice();
        if (waitForStop != null)
        {
            // The stop wait runs with CancellationToken.None, so cancelling only ends our waiting,
            // not the stop itself. The connect proceeds after at most StopWait while the old stop
            // keeps running in the background.
            await Task.WhenAny(Task.Run(waitForStop, CancellationToken.None), Task.Delay(StopWait, ct)).ConfigureAwait(false);
        }
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        var devices = CameraDevices.All();
        if (devices.Count == 0)
        {
            throw new InvalidOperationException("No cameras are attached to this machine.");
        }

        var device = CameraDevices.Resolve(_deviceSettings, devices);
        if (device is null)
        {
            throw new InvalidOperationException(
                $"This profile is set to use {CameraDevices.Describe(_deviceSettings)}, which is not attached. " +
                $"Attached: {string.Join(", ", devices.Select(d => d.Name))}.");
        }

        _moniker = device.Moniker;
        DeviceName = device.Name;
        _device = new VideoCaptureDevice(_moniker);
        ApplyCaptureFormat();
        _procAmp = ProcAmp.Open(_moniker);
        // This resets the freshness clock, so the stale-frame check does not report a
        // just-connected camera as unplugged before its first frame arrives.
        Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);

        // The frame-rate-limited capture is used only when ApplyCaptureFormat picked both a size
        // and a limit. If it fails, the plain device below streams at its own rate instead.
        var limited = _frameRateLimit is int limit
            && ActiveResolution is { } size
            && await TryStartLimitedAsync(size, limit, ct);
        if (limited)
        {
            return;
        }

        _device.NewFrame += OnNewFrame;
        _device.Start();
    }

    private async Task<bool> TryStartLimitedAsync(CameraResolution size, int limit, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            var capture = new DirectShowCapture(_moniker!, size.Width, size.Height, limit);
            capture.NewFrame += OnNewFrame;
            try
            {
                capture.Start(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                // Detach before stopping, so a capture that failed to start never delivers frames
                // alongside the one tried next.
                capture.NewFrame -= OnNewFrame;
                capture.SignalToStop();
                if (DirectShowCapture.IsDeviceBusy(ex) && attempt < BusyAttempts)
                {
                    await Task.Delay(BusyRetryDelay, ct);
                    // The provider may have been disposed during the delay. Starting a capture on
                    // it then would leak a running device.
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    continue;
                }

                FrameRateLimitProblem = ex.Message;
                // The limit could not be applied, so report the rate the chosen size runs at
                // natively, or null when it is unknown.
                ActiveFrameRate = size.FrameRate <= 0 ? null : size.FrameRate;
                return false;
            }

            _limitedCapture = capture;
            FrameRateLimitProblem = null;
            ActiveFrameRate = capture.ActualFrameRate <= 0 ? null : capture.ActualFrameRate;
            return true;
        }
    }

    private void ApplyCaptureFormat()
    {
        // Cleared first so an early return or an exception never leaves a limit from a previous
        // device.
        _frameRateLimit = null;
        ActiveFrameRate = null;
        if (_device is null || _moniker is null)
        {
            return;
        }

        try
        {
            var resolutions = CameraDevices.ResolutionsOf(_moniker);
            var wanted = CameraDevices.PreferredResolution(resolutions, _deviceSettings);
            if (wanted is null)
            {
                return;
            }

            // Among formats of the wanted size, the fastest one is taken. Any lower rate is then
            // reached through the limit.
            var capability = _device.VideoCapabilities
                .Where(c => c.FrameSize.Width == wanted.Width && c.FrameSize.Height == wanted.Height)
                .OrderByDescending(c => c.AverageFrameRate)
                .FirstOrDefault();
            if (capability is null)
            {
                return;
            }

            _device.VideoResolution = capability;
            ActiveResolution = wanted;
            ActiveFrameRate = capability.AverageFrameRate <= 0 ? null : capability.AverageFrameRate;
            // A limit is set only when the camera would run faster than the chosen rate. For
            // example, a native 30 with a chosen 15 gives a limit of 15, while a chosen 30 or
            // higher gives none.
            _frameRateLimit = CameraDevices.ChosenFrameRate(_deviceSettings) is int chosen && capability.AverageFrameRate > chosen
                ? chosen
                : null;
        }
        catch (Exception)
        {
            ActiveResolution = null;
            _frameRateLimit = null;
        }
    }

    private void OnNewFrame(object sender, NewFrameEventArgs e)
    {
        // The time is stamped before the gate, so frames that are skipped still prove the camera
        // is alive.
        var now = Environment.TickCount64;
        Interlocked.Exchange(ref _lastFrameTicks, now);
        if (!_gate.ShouldEncode(now))
        {
            return;
        }

        byte[] frame;
        lock (_encodeBuffer)
        {
            // Checked under the same lock Dispose takes, so no frame is encoded into a disposed
            // buffer.
            if (_disposed)
            {
                return;
            }

            _encodeBuffer.SetLength(0);
            e.Frame.Save(_encodeBuffer, JpegCodec, _jpegQuality);
            // ToArray copies the bytes out, because the shared buffer is cleared for the next
            // frame.
            frame = _encodeBuffer.ToArray();
        }

        if (_gate.Publish(frame, now))
        {
            // Raised outside the lock so a slow handler does not hold up encoding.
            LiveFrameAvailable?.Invoke(this, frame);
        }
    }

    public bool LiveViewWanted
    {
        get => _gate.LiveViewWanted;
        set => _gate.LiveViewWanted = value;
    }

    public int RecordingFps
    {
        get => _gate.RecordingFps;
        set => _gate.RecordingFps = value;
    }

    public Task<byte[]> CaptureAsync(CancellationToken ct = default)
        => _gate.NextStillAsync(() => Environment.TickCount64, ct);

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (_device is null)
        {
            return Task.FromResult(DeviceReadiness.NotReady("Camera is not connected"));
        }

        // When the limited capture exists it is the one streaming, so its state decides. Otherwise
        // the plain device's state does.
        if (!(_limitedCapture?.IsRunning ?? _device.IsRunning))
        {
            return Task.FromResult(DeviceReadiness.NotReady("Camera stopped streaming"));
        }

        var sinceLastFrame = Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks);
        if (sinceLastFrame > StaleFrameThreshold.TotalMilliseconds)
        {
            return Task.FromResult(DeviceReadiness.NotReady(
                $"No camera frames for {sinceLastFrame / 1000}s - the camera may be unplugged"));
        }

        return Task.FromResult(DeviceReadiness.Ready);
    }

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopAndWaitAsync(ct).ConfigureAwait(false);
            // The extra pause on reconnect gives the device a moment to settle after the old
            // capture is let go.
            await Task.Delay(500, ct).ConfigureAwait(false);
            await ConnectCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Signals the running capture to stop and detaches it; returns the wait for the stop
    /// to finish, or <c>null</c> when nothing was running.
    /// </summary>
    private Action? StopDevice()
    {
        // Picture controls are released before the capture stops, and AvailableControls sees none
        // until the next connect.
        ProcAmp.Release(_procAmp);
        _procAmp = null;

        Action? waitForStop = null;
        var limited = _limitedCapture;
        if (limited != null)
        {
            limited.NewFrame -= OnNewFrame;
            limited.SignalToStop();
            _limitedCapture = null;
            waitForStop = limited.WaitForStop;
        }

        var device = _device;
        if (device is null)
        {
            return waitForStop;
        }

        device.NewFrame -= OnNewFrame;
        if (device.IsRunning)
        {
            device.SignalToStop();
            // When a limited capture was also running, its wait is kept and this device's is
            // dropped.
            waitForStop ??= device.WaitForStop;
        }

        _device = null;
        return waitForStop;
    }

    public IReadOnlyList<CameraControl> AvailableControls()
        => WebcamControls.Discover(_device, _procAmp);

    public CameraControlReading? Read(string id)
        => WebcamControls.Read(_device, _procAmp, id);

    public bool Write(string id, CameraControlReading reading)
        => WebcamControls.Write(_device, _procAmp, id, reading);

    public void Dispose()
    {
        // Wait out a connect already in flight, bounded - anything else would be a second
        // shutdown hang, which is the one thing this method must not be. Past the bound, or
        // once the process is closing, what is still running is free to finish on its own.
        var entered = _connectGate.Wait(TimeSpan.FromSeconds(10));
        try
        {
            // Dispose only signals the stop and does not wait for it, so shutdown is not held up
            // by the camera.
            StopDevice();
        }
        finally
        {
            if (entered)
            {
                _connectGate.Release();
            }
        }

        // Under the encode lock, so a frame being encoded finishes before the buffer is disposed.
        lock (_encodeBuffer)
        {
            _disposed = true;
            _encodeBuffer.Dispose();
        }

        _jpegQuality.Dispose();
    }
}
