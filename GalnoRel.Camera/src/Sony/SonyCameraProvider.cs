using System.Runtime.InteropServices;
using GalnoRel.Core.Abstractions;
using static GalnoRel.Camera.Sony.SonyShimNative;

namespace GalnoRel.Camera.Sony;

/// <summary>
/// A Sony body driven through the booth's shim over Sony's camera SDK. Live view is fetched on a
/// timer; each shot is released through the shim and arrives as a file the SDK writes into a
/// folder of this provider's own, announced by a download-complete event.
/// </summary>
public sealed class SonyCameraProvider : ICameraProvider, ICameraControls, IDisposable
{
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StaleFrameThreshold = TimeSpan.FromSeconds(5);
    private const uint ConnectWaitMs = 10_000;
    private const uint DisconnectWaitMs = 5_000;

    private readonly IReadOnlyDictionary<string, string> _deviceSettings;
    private readonly int _minFrameIntervalMs;
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly object _captureLock = new();

    /// <summary>Held by a live-view fetch and by the teardown, so no fetch runs on a released session.</summary>
    private readonly object _session = new();

    /// <summary>Kept referenced for the provider's life: the shim calls it through a pointer the collector cannot see.</summary>
    private readonly SonyShimNative.EventHandler _eventHandler;

    /// <summary>Where the SDK writes each photo it downloads; emptied as the photos are read.</summary>
    private readonly string _saveFolder = Path.Combine(Path.GetTempPath(), "GalnoRel", "sony", Guid.NewGuid().ToString("N"));

    private long _handle;
    private nint _callback;
    private bool _sdkInUse;
    private Timer? _liveViewTimer;
    private byte[] _liveViewBuffer = [];
    private int _pollInFlight;
    private long _lastFrameTicks;
    private int _recordingFps;
    private volatile bool _disconnected;
    private TaskCompletionSource<string>? _pendingCapture;

    public SonyCameraProvider(IReadOnlyDictionary<string, string>? deviceSettings = null, int previewFps = 15)
    {
        _deviceSettings = deviceSettings ?? new Dictionary<string, string>();
        // 15 fps gives 66 ms; the clamp keeps 0 from dividing by zero.
        _minFrameIntervalMs = 1000 / Math.Clamp(previewFps, 1, 30);
        _eventHandler = OnEvent;
    }

    public event EventHandler<byte[]>? LiveFrameAvailable;

    /// <summary>The body's model name once connected; empty otherwise.</summary>
    public string DeviceName { get; private set; } = "";

    public int RecordingFps
    {
        get => _recordingFps;
        set
        {
            // 0 falls back to the preview interval; otherwise the interval is 1000 / fps ms.
            _recordingFps = Math.Clamp(value, 0, 30);
            var interval = PollIntervalMs;
            try { _liveViewTimer?.Change(interval, interval); }
            catch (ObjectDisposedException) { /* Disconnecting in parallel. */ }
        }
    }
    /// <summary>The live-view poll interval: 1000 / RecordingFps ms while recording, else the
    /// preview interval.</summary>
    private int PollIntervalMs => _recordingFps > 0 ? 1000 / _recordingFps : _minFrameIntervalMs;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Discovery and the connect wait block, so they run off the caller's thread.
            await Task.Run(Connect, ct).ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private void Connect()
    {
        Disconnect();
        SonySdk.Start(_deviceSettings);
        _sdkInUse = true;
        try
        {
            Check(vbsony_enum(out var found, SonySdk.DiscoverySeconds), "look for Sony cameras");
            try
            {
                OpenCamera(found);
            }
            finally
            {
                vbsony_enum_release(found);
            }

            Directory.CreateDirectory(_saveFolder);
            Check(vbsony_set_save_info(_handle, _saveFolder, "booth", 1), "tell the camera to send pictures to this PC");
            // Best effort per property: a body that refuses one still shoots.
            var highQuality = string.Equals(_deviceSettings.GetValueOrDefault("LiveViewQuality", "low"), "high",
                StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            vbsony_prepare_for_booth(_handle, highQuality, 1, out _);
        }
        catch (Exception)
        {
            Disconnect();
            throw;
        }

        Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
        var interval = PollIntervalMs;
        _liveViewTimer = new Timer(_ => PollLiveView(), null, interval, interval);
    }

    private void OpenCamera(nint found)
    {
        var count = vbsony_enum_count(found);
        if (count == 0)
            throw new InvalidOperationException(
                "No Sony camera is attached. Check the USB cable, switch the camera on, and set its USB Connection Mode to PC Remote. " +
                "Close Imaging Edge and Remote Camera Tool first - only one program can hold the camera.");

        // The first attached body whose name matches the setting either way round wins; a blank
        // setting takes the first body listed.
        var wanted = _deviceSettings.GetValueOrDefault("DeviceName", "") ?? "";
        var names = new List<string>();
        var chosen = nint.Zero;
        for (uint i = 0; i < count; i++)
        {
            var camera = vbsony_enum_camera(found, i);
            var name = CameraText(camera, CameraModel);
            name = string.IsNullOrWhiteSpace(name) ? "Sony camera" : name;
            names.Add(name);
            if (chosen == nint.Zero && (string.IsNullOrWhiteSpace(wanted) ||
                name.Contains(wanted, StringComparison.OrdinalIgnoreCase) ||
                wanted.Contains(name, StringComparison.OrdinalIgnoreCase)))
            {
                chosen = camera;
                DeviceName = name;
            }
        }

        if (chosen == nint.Zero)
            throw new InvalidOperationException(
                $"This profile is set to use the Sony '{wanted}', which is not attached. Attached: {string.Join(", ", names)}.");

        _disconnected = false;
        _callback = vbsony_callback_create(_eventHandler, nint.Zero);
        if (_callback == nint.Zero)
            throw new InvalidOperationException("Could not listen for the Sony camera's events.");
        Check(vbsony_connect(chosen, _callback, out _handle), "connect to the camera");
        Check(vbsony_wait_connected(_callback, ConnectWaitMs), "connect to the camera");
    }

    // ————— events from the camera ——————————————————————————————————————————————————————

    /// <summary>Called on the SDK's own thread; nothing may escape it.</summary>
    private void OnEvent(nint user, int kind, uint code, nint text)
    {
        try
        {
            if (kind == EventDisconnected)
            {
                _disconnected = true;
            }
            else if (kind == EventDownloadComplete && Marshal.PtrToStringUni(text) is { Length: > 0 } path)
            {
                TaskCompletionSource<string>? pending;
                lock (_captureLock) pending = _pendingCapture;
                var extension = Path.GetExtension(path);
                // With RAW+JPEG the RAW file is not the photo: it is dropped and the JPEG waited for.
                if (pending is not null && (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                            extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
                {
                    pending.TrySetResult(path);
                }
                else
                {
                    TryDelete(path);
                }
            }
        }
        catch (Exception)
        {
            // An exception thrown back into the SDK's thread would end the process.
        }
    }

    // ————— live view ——————————————————————————————————————————————————————————————————

    /// <summary>A thread-pool timer callback: every failure stops here.</summary>
    private void PollLiveView()
    {
        // Skip the tick while the previous fetch is still running.
        if (Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0) return;
        try
        {
            byte[]? frame = null;
            lock (_session)
            {
                if (_handle != 0 && !_disconnected &&
                    vbsony_liveview_buffer_size(_handle, out var size) == 0 && size > 0)
                {
                    if (_liveViewBuffer.Length < size) _liveViewBuffer = new byte[size];
                    if (vbsony_liveview_fetch(_handle, _liveViewBuffer, (uint)_liveViewBuffer.Length, out var length) == 0 && length > 0)
                        frame = _liveViewBuffer.AsSpan(0, (int)Math.Min(length, (uint)_liveViewBuffer.Length)).ToArray();
                }
            }

            if (frame is null) return;
            Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
            LiveFrameAvailable?.Invoke(this, frame);
        }
        catch (Exception)
        {
            // The timer can still fire while the session closes.
        }
        finally
        {
            Interlocked.Exchange(ref _pollInFlight, 0);
        }
    }

    // ————— capture ————————————————————————————————————————————————————————————————————

    public async Task<byte[]> CaptureAsync(CancellationToken ct = default)
    {
        var handle = _handle;
        if (handle == 0) throw new InvalidOperationException("The camera is not connected.");
        var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_captureLock)
        {
            if (_pendingCapture != null) throw new InvalidOperationException("A photo is already being taken.");
            _pendingCapture = pending;
        }

        try
        {
            var autofocus = WantsAutofocus(handle) ? 1 : 0;
            // The release waits for focus, so it runs off the caller's thread.
            var result = await Task.Run(() => vbsony_release_shutter(handle, _callback, autofocus, 0, out _), ct).ConfigureAwait(false);
            if (result != 0) throw new InvalidOperationException("Could not fire the shutter: " + Describe(result));

            string path;
            try
            {
                path = await pending.Task.WaitAsync(CaptureTimeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("The camera did not send a photo. It may have failed to focus, be set to RAW only, " +
                                           "or be saving to its card.");
            }

            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            TryDelete(path);
            if (!CanonEdsdkProvider.LooksLikeJpeg(bytes))
                throw new InvalidOperationException($"The camera sent '{Path.GetFileName(path)}', which is not a JPEG.");
            return bytes;
        }
        finally
        {
            lock (_captureLock)
            {
                if (ReferenceEquals(_pendingCapture, pending)) _pendingCapture = null;
            }
        }
    }

    /// <summary>
    /// Focus first unless the profile turned it off ("ShutterAutofocus" = false) or the lens is on
    /// manual focus, where a focus that never comes would only hold the shot up.
    /// </summary>
    private bool WantsAutofocus(long handle)
    {
        if (string.Equals(_deviceSettings.GetValueOrDefault("ShutterAutofocus", "true"), "false", StringComparison.OrdinalIgnoreCase))
            return false;
        var code = vbsony_prop_code(PropFocusMode);
        return code == 0
            || vbsony_prop_read(handle, code, out var mode, out _, out _, null, 0, out _) != 0
            || (mode & 0xFFFF) != SonyValues.FocusManual;
    }

    // ————— shooting controls ————————————————————————————————————————————————————————————

    public IReadOnlyList<CameraControl> AvailableControls() => SonyShootingControls.Discover(_handle);

    public CameraControlReading? Read(string id) => SonyShootingControls.Read(_handle, id);

    public bool Write(string id, CameraControlReading reading) => SonyShootingControls.Write(_handle, id, reading);

    // ————— readiness and lifetime ——————————————————————————————————————————————————————

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (_handle == 0)
            return Task.FromResult(DeviceReadiness.NotReady("Camera is not connected"));
        if (_disconnected)
            return Task.FromResult(DeviceReadiness.NotReady("The camera was unplugged or switched off"));

        var sinceLastFrame = Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks);
        return Task.FromResult(sinceLastFrame > StaleFrameThreshold.TotalMilliseconds
            ? DeviceReadiness.NotReady($"No camera frames for {sinceLastFrame / 1000}s - check the camera is on and the cable is seated")
            : DeviceReadiness.Ready);
    }

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Disconnect();
        }
        finally
        {
            _connectGate.Release();
        }

        // The body is given a moment to let go of the old session.
        await Task.Delay(1500, ct).ConfigureAwait(false);
        await ConnectAsync(ct).ConfigureAwait(false);
    }

    private void Disconnect()
    {
        // The timer goes first so no new fetch starts against a closing session.
        _liveViewTimer?.Dispose();
        _liveViewTimer = null;
        lock (_session)
        {
            var handle = _handle;
            var callback = _callback;
            _handle = 0;
            _callback = nint.Zero;
            try
            {
                if (handle != 0)
                {
                    vbsony_disconnect_and_wait(handle, callback, DisconnectWaitMs);
                    vbsony_release_device(handle);
                }

                if (callback != nint.Zero)
                {
                    // Detached before it is destroyed, or the SDK keeps its slot for good.
                    vbsony_callback_detach(callback);
                    vbsony_callback_destroy(callback);
                }
            }
            catch (Exception)
            {
                // The camera may already be gone.
            }
        }

        if (_sdkInUse)
        {
            _sdkInUse = false;
            SonySdk.Stop();
        }

        DeviceName = "";
    }

    public void Dispose()
    {
        // Disposal goes ahead after 10 s even without the gate.
        var entered = _connectGate.Wait(TimeSpan.FromSeconds(10));
        try
        {
            Disconnect();
            if (Directory.Exists(_saveFolder)) Directory.Delete(_saveFolder, true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // A photo still open elsewhere is left for the temp folder's own clean-up.
        }
        finally
        {
            if (entered) _connectGate.Release();
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception) { /* Left for the temp folder's own clean-up. */ }
    }

    private static void Check(int result, string what)
    {
        if (result == 0) return;
        throw new InvalidOperationException("Could not " + what + ": " + Describe(result));
    }
}
