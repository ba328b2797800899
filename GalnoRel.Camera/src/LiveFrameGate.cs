namespace GalnoRel.Camera;

/// <summary>
/// Decides which of a webcam's frames are encoded and handed out: one per preview interval while
/// the live view is wanted, one per recording frame while a clip records, and the next one after a
/// still was asked for, since a webcam's still is its next live frame.
/// </summary>
internal sealed class LiveFrameGate
{
    /// <summary>How long a still waits for a frame before the camera is judged to have stopped.</summary>
    private static readonly TimeSpan DefaultStillTimeout = TimeSpan.FromSeconds(10);

    private readonly long _previewIntervalMs;
    private readonly TimeSpan _stillTimeout;
    private readonly object _lock = new();

    /// <summary>Each waiting still with the time it was asked for; only a frame that arrived later answers it.</summary>
    private readonly List<(long AskedAt, TaskCompletionSource<byte[]> Photo)> _stills = new();

    private long _nextDue;
    private volatile bool _liveViewWanted = true;
    private volatile int _recordingFps;

    public LiveFrameGate(long previewIntervalMs, TimeSpan? stillTimeout)
    {
        _previewIntervalMs = Math.Max(1, previewIntervalMs);
        _stillTimeout = stillTimeout ?? DefaultStillTimeout;
    }

    /// <summary>Whether anyone is looking at the live view; without a viewer or a recording only stills are encoded.</summary>
    public bool LiveViewWanted
    {
        get => _liveViewWanted;
        set => _liveViewWanted = value;
    }

    /// <summary>The rate a recording wants frames at; 0 when nothing records.</summary>
    public int RecordingFps
    {
        get => _recordingFps;
        set => _recordingFps = Math.Max(0, value);
    }

    /// <summary>Whether the frame that arrived at <paramref name="now"/> (milliseconds) is to be encoded.</summary>
    public bool ShouldEncode(long now)
    {
        lock (_lock)
        {
            // A waiting still takes the next frame whatever the rate.
            if (_stills.Count > 0)
            {
                return true;
            }

            // Read once: the recorder sets the rate from its own thread.
            int recordingFps = _recordingFps;
            long? interval = (_liveViewWanted, recordingFps) switch
            {
                (true, > 0) => Math.Min(_previewIntervalMs, 1000 / recordingFps),
                (true, _) => _previewIntervalMs,
                (false, > 0) => 1000 / recordingFps,
                _ => null,
            };
            if (interval is not { } step || now < _nextDue)
            {
                return false;
            }

            // Kept on the grid of due times so a frame that arrives a little early is not lost for
            // a whole interval; a stream that fell behind starts a fresh grid.
            _nextDue = _nextDue + step > now ? _nextDue + step : now + step;
            return true;
        }
    }

    /// <summary>
    /// Hands an encoded frame to the stills waiting for it, and says whether it goes out as a live
    /// frame too.
    /// </summary>
    public bool Publish(byte[] frame, long now)
    {
        List<TaskCompletionSource<byte[]>> answered = new();
        lock (_lock)
        {
            // A still asked for after this frame arrived waits for the next one.
            for (var i = _stills.Count - 1; i >= 0; i--)
            {
                if (_stills[i].AskedAt <= now)
                {
                    answered.Add(_stills[i].Photo);
                    _stills.RemoveAt(i);
                }
            }
        }

        foreach (var photo in answered)
        {
            photo.TrySetResult(frame);
        }

        return _liveViewWanted || _recordingFps > 0;
    }

    /// <summary>The first frame to arrive after now, as read from <paramref name="clock"/>.</summary>
    public async Task<byte[]> NextStillAsync(Func<long> clock, CancellationToken ct)
    {
        var entry = (AskedAt: clock(), Photo: new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_lock)
        {
            _stills.Add(entry);
        }

        try
        {
            return await entry.Photo.Task.WaitAsync(_stillTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException(
                $"The camera sent no frame for {_stillTimeout.TotalSeconds:0}s - it may have been unplugged.");
        }
        finally
        {
            lock (_lock)
            {
                _stills.Remove(entry);
            }
        }
    }
}
