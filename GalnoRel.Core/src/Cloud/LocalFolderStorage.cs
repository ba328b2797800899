using GalnoRel.Core.Abstractions;

namespace GalnoRel.Core.Cloud;

/// <summary>File-based cloud storage for offline testing: every upload lands in a folder, keys are the paths. Retention days are not enforced - a local folder has no janitor.</summary>
public sealed class LocalFolderStorage : ICloudStorage
{
    private readonly string _root;

    public LocalFolderStorage(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The root is made absolute once so that the prefix check compares normalized paths.
        _root = Path.GetFullPath(root);
    }

    /// <summary>The local copy a key's object is written to: the key with its parts as real folders. Refuses a key that would step out of the root - a `..` segment, or any other route past its end - so a hand-built key cannot aim a file wherever the account's writes can reach.</summary>
    public string PathFor(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // A rooted key replaces the root in Path.Combine, and ".." segments collapse; the check
        // below catches both.
        string path = Path.GetFullPath(Path.Combine(_root, key.Replace('/', Path.DirectorySeparatorChar)));
        // The appended separator rejects a sibling folder such as "root-other", as well as a key
        // that resolves to the root itself.
        if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("That key is outside the storage folder.", nameof(key));
        }
        return path;
    }

    public async Task PutAsync(string key, byte[] content, string contentType, string? cacheControl = null, CancellationToken ct = default)
    {
        string path = PathFor(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and then moving it means a reader sees either the old file or the
        // whole new one, never a partial write.
        string temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, content, ct);
        File.Move(temp, path, true);
    }

    public async Task<byte[]?> GetAsync(string key, CancellationToken ct = default)
    {
        string path = PathFor(key);
        // A missing object reads as null, not as an error.
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct) : null;
    }

    // No janitor on a local folder: the day count is ignored and files stay until they are deleted.
    public Task SetRetentionDaysAsync(int days, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>Creates the folder if needed; a failure to do so - a permission refused, a drive gone - is reported as a failed check.</summary>
    public Task<CloudCheck> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // This does nothing when the folder already exists.
            Directory.CreateDirectory(_root);
            return Task.FromResult(CloudCheck.Working);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(CloudCheck.Failed("The test storage folder cannot be written: " + ex.Message));
        }
    }

    /// <summary>The storage for the offline test mode, or none (null) when the test mode is off or no folder is set.</summary>
    public static ICloudStorage? FromTesting(TestingSettings? testing) => testing is { Enabled: true } && !string.IsNullOrWhiteSpace(testing.MockCloudFolder) ? new LocalFolderStorage(testing.MockCloudFolder) : null;
}
