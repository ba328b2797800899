using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// Decodes camera preview frames off the UI thread, one at a time, keeping only the latest.
/// </summary>
/// <remarks>
/// <para>Latest-wins, because the preview shows where the camera <i>is</i>, not everything it passed through: a frame that has
/// been superseded has no one left to show it to, and drifting the preview behind the camera is worse than dropping it.</para>
/// </remarks>
internal sealed class LiveFrameDecoder : IDisposable
{
    private sealed record Request(byte[] Jpeg, int DecodeWidth);

    private readonly LiveFrameSurface _surface = new();
    private readonly Dispatcher _dispatcher;
    private readonly Action<BitmapSource> _show;
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _worker;
    private volatile bool _disposed;
    private Request? _waiting;
    /// <remarks>A finished frame held back because the previous one has not yet been picked up to show.</remarks>
    private FramePixels? _decoded;
    /// <remarks>Frame buffers come and go at camera rate and at a size fixed by the preview, so they are recycled, not allocated.</remarks>
    private readonly ConcurrentBag<FramePixels> _spare = new();

    /// <summary>
    /// Written only by the worker thread, so readers on other threads may see a slightly stale
    /// count.
    /// </summary>
    public int FailedFrames { get; private set; }

    public LiveFrameDecoder(Dispatcher dispatcher, Action<BitmapSource> show, string name)
    {
        _dispatcher = dispatcher;
        _show = show;
        // A background thread, so it never holds the process open on exit.
        _worker = new Thread(Run) { IsBackground = true, Name = name };
        _worker.Start();
    }

    /// <remarks>Swaps rather than queues — see the class note.</remarks>
    public void Offer(byte[] jpeg, int decodeWidth)
    {
        if (_disposed)
        {
            return;
        }
        // Replaces any request the worker has not yet taken; the replaced frame is dropped
        // undecoded.
        Interlocked.Exchange(ref _waiting, new Request(jpeg, decodeWidth));
        // Several Offers before the worker wakes collapse into one signal. That is enough, because
        // the inner loop drains until nothing is waiting.
        _wake.Set();
    }

    private void Run()
    {
        while (!_disposed)
        {
            _wake.WaitOne();
            // Re-checks after each decode, so a frame offered mid-decode is taken without waiting
            // for another signal.
            while (!_disposed)
            {
                Request? request = Interlocked.Exchange(ref _waiting, null);
                if (request is null)
                {
                    break;
                }
                FramePixels scratch = _spare.TryTake(out FramePixels? taken) ? taken : new FramePixels();
                try
                {
                    LiveFrameSurface.Decode(request.Jpeg, request.DecodeWidth, scratch);
                }
                catch (Exception)
                {
                    // One undecodable frame is simply a frame missed. Left to escape, it tears this down for good,
                    // and the preview then never moves again for an exception that had nothing to do with it.
                    FailedFrames++;
                    _spare.Add(scratch);
                    continue;
                }
                // Swap the finished frame in, and recycle whatever it replaces: the UI thread may not have shown that one
                // yet, and nothing else holds it, so it would otherwise simply leak, frame after missed frame.
                FramePixels? displaced = Interlocked.Exchange(ref _decoded, scratch);
                // If a previous frame was still waiting, a Deliver is already posted. It will pick
                // up this frame instead, so nothing new is posted.
                if (displaced is not null)
                {
                    _spare.Add(displaced);
                }
                else
                {
                    // One in flight at a time: posting per frame just queues up, and every queued delivery takes whatever
                    // is newest when it runs - a backlog it then works through one at a time - instead of the always-newest.
                    _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(Deliver));
                }
            }
        }
    }

    private void Deliver()
    {
        // Clearing the slot is what lets the next finished frame post a fresh Deliver.
        FramePixels? frame = Interlocked.Exchange(ref _decoded, null);
        if (frame is null)
        {
            return;
        }
        try
        {
            // After Dispose the frame is not shown, but it is still recycled.
            if (!_disposed)
            {
                _show(_surface.Show(frame));
            }
        }
        finally
        {
            // Show has copied the pixels into the bitmap by now, so the buffer can be reused.
            _spare.Add(frame);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // This only signals. The worker stops after any decode in progress, and later Offers are
        // ignored.
        _disposed = true;
        _wake.Set();
    }
}
