using GalnoRel.Camera.Edsdk;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera;

/// <summary>
/// <see cref="ICameraProvider"/>/<see cref="ICameraControls"/> for Canon cameras driven through
/// Canon's EDSDK: live view, capture straight to this PC, and the camera's own shooting controls.
///
/// <para>Live view is polled on a timer, and a new frame is asked for only once the previous
/// request has been answered.</para>
/// </summary>
public sealed class CanonEdsdkProvider : ICameraProvider, ICameraControls
{
    private readonly IReadOnlyDictionary<string, string> _deviceSettings;
    private readonly int _minFrameIntervalMs;

    private int _recordingFps;

    /// <summary>
    /// The frame rate wanted while recording; zero goes back to the preview rate. The live-view
    /// timer is retimed to match.
    /// </summary>
    public int RecordingFps
    {
        get => _recordingFps;
        set
        {
            int fps = Math.Clamp(value, 0, 30);
            _recordingFps = fps;
            // Zero means the preview rate again. For example 24 fps gives an interval of 1000 / 24
            // = 41 ms, and 30 fps gives 33 ms.
            int interval = fps > 0 ? 1000 / fps : _minFrameIntervalMs;
            // The timer may already have been disposed by a disconnect. In that case the new rate
            // is still stored, but there is no timer to retime.
            try { _liveViewTimer?.Change(interval, interval); } catch (ObjectDisposedException) { }
        }
    }

    public event EventHandler<byte[]>? LiveFrameAvailable;

    private nint _camera = IntPtr.Zero;
    private readonly object _captureLock = new();

    public string DeviceName { get; private set; } = "";

    public CanonEdsdkProvider(IReadOnlyDictionary<string, string>? deviceSettings = null,
                              int previewFps = 15)
    {
        _deviceSettings = deviceSettings ?? new Dictionary<string, string>();

        // Resolved once, so that ending a recording can return to the preview rate that was asked for.
        _minFrameIntervalMs = 1000 / Math.Clamp(previewFps, 1, 30);

        // Held in fields so the delegate the SDK calls into cannot be collected while it still
        // holds it - a callback that has been moved is one the SDK cannot find.
        _objectHandler = OnObjectEvent;
        _stateHandler = OnStateEvent;
        lock (RootedHandlers)
        {
            RootedHandlers.Add(_objectHandler);
            RootedHandlers.Add(_stateHandler);
        }
    }

    // Guards assigning the session's working fields - SDK, camera, timer - so a connect and the
    // disconnect that quietly follows a crash cannot each settle on a different camera and leave
    // the other holding a session no object refers to any more.
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private EdsdkThread? _sdk;
    private bool _sdkInitialised;
    private bool _sessionOpen;
    private readonly EdsdkNative.EdsObjectEventHandler _objectHandler;
    private readonly EdsdkNative.EdsStateEventHandler _stateHandler;
    private System.Threading.Timer? _liveViewTimer;
    private long _lastFrameTicks;
    private PendingCapture? _pendingCapture;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try { await ConnectCoreAsync(ct).ConfigureAwait(false); }
        finally { _connectGate.Release(); }
    }

    /// <summary>
    /// Keeps the SDK callbacks of every provider ever made reachable for the life of the process.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.Delegate> RootedHandlers = new();

    // How long a shutdown warning from the camera keeps it reported as not ready.
    private static readonly TimeSpan ShutdownWarningLifetime = TimeSpan.FromSeconds(60);

    // How long a reconnect waits for the previous connection's close before giving up.
    private static readonly TimeSpan PreviousCloseWait = TimeSpan.FromSeconds(10);

    // How long a capture waits for the camera to send its photo.
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(20);

    // A close that did not finish within the disconnect's wait, still running on the old SDK thread.
    private Task? _closing;

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        EdsdkLibrary.EnsureLoadable(_deviceSettings);
        // Any earlier session is torn down before a new one starts, so a connect never leaves two
        // SDK threads holding the same camera.
        Disconnect();

        var closing = _closing;
        if (closing is not null && !closing.IsCompleted)
        {
            // The delay takes the caller's token, so a cancelled connect stops waiting at once.
            // The check below then turns that into a cancellation rather than a "still closing"
            // error.
            var finished = await Task.WhenAny(closing, Task.Delay(PreviousCloseWait, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (!ReferenceEquals(finished, closing))
            {
                throw new InvalidOperationException(
                    "The last connection to the Canon camera is still closing, so a new one cannot be opened " +
                    "yet. If this keeps happening, switch the camera off and on, or unplug it and plug it back in.");
            }
        }
        // Reached only once any earlier close has finished, so nothing is left to wait on.
        _closing = null;

        _sdk = new EdsdkThread();
        // A goodbye or shutdown warning from the last session must not make the new one report as
        // not ready.
        _cameraSaidGoodbye = false;
        System.Threading.Interlocked.Exchange(ref _shutdownWarningTicks, 0L);
        await _sdk.InvokeAsync(OpenCamera).ConfigureAwait(false);
        // Starting the frame clock here gives the first live frame the full stale-frame allowance
        // before readiness reports the camera as gone.
        System.Threading.Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
        // Clears a poll flag left set by the last session's timer, or live view would never be
        // asked for again.
        System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);

        // The timer is started only after the camera is open, so the first tick finds a session to
        // poll. The preview interval is used even if RecordingFps was set earlier.
        _liveViewTimer = new Timer(_ => PollLiveView(), null,
            _minFrameIntervalMs, _minFrameIntervalMs);
    }

    private void OpenCamera()
    {
        // On the worker thread: EDSDK keys its COM state off the calling thread.
        Check(EdsdkNative.EdsInitializeSDK(), "start the Canon SDK");
        _sdkInitialised = true;

        _camera = FindCamera();
        Check(EdsdkNative.EdsOpenSession(_camera), "open a session with the camera");
        _sessionOpen = true;
        DeviceName = ReadProductName();

        // Pictures go to this PC rather than the card, and the camera has to be told the PC
        // has room for them.
        uint whom = EdsdkNative.EdsSaveTo_Host;
        Check(EdsdkNative.EdsSetPropertyData(_camera, EdsdkNative.Prop_SaveTo, 0,
            sizeof(uint), ref whom),
            "tell the camera to send pictures to this PC");

        // These numbers advertise int.MaxValue free clusters of 512-byte sectors, which is far
        // more room than any single picture needs.
        EdsdkNative.EdsCapacity capacity = new()
        {
            NumberOfFreeClusters = int.MaxValue,
            BytesPerSector = 512,
            Reset = 1,
        };
        Check(EdsdkNative.EdsSetCapacity(_camera, capacity),
            "tell the camera this PC has room for a picture");

        // Registered with the delegates held in fields, so the SDK keeps calling the same ones.
        Check(EdsdkNative.EdsSetObjectEventHandler(_camera,
            EdsdkNative.ObjectEvent_All, _objectHandler, IntPtr.Zero),
            "listen for pictures from the camera");
        Check(EdsdkNative.EdsSetCameraStateEventHandler(_camera,
            EdsdkNative.StateEvent_All, _stateHandler, IntPtr.Zero),
            "listen for the camera going away");

        StartLiveView();
    }

    private nint FindCamera()
    {
        Check(EdsdkNative.EdsGetCameraList(out nint list), "ask Windows which Canon cameras are attached");
        try
        {
            Check(EdsdkNative.EdsGetChildCount(list, out int count), "count the attached Canon cameras");
            if (count == 0)
                throw new InvalidOperationException(
                    "No Canon camera is attached. Check the USB cable, switch the camera on, and make sure " +
                    "it is not in playback or Wi-Fi mode. A camera left in EOS Webcam Utility mode is not " +
                    "available to tethered capture either - close that program first.");

            // An empty or whitespace name accepts the first camera listed. Otherwise either name
            // may contain the other, compared without regard to case.
            string wanted = _deviceSettings.GetValueOrDefault("DeviceName", "") ?? "";
            nint chosen = IntPtr.Zero;
            var names = new List<string>();

            for (int i = 0; i < count; i++)
            {
                Check(EdsdkNative.EdsGetChildAtIndex(list, i, out nint camera), "read an attached Canon camera");
                string name = DescribeDevice(camera);
                names.Add(name);

                bool wantedIt = string.IsNullOrWhiteSpace(wanted)
                    || name.Contains(wanted, StringComparison.OrdinalIgnoreCase)
                    || wanted.Contains(name, StringComparison.OrdinalIgnoreCase);

                // Only the first match is kept. Every other handle is released here, because the
                // list's release does not cover the children taken from it.
                if (wantedIt && chosen == IntPtr.Zero)
                    chosen = camera;
                else
                    EdsdkNative.EdsRelease(camera);
            }

            // Can be reached only when a name was set, since an empty one matches every camera.
            if (chosen == IntPtr.Zero)
                throw new InvalidOperationException(
                    $"This profile is set to use the Canon '{wanted}', which is not attached. " +
                    $"Attached: {string.Join(", ", names)}.");

            return chosen;
        }
        finally
        {
            EdsdkNative.EdsRelease(list);
        }
    }

    private static string DescribeDevice(nint camera)
    {
        try
        {
            if (EdsdkNative.EdsGetDeviceInfo(camera, out var info) == EdsdkNative.EDS_ERR_OK)
                return info.szDeviceDescription ?? "Canon camera";
        }
        catch (Exception)
        {
            // A camera that will not say what it is is named generically rather than
            // reported as a failure to connect to it at all.
        }
        return "Canon camera";
    }

    private string ReadProductName()
    {
        try
        {
            var buf = new System.Text.StringBuilder(256);
            // The read is capped at a 256-character buffer.
            if (EdsdkNative.EdsGetPropertyData(_camera, EdsdkNative.Prop_ProductName, 0,
                    256, buf) == EdsdkNative.EDS_ERR_OK)
            {
                return buf.ToString();
            }
        }
        catch (Exception)
        {
            // As above - a name that cannot be read is not a reason to refuse the camera.
        }
        // Falls back to the device description, which itself falls back to a generic name, so a
        // connect never fails for want of a name.
        return DescribeDevice(_camera);
    }

    private void StartLiveView()
    {
        uint device = EdsdkNative.EvfOutputDevice_PC;
        uint err = EdsdkNative.EdsSetPropertyData(_camera, EdsdkNative.Prop_Evf_OutputDevice, 0,
            sizeof(uint), ref device);

        // A camera that refuses live view is not polled for frames.
        if (err != EdsdkNative.EDS_ERR_OK)
            LiveViewUnavailable = Describe(err);
    }

    /// <summary>
    /// Why there is no live view, when the camera refused it - in the camera's own words.
    /// Cleared again when the camera is disconnected.
    /// </summary>
    public string? LiveViewUnavailable { get; private set; }

    // Attended on the worker thread so it queues behind any capture already under way.
    private void PollLiveView()
    {
        try { PollLiveViewCore(); }
        catch (Exception)
        {
            // A dropped frame (the watchdog decides when that becomes a problem) and an operation
            // still settling from a command just sent must not take down a timer callback.
        }
    }

    private void PollLiveViewCore()
    {
        var sdk = _sdk;
        // A refused live view is never polled, so the stale-frame check is skipped for it as well.
        if (sdk is null || _camera == IntPtr.Zero || LiveViewUnavailable is not null)
            return;

        // At most one frame request is outstanding. A tick that comes while one is still queued is
        // skipped, so requests never pile up on the SDK thread.
        if (System.Threading.Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
            return;

        try
        {
            sdk.InvokeAsync(DownloadLiveFrame).ContinueWith(
                static (t, state) =>
                {
                    // The flag is cleared whether the download succeeded, failed or was cancelled.
                    // A stuck flag would stop live view for good.
                    System.Threading.Interlocked.Exchange(ref ((CanonEdsdkProvider)state!)._pollInFlight, 0);
                    _ = t.Exception; // observed here so a perfectly normal dropped frame is not an "unobserved task exception"
                },
                this, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
        }
        catch (Exception)
        {
            // If InvokeAsync throws before queuing, no continuation will ever clear the flag, so
            // it is cleared here.
            System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);
            throw;
        }
    }

    /// <summary>
    /// Runs on the SDK thread. A frame that is not ready yet is a normal, recurring answer, so
    /// it is dropped quietly and the next tick simply asks again.
    /// </summary>
    private void DownloadLiveFrame()
    {
        if (_camera == IntPtr.Zero) return;

        nint stream = IntPtr.Zero;
        nint imageRef = IntPtr.Zero;
        try
        {
            if (EdsdkNative.EdsCreateMemoryStream(0, out stream) != EdsdkNative.EDS_ERR_OK) return;
            if (EdsdkNative.EdsCreateEvfImageRef(stream, out imageRef) != EdsdkNative.EDS_ERR_OK) return;

            uint err = EdsdkNative.EdsDownloadEvfImage(_camera, imageRef);
            // A busy camera or a frame that is not ready is the normal answer between frames.
            if (err == EdsdkNative.EDS_ERR_DEVICE_BUSY || err == EdsdkNative.EDS_ERR_OBJECT_NOTREADY)
                return;
            if (err != EdsdkNative.EDS_ERR_OK) return;

            var jpeg = ReadStream(stream);
            if (jpeg.Length == 0) return;

            // Only a frame that actually arrived refreshes the readiness clock. Failed attempts
            // let it age toward the stale threshold.
            Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
            LiveFrameAvailable?.Invoke(this, jpeg);
        }
        finally
        {
            if (imageRef != IntPtr.Zero) EdsdkNative.EdsRelease(imageRef);
            if (stream != IntPtr.Zero) EdsdkNative.EdsRelease(stream);
        }
    }

    private static byte[] ReadStream(nint stream)
    {
        if (EdsdkNative.EdsGetLength(stream, out ulong length) != EdsdkNative.EDS_ERR_OK || length == 0)
            return Array.Empty<byte>();
        if (EdsdkNative.EdsGetPointer(stream, out nint pointer) != EdsdkNative.EDS_ERR_OK || pointer == IntPtr.Zero)
            return Array.Empty<byte>();

        var bytes = new byte[length];
        // The cast assumes a frame or photo under 2 GB.
        System.Runtime.InteropServices.Marshal.Copy(pointer, bytes, 0, (int)length);
        return bytes;
    }

    public async Task<byte[]> CaptureAsync(CancellationToken ct = default)
    {
        var sdk = _sdk ?? throw new InvalidOperationException("The camera is not connected.");

        // One capture at a time: the object handler only knows there is a photo waiting, not
        // whose it was.
        var pending = new PendingCapture();
        lock (_captureLock)
        {
            // A second caller is refused rather than queued, so a photo can never go to the wrong
            // caller.
            if (_pendingCapture is not null)
                throw new InvalidOperationException("A photo is already being taken.");
            _pendingCapture = pending;
        }

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(CaptureTimeout);
            try
            {
                await sdk.InvokeAsync(() => ArmAndFireShutter(pending)).WaitAsync(timeout.Token).ConfigureAwait(false);
                // The download happens inside an SDK event, which is only delivered while the
                // SDK thread pumps its messages, so keep it pumping until the photo arrives.
                while (!pending.Photo.Task.IsCompleted)
                {
                    timeout.Token.ThrowIfCancellationRequested();
                    await sdk.PumpAsync().WaitAsync(timeout.Token).ConfigureAwait(false);
                    // This short pause keeps the loop from spinning the SDK thread flat out while
                    // the photo is on its way.
                    await Task.Delay(20, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                // A cancellation by the caller is reported as one. Only the 20-second limit
                // becomes a timeout.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                // If a non-JPEG came through, its name tells the user to change the quality
                // setting rather than look for a hardware fault.
                string? notAPhoto = pending.SkippedFile;
                throw new TimeoutException(notAPhoto is null
                    ? "The camera did not send a photo. It may have failed to focus, have a full card, or have been switched off mid-shot."
                    : $"The camera sent '{notAPhoto}', which is not a JPEG, and no JPEG with it. "
                      + "Set the camera's image quality to JPEG, or RAW+JPEG.");
            }

            return await pending.Photo.Task.ConfigureAwait(false);
        }
        finally
        {
            lock (_captureLock)
            {
                // Cleared only if it is still this capture's, so a late finally never frees a slot
                // another capture holds.
                if (ReferenceEquals(_pendingCapture, pending)) _pendingCapture = null;
            }
        }
    }

    private void ArmAndFireShutter(PendingCapture pending)
    {
        // Taken on the thread that will pump the downloads, so that when the picture comes
        // down a few milliseconds later it is one this thread has already expected. Armed
        // under the lock so the object handler cannot see the pending capture before this
        // drain has finished, which would let it consume an event queued before the shot
        // was fired.
        EdsdkNative.EdsGetEvent();
        lock (_captureLock)
        {
            if (!ReferenceEquals(_pendingCapture, pending))
                return;   // cancelled while waiting

            pending.Armed = true;
        }

        FireShutter();
    }

    private void FireShutter()
    {
        // Take the picture outright first; a body that refuses gets a full press of the
        // shutter button without autofocus, released again afterwards.
        if (EdsdkNative.EdsSendCommand(_camera, EdsdkNative.CameraCommand_TakePicture, 0)
                == EdsdkNative.EDS_ERR_OK)
        {
            return;
        }

        uint err = EdsdkNative.EdsSendCommand(_camera,
            EdsdkNative.CameraCommand_PressShutterButton, 0x00010003);
        // Release before checking, or a failed shot would leave the shutter held down.
        EdsdkNative.EdsSendCommand(_camera, EdsdkNative.CameraCommand_PressShutterButton,
            EdsdkNative.ShutterButton_OFF);

        Check(err, "fire the shutter");
    }

    private uint OnObjectEvent(uint theEvent, nint objectRef, nint context)
    {
        bool transferRequest = theEvent == EdsdkNative.ObjectEvent_DirItemCreated
            || theEvent == EdsdkNative.ObjectEvent_DirItemRequestTransfer;

        if (!transferRequest)
        {
            // Every other object event is released straight away.
            if (objectRef != IntPtr.Zero) EdsdkNative.EdsRelease(objectRef);
            return EdsdkNative.EDS_ERR_OK;
        }

        PendingCapture? pending;
        // An unarmed capture is ignored. A transfer that arrives outside a shot is still
        // downloaded and released, but it is thrown away.
        lock (_captureLock) { pending = _pendingCapture is { Armed: true } p ? p : null; }

        try
        {
            var (bytes, name) = DownloadPicture(objectRef);
            // The picture is downloaded even when nobody waits for it, so the camera's transfer is
            // completed and not left hanging.
            if (pending is null) return EdsdkNative.EDS_ERR_OK;

            // A camera may send a RAW file first, or alongside a RAW+JPEG shot.
            // Anything that is not JPEG is skipped and the next transfer awaited.
            if (!LooksLikeJpeg(bytes))
            {
                pending.SkippedFile = name;
                return EdsdkNative.EDS_ERR_OK;
            }

            pending.Photo.TrySetResult(bytes);
        }
        catch (Exception ex)
        {
            pending?.Photo.TrySetException(ex);
        }
        finally
        {
            if (objectRef != IntPtr.Zero) EdsdkNative.EdsRelease(objectRef);
        }

        return EdsdkNative.EDS_ERR_OK;
    }

    internal static bool LooksLikeJpeg(byte[] bytes) =>
        bytes is { Length: >= 3 } && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;

    /// <summary>
    /// Downloads a picture off the camera. Called from inside the SDK's event delegate, in
    /// the middle of the pump that is delivering that event.
    /// </summary>
    private static (byte[] bytes, string fileName) DownloadPicture(nint dirItem)
    {
        Check(EdsdkNative.EdsGetDirectoryItemInfo(dirItem, out var info),
            "read the photo's details from the camera");

        nint stream = IntPtr.Zero;
        try
        {
            Check(EdsdkNative.EdsCreateMemoryStream(info.Size, out stream), "make room for the photo");

            uint err = EdsdkNative.EdsDownload(dirItem, info.Size, stream);
            if (err != EdsdkNative.EDS_ERR_OK)
            {
                // The download is cancelled before throwing, so the camera is not left waiting on
                // a half-finished transfer.
                EdsdkNative.EdsDownloadCancel(dirItem);
                Check(err, "download the photo from the camera");
            }

            Check(EdsdkNative.EdsDownloadComplete(dirItem), "finish downloading the photo");

            byte[] bytes = ReadStream(stream);
            return (bytes, info.szFileName ?? "");
        }
        finally
        {
            if (stream != IntPtr.Zero) EdsdkNative.EdsRelease(stream);
        }
    }

    /// <summary>
    /// Set when the camera reports that it is shutting down.
    /// </summary>
    private volatile bool _cameraSaidGoodbye;

    // When the camera last warned it is about to switch itself off and would not put that off.
    // Zero when there is no warning.
    private long _shutdownWarningTicks;

    private uint OnStateEvent(uint theEvent, uint parameter, nint context)
    {
        if (theEvent == EdsdkNative.StateEvent_Shutdown)
            _cameraSaidGoodbye = true;

        if (theEvent == EdsdkNative.StateEvent_WillSoonShutDown)
            QueueShutdownExtension();

        return EdsdkNative.EDS_ERR_OK;
    }

    /// <summary>
    /// Asks the camera to put off its automatic power-down. If it will not, the warning is
    /// recorded so <see cref="CheckReadinessAsync"/> can report it.
    /// </summary>
    private void QueueShutdownExtension()
    {
        var sdk = _sdk;
        if (sdk is null) return;

        sdk.InvokeAsync(() =>
            _camera == IntPtr.Zero
                ? EdsdkNative.EDS_ERR_OK
                : EdsdkNative.EdsSendCommand(_camera, EdsdkNative.CameraCommand_ExtendShutDownTimer, 0))
            .ContinueWith(t =>
            {
                if (!t.IsCompletedSuccessfully || t.Result != EdsdkNative.EDS_ERR_OK)
                    System.Threading.Interlocked.Exchange(ref _shutdownWarningTicks, Math.Max(1L, Environment.TickCount64));
            }, TaskContinuationOptions.ExecuteSynchronously);
    }

    private int _pollInFlight;

    public IReadOnlyList<CameraControl> AvailableControls()
    {
        var sdk = _sdk;
        if (sdk is null || _camera == IntPtr.Zero) return Array.Empty<CameraControl>();
        try
        {
            // This blocks the caller until the SDK thread has answered. Any failure reads as no
            // controls.
            return sdk.InvokeAsync(() => EdsdkShootingControls.Discover(_camera)).GetAwaiter().GetResult();
        }
        catch (Exception) { return Array.Empty<CameraControl>(); }
    }

    public CameraControlReading? Read(string id)
    {
        var sdk = _sdk;
        if (sdk is null || _camera == IntPtr.Zero) return null;
        try
        {
            return sdk.InvokeAsync(() => EdsdkShootingControls.Read(_camera, id)).GetAwaiter().GetResult();
        }
        catch (Exception) { return null; }
    }

    public bool Write(string id, CameraControlReading reading)
    {
        var sdk = _sdk;
        if (sdk is null || _camera == IntPtr.Zero) return false;
        try { return sdk.InvokeAsync(() => EdsdkShootingControls.Write(_camera, id, reading)).GetAwaiter().GetResult(); }
        catch (Exception) { return false; }
    }

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (_sdk is null || _camera == IntPtr.Zero)
            return Task.FromResult(DeviceReadiness.NotReady("Camera is not connected"));
        if (_cameraSaidGoodbye)
            return Task.FromResult(DeviceReadiness.NotReady(
                "The camera reported that it is shutting down - check its battery"));

        // A recent shutdown warning the camera would not put off - see QueueShutdownExtension.
        long warned = Interlocked.Read(ref _shutdownWarningTicks);
        // A warning is reported for 60 seconds and then lapses without any action.
        if (warned != 0 && Environment.TickCount64 - warned < ShutdownWarningLifetime.TotalMilliseconds)
            return Task.FromResult(DeviceReadiness.NotReady(
                "The camera says it is about to switch itself off - turn off its auto power-off, and check its battery"));

        // Stale frames only count when the camera has live view at all.
        if (LiveViewUnavailable is null)
        {
            long age = Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks);
            if (age > StaleFrameThreshold.TotalMilliseconds)
                return Task.FromResult(DeviceReadiness.NotReady(
                    $"No camera frames for {age / 1000}s - check the camera is on and the cable is seated"));
        }
        return Task.FromResult(DeviceReadiness.Ready);
    }

    // How old the newest live-view frame may be before the camera counts as gone,
    // provided there is a live view in the first place - see CheckReadinessAsync.
    private static readonly TimeSpan StaleFrameThreshold = TimeSpan.FromSeconds(5);

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        // Setting down the old one waits on the gate like everything else that touches it, so a
        // reconnect and the disconnect that quietly follows a crash serialise. The gate is not held
        // across the pause, so nothing else waits the length of a whole reconnect.
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try { Disconnect(); }
        finally { _connectGate.Release(); }

        // Gives the camera 1.5 seconds to settle after its session closes before a new one is
        // opened.
        await Task.Delay(1500, ct).ConfigureAwait(false);
        await ConnectAsync(ct).ConfigureAwait(false);
    }

    private void Disconnect()
    {
        // The timer is stopped first, so no poll is queued onto an SDK thread that is about to
        // close.
        _liveViewTimer?.Dispose();
        _liveViewTimer = null;

        var sdk = _sdk;
        // The field is cleared before the close, so polls and controls already see "not
        // connected".
        _sdk = null;
        if (sdk is not null)
        {
            // Waited on for a few seconds only; a close that takes longer is left to finish on its
            // own, and the next connect waits for it (see ConnectCoreAsync).
            var closeDone = sdk.InvokeAsync(CloseCamera);

            bool closed;
            try { closed = closeDone.Wait(TimeSpan.FromSeconds(5)); }
            catch (Exception) { closed = true; }   // a close that failed has still finished

            if (closed)
                sdk.Dispose();
            else
                _closing = closeDone.ContinueWith(
                    _ => sdk.Dispose(),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default);
        }

        DeviceName = "";
        LiveViewUnavailable = null;
    }

    private void CloseCamera()
    {
        if (_camera != IntPtr.Zero)
        {
            if (_sessionOpen)
            {
                try
                {
                    uint device = 0;
                    EdsdkNative.EdsSetPropertyData(_camera, EdsdkNative.Prop_Evf_OutputDevice, 0,
                        sizeof(uint), ref device);
                }
                catch (Exception) { }
                // The live-view output is switched off before the session closes, and a failure
                // there does not stop the close.
                EdsdkNative.EdsCloseSession(_camera);
                _sessionOpen = false;
            }
            EdsdkNative.EdsRelease(_camera);
            _camera = IntPtr.Zero;
        }

        if (_sdkInitialised)
        {
            EdsdkNative.EdsTerminateSDK();
            _sdkInitialised = false;
        }
    }

    public void Dispose()
    {
        // Bounded, so a connect stuck behind the gate cannot stall teardown.
        bool held = _connectGate.Wait(TimeSpan.FromSeconds(10));
        try { Disconnect(); }
        finally { if (held) _connectGate.Release(); }
    }

    private sealed class PendingCapture
    {
        public volatile bool Armed;
        public volatile string? SkippedFile;
        public readonly TaskCompletionSource<byte[]> Photo =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // ---- errors ----------------------------------------------------------------

    private static void Check(uint result, string what)
    {
        if (result == EdsdkNative.EDS_ERR_OK) return;
        throw new InvalidOperationException($"Could not {what}: {Describe(result)}");
    }

    private static string Describe(uint result) => result switch
    {
        EdsdkNative.EDS_ERR_DEVICE_NOT_FOUND => "the camera was not found (0x80)",
        EdsdkNative.EDS_ERR_DEVICE_BUSY => "the camera is busy (0x81) - another program may have it open, such as EOS Utility or EOS Webcam Utility",
        EdsdkNative.EDS_ERR_COMM_DISCONNECTED => "the camera was disconnected (0xC5)",
        EdsdkNative.EDS_ERR_OBJECT_NOTREADY => "the camera was not ready (0xA5)",
        _ => $"Canon SDK error 0x{result:X}",
    };
}
