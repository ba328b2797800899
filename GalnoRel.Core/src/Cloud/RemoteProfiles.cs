using System.IO;
using System.Text;
using System.Text.Json;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// Holds one change while a guest is in the booth and hands it back once the booth is idle.
/// </summary>
public sealed class WaitForIdle<T> where T : class
{
    /// <summary>
    /// One change is held at a time. A second offer is refused as AlreadyWaiting even when the
    /// booth is idle, and it never replaces the held one.
    /// </summary>
    public IdleGate Offer(T change, bool guestInBooth)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (Waiting is not null)
        {
            return IdleGate.AlreadyWaiting;
        }
        if (!guestInBooth)
        {
            return IdleGate.RunNow;
        }
        Waiting = change;
        return IdleGate.Held;
    }

    /// <summary>
    /// Returns the held change once nobody is playing, else null (guest came back).
    /// </summary>
    public T? TakeWhenIdle(bool guestInBooth)
    {
        // Taking clears the slot, so a held change is handed out once.
        if (guestInBooth || Waiting is not { } change)
        {
            return null;
        }
        Waiting = null;
        return change;
    }

    public T? Waiting { get; private set; }
}

public static class RemoteProfiles
{
    public const string Switch = "switch-profile";
    public const string Upload = "upload-profile";

    // 15 MB.
    public const int MaxBytes = 15 * 1024 * 1024;
    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes once unpacked. MaxBytes caps the package itself at
    /// 15,728,640.
    /// </summary>
    public const long MaxUnpackedBytes = 500L * 1024 * 1024;

    public static readonly IReadOnlyList<string> Commands = [Switch, Upload];

    public static SwitchProfileRequest? ParseSwitch(string args) =>
        Read(args, root =>
        {
            var folder = S(root, "profile");
            // A folder NAME, same test the list's own folders pass: one level,
            // no separators, no traversal. Nothing else in this string reaches
            // the disk.
            return folder is null || !IsFolderName(folder) ? null : new SwitchProfileRequest(folder);
        });

    public static UploadProfileRequest? ParseUpload(string args) =>
        Read(args, root =>
        {
            var url = S(root, "url");
            var hash = S(root, "sha256");
            // A SHA-256 digest is 32 bytes, written as 64 hex digits. Anything else rejects the
            // whole request.
            if (url is null || hash is null || hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            {
                return null;
            }
            // GetFileName drops any directory part, so "../x/p.zip" becomes "p.zip". An empty or
            // invalid name falls back to the default.
            var file = Path.GetFileName(S(root, "file") ?? "");
            if (file.Length == 0 || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                file = "profile.vbprofile";
            }
            // Only the JSON literal true activates. The string "true" or the number 1 does not.
            var activate = root.TryGetProperty("activate", out var a) && a.ValueKind == JsonValueKind.True;
            // The hash is kept in lower case, and a name over 80 characters is cut to its first
            // 80.
            return new UploadProfileRequest(url, hash.ToLowerInvariant(), file.Length > 80 ? file[..80] : file, activate);
        });

    /// <summary>
    /// "Wedding 2" passes. " Wedding", "a..b", "a/b" and names over 80 characters fail.
    /// </summary>
    public static bool IsFolderName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && name.Length <= 80
        && name.Trim() == name
        && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
        && !name.Contains("..", StringComparison.Ordinal)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// The profile a GUEST may name: one that is already in the list.
    /// </summary>
    public static string? Find(IEnumerable<string> profileDirectories, string folder) =>
        !IsFolderName(folder)
            ? null
            : profileDirectories.FirstOrDefault(d =>
                string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(d)), folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Where a profile may be taken from, by the same host rules as OverlaySwaps.
    /// </summary>
    public static bool UrlAllowed(string url, string server) =>
        Models.OverlaySwaps.UrlAllowed(url, server, @"[A-Za-z0-9]{1,10}");

    /// <summary>
    /// A profile is the person's folder. An absolute path, a drive letter, a
    /// file: address, or a step out of it is refused with a reason.
    /// </summary>
    public static string? PathProblem(string profileJson)
    {
        using var doc = JsonDocument.Parse(profileJson);
        return FirstLeak(doc.RootElement, "profile");
    }

    /// <summary>
    /// Searches depth first and reports the first hit in document order. The hit is given as a path
    /// like "profile.frames[2].src", with the value cut to 80 characters plus "...".
    /// </summary>
    internal static string? FirstLeak(JsonElement e, string where) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject()
            .Select(p => FirstLeak(p.Value, where + "." + p.Name)).FirstOrDefault(r => r is not null),
        JsonValueKind.Array => FirstLeakInArray(e, FirstLeak, where),
        JsonValueKind.String => LeavesFolder(e.GetString() ?? "")
            is var hit && hit ? $"{where}: '" + ((e.GetString() ?? "").Length > 80 ? (e.GetString() ?? "")[..80] + "..." : e.GetString()) + "'" : null,
        _ => null,
    };

    /// <summary>
    /// The index counts every element, so the reported position matches the array even after clean
    /// elements.
    /// </summary>
    static string? FirstLeakInArray(JsonElement e, Func<JsonElement, string, string?> f, string where)
    {
        var i = 0;
        foreach (var x in e.EnumerateArray())
        {
            var r = f(x, where + "[" + i++ + "]");
            if (r is not null)
            {
                return r;
            }
        }
        return null;
    }

    public static bool LeavesFolder(string value)
    {
        var v = value.Trim();
        if (v.Length == 0)
        {
            return false;
        }
        if (v.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A drive letter needs a third, non-space character. "C:\x" and "C:x" count, while "C:"
        // alone or "A: note" are left as text.
        if (v.Length >= 3 && char.IsAsciiLetter(v[0]) && v[1] == ':' && !char.IsWhiteSpace(v[2]))
        {
            return true;                                // C:\x, C:/x
        }
        // A lone "/" or a slash followed by a space is treated as text, not as a root.
        if ((v[0] == '/' || v[0] == '\\') && v.Length > 1 && !char.IsWhiteSpace(v[1]))
        {
            return true;                                // /etc, \\host\share
        }
        // Only a whole step counts: "a/../b" and "a/ .. /b" leave the folder, but "a..b" does not.
        return v.Split(['/', '\\']).Any(step => step.Trim() == "..");
    }

    /// <summary>
    /// Carries the settings made on this machine (cloud link, monitoring,
    /// password) from the running profile to the one switched to.
    /// </summary>
    public static void CarryRemoteLink(Models.Profile from, Models.Profile to)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        to.Cloud = from.Cloud.Clone();                       // "to" already holds a clone; ours must not alias into it
        to.Monitor = from.Monitor.Clone();
        to.Monitoring.AlertTopic = from.Monitoring.AlertTopic;
        to.Security.AdminPasswordHash = from.Security.AdminPasswordHash;
        to.Security.UsePassword = from.Security.UsePassword;
        to.Security.RequirePasswordToExit = from.Security.RequirePasswordToExit;
        to.Security.RequirePasswordForStudio = from.Security.RequirePasswordForStudio;
    }

    /// <summary>
    /// Checks that a profile folder loads the way a running machine reads it.
    /// Returns why it will not, or null when it does.
    /// </summary>
    public static string? CheckTarget(string directory)
    {
        try
        {
            // The raw JSON is checked for outside paths before the loader reads it. A malformed
            // file raises JsonException and is reported below.
            var problem = PathProblem(File.ReadAllText(Path.Combine(directory, "profile.json")));
            if (problem is not null)
            {
                return "It points at a file outside its folder: " + problem;
            }
            var loaded = ProfileLoader.Load(directory);
            return loaded.IsIos ? "It is an iOS profile." : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or InvalidOperationException)
        {
            return "It does not open: " + ex.Message;
        }
    }

    /// <summary>
    /// Unpacks an uploaded profile, carries the remote link a person made here,
    /// and removes what fails rather than leaving half a profile in the list.
    /// Returns the folder it is now in.
    /// </summary>
    public static string ImportUpload(string packagePath, string profilesRoot, Models.Profile running)
    {
        ArgumentNullException.ThrowIfNull(running);
        // Import runs outside the try, so if it throws there is no folder here to remove.
        var dir = ProfilePackage.Import(packagePath, profilesRoot, null, MaxUnpackedBytes);
        try
        {
            // CheckTarget loads the folder once itself. The load after it is the copy that gets
            // edited and saved.
            if (CheckTarget(dir) is { } reason)
            {
                throw new InvalidDataException(reason);
            }
            var profile = ProfileLoader.Load(dir);
            // The link a person made on this machine is not in the package,
            // so it is taken from the running profile before saving.
            CarryRemoteLink(running, profile);
            ProfileLoader.Save(profile, dir);
            return dir;
        }
        catch
        {
            // A failed check, parse or save removes the unpacked folder.
            try
            {
                // A failed delete is swallowed, so the caller sees the original error and not the
                // cleanup error.
                Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    public static IReadOnlyList<ProfileEntry> List(IEnumerable<string> profileDirectories, string? running) =>
        profileDirectories
            .Select(d =>
            {
                // Trimming first makes "C:\p\Foo\" give "Foo" rather than an empty name.
                var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(d));
                // Falls back to the folder name when the profile has no usable Name.
                return new ProfileEntry(folder, NameIn(d) ?? folder, running is not null && SamePath(d, running));
            })
            .ToList();

    /// <summary>
    /// A folder can be named almost anything, so what a person knows it as is the
    /// name INSIDE the profile.
    /// </summary>
    static string? NameIn(string directory)
    {
        try
        {
            // The first property named Name, in any case, is used. An empty string counts as no
            // name.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "profile.json")));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, "Name", StringComparison.OrdinalIgnoreCase)).Value
                is { ValueKind: JsonValueKind.String } name && name.GetString() is { Length: > 0 } shown
                    ? shown
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The message is SPOKEN, so each Windows path in it is cut down to the
    /// file NAME the person recognises.
    /// </summary>
    public static string? PlainMessage(string message) =>
        System.Text.RegularExpressions.Regex.Replace(
            message ?? "",
            @"[A-Za-z]:\\[^'""\r\n]*",
            m => Path.GetFileName(m.Value.TrimEnd('\\', '.', ' ')));

    /// <summary>
    /// Relative paths resolve against the current directory, a trailing separator is ignored and
    /// case is not compared, so "C:\P\Foo\" equals "c:\p\foo".
    /// </summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                      StringComparison.OrdinalIgnoreCase);

    static string? S(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static T? Read<T>(string args, Func<JsonElement, T?> read) where T : class
    {
        // Blank, non-object or malformed input all give null rather than an error.
        if (string.IsNullOrWhiteSpace(args))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(args);
            // The document is disposed when this returns, so read must build its result from
            // strings and never hand back a JsonElement.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? read(doc.RootElement) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

public sealed record ProfileEntry(string Folder, string Name, bool Active);

public sealed record ProfilesStatus(IReadOnlyList<ProfileEntry> List, string? Previous, string? Blocked, bool Pending);

/// <summary>
/// The record a profile switch leaves: the folder that was running (`From`),
/// the folder asked for (`To`), the command that asked for it, when, and why
/// the start failed, if it did.
/// </summary>
public sealed record ProfileSwitchJournal(
    string From, string To, string CommandId, string Command,
    DateTime Utc, string? Failure = null)
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "GalnoRel", "profile-switch.json");

    public static ProfileSwitchJournal? Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ProfileSwitchJournal>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, unreadable or malformed journal all read as no record.
            return null;
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }

    public static void Clear(string path)
    {
        try
        {
            // Deleting a file that does not exist does not throw, so clearing twice does nothing
            // more.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The folder to go back to after a start that did not take, or null when there is
    /// nothing to go back to.
    /// A record belongs to the folder it names as `To`, and a record that already
    /// holds a Failure needs no second settling.
    /// </summary>
    public static string? RollBack(string path, string failedDirectory, string reason)
    {
        var record = Load(path);
        // Only the record for this folder, and only one not yet settled, leads to a rollback.
        if (record is null
            || !RemoteProfiles.SamePath(record.To, failedDirectory)
            || record.Failure is not null)
        {
            return null;
        }
        // With the previous folder gone there is nothing to restart into.
        if (!Directory.Exists(record.From))
        {
            return null;
        }
        // Written before the restart.
        try
        {
            (record with { Failure = reason }).Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // If the save above failed, the record still has no Failure, so a later call for the same
        // folder returns From again.
        return record.From;
    }

    /// <summary>
    /// Whether the profile a switch asked for is now running, and the one line that
    /// says so.
    /// </summary>
    public (bool Switched, string Say) Outcome(string? runningDirectory, string runningName)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(To));
        // Success is judged only by the running path, so a record with a Failure still reports a
        // switch when To is what runs.
        if (runningDirectory is not null && RemoteProfiles.SamePath(runningDirectory, To))
        {
            return (true, "Now running " + runningName + ".");
        }
        // The trimmed period keeps the line to one: "It is an iOS profile." gives "Could not open
        // Foo: It is an iOS profile. Back on Bar."
        return Failure is null
            ? (false, $"Did not switch to {name}. Still on {runningName}.")
            : (false, $"Could not open {name}: {Failure.TrimEnd('.', ' ')}. Back on {runningName}.");
    }
}

/// <summary>
/// Removing what could carry a secret from text a person can read aloud.
/// </summary>
public static partial class SecretsInText
{
    /// <summary>
    /// Masks two shapes a secret takes: a query parameter such as `token=`,
    /// `key=`, `secret=` or `password=`, and `Bearer &lt;token&gt;`.
    /// </summary>
    public static string? Redact(string? text)
    {
        // Null and empty text is returned as it is.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        // $1 keeps the key and "=", so "?token=abc&x=1" becomes "?token=•••&x=1". The key must
        // follow ? or &, and the value stops at &, whitespace or a quote.
        text = QueryKey().Replace(text, "$1•••");
        // "Bearer abc.def" becomes "Bearer •••".
        return BearerToken().Replace(text, "$1•••");
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"([?&](?:key|api[_-]?key|token|access[_-]?token|secret|password|pass|auth)=)[^&\s""']+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex QueryKey();
    [System.Text.RegularExpressions.GeneratedRegex(@"(\bBearer\s+)[A-Za-z0-9._\-]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex BearerToken();
}
