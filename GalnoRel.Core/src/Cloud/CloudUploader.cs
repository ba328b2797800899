using GalnoRel.Core.Abstractions;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// Puts queued sessions in the bucket, one at a time, until the queue is empty or something
/// says stop.
///
/// Queuing a session (<see cref="CloudUploadQueue"/>) is unconditional; uploading is this
/// loop, and <c>DrainAsync</c>'s <c>mayContinue</c> is how the caller keeps it off a metered
/// connection. A session only moves when that says yes.
/// </summary>
public sealed class CloudUploader
{
    /// <summary>
    /// Only Done lets the drain delete the job file. Stopped and Failed both leave it queued.
    /// </summary>
    private enum JobOutcome { Done, Stopped, Failed }

    private readonly ICloudStorage _storage;
    private readonly CloudUploadQueue _queue;
    private readonly int _throttleMs;
    private readonly Action<string>? _log;

    public CloudUploader(ICloudStorage storage, CloudUploadQueue queue, int throttleMs = 150, Action<string>? log = null)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        // A negative pause is treated as zero, which turns the pause off.
        _throttleMs = Math.Max(0, throttleMs);
        _log = log;
    }

    /// <summary>
    /// Uploads queued sessions until the queue is empty, <paramref name="mayContinue"/> says
    /// stop, or cancellation is requested. Returns how many complete sessions went up.
    ///
    /// Two consecutive failures also stop the drain. Nothing is being lost: whatever failed is
    /// still sitting in the queue, and the next drain overwrites its objects in place.
    /// </summary>
    public async Task<int> DrainAsync(
        Func<bool> mayContinue,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mayContinue);

        var completed = 0;
        var failuresInARow = 0;

        // The queue is read once. Jobs queued while this runs wait for the next drain.
        foreach (var (job, path) in _queue.Pending())
        {
            // Stop is checked here before each job and again before each object, so a stop lands
            // between objects rather than between sessions.
            if (ct.IsCancellationRequested || !mayContinue())
            {
                break;
            }

            var outcome = await UploadJobAsync(job, mayContinue, ct);
            switch (outcome)
            {
                case JobOutcome.Done:
                    _queue.Remove(path);
                    completed++;
                    failuresInARow = 0;
                    break;
                case JobOutcome.Stopped:
                    // Not a failure: somebody asked us to stop.
                    return completed;
                case JobOutcome.Failed:
                    // Only a success resets the count. Fail, success, fail keeps going; fail then
                    // fail ends the drain. A single failed job is passed over and the next one is
                    // tried.
                    if (++failuresInARow >= 2)
                    {
                        return completed;
                    }
                    break;
            }
        }

        return completed;
    }

    private async Task<JobOutcome> UploadJobAsync(
        CloudUploadJob job,
        Func<bool> mayContinue,
        CancellationToken ct)
    {
        foreach (var entry in job.Entries)
        {
            if (ct.IsCancellationRequested || !mayContinue())
            {
                return JobOutcome.Stopped;
            }

            // A missing file is not an upload failure: a file can have gone between queueing
            // and uploading. Skipping it keeps every object that does exist served instead of
            // none of them.
            if (!File.Exists(entry.LocalPath))
            {
                _log?.Invoke($"cloud: {entry.Key} is gone locally, skipping");
                continue;
            }

            if (!await PutWithRetryAsync(entry, ct))
            {
                // A put that ended because of cancellation reports Stopped, so it is never counted
                // toward the two-failure limit.
                return ct.IsCancellationRequested ? JobOutcome.Stopped : JobOutcome.Failed;
            }

            // Each object waits its turn rather than going up in a burst.
            if (_throttleMs > 0)
            {
                try
                {
                    await Task.Delay(_throttleMs, ct);
                }
                catch (OperationCanceledException)
                {
                    return JobOutcome.Stopped;
                }
            }
        }

        return JobOutcome.Done;
    }

    private async Task<bool> PutWithRetryAsync(CloudUploadEntry entry, CancellationToken ct)
    {
        const int attempts = 3;

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                // The file is read again on every attempt, so a retry sends whatever is on disk at
                // that moment.
                var content = await File.ReadAllBytesAsync(entry.LocalPath, ct);
                await _storage.PutAsync(entry.Key, content, entry.ContentType, entry.CacheControl, ct);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"cloud: {entry.Key} attempt {attempt} failed: {ex.Message}");
                if (attempt == attempts)
                {
                    return false;
                }

                try
                {
                    // Retries wait 500 ms and then 1000 ms. The third failure returns without
                    // waiting.
                    await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), ct);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
        }

        return false;
    }
}
