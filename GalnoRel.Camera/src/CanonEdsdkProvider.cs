using System.Runtime.InteropServices;
using GalnoRel.Camera.Edsdk;
using static GalnoRel.Camera.Edsdk.EdsdkNative;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera;

/// <summary>
/// A Canon camera driven through the EDSDK.
/// </summary>
public sealed class CanonEdsdkProvider : ICameraProvider, ICameraControls, IDisposable
{
    public int RecordingFps
    {
        get => _recordingFps;
        set
        {
            // 0 falls back to the preview interval; otherwise the interval is 1000 / fps ms. For
            // example, 30 gives 33 ms and 7 gives 142 ms.
            _recordingFps = Math.Clamp(value, 0, 30);
            var interval = PollIntervalMs;
            try { _liveViewTimer?.Change(interval, interval); }
            catch (ObjectDisposedException) { /* Disconnecting in parallel. */ }
        }
    }
    /// <summary>The live-view poll interval: 1000 / RecordingFps ms while recording, else the
    /// preview interval.</summary>
    private int PollIntervalMs => _recordingFps > 0 ? 1000 / _recordingFps : _minFrameIntervalMs;
    private readonly IReadOnlyDictionary<string, string> _deviceSettings;
    private readonly int _minFrameIntervalMs;
    private int _recordingFps;

    private static readonly TimeSpan StaleFrameThreshold = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(30);

    // The thread that owns the SDK. Every command reaches the camera here, in order,
    // whatever thread asks.
    private EdsdkThread? _sdk;
    private bool _sessionOpen;          // only ever touched on the SDK thread
    private static bool _sdkStarted;    // EdsInitializeSDK is once per process

    // Holds our delegates alive for as long as the SDK might call them: a delegate the GC
    // collects while native code still has its pointer is a crash, not an exception, and no
    // catch will ever see it. Reconnecting makes new ones, so the older set has to stay
    // rooted too.
    private static readonly List<Delegate> RootedHandlers = new();
    private readonly EdsObjectEventHandler _objectHandler;
    private readonly EdsStateEventHandler _stateHandler;

    private System.Threading.Timer? _liveViewTimer;
    private long _lastFrameTicks;
    private volatile bool _cameraSaidGoodbye;
    private long _shutdownWarningTicks;                 // the TickCount the warning was seen; 0 = none
    private static readonly TimeSpan ShutdownWarningLifetime = TimeSpan.FromSeconds(60);

    public event EventHandler<byte[]>? LiveFrameAvailable;

    private nint _camera = nint.Zero;

    // _captureLock guards _pendingCapture.
    private readonly object _captureLock = new();
    /// <summary>
    /// At most one capture at a time; a second caller is rejected, not queued.
    /// </summary>
    private PendingCapture? _pendingCapture;

    /// <summary>
    /// This serializes connect, reconnect's disconnect and Dispose.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly LiveViewSwitch? _liveViewSwitch;
    private volatile bool _liveViewRunning;

    public string DeviceName { get; private set; } = "";

    // The capture slot. Two phases, because the shutter must not fire before the completion
    // is registered: a RequestTransfer event could otherwise arrive while nobody is listening for it.
    private sealed class PendingCapture
    {
        public readonly TaskCompletionSource<byte[]> Photo = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool Armed;
        public volatile string? SkippedFile;   // a transfer that was not a JPEG, kept for the error message
    }

    public CanonEdsdkProvider(IReadOnlyDictionary<string, string>? deviceSettings = null, int previewFps = 15,
        bool liveViewOnlyWhenNeeded = false)
    {
        _deviceSettings = deviceSettings ?? new Dictionary<string, string>();
        // The clamp keeps 0 or a negative value from dividing by zero. 15 fps gives 66 ms, and
        // anything above 30 gives 33 ms.
        _minFrameIntervalMs = 1000 / Math.Clamp(previewFps, 1, 30);
        if (liveViewOnlyWhenNeeded)
            _liveViewSwitch = new LiveViewSwitch(QueueLiveView, null, null);

        _objectHandler = OnObjectEvent;
        _stateHandler = OnStateEvent;
        // The static list is never emptied. Delegates from disposed providers stay rooted for the
        // life of the process, since the SDK may still hold their pointers.
        lock (RootedHandlers)
        {
            RootedHandlers.Add(_objectHandler);
            RootedHandlers.Add(_stateHandler);
        }
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ConnectCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        // This runs before the current session is touched, so if it throws, an existing connection
        // is left as it was.
        EdsdkLibrary.EnsureLoadable(_deviceSettings);
        // Connecting again first drops the earlier session and its timer. The caller holds
        // _connectGate, so no other connect or disconnect runs in between.
        Disconnect();

        _sdk = EdsdkThread.Shared;

        _cameraSaidGoodbye = false;
        Interlocked.Exchange(ref _shutdownWarningTicks, 0);

        try
        {
            // The first command on a camera that has just been switched on can take a while.
            // Give it room, but not forever.
            await _sdk.InvokeAsync(OpenCamera).WaitAsync(OpenTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // OpenCamera may still be running on the SDK thread after the timeout. CloseCamera is
            // queued behind it on that same thread, so it only runs once the open attempt ends and
            // can then release whatever the attempt got.
            Disconnect();
            throw new InvalidOperationException(
                $"The Canon camera did not answer within {OpenTimeout.TotalSeconds:0}s. " +
                "Switch the camera off and on, or unplug it and plug it back in.");
        }

        // A fresh start time keeps the readiness check from reporting stale frames left over from
        // the last connection. Clearing the flag undoes one left set by a poll from that
        // connection.
        Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
        Interlocked.Exchange(ref _pollInFlight, 0);
        var interval = PollIntervalMs;
        _liveViewTimer = new System.Threading.Timer(_ => PollLiveView(),
            null, interval, interval);
    }

    private void OpenCamera()
    {
        // _sdkStarted is static and read and written only on the shared SDK thread, so it needs no
        // lock. A later connection skips initialization.
        if (!_sdkStarted)
        {
            Check(EdsInitializeSDK(), "start the Canon SDK");
            _sdkStarted = true;
        }

        _camera = FindCamera();
        Check(EdsOpenSession(_camera), "open a session with the camera");
        _sessionOpen = true;
        DeviceName = ReadProductName();

        // Pictures go to this PC rather than to the camera's card.
        uint saveToHost = 2;
        Check(EdsSetPropertyData(_camera, kEdsPropID_SaveTo, 0, 4, ref saveToHost),
            "tell the camera to send pictures to this PC");

        // The reported free space is far larger than any photo, so the camera never judges this PC
        // too small to receive one.
        var capacity = new EdsCapacity
        {
            NumberOfFreeClusters = int.MaxValue,
            BytesPerSector = 512,
            Reset = 1
        };
        Check(EdsSetCapacity(_camera, capacity), "tell the camera this PC has room for a picture");

        Check(EdsSetObjectEventHandler(_camera, EdsdkNative.kEdsObjectEvent_All, _objectHandler, nint.Zero),
            "listen for pictures from the camera");
        Check(EdsSetCameraStateEventHandler(_camera, EdsdkNative.kEdsStateEvent_All, _stateHandler, nint.Zero),
            "listen for the camera going away");

        // Without a LiveViewSwitch, live view always starts. With one, it starts only if the
        // switch is already on.
        if (_liveViewSwitch?.IsOn ?? true) StartLiveView();
    }

    private nint FindCamera()
    {
        Check(EdsGetCameraList(out var list), "ask Windows which Canon cameras are attached");
        try
        {
            Check(EdsGetChildCount(list, out var count), "count the attached Canon cameras");
            if (count == 0)
                throw new InvalidOperationException(
                    "No Canon camera is attached. Check the USB cable, switch the camera on, " +
                    "and make sure it is not in playback or Wi-Fi mode. " +
                    "A camera left in EOS Webcam Utility mode is not available to tethered " +
                    "capture either - close that program first.");

            var wanted = _deviceSettings.GetValueOrDefault("DeviceName", "") ?? "";
            var chosen = nint.Zero;
            var descriptions = new List<string>();

            for (int i = 0; i < count; i++)
            {
                Check(EdsGetChildAtIndex(list, i, out var camera), "read an attached Canon camera");
                var description = DescribeDevice(camera);
                descriptions.Add(description);

                // The setting matches if either string contains the other, ignoring case. The
                // first attached camera that matches wins. An empty or blank setting takes the
                // first camera listed.
                if ((string.IsNullOrWhiteSpace(wanted) ||
                     description.Contains(wanted, StringComparison.OrdinalIgnoreCase) ||
                     wanted.Contains(description, StringComparison.OrdinalIgnoreCase)) &&
                    chosen == nint.Zero)
                {
                    // The chosen reference survives the release of the list in the finally below.
                    // CloseCamera releases it later.
                    chosen = camera;         // keep this one; release the rest below
                }
                else
                {
                    EdsRelease(camera);
                }
            }

            if (chosen == nint.Zero)
                throw new InvalidOperationException(
                    $"This profile is set to use the Canon '{wanted}', which is not attached. " +
                    $"Attached: {string.Join(", ", descriptions)}.");

            return chosen;
        }
        finally { EdsRelease(list); }
    }

    private static string DescribeDevice(nint camera)
    {
        try
        {
            if (EdsGetDeviceInfo(camera, out var info) == EDS_ERR_OK)
                return info.szDeviceDescription ?? "Canon camera";
        }
        catch (Exception) { /* Fall back to the generic name. */ }
        return "Canon camera";
    }

    private string ReadProductName()
    {
        try
        {
            // EdsPropID_ProductName — a NUL-terminated ASCII string.
            var buffer = new System.Text.StringBuilder(256);
            // The 256 passed here is the buffer's capacity, so the name is cut to fit it.
            if (EdsGetPropertyData(_camera, EdsdkNative.kEdsPropID_ProductName, 0, 256, buffer) == EDS_ERR_OK)
                return buffer.ToString();
        }
        catch (Exception) { /* Fall back to the device description. */ }
        return DescribeDevice(_camera);
    }

    // ————— live view ——————————————————————————————————————————————————————————————————

    private void StartLiveView()
    {
        LiveViewUnavailable = null;                 // clearing a stale problem is part of a fresh start
        Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);

        uint outputToPc = 2;
        var result = EdsSetPropertyData(_camera, kEdsPropID_Evf_OutputDevice, 0, 4, ref outputToPc);
        if (result != EDS_ERR_OK)
            LiveViewUnavailable = Describe(result);

        // A failure leaves live view marked not running with the reason set. Polling and the
        // stale-frame check then stay off until a fresh start clears it.
        _liveViewRunning = result == EDS_ERR_OK;
    }

    private void StopLiveView()
    {
        _liveViewRunning = false;
        uint off = 0;
        EdsSetPropertyData(_camera, kEdsPropID_Evf_OutputDevice, 0, 4, ref off);
    }

    // Requests to switch live view on or off are queued onto the SDK thread rather than
    // waited for, so the caller is never blocked behind a capture in progress.
    private void QueueLiveView(bool on)
    {
        var sdk = _sdk;
        if (sdk == null) return;

        try
        {
            _ = sdk.InvokeAsync(() =>
            {
                // Checked when the queued work runs, not when it was queued, because a disconnect
                // may have closed the session in between.
                if (_camera == nint.Zero || !_sessionOpen) return;
                if (on) StartLiveView();
                else StopLiveView();
            }).ContinueWith(t => t.Exception,
                TaskContinuationOptions.ExecuteSynchronously);
        }
        catch (Exception)
        {
            // Disconnecting in parallel.
        }
    }

    public bool LiveViewWanted { get => _liveViewSwitch?.Wanted ?? true; set { if (_liveViewSwitch is { } s) s.Wanted = value; } }

    public void WarmUpLiveView() => _liveViewSwitch?.WarmUp();

    /// <summary>
    /// Set when live view could not be switched on — the usual cause being another
    /// program holding the camera (EOS Utility, or EOS Webcam Utility left in webcam mode).
    /// Set only on the SDK thread.
    /// </summary>
    public string? LiveViewUnavailable { get; private set; }

    // Non-reentrant: only one live-view download is ever in flight.
    private int _pollInFlight;

    /// <summary>
    /// This is a thread-pool timer callback. An exception escaping it would end the process, so
    /// every failure stops here.
    /// </summary>
    private void PollLiveView()
    {
        try
        {
            PollLiveViewCore();
        }
        catch (Exception)
        {
            // The timer still fires after Disconnect, or while an operation is dying.
        }
    }

    private void PollLiveViewCore()
    {
        var sdk = _sdk;
        if (sdk == null || _camera == nint.Zero || LiveViewUnavailable != null || !_liveViewRunning)
        {
            return;
        }

        // Skip the tick when the previous download has not finished: the SDK can take
        // longer than the interval does, and queueing the skipped ticks would only make
        // a slow SDK slower.
        if (Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0) return;

        try
        {
            sdk.InvokeAsync(DownloadLiveFrame).ContinueWith(task =>
            {
                // The flag is cleared whether the download succeeded, failed or was skipped, so
                // the next tick can queue another one.
                Interlocked.Exchange(ref _pollInFlight, 0);
                _ = task.Exception;            // observed; a dead camera shows up in the readiness check
            }, TaskContinuationOptions.ExecuteSynchronously);
        }
        catch (Exception)
        {
            // If queueing throws, the flag must be cleared here; otherwise every later tick sees a
            // poll in flight and live view stops for good.
            Interlocked.Exchange(ref _pollInFlight, 0);
            throw;
        }
    }

    private void DownloadLiveFrame()
    {
        if (_camera == nint.Zero) return;

        var stream = nint.Zero;
        var imageRef = nint.Zero;

        try
        {
            if (EdsCreateMemoryStream(0, out stream) != EDS_ERR_OK) return;
            if (EdsCreateEvfImageRef(stream, out imageRef) != EDS_ERR_OK) return;

            var result = EdsDownloadEvfImage(_camera, imageRef);

            // Busy or not ready: the frame is not there yet; try again on the next tick.
            if (result is EDS_ERR_DEVICE_BUSY or EDS_ERR_OBJECT_NOTREADY)
            {
                return;
            }

            if (result != EDS_ERR_OK) return;

            var bytes = ReadStream(stream);
            if (bytes.Length == 0) return;

            Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
            // Handlers run on the SDK thread. While a handler runs, every other camera command
            // waits, and no new frame is polled because the in-flight flag is still set.
            LiveFrameAvailable?.Invoke(this, bytes);
        }
        finally
        {
            if (imageRef != nint.Zero) EdsRelease(imageRef);
            if (stream != nint.Zero) EdsRelease(stream);
        }
    }

    private static byte[] ReadStream(nint stream)
    {
        if (EdsGetLength(stream, out var length) != EDS_ERR_OK || length == 0) return Array.Empty<byte>();
        if (EdsGetPointer(stream, out var pointer) != EDS_ERR_OK || pointer == nint.Zero) return Array.Empty<byte>();

        var bytes = new byte[length];
        Marshal.Copy(pointer, bytes, 0, (int)length);
        return bytes;
    }

    // ————— capture ————————————————————————————————————————————————————————————————————

    public async Task<byte[]> CaptureAsync(CancellationToken ct = default)
    {
        if (_sdk is not { } sdk) throw new InvalidOperationException("The camera is not connected.");
        var pending = new PendingCapture();
        // A capture already in the slot rejects this one outright.
        lock (_captureLock)
        {
            if (_pendingCapture != null) throw new InvalidOperationException("A photo is already being taken.");
            _pendingCapture = pending;
        }

        // From here the slot is always given up again, on every exit. Leaving the owner in
        // place makes every later capture look busy.
        try
        {
            // One budget of 20 s covers both arming and waiting for the picture, and the caller's
            // token can end it sooner.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(CaptureTimeout);
            try
            {
                // Arm and fire on the SDK thread, so no transfer event can slip in before the
                // slot is armed.
                await sdk.InvokeAsync(() => ArmAndFireShutter(pending)).WaitAsync(timeout.Token).ConfigureAwait(false);

                // Pump the SDK event queue until the photo has come back: the transfer request
                // that delivers it is only answered while events are pumped.
                while (!pending.Photo.Task.IsCompleted)
                {
                    timeout.Token.ThrowIfCancellationRequested();
                    await sdk.PumpAsync().WaitAsync(timeout.Token).ConfigureAwait(false);
                    // The delay ignores cancellation, so a cancel is raised by the
                    // ThrowIfCancellationRequested above on timeout.Token. The catch filter below
                    // then matches. Events are pumped about every 20 ms.
                    await Task.Delay(20, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                // The caller's own cancellation reads as this caller asked to stop; only the
                // timeout speaks for the camera going quiet.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);

                var skipped = pending.SkippedFile;
                throw new TimeoutException(skipped != null
                    ? $"The camera sent '{skipped}', which is not a JPEG, and no JPEG with it. " +
                      "Set the camera's image quality to JPEG, or RAW+JPEG."
                    : "The camera did not send a photo. It may have failed to focus, have a full card, " +
                      "or have been switched off mid-shot.");
            }

            // The photo task may have been faulted by a failed download in OnObjectEvent. Awaiting
            // it rethrows that error to the caller.
            return await pending.Photo.Task.ConfigureAwait(false);
        }
        finally
        {
            lock (_captureLock)
            {
                // Only this call's own capture is cleared. The slot is never taken from a capture
                // that got in after it.
                if (ReferenceEquals(_pendingCapture, pending)) _pendingCapture = null;
            }
        }
    }

    private void ArmAndFireShutter(PendingCapture pending)
    {
        // Handle events queued before this capture, so none of them is taken for the
        // photo about to arrive.
        EdsGetEvent();

        // Only the capture that still owns the slot is armed and fired.
        lock (_captureLock)
        {
            // The caller may have timed out and cleared the slot before this ran on the SDK
            // thread. In that case the shutter is not fired for a capture nobody waits on.
            if (!ReferenceEquals(_pendingCapture, pending)) return;
            pending.Armed = true;
        }
        FireShutter();
    }

    private void FireShutter()
    {
        // Take the picture directly; if the camera refuses, press the shutter button fully
        // without autofocus and release it.
        if (EdsSendCommand(_camera, EdsdkNative.kEdsCameraCommand_TakePicture, 0) == EDS_ERR_OK) return;
        // The release is sent even when the press failed, so the button is not left held down.
        // Only the press result decides success.
        var shutterResult = EdsSendCommand(_camera,
            EdsdkNative.kEdsCameraCommand_PressShutterButton,
            (int)EdsdkNative.kEdsCameraCommand_ShutterButton_Completely_NonAF);
        _ = EdsSendCommand(_camera,
            EdsdkNative.kEdsCameraCommand_PressShutterButton,
            (int)EdsdkNative.kEdsCameraCommand_ShutterButton_OFF);

        Check(shutterResult, "fire the shutter");
    }

    // ————— events from the camera ——————————————————————————————————————————————————————

    private uint OnObjectEvent(uint theEvent, nint objectRef, nint context)
    {
        // A picture is the only object worth taking. Everything else is released at once.
        if (theEvent != EdsdkNative.kEdsObjectEvent_DirItemRequestTransfer &&
            theEvent != EdsdkNative.kEdsObjectEvent_DirItemCreated)
        {
            if (objectRef != nint.Zero) EdsRelease(objectRef);
            return EDS_ERR_OK;
        }

        // Only an armed capture takes the picture; the transfer is answered either way.
        PendingCapture? pending;
        // A capture that is in the slot but not yet armed reads as null here. Anything arriving
        // before ArmAndFireShutter sets Armed is downloaded and discarded.
        lock (_captureLock) pending = _pendingCapture is { Armed: true } p ? p : null;

        try
        {
            // The picture is downloaded and completed even when no armed capture wants it. With no
            // capture waiting, the bytes are simply dropped.
            var (picture, name) = DownloadPicture(objectRef);
            if (pending is null) return EDS_ERR_OK;

            if (!LooksLikeJpeg(picture))
            {
                // Not a JPEG: note its name and keep waiting for one.
                pending.SkippedFile = name;
                return EDS_ERR_OK;
            }

            // TrySetResult makes the first JPEG the photo. With RAW+JPEG a later non-JPEG only
            // records its name, and a later JPEG is ignored.
            pending.Photo.TrySetResult(picture);
        }
        catch (Exception ex)
        {
            // A failed download faults only an armed capture. Otherwise the error is dropped.
            pending?.Photo.TrySetException(ex);
        }
        finally
        {
            // The object reference is released exactly once, on every path through this method.
            if (objectRef != nint.Zero) EdsRelease(objectRef);
        }

        return EDS_ERR_OK;
    }

    /// <summary>
    /// JPEG's start-of-image marker: a file that starts any other way is not taken as the photo.
    /// </summary>
    internal static bool LooksLikeJpeg(byte[]? bytes) =>
        bytes is { Length: >= 3 } && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;

    // Returns the file name beside its bytes, so a transfer that was not a picture
    // can be named in the error.
    private static (byte[] Bytes, string FileName) DownloadPicture(nint dirItem)
    {
        Check(EdsGetDirectoryItemInfo(dirItem, out var itemInfo),
            "read the photo's details from the camera");

        // Size the stream to what the camera says it is offering.
        nint stream = nint.Zero;
        try
        {
            Check(EdsCreateMemoryStream(itemInfo.Size, out stream),
                "make room for the photo");
            var downloadResult = EdsDownload(dirItem, itemInfo.Size, stream);
            if (downloadResult != EDS_ERR_OK)
            {
                // The download is cancelled before Check throws, so the camera is not left waiting
                // on this item.
                EdsDownloadCancel(dirItem);
                Check(downloadResult, "download the photo from the camera");
            }
            Check(EdsDownloadComplete(dirItem), "finish downloading the photo");

            // ReadStream copies the bytes into a managed array before the finally releases the
            // stream.
            return (ReadStream(stream), itemInfo.szFileName ?? "");
        }
        finally
        {
            if (stream != nint.Zero) EdsRelease(stream);
        }
    }

    private uint OnStateEvent(uint theEvent, uint parameter, nint context)
    {
        // The camera is saying it is about to switch itself off.
        if (theEvent == EdsdkNative.kEdsStateEvent_Shutdown)
            _cameraSaidGoodbye = true;

        // The camera's auto power-off is counting down: ask it to wait longer.
        if (theEvent == EdsdkNative.kEdsStateEvent_WillSoonShutDown)
            QueueShutdownExtension();

        return EDS_ERR_OK;
    }

    // Asks the camera to postpone its auto power-off. If it refuses, the readiness check
    // warns for a while.
    private void QueueShutdownExtension()
    {
        var sdk = _sdk;
        if (sdk == null) return;

        // A camera already closed by the time this runs counts as success, so it raises no
        // warning.
        _ = sdk.InvokeAsync(() => _camera == nint.Zero ? EDS_ERR_OK : EdsSendCommand(
            _camera,
            EdsdkNative.kEdsCameraCommand_ExtendShutDownTimer,
            0)).ContinueWith(task =>
        {
            if (!task.IsCompletedSuccessfully || task.Result != EDS_ERR_OK)
            {
                // Math.Max keeps the stored value at 1 or more, because 0 is reserved for "no
                // warning".
                Interlocked.Exchange(ref _shutdownWarningTicks, Math.Max(1, Environment.TickCount64));
            }
        }, TaskContinuationOptions.ExecuteSynchronously);
    }

    // ————— shooting controls ————————————————————————————————————————————————————————————

    // Forwarded through InvokeAsync so these SDK calls run on the one thread that may make them.
    public IReadOnlyList<CameraControl> AvailableControls()
    {
        var sdk = _sdk;
        if (sdk == null || _camera == nint.Zero) return Array.Empty<CameraControl>();

        try
        {
            // This blocks the calling thread until the SDK thread gets to it, which may be behind
            // a capture. Any failure reads as no controls.
            return sdk.InvokeAsync(() => EdsdkShootingControls.Discover(_camera)).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return Array.Empty<CameraControl>();
        }
    }

    public CameraControlReading? Read(string id)
    {
        var sdk = _sdk;
        if (sdk == null || _camera == nint.Zero) return null;
        try
        {
            return sdk.InvokeAsync(() => EdsdkShootingControls.Read(_camera, id)).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool Write(string id, CameraControlReading reading)
    {
        var sdk = _sdk;
        if (sdk == null || _camera == nint.Zero) return false;
        try
        {
            return sdk.InvokeAsync(() => EdsdkShootingControls.Write(_camera, id, reading)).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ————— readiness ————————————————————————————————————————————————————————————————————

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (_sdk == null || _camera == nint.Zero)
        {
            return Task.FromResult(DeviceReadiness.NotReady("Camera is not connected"));
        }

        bool pending;
        lock (_captureLock)
        {
            pending = _pendingCapture != null;
        }

        // With live view off and nothing in flight there are no frames to judge by, so ask
        // the camera directly.
        if (!_liveViewRunning && LiveViewUnavailable == null && !pending)
        {
            return ProbeAsync(ct);
        }

        return Task.FromResult(ReadinessFromState());
    }

    private async Task<DeviceReadiness> ProbeAsync(CancellationToken ct)
    {
        var sdk = _sdk;
        if (sdk == null) return DeviceReadiness.NotReady("Camera is not connected");

        uint result;
        try
        {
            result = await sdk.InvokeAsync(() =>
            {
                // The same code that Describe reports as "the camera was not found".
                if (_camera == nint.Zero) return 0x80u;   // device not found
                uint outputDevice = 0;
                return EdsGetPropertyDataUInt32(_camera, kEdsPropID_Evf_OutputDevice, 0, 4, ref outputDevice);
            }).WaitAsync(StaleFrameThreshold, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return DeviceReadiness.NotReady(
                $"The camera did not answer for {StaleFrameThreshold.TotalSeconds:0}s - check it is on and the cable is seated");
        }

        // Busy or not ready still means the camera is there and answering.
        if (result is not (EDS_ERR_OK or EDS_ERR_DEVICE_BUSY or EDS_ERR_OBJECT_NOTREADY))
            return DeviceReadiness.NotReady("The camera did not answer: " + Describe(result));

        return ReadinessFromState();
    }

    private DeviceReadiness ReadinessFromState()
    {
        if (_cameraSaidGoodbye)
            return DeviceReadiness.NotReady("The camera reported that it is shutting down - check its battery");

        var warnedAt = Interlocked.Read(ref _shutdownWarningTicks);
        // The warning lasts 60 s from when it was recorded. Recorded at tick 10,000, it is still
        // shown at 69,999 and gone at 70,000.
        if (warnedAt != 0 && Environment.TickCount64 - warnedAt < ShutdownWarningLifetime.TotalMilliseconds)
            return DeviceReadiness.NotReady(
                "The camera says it is about to switch itself off - turn off its auto power-off, and check its battery");

        if (LiveViewUnavailable == null && _liveViewRunning)
        {
            var sinceLastFrame = Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks);
            // Whole seconds by integer division: 7,500 ms since the last frame reads as "No camera
            // frames for 7s".
            if (sinceLastFrame > StaleFrameThreshold.TotalMilliseconds)
                return DeviceReadiness.NotReady(
                    $"No camera frames for {sinceLastFrame / 1000}s - check the camera is on and the cable is seated");
        }

        return DeviceReadiness.Ready;
    }

    // ————— connection lifetime ——————————————————————————————————————————————————————————

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The gate is held only for the disconnect, not across the 1.5 s pause. ConnectAsync
            // takes it again itself.
            Disconnect();
        }
        finally
        {
            _connectGate.Release();
        }

        await Task.Delay(1500, ct).ConfigureAwait(false);
        await ConnectAsync(ct).ConfigureAwait(false);
    }

    private void Disconnect()
    {
        // The timer goes first so no new poll is queued against a closing session. A callback
        // already running is caught in PollLiveView.
        _liveViewTimer?.Dispose();
        _liveViewTimer = null;

        var sdk = _sdk;
        // _sdk is cleared before closing, so calls arriving now see a disconnected camera and
        // return early.
        _sdk = null;
        if (sdk != null)
        {
            try
            {
                // This waits at most 5 s. CloseCamera may still finish later on the SDK thread.
                sdk.InvokeAsync(CloseCamera).Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                // The camera may already be gone.
            }
        }

        DeviceName = "";
        LiveViewUnavailable = null;
        _liveViewRunning = false;
    }

    private void CloseCamera()
    {
        if (_camera == nint.Zero) return;

        if (_sessionOpen)
        {
            try
            {
                uint off = 0;
                // Live view output is switched off while the session is still open, before the
                // session closes.
                EdsSetPropertyData(_camera, kEdsPropID_Evf_OutputDevice, 0, 4, ref off);
            }
            catch (Exception)
            {
                // Closing the session matters more than switching live view off.
            }
            EdsCloseSession(_camera);
            _sessionOpen = false;
        }

        EdsRelease(_camera);
        _camera = nint.Zero;
    }

    public void Dispose()
    {
        // Disposal goes ahead after 10 s even without the gate, and releases the gate only if it
        // was taken.
        var entered = _connectGate.Wait(TimeSpan.FromSeconds(10));
        try
        {
            Disconnect();
        }
        finally
        {
            if (entered) _connectGate.Release();
            _liveViewSwitch?.Dispose();
        }
    }

    private static void Check(uint result, string what)
    {
        if (result == EDS_ERR_OK) return;
        // Produces messages such as "Could not fire the shutter: the camera was disconnected
        // (0xC1)".
        throw new InvalidOperationException("Could not " + what + ": " + Describe(result));
    }

    private static string Describe(uint result) => result switch
    {
        0x80 => "the camera was not found (0x80)",
        0x81 => "the camera is busy (0x81) - another program may have it open, such as EOS Utility or EOS Webcam Utility",
        0xC1 => "the camera was disconnected (0xC1)",
        0xA102 => "the camera was not ready (0xA102)",
        _ => $"Canon SDK error 0x{result:X}"
    };
}

/// <summary>
/// Reports whether this machine is ready to use a Canon camera over EDSDK.
/// <para>
/// The Canon SDK is <b>proprietary</b> and is <b>not redistributed</b> by GalnoRel: you
/// download it yourself from Canon's developer portal and agree to Canon's terms. This
/// class only looks for a copy you have installed — it never downloads, fetches, or
/// distributes one.
/// </para>
/// <para>
/// Leave <c>SdkPath</c> out and the searched folders are used; or point <c>SdkPath</c> at
/// the exact folder on this machine.
/// </para>
/// </summary>
public static class CanonSdk
{
    /// <summary>
    /// The device setting that points at the folder holding the SDK's native library.
    /// </summary>
    public const string PathKey = "SdkPath";

    /// <summary>Canon requires a free account and registration to download the SDK.</summary>
    public const string ApplicationUrl = "https://www.usa.canon.com/support/sdk";

    /// <summary>The folders searched, in order — for showing the user what found nothing.</summary>
    public static IReadOnlyList<string> SearchedDirectories(IReadOnlyDictionary<string, string>? settings = null) =>
        EdsdkLibrary.SearchedDirectories(settings ?? new Dictionary<string, string>()).ToList();

    /// <summary>Where the SDK was found, or <c>null</c> if it is not there.</summary>
    public static string? InstalledIn(IReadOnlyDictionary<string, string>? settings = null)
    {
        // Folders are tried in search order, and the first one that holds EDSDK.dll wins.
        foreach (var directory in SearchedDirectories(settings))
        {
            try
            {
                if (File.Exists(Path.Combine(directory, "EDSDK.dll"))) return directory;
            }
            catch (Exception) { /* An unreadable folder is simply not a match. */ }
        }
        return null;
    }

    /// <summary>True if the SDK's native library is reachable from this machine.</summary>
    public static bool IsInstalled(IReadOnlyDictionary<string, string>? settings = null) => InstalledIn(settings) != null;
}
