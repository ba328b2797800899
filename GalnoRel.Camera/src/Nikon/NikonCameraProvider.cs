/*
 * Connects to a Nikon camera by trying each SDK module path in turn until one yields a camera.
 * After connecting, two kinds of work share the module's worker thread: a timer-driven live-view
 * poll that raises LiveFrameAvailable with extracted JPEG frames, and captures that fire the
 * shutter, then pump events until a new item arrives and its file can be downloaded. OnCameraEvent
 * fills _newItems and sets _cameraRemoved, which CaptureAsync and CheckReadinessAsync read.
 * _pendingCapture, set under _captureLock, makes polls skip while a capture runs and rejects a
 * second concurrent capture. Shooting controls are read and written by blocking on work queued to
 * the same thread.
 */
using System.Runtime.InteropServices;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Camera.Nikon;

/// <summary>
/// Drives a Nikon camera over USB through the Nikon MAID SDK. Live view is polled on a timer;
/// each shot is discovered through the camera's new-item notifications and then downloaded.
/// </summary>
public sealed class NikonCameraProvider : ICameraProvider, ICameraControls, IDisposable
{
    /// <summary>
    /// Upper bound on how long CaptureAsync waits, after the shutter starts, for a downloadable
    /// JPEG before throwing TimeoutException; the caller's token can end the wait sooner.
    /// </summary>
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// How long FindCamera pumps the root object for an attach notification before falling back to
    /// the children it already lists.
    /// </summary>
    private static readonly TimeSpan DeviceWait = TimeSpan.FromSeconds(6);
    /// <summary>
    /// CheckReadinessAsync reports not ready when live view is running and the last frame is older
    /// than this, e.g. 6000 ms since the last frame exceeds the 5000 ms limit.
    /// </summary>
    private static readonly TimeSpan StaleFrameThreshold = TimeSpan.FromSeconds(5);

    // MAID event, object class, capability and value codes used by this provider.
    private const uint EventItemAdded = 0;
    private const uint EventItemRemoved = 1;
    /// <summary>
    /// OnCameraEvent treats each Alt code exactly like its primary code, while FindCamera and
    /// DownloadItem listen only for the primary codes.
    /// </summary>
    private const uint EventItemRemovedAlt = 5;
    private const uint EventItemAddedAlt = 265;
    private const uint ClassDevice = 2;
    private const uint ClassItem = 3;
    private const uint ClassData = 4;
    private const uint CapName = 9;
    private const uint CapCapture = 17;
    private const uint CapAcquire = 20;
    private const uint CapCaptureDestination = 33541;
    private const uint CapLiveViewOn = 33342;
    private const uint CapLiveViewImage = 33351;
    private const uint CapLiveViewProhibit = 33374;
    private const uint CapLiveViewSelect = 33619;
    private const uint CapCaptureAlt = 34008;
    private const uint OperationSet = 4;
    private const uint OperationStart = 1;
    private const uint LiveViewOff = 0;
    private const uint LiveViewReady = 1;
    private const uint LiveViewMonitor = 3;
    private const uint LiveViewSelectMonitor = 3;
    /// <summary>
    /// Bit flags tested on data-object ids in DownloadItem: the full file needs DataFile set and
    /// DataThumbnail clear, so an id of 0x10 passes while 0x18 is rejected.
    /// </summary>
    private const uint DataFile = 0x10;
    private const uint DataThumbnail = 0x08;
    /// <summary>
    /// When TryStart returns this code, CaptureAsync retries with CapCaptureAlt if the camera
    /// supports starting it.
    /// </summary>
    private const int ErrorNotSupported = -127;

    private readonly IReadOnlyDictionary<string, string> _deviceSettings;
    private readonly int _minFrameIntervalMs;
    private readonly List<uint> _newItems = new(); // guarded by event serialization: events fire on the module thread
    /// <summary>
    /// Guards only the setting, checking and clearing of _pendingCapture, which happens on both the
    /// caller's thread and the module thread.
    /// </summary>
    private readonly object _captureLock = new();
    /// <summary>
    /// Lets one ConnectAsync run at a time, so two connects do not each open a module and overwrite
    /// _module and _camera.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private int _recordingFps;

    private NikonModule? _module;
    private NikonMaidObject? _camera;
    private Timer? _liveViewTimer;
    /// <summary>
    /// Environment.TickCount64 of the last delivered frame, or of a connect or live-view start;
    /// accessed with Interlocked because polls, starts and readiness checks run on different
    /// threads.
    /// </summary>
    private long _lastFrameTicks;
    /// <summary>
    /// Set by remove notifications from the root or the camera; it stops polling and makes
    /// readiness report an unplug until Disconnect clears it.
    /// </summary>
    private volatile bool _cameraRemoved;
    /// <summary>
    /// Null unless the constructor asked for on-demand live view; when null, live view starts at
    /// connect and LiveViewWanted reads true.
    /// </summary>
    private readonly LiveViewSwitch? _liveViewSwitch;
    /// <summary>
    /// True only between a successful StartLiveView and the next StopLiveView or Disconnect; both
    /// the poll and the staleness check require it.
    /// </summary>
    private volatile bool _liveViewRunning;

    private byte[]? _fileBuffer;            // accumulated by the FileData callback
    /// <summary>
    /// Length announced by the first chunk; it bounds every copy in OnFileChunk.
    /// </summary>
    private uint _fileTotal;
    /// <summary>
    /// Non-null while a capture is in progress; polls see it on the module thread and skip, and
    /// CaptureAsync refuses a second capture.
    /// </summary>
    private TaskCompletionSource<byte[]>? _pendingCapture;
    private int _pollInFlight;              // 0/1, Interlocked-guarded so two preview polls never interleave

    public int RecordingFps
    {
        get => _recordingFps;
        set
        {
            // Clamped to 0..30: 24 gives a poll every 1000 / 24 = 41 ms, and 0 falls back to the
            // preview interval.
            _recordingFps = Math.Clamp(value, 0, 30);
            var interval = PollIntervalMs;
            try
            {
                // Retimes a running poll timer at once; a timer already disposed by a concurrent
                // Disconnect is ignored, and with no timer yet the new interval is used at
                // connect.
                _liveViewTimer?.Change(interval, interval);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
    /// <summary>The live-view poll interval: 1000 / RecordingFps ms while recording, else the
    /// preview interval.</summary>
    private int PollIntervalMs => _recordingFps > 0 ? 1000 / _recordingFps : _minFrameIntervalMs;

    public string DeviceName { get; private set; } = "";
    public string ModuleName { get; private set; } = "";

    public NikonCameraProvider(IReadOnlyDictionary<string, string>? deviceSettings = null, int previewFps = 15,
        bool liveViewOnlyWhenNeeded = false)
    {
        _deviceSettings = deviceSettings ?? new Dictionary<string, string>();
        // Preview fps is clamped to 1..30 so the division is always defined: 15 gives 66 ms, and 0
        // becomes 1, giving 1000 ms.
        _minFrameIntervalMs = 1000 / Math.Clamp(previewFps, 1, 30);
        if (liveViewOnlyWhenNeeded)
        {
            // The switch gets QueueLiveView as its on/off action, so its decisions reach the
            // camera asynchronously on the module thread.
            _liveViewSwitch = new LiveViewSwitch(QueueLiveView, null, null);
        }
    }

    // --- Connection -----------------------------------------------------

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Waiting outside the try means a cancelled wait throws without releasing a gate it never
        // took.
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
        // Modules come ordered by file name descending, and the first one that yields a camera
        // wins.
        var modules = NikonSdk.Modules(_deviceSettings);
        if (modules.Count == 0)
        {
            throw new InvalidOperationException(NikonSdk.MissingMessage(_deviceSettings));
        }

        // Any previous session is torn down first, so connecting also reconnects; when no modules
        // are found, the throw above leaves the old session in place.
        Disconnect();
        var failures = new List<string>();

        foreach (var modulePath in modules)
        {
            ct.ThrowIfCancellationRequested();
            var module = new NikonModule(modulePath);
            try
            {
                await module.OpenAsync().ConfigureAwait(false);
                // FindCamera pumps the module's callbacks and opens devices, so it runs on the
                // module's own thread.
                var camera = await module.InvokeAsync(() => FindCamera(module)).ConfigureAwait(false);
                if (camera == null)
                {
                    failures.Add($"{Path.GetFileName(modulePath)}: no camera it recognizes is attached");
                    module.Dispose();
                    continue;
                }

                // Fields are set before PrepareCamera because it reads _camera; the catch below
                // clears them if preparation fails for this module.
                _module = module;
                _camera = camera;
                ModuleName = Path.GetFileName(modulePath);
                await module.InvokeAsync(PrepareCamera).ConfigureAwait(false);

                // Restarting the frame clock here keeps CheckReadinessAsync from counting time
                // before the connection as stale.
                Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
                var interval = PollIntervalMs;
                // The poll timer is created only after preparation succeeds; its callbacks run on
                // thread-pool threads and queue each read to the module thread.
                _liveViewTimer = new Timer(_ => PollLiveView(), null, interval, interval);
                return;
            }
            catch (Exception ex)
            {
                failures.Add($"{Path.GetFileName(modulePath)}: {ex.Message}");
                // Fields are cleared only if this module had already been adopted, that is, when
                // the failure came from PrepareCamera or the timer setup.
                if (ReferenceEquals(_module, module))
                {
                    _module = null;
                    _camera = null;
                    ModuleName = "";
                    DeviceName = "";
                }

                module.Dispose();
            }
        }

        // Reached only when every module failed; each one tried adds one line to the message.
        throw new InvalidOperationException(
            "No Nikon camera could be opened. Check the USB cable, that the camera is switched on and not in playback, " +
            "and that its USB mode is set to PTP/PC (not Mass Storage or MTP). Only one program can hold the camera: close Nikon's own software first. Tried:\n  " +
            string.Join("\n  ", failures));
    }

    /// <summary>Wait briefly for the hot-plug notification, then pick the camera (optionally named in profile settings).</summary>
    private NikonMaidObject? FindCamera(NikonModule module)
    {
        NikonMaidObject root = module.Root;
        var ids = new List<uint>();
        // Collects attach notifications while the module enumerates its devices.
        void OnEvent(uint evt, IntPtr data)
        {
            // The event data carries the new child's id.
            if (evt == EventItemAdded)
            {
                ids.Add((uint)data.ToInt64());
            }

            if (evt == EventItemRemoved)
            {
                // A removal seen here stays set after connecting, because Disconnect ran before
                // discovery and only Disconnect clears it.
                _cameraRemoved = true;
            }
        }

        root.Event += OnEvent;
        try
        {
            root.EnumChildren();
            var deadline = Environment.TickCount64 + (long)DeviceWait.TotalMilliseconds;
            // Repeats about every 20 ms until an id arrives or DeviceWait passes, which is at most
            // about 300 rounds for 6 s.
            while (ids.Count == 0 && Environment.TickCount64 < deadline)
            {
                root.Async(); // runs the callback thread, which delivers the notification
                Thread.Sleep(20);
            }

            if (ids.Count == 0)
            {
                // If no notification came in time, the children the root already lists are used
                // instead.
                ids.AddRange(root.ChildIds());
            }

            if (ids.Count == 0)
            {
                return null;
            }
        }
        finally
        {
            // Unsubscribed in finally, so later root events do not reach this method's local list.
            root.Event -= OnEvent;
        }

        // An empty setting accepts the first device that opens; otherwise the names match if
        // either contains the other, ignoring case, e.g. a setting of 'D500' matches 'Nikon D500'.
        var wanted = _deviceSettings.GetValueOrDefault("DeviceName", "") ?? "";
        var found = new List<string>();
        NikonMaidObject? chosen = null;
        foreach (var id in ids)
        {
            var obj = new NikonMaidObject(module, root, id, ClassDevice);
            try
            {
                obj.Open();
                var name = obj.TryGetString(CapName) ?? "Nikon camera";
                found.Add(name);
                // Only the first match stays open; later matches, non-matches and devices that
                // throw while opening or naming fall through to Close.
                if ((string.IsNullOrWhiteSpace(wanted) || name.Contains(wanted, StringComparison.OrdinalIgnoreCase) || wanted.Contains(name, StringComparison.OrdinalIgnoreCase)) && chosen == null)
                {
                    chosen = obj;
                    DeviceName = name;
                    continue;
                }
            }
            catch (Exception)
            {
            }

            obj.Close();
        }

        // With a name set but no match, the error lists every name read; with no name set and
        // nothing opened, null sends the caller on to the next module.
        if (chosen == null && !string.IsNullOrWhiteSpace(wanted))
        {
            throw new InvalidOperationException($"This profile is set to use the Nikon '{wanted}', which is not attached. Attached: {string.Join(", ", found)}.");
        }

        return chosen;
    }

    /// <summary>Put the camera in a state that takes photos - on the worker thread.</summary>
    private void PrepareCamera()
    {
        var camera = _camera!;
        // Subscribed before any setting changes, so notifications from here on reach
        // OnCameraEvent; Disconnect unsubscribes.
        camera.Event += OnCameraEvent;

        // Ask the camera to deliver shots over USB rather than to the card; a refused write is ignored.
        if (camera.Supports(CapCaptureDestination, OperationSet))
        {
            camera.TrySetUnsigned(CapCaptureDestination, 1);
        }

        // Without a switch, live view starts at connect; with one, it starts only if the switch is
        // currently on.
        if (_liveViewSwitch?.IsOn ?? true)
        {
            StartLiveView(camera);
        }
    }

    private void StartLiveView(NikonMaidObject camera)
    {
        // Cleared first so a retried start can succeed; every exit except success leaves a reason
        // here, which stops polling and the staleness check.
        LiveViewUnavailable = null;
        if (!camera.Supports(CapLiveViewOn, OperationSet))
        {
            LiveViewUnavailable = "this camera has no live view over USB";
            return;
        }

        // Route live view to the monitor where the camera offers the choice.
        if (camera.Supports(CapLiveViewSelect, OperationSet))
        {
            camera.TrySetUnsigned(CapLiveViewSelect, LiveViewSelectMonitor);
        }

        // Monitor mode is tried first and Ready mode only if that is refused; if both return a
        // negative code, the start ends with a described error.
        var rc = camera.TrySetUnsigned(CapLiveViewOn, LiveViewMonitor);
        if (rc < 0)
        {
            rc = camera.TrySetUnsigned(CapLiveViewOn, LiveViewReady);
        }

        if (rc < 0)
        {
            var prohibit = camera.TryGetUnsigned(CapLiveViewProhibit);
            // Prohibit flags are appended only when readable and nonzero, in hex: 36 gives ' (live
            // view prohibit flags 0x24)'.
            LiveViewUnavailable = NikonMaidNative.Describe(rc) + (prohibit.HasValue && prohibit.Value > 0 ? $" (live view prohibit flags 0x{prohibit:X})" : "");
            return;
        }

        // Pumps camera events for 1.5 s so the camera can finish switching before polls begin; the
        // module thread is busy for that whole time.
        var deadline = Environment.TickCount64 + 1500;
        while (Environment.TickCount64 < deadline)
        {
            camera.Async();
            Thread.Sleep(50);
        }

        // A fresh start time, so the readiness check does not count the time live view was off.
        Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
        _liveViewRunning = true;
    }

    private void StopLiveView(NikonMaidObject camera)
    {
        // Cleared before the camera call so polls stop even if the camera refuses to switch off;
        // the result is ignored.
        _liveViewRunning = false;
        camera.TrySetUnsigned(CapLiveViewOn, LiveViewOff);
    }

    // Requests to switch live view on or off are queued onto the module thread rather than
    // waited for, so the caller is never blocked behind a capture in progress.
    private void QueueLiveView(bool on)
    {
        // Read once, so a disconnect racing this call cannot null it between the check and the
        // use.
        var module = _module;
        if (module == null)
        {
            return;
        }

        // Not awaited; the continuation reads the exception so a failed start or stop is not left
        // unobserved.
        module.InvokeAsync(() =>
        {
            // Checked when the queued work runs, because a disconnect may have closed the camera
            // in between.
            if (_camera is not { } camera)
            {
                return;
            }

            if (on)
            {
                StartLiveView(camera);
            }
            else
            {
                StopLiveView(camera);
            }
        }).ContinueWith(t => t.Exception, TaskContinuationOptions.ExecuteSynchronously);
    }

    public bool LiveViewWanted
    {
        // Without a switch, live view is always considered wanted and the setter does nothing.
        get => _liveViewSwitch?.Wanted ?? true;
        set
        {
            if (_liveViewSwitch is { } liveViewSwitch)
            {
                liveViewSwitch.Wanted = value;
            }
        }
    }

    /// <summary>
    /// Forwarded to the switch; it does nothing when on-demand live view is off.
    /// </summary>
    public void WarmUpLiveView() => _liveViewSwitch?.WarmUp();

    // serialized on the module worker thread by Async(); never add blocking work here.
    private void OnCameraEvent(uint evt, IntPtr data)
    {
        switch (evt)
        {
            case EventItemAdded:
            case EventItemAddedAlt:
                // The data carries the item id; CaptureAsync clears this list right before firing,
                // and CollectNewItem takes ids from its front.
                _newItems.Add((uint)data.ToInt64());
                break;
            case EventItemRemoved:
            case EventItemRemovedAlt:
                // Cable pull / battery out.
                _cameraRemoved = true;
                break;
        }
    }

    // --- Live view ------------------------------------------------------

    public event EventHandler<byte[]>? LiveFrameAvailable;
    public string? LiveViewUnavailable { get; private set; }

    private void PollLiveView()
    {
        try
        {
            // Exceptions are swallowed because this runs as a timer callback, where an unhandled
            // exception would end the process.
            PollLiveViewCore();
        }
        catch (Exception)
        {
        }
    }

    private void PollLiveViewCore()
    {
        var module = _module;
        var camera = _camera;
        // These checks run on the timer thread, so no work is queued when there is nothing to
        // read.
        if (module == null || camera == null || LiveViewUnavailable != null || !_liveViewRunning || _cameraRemoved)
        {
            return;
        }

        // Claims the in-flight flag; if the previous poll has not finished, this tick is dropped
        // rather than queued, so slow reads never pile up on the module thread.
        if (Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
        {
            return;
        }

        module.InvokeAsync(() =>
        {
            if (_pendingCapture != null)
            {
                // A capture owns the device; skipping keeps the old frame on screen.
                return;
            }

            // A null or empty read raises nothing and leaves the frame clock alone, so repeated
            // empty reads eventually trip the staleness check.
            var raw = camera.TryGetArray(CapLiveViewImage);
            if (raw == null || raw.Length == 0)
            {
                return;
            }

            // Skips the variable-length header by finding the JPEG start marker; an empty result
            // means no marker was found.
            var frame = NikonLiveViewFrame.Extract(raw, raw.Length);
            if (frame.Length == 0)
            {
                return;
            }

            Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
            // Raised on the module thread, so a handler that blocks delays every other camera
            // operation.
            LiveFrameAvailable?.Invoke(this, frame);
        }).ContinueWith(t =>
        {
            _ = t.Exception; // observe the fault
            // Released on every outcome, including the early returns and faults, so the next tick
            // can poll.
            Interlocked.Exchange(ref _pollInFlight, 0);
        }, TaskContinuationOptions.None);
    }

    // --- Capture --------------------------------------------------------

    public async Task<byte[]> CaptureAsync(CancellationToken ct = default)
    {
        // Both are captured once, so a concurrent Disconnect does not swap the objects this
        // capture uses.
        var module = _module ?? throw new InvalidOperationException("The camera is not connected.");
        var camera = _camera ?? throw new InvalidOperationException("The camera is not connected.");
        TaskCompletionSource<byte[]> pending;
        lock (_captureLock)
        {
            if (_pendingCapture != null)
            {
                throw new InvalidOperationException("A photo is already being taken.");
            }

            // Continuations run asynchronously, so completing this from the module thread does not
            // run the awaiting caller's code on that thread.
            pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingCapture = pending;
        }

        try
        {
            await module.InvokeAsync(() =>
            {
                // Pumping before clearing drains items queued by earlier activity, so they are not
                // mistaken for this shot.
                camera.Async();
                _newItems.Clear();
                lock (_captureLock)
                {
                    // If the pending capture was replaced or cleared while this work waited in the
                    // queue, the shutter is not fired.
                    if (!ReferenceEquals(_pendingCapture, pending))
                    {
                        return;
                    }
                }

                int startRc = camera.TryStart(CapCapture);
                // Falls back only when the primary capture is reported unsupported and the
                // alternate can be started; other errors go straight to the throw.
                if (startRc == ErrorNotSupported && camera.Supports(CapCaptureAlt, OperationStart))
                {
                    startRc = camera.TryStart(CapCaptureAlt);
                }

                if (startRc < 0)
                {
                    throw new InvalidOperationException("Could not fire the shutter: " + NikonMaidNative.Describe(startRc));
                }
            }).ConfigureAwait(false);

            // One token ends the wait on either the caller's cancellation or the 20 s limit;
            // checking ct tells the two causes apart.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(CaptureTimeout);
            // Each round pumps events and tries one new item on the module thread, then sleeps 20
            // ms, which gives at most about 1000 rounds before the timeout.
            while (!pending.Task.IsCompleted)
            {
                if (timeout.IsCancellationRequested)
                {
                    throw ct.IsCancellationRequested
                        ? new OperationCanceledException(ct)
                        : new TimeoutException("The camera did not send a photo. It may have failed to focus, be set to RAW only, or be saving to the card (the booth asks it to hold pictures for the PC; check the camera's own menus if it insists on the card).");
                }

                await module.InvokeAsync(() => CollectNewItem(module, camera, pending)).ConfigureAwait(false);
                await Task.Delay(20).ConfigureAwait(false);
            }

            // Returns the bytes, or rethrows a download failure stored by CollectNewItem.
            return await pending.Task.ConfigureAwait(false);
        }
        finally
        {
            lock (_captureLock)
            {
                // Cleared on every exit, including throws, so polls resume and a new capture may
                // start.
                _pendingCapture = null;
            }
        }
    }

    private void CollectNewItem(NikonModule module, NikonMaidObject camera, TaskCompletionSource<byte[]> pending)
    {
        camera.Async();
        if (_newItems.Count == 0)
        {
            return;
        }

        // The oldest id is taken first; an item that yields no JPEG is dropped, and the next call
        // tries the following one.
        var itemId = _newItems[0];
        _newItems.RemoveAt(0);
        try
        {
            var bytes = DownloadItem(module, camera, itemId);
            if (bytes == null)
            {
                return; // not an image (e.g. a thumbnail) - keep waiting for the next item
            }

            pending.TrySetResult(bytes);
        }
        catch (Exception ex)
        {
            // A failed download ends the capture with that exception instead of waiting out the
            // timeout.
            pending.TrySetException(ex);
        }
    }

    private byte[]? DownloadItem(NikonModule module, NikonMaidObject camera, uint itemId)
    {
        var item = new NikonMaidObject(module, camera, itemId, ClassItem);
        item.Open();
        try
        {
            var dataIds = new List<uint>();
            void OnItemEvent(uint evt, IntPtr data)
            {
                if (evt == EventItemAdded)
                {
                    dataIds.Add((uint)data.ToInt64());
                }
            }

            item.Event += OnItemEvent;
            // Children are enumerated and one pump delivers their added notifications; if none
            // arrive, the already listed children are used.
            item.EnumChildren();
            item.Async();
            item.Event -= OnItemEvent;
            if (dataIds.Count == 0)
            {
                dataIds.AddRange(item.ChildIds());
            }

            // Pick the data object that carries the file flag and not the thumbnail flag.
            var target = dataIds.FirstOrDefault(id => (id & DataFile) != 0 && (id & DataThumbnail) == 0);
            // FirstOrDefault yields 0 when nothing matches, and 0 lacks the DataFile bit, so it is
            // never mistaken for a real match.
            if (target == 0)
            {
                return null;
            }

            var data = new NikonMaidObject(module, item, target, ClassData);
            data.Open();
            try
            {
                // Reset before Start, so a buffer left from an earlier download is not taken for
                // this one.
                _fileBuffer = null;
                _fileTotal = 0;
                data.FileData += OnFileChunk;
                try
                {
                    // The file arrives through OnFileChunk calls made during Start, so the buffer
                    // is complete once Start returns.
                    data.Start(CapAcquire);
                }
                finally
                {
                    data.FileData -= OnFileChunk;
                }

                if (_fileBuffer == null || _fileTotal == 0)
                {
                    return null;
                }

                var bytes = _fileBuffer;
                _fileBuffer = null;
                // Only JPEG data is accepted; anything else returns null, so the capture keeps
                // waiting for another item.
                return NikonLiveViewFrame.IsJpeg(bytes) ? bytes : null;
            }
            finally
            {
                data.Close();
            }
        }
        finally
        {
            item.Close();
        }
    }

    /// <summary>Runs on the module worker thread (inside NkMAIDObject::Start).</summary>
    private void OnFileChunk(NikonMaidNative.NkMAIDFileInfo info, IntPtr bytes)
    {
        // A chunk at offset 0, or any chunk when no buffer exists yet, allocates a new buffer of
        // the announced total length.
        if (info.ulStart == 0 || _fileBuffer == null)
        {
            // A zero total or one above 512 MiB is refused; the buffer stays null and DownloadItem
            // returns null.
            if (info.ulTotalLength == 0 || info.ulTotalLength > 512 * 1024 * 1024)
            {
                return;
            }

            _fileTotal = info.ulTotalLength;
            _fileBuffer = new byte[(int)_fileTotal];
        }

        if (bytes == IntPtr.Zero || info.ulLength == 0)
        {
            return;
        }

        // A chunk whose offset lies outside the announced total would Marshal.Copy past the end of _fileBuffer.
        if (info.ulStart >= _fileTotal)
        {
            return;
        }

        // Clips the copy to what remains: with a 1000-byte total, a 300-byte chunk at offset 800
        // copies only 200 bytes.
        var capacity = _fileTotal - info.ulStart;
        var length = (int)Math.Min(info.ulLength, capacity);
        if (length <= 0)
        {
            return;
        }

        Marshal.Copy(bytes, _fileBuffer!, (int)info.ulStart, length);
    }

    // --- Live controls --------------------------------------------------

    public IReadOnlyList<CameraControl> AvailableControls()
    {
        var module = _module;
        var camera = _camera;
        if (module == null || camera == null)
        {
            return Array.Empty<CameraControl>();
        }

        try
        {
            // Blocks the caller until the module thread finishes, possibly behind a capture; any
            // failure becomes an empty list.
            return module.InvokeAsync(() => NikonShootingControls.Discover(camera)).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return Array.Empty<CameraControl>();
        }
    }

    public CameraControlReading? Read(string id)
    {
        var module = _module;
        var camera = _camera;
        if (module == null || camera == null)
        {
            return null;
        }

        try
        {
            // Blocks like AvailableControls; any failure reads as null.
            return module.InvokeAsync(() => NikonShootingControls.Read(camera, id)).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool Write(string id, CameraControlReading reading)
    {
        var module = _module;
        var camera = _camera;
        if (module == null || camera == null)
        {
            return false;
        }

        try
        {
            // Blocks like AvailableControls; any failure reports false.
            return module.InvokeAsync(() => NikonShootingControls.Write(camera, id, reading)).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return false;
        }
    }

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
    {
        if (_module == null || _camera == null)
        {
            return Task.FromResult(DeviceReadiness.NotReady("Camera is not connected"));
        }

        // Checked before staleness, so an unplug reports its own cause.
        if (_cameraRemoved)
        {
            return Task.FromResult(DeviceReadiness.NotReady("The camera was unplugged or switched off"));
        }

        // Staleness applies only while live view is running, so a camera with live view off or
        // unavailable can still report ready.
        if (LiveViewUnavailable == null && _liveViewRunning)
        {
            var staleMs = Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks);
            if (staleMs > StaleFrameThreshold.TotalMilliseconds)
            {
                // Reports whole seconds, e.g. 7450 ms becomes 7s.
                return Task.FromResult(DeviceReadiness.NotReady($"No camera frames for {staleMs / 1000}s - check the camera is on and the cable is seated"));
            }
        }

        return Task.FromResult(DeviceReadiness.Ready);
    }

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        Disconnect();
        // Pauses 1.5 s between teardown and the new connect; cancelling during the pause throws
        // and leaves the provider disconnected.
        await Task.Delay(1500, ct).ConfigureAwait(false);
        await ConnectAsync(ct).ConfigureAwait(false);
    }

    private void Disconnect()
    {
        // The timer goes first, so no new poll starts against a closing camera.
        _liveViewTimer?.Dispose();
        _liveViewTimer = null;
        var module = _module;
        var camera = _camera;
        // Fields are nulled before the queued teardown, so polls and captures starting now see no
        // camera.
        _module = null;
        _camera = null;
        _cameraRemoved = false;

        if (module != null)
        {
            try
            {
                // Live view off, unsubscribe and close run on the module thread; the wait is
                // capped at 5 s and errors are ignored, so the module is disposed either way.
                module.InvokeAsync(() =>
                {
                    if (camera != null)
                    {
                        if (camera.Supports(CapLiveViewOn, OperationSet))
                        {
                            camera.TrySetUnsigned(CapLiveViewOn, LiveViewOff);
                        }

                        camera.Event -= OnCameraEvent;
                        camera.Close();
                    }
                }).Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
            }

            module.Dispose();
        }

        DeviceName = "";
        ModuleName = "";
        LiveViewUnavailable = null;
        _liveViewRunning = false;
    }

    public void Dispose()
    {
        // The switch is disposed only after Disconnect has stopped the timer and closed the
        // camera.
        Disconnect();
        _liveViewSwitch?.Dispose();
    }
}
