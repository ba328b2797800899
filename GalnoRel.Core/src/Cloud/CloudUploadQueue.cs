using System.Text.Json;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// Sessions published to the cloud, durably, until the uploader has finished with each.
///
/// Queuing is a small local write; uploading is a separate concern
/// (<see cref="CloudUploader"/>) that drains this directory whenever the connection allows.
/// Nothing here touches the network.
///
/// Scoped by the booth profile, so one profile's queue is kept apart from another's.
/// </summary>
public sealed class CloudUploadQueue
{
    private readonly string _directory;

    /// <param name="root">
    /// The directory the queue lives under. Left null for the real app-data location; a test
    /// passes a temp folder rather than writing into the developer's real queue.
    /// </param>
    public CloudUploadQueue(string? profileId, string? root = null)
    {
        var queueRoot = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoRel",
            "upload-queue");
        _directory = Path.Combine(queueRoot, ProfileFolder(profileId));
    }

    /// <summary>
    /// Writes a job out atomically: the file is written under a name the scan below ignores
    /// and renamed into place, so the drain never reads one half-written. A job that cannot be
    /// written throws, and the caller decides what to do about it.
    /// </summary>
    public void Enqueue(CloudUploadJob job)
    {
        ArgumentNullException.ThrowIfNull(job);

        Directory.CreateDirectory(_directory);
        // Names start with the sanitized code and Pending sorts them ordinally, so jobs go up in
        // code order, and by ticks within one code.
        var name = $"{Sanitize(job.SessionCode)}-{job.QueuedUtc.Ticks}.json";
        var path = Path.Combine(_directory, name);
        var partial = path + ".partial";

        // The ".partial" name does not match the "*.json" scan in Pending or Count.
        File.WriteAllText(partial, JsonSerializer.Serialize(job, CloudJson.Options));
        // A job with the same code and ticks replaces the earlier file.
        File.Move(partial, path, overwrite: true);
    }

    /// <summary>
    /// Everything queued, in file name order, with the file each came from so a drain can
    /// remove it once its objects are up. A file that will not parse is skipped and left where
    /// it is: deleting what somebody might be able to recover is the wrong direction.
    /// </summary>
    public IReadOnlyList<(CloudUploadJob Job, string FilePath)> Pending()
    {
        if (!Directory.Exists(_directory))
        {
            return Array.Empty<(CloudUploadJob, string)>();
        }

        var jobs = new List<(CloudUploadJob, string)>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json")
            .OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                var job = JsonSerializer.Deserialize<CloudUploadJob>(
                    File.ReadAllText(file), CloudJson.Options);
                // A file holding a JSON null is skipped but kept, so Count still includes it.
                if (job != null)
                {
                    jobs.Add((job, file));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // Left for a human to look at.
            }
        }

        return jobs;
    }

    /// <summary>How many sessions are waiting, including ones that will not import and need a look.</summary>
    public int Count()
    {
        // This includes files Pending skips, so it can exceed Pending().Count.
        return Directory.Exists(_directory) ? Directory.EnumerateFiles(_directory, "*.json").Count() : 0;
    }

    /// <summary>
    /// Discards a job file. Called once the session's objects have reached the bucket.
    /// </summary>
    public void Remove(string jobPath)
    {
        try
        {
            if (File.Exists(jobPath))
            {
                File.Delete(jobPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A job that will not delete is not data loss: the next drain re-uploads its
            // objects and tries again.
        }
    }

    private static string ProfileFolder(string? profileId) =>
        string.IsNullOrWhiteSpace(profileId) ? "default" : Sanitize(profileId);

    private static string Sanitize(string value)
    {
        // Each disallowed character becomes an underscore and the length is kept, so "a.b" and
        // "a/b" share the name "a_b". Non-ASCII letters count as letters and stay.
        var cleaned = new string(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        // Only an empty input comes out empty, and it becomes "x".
        return string.IsNullOrEmpty(cleaned) ? "x" : cleaned;
    }
}
