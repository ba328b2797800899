using System.Collections.Concurrent;

namespace GalnoRel.Camera.Edsdk;

/// <summary>
/// The single background thread that owns the camera for its entire life. EDSDK objects are not
/// thread-safe, and a connection is only valid on the thread that opened it, so every call into
/// the camera is marshalled through here rather than made from whichever thread a booth happens
/// to be running on.
/// </summary>
internal sealed class EdsdkThread : IDisposable
{
    /// <summary>
    /// This interval bounds how long an EDSDK event waits unpumped while the queue is idle, and how
    /// long Run takes to notice _stopping.
    /// </summary>
    private static readonly TimeSpan IdlePumpInterval = TimeSpan.FromMilliseconds(50);

    private readonly Thread _thread;
    private readonly BlockingCollection<Job> _work = new(new ConcurrentQueue<Job>());
    private volatile bool _stopping;

    private static readonly Lazy<EdsdkThread> SharedThread = new(() => new EdsdkThread());

    /// <summary>
    /// The one thread every Canon connection in the process shares: the SDK is started once per
    /// process, on this thread, and stays with it. Made on first use.
    /// </summary>
    public static EdsdkThread Shared => SharedThread.Value;

    public EdsdkThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "EDSDK" };
        // The apartment must be set before Start; calling SetApartmentState on a thread that is
        // already running throws.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run()
    {
        // Every job runs on this thread and nowhere else.
        //
        // The idle branch is the event pump: when no job arrives within the interval, EDSDK's
        // event queue is drained.
        while (!_stopping)
        {
            // TryTake with a timeout still returns any job already queued after CompleteAdding, so
            // those jobs run until _stopping is seen.
            if (_work.TryTake(out var job, (int)IdlePumpInterval.TotalMilliseconds))
            {
                try
                {
                    job.Run();
                }
                catch (Exception)
                {
                    // One failed job must not leave the rest of the queue unattended; its error
                    // reaches its caller through the job itself.
                }
            }
            else
            {
                try
                {
                    EdsdkNative.EdsGetEvent();
                }
                catch (Exception)
                {
                    // The pump simply tries again on the next idle interval.
                }
            }
        }

        // Runs on this thread as it exits, and again from Dispose; TryTake hands each job out only
        // once, so a job is never abandoned twice.
        AbandonQueued();
    }

    /// <summary>
    /// Hands anything still queued a failure rather than leaving its caller awaiting a result no
    /// one will ever compute.
    /// </summary>
    private void AbandonQueued()
    {
        try
        {
            while (_work.TryTake(out var job))
            {
                job.Abandon(new InvalidOperationException("The camera connection was closed before this could run."));
            }
        }
        catch (ObjectDisposedException)
        {
            // The queue has already been disposed; nothing is left to abandon.
        }
    }

    /// <summary>
    /// Runs <paramref name="job"/> on the EDSDK thread and surfaces its result - or its failure -
    /// to the caller.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> job)
    {
        ArgumentNullException.ThrowIfNull(job);

        // Continuations run asynchronously so that an awaiting caller does not resume on, and hold
        // up, the EDSDK thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_stopping)
        {
            completion.SetException(new InvalidOperationException("The camera connection has been closed."));
            return completion.Task;
        }

        try
        {
            _work.Add(new Job(
                Run: () =>
                {
                    try
                    {
                        // TrySet rather than Set, because Abandon may already have completed this
                        // task from another thread.
                        completion.TrySetResult(job());
                    }
                    catch (Exception e)
                    {
                        completion.TrySetException(e);
                    }
                },
                Abandon: reason => completion.TrySetException(reason)));
        }
        catch (InvalidOperationException e)
        {
            // The stopping check above does not close the race with Dispose calling
            // CompleteAdding - a caller that passed the check a moment earlier still lands here.
            completion.TrySetException(
                new InvalidOperationException("The camera connection has been closed.", e));
        }

        return completion.Task;
    }

    public Task InvokeAsync(Action job)
    {
        ArgumentNullException.ThrowIfNull(job);
        return InvokeAsync(() =>
        {
            job();
            return true;
        });
    }

    /// <summary>
    /// Drains EDSDK's event queue. Handed to the thread as a job like anything else rather than
    /// being pumped from a second thread, which would put the SDK calls on two threads.
    /// </summary>
    public Task PumpAsync() => InvokeAsync(() => EdsdkNative.EdsGetEvent());

    public void Dispose()
    {
        // A second Dispose returns at once, but two concurrent first calls can both get past this
        // check.
        if (_stopping)
        {
            return;
        }
        _stopping = true;
        _work.CompleteAdding();

        // Bounded rather than unbounded: the SDK can still block inside a call against a wedged
        // camera, and an unbounded join there would hang the disposing thread as well.
        var stopped = _thread.Join(TimeSpan.FromSeconds(5));

        // A job still queued behind one that was blocked would otherwise wait forever for a
        // result that will never come.
        AbandonQueued();

        // After a timeout the queue is left undisposed and the thread keeps running until its
        // blocked call returns.
        if (stopped)
        {
            // Only once the thread is known to have finished, since it may still be using the
            // queue otherwise.
            _work.Dispose();
        }
    }

    /// <param name="Run">The work itself, run on the EDSDK thread.</param>
    /// <param name="Abandon">
    /// What to do with this job if it is dropped unrun - it hands the caller a failure instead of
    /// a result.
    /// </param>
    private readonly record struct Job(Action Run, Action<Exception> Abandon);
}
