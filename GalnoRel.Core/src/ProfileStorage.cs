using System.Runtime.InteropServices;
using System.Text;
using GalnoRel.Core.Ios;

namespace GalnoRel.Core;

/// <summary>
/// The folder structure under profiles/: each subfolder holding a profile.json is one profile.
/// Listing, creating, duplicating, renaming and deleting live here so those rules are tested
/// once rather than buried in the view.
/// </summary>
public static class ProfileStorage {
    private const int MaxParentLevels = 8;
    private const string InstalledExeComponent = "{9511AC8B-927F-5489-AF07-B2D3CCB01482}";
    private const string IosFolderName = "profiles-ios";
    /// <summary>
    /// Used as both the start screen id and the blank screen's id, so the two always match.
    /// </summary>
    private const string BlankScreenId = "start";

    /// <summary>Asks Windows Installer where the component with the given code was installed.</summary>
    [DllImport("msi.dll", EntryPoint = "MsiLocateComponentW", CharSet = CharSet.Unicode)]
    private static extern int MsiLocateComponent(string component, StringBuilder path, ref int pathLength);

    /// <summary>
    /// Where profiles live when they cannot stay beside the exe: under %LOCALAPPDATA%.
    /// </summary>
    public static string UserProfilesRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalnoRel", "profiles");

    /// <summary>
    /// Finds the profiles/ folder a booth should use.
    /// Walks upward from <paramref name="appDirectory"/> and stops at the first profiles/ folder.
    /// <para>
    /// <b>An installed copy cannot be relied on to write beside the exe</b>, so for an INSTALLED
    /// copy - or when the found folder is not writable - profiles live under %LOCALAPPDATA%, and
    /// the launcher's remembered profiles are pointed at their new place.
    /// </para>
    /// </summary>
    public static string ResolveProfilesRoot(string appDirectory) {
        var root = ResolveProfilesRoot(appDirectory, UserProfilesRoot,
               installed: IsInstalledCopy(appDirectory), out var moved);
        // The launcher is touched only when something moved.
        if (moved.Count > 0) PointLauncherAtMovedProfiles(moved);
        return root;
    }

    /// <summary>
    /// The seam. <paramref name="appDirectory"/> is BOTH the anchor the parents walk
    /// starts from AND the writability subject.
    /// <paramref name="userRoot"/> is <see cref="UserProfilesRoot"/> in production and any
    /// folder a test owns; <paramref name="installed"/> says whether the exe's folder is
    /// the INSTALLED copy.
    /// </summary>
    public static string ResolveProfilesRoot(string appDirectory, string userRoot,
                                             bool installed, out IReadOnlyDictionary<string, string> moved) {
        // Empty unless an installed copy moves, so the caller repoints nothing otherwise.
        moved = new Dictionary<string, string>();
        var published = FindProfilesNearApp(appDirectory);
        // Only a found folder that is both not installed and writable is used in place.
        if (published is not null && !installed && IsWritable(published))
            return published; // the booth / the field-ready copy: unchanged behaviour

        Directory.CreateDirectory(userRoot);
        // Any subfolder, even one without a profile.json, counts as existing work and blocks the
        // copy.
        if (published is not null && !Directory.EnumerateDirectories(userRoot).Any())
            CopyDirectory(published, userRoot); // the first launch keeps YOUR work
        // Runs after the first-launch copy above, so on that launch every destination already
        // exists with an identical profile.json and each old folder maps to its copy, which still
        // lets the launcher be repointed.
        if (published is not null && installed)
            moved = MoveOutOfInstallFolderOnce(published, userRoot);
        return userRoot;
    }

    /// <summary>
    /// Once, ever - a marker file beside the user root records the move, and the old
    /// folder is only abandoned, never deleted. Returns the map of old to new profile
    /// folders; pointer repair from the map is the caller's job. A profile already at the
    /// destination is left as it is when identical and kept as a separate copy when it differs.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MoveOutOfInstallFolderOnce(string beside, string userRoot) {
        // Case-insensitive so a remembered path differing only in letter case still matches in
        // Repoint.
        var moved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // For a user root of ...\GalnoRel\profiles the marker is
        // ...\GalnoRel\profiles-moved-from-install-folder.txt.
        var marker = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(userRoot))!,
                                  "profiles-moved-from-install-folder.txt");
        // Once the marker exists the map is always empty, so later starts never rewrite the
        // launcher's paths.
        if (File.Exists(marker)) return moved;
        try {
            // The ios tree moves too; it sits beside the profiles folder.
            var trees = new[] { (from: beside, to: userRoot),
                                (from: IosProfilesRoot(beside), to: IosProfilesRoot(userRoot)) };
            foreach (var (from, to) in trees) {
                foreach (var dir in ListProfileDirectories(from)) {
                    var name = Path.GetFileName(dir);
                    var destination = Path.Combine(to, name);
                    if (!Directory.Exists(destination)) {
                        // The copy is built in a dot-named folder beside the user root, not inside
                        // it, and moved in whole, so a half-copied folder with a profile.json is
                        // never listed as a profile.
                        var staged = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(userRoot))!,
                                                  $".moving-{Guid.NewGuid():N}");
                        CopyDirectory(dir, staged);
                        Directory.CreateDirectory(to);
                        Directory.Move(staged, destination);
                    } else if (!name.Equals("default", StringComparison.OrdinalIgnoreCase)
                        && File.ReadAllText(Path.Combine(dir, "profile.json"))
                           != File.ReadAllText(Path.Combine(destination, "profile.json"))) {
                        // The copy keeps credentials and gets a fresh folder name, e.g. "party"
                        // taken becomes "party-2".
                        destination = DuplicateProfile(dir, ProfileLoader.Load(dir).Name + " (from Program Files)",
                            copyIntegrationCredentials: true, intoRoot: to);
                    }
                    // Every listed profile is mapped, whether it was moved, found identical or
                    // duplicated.
                    moved[dir] = destination;
                }
            }
            // The marker is written only after every tree finished. A throw skips it, so the next
            // start tries again, and the partial map is still returned for repointing.
            File.WriteAllLines(marker, moved.Select(m => m.Key + " -> " + m.Value));
            return moved;
        } catch (Exception) {
            // A failed move never stops the program from starting.
            return moved;
        }
    }

    /// <summary>
    /// LauncherSettings stores full paths to the last profiles used; after the move they would
    /// go on pointing into the install folder. Rewrites both and saves. Best effort.
    /// </summary>
    private static void PointLauncherAtMovedProfiles(IReadOnlyDictionary<string, string> moved) {
        try {
            // A failure to load or save leaves the launcher settings as they were on disk.
            var settings = LauncherSettings.Load();
            settings.LastProfileDirectory = Repoint(settings.LastProfileDirectory, moved);
            settings.PreviousProfileDirectory = Repoint(settings.PreviousProfileDirectory, moved);
            settings.Save();
        } catch (Exception) {
            // A launcher that cannot be repointed still starts.
        }
    }

    /// <summary>Whether the exe's folder is where Windows Installer put the app's component.</summary>
    public static bool IsInstalledCopy(string appDirectory) {
        try {
            // cap is in and out: the buffer size in characters going in, the length written coming
            // back.
            int cap = 1024;
            var path = new StringBuilder(cap);
            const int InstallStateLocal = 3; // INSTALLSTATE_LOCAL
            var result = MsiLocateComponent(InstalledExeComponent, path, ref cap);
            // The component's path is a file, so its folder is compared with the full app path,
            // both without a trailing separator.
            return result == InstallStateLocal
                && string.Equals(Path.GetDirectoryName(path.ToString()),
                                 Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory)),
                                 StringComparison.OrdinalIgnoreCase);
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>The iOS profiles live in their own folder beside the profiles folder.</summary>
    public static string IosProfilesRoot(string profilesRoot)
        => Path.Combine(
               Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(profilesRoot))
               ?? throw new InvalidOperationException("Could not work out where profiles live."),
               IosFolderName);

    /// <summary>Whether this root is the iOS tree - matched by folder name exactly.</summary>
    private static bool IsIosRoot(string root)
        => string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(root)), IosFolderName,
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every profile folder under the root, ordered by path.
    /// Folders without a profile.json are ignored.
    /// </summary>
    public static IReadOnlyList<string> ListProfileDirectories(string profilesRoot) {
        // A missing root gives an empty list, so a missing iOS tree moves nothing.
        if (!Directory.Exists(profilesRoot)) return [];
        return Directory.GetDirectories(profilesRoot)
            .Where(dir => File.Exists(Path.Combine(dir, "profile.json")))
            .OrderBy(dir => dir, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A profile with nothing in it: one blank screen, payment and print off, and capture modes
    /// initialised. The single source of the blank shape, so the screens agree.
    /// </summary>
    public static Models.Profile CreateBlank(string id, string displayName) => new() {
        Id = id,
        Name = displayName,
        StartScreenId = BlankScreenId,
        Screens = { new Models.Screen { Id = BlankScreenId, Name = "Start" } },
        CaptureModes = { Initialized = true },
        PaymentOptions = { Enabled = false },
        PrintOptions = { Enabled = false },
    };

    /// <summary>Like <see cref="CreateBlankProfile"/> but already made an iOS profile.
    /// Returns the new profile's directory.</summary>
    public static string CreateBlankIosProfile(string iosRoot, string displayName) {
        var directory = CreateBlankProfile(iosRoot, displayName);
        // The blank profile is saved, reloaded, converted and saved again, so the file is written
        // twice.
        var profile = ProfileLoader.Load(directory);
        IosCopy.MakeIos(profile, IosDevices.Default, portrait: profile.Display.IsPortrait);
        ProfileLoader.Save(profile, directory);
        return directory;
    }

    /// <summary>
    /// Creates a new blank profile folder under <paramref name="profilesRoot"/> with a
    /// profile.json built by <see cref="CreateBlank"/>.
    /// </summary>
    /// <param name="profilesRoot">The folder holding all profile folders.</param>
    /// <param name="displayName">Exactly what the user typed, trimmed - it is the label.</param>
    /// <param name="copyIntegrationsFrom">The profile whose integration settings the new one copies; null copies none.</param>
    /// <param name="integrations">Which integrations to bring.</param>
    /// <returns>The full path to the new profile's directory.</returns>
    /// <exception cref="ArgumentException"><paramref name="displayName"/> is empty once trimmed.</exception>
    public static string CreateBlankProfile(string profilesRoot, string displayName, string? copyIntegrationsFrom = null,
        IEnumerable<string>? integrations = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(profilesRoot);
        // Checked before anything is created, so a blank name leaves the disk untouched.
        var name = RequireName(displayName);
        Directory.CreateDirectory(profilesRoot);

        var folderName = UniqueFolderName(profilesRoot, ToFolderName(name));
        var profileDirectory = Path.Combine(profilesRoot, folderName);
        // Any failure from here on removes the new profile folder and rethrows. The profiles root
        // stays.
        try {
            Directory.CreateDirectory(profileDirectory);
            var profile = CreateBlank(folderName, name);
            // A null, empty or missing source copies nothing, without error.
            if (copyIntegrationsFrom is { Length: > 0 } from && Directory.Exists(from))
                ProfileIntegrations.CopyInto(ProfileLoader.Load(from), profile, integrations);
            ProfileLoader.Save(profile, profileDirectory);
        } catch (Exception) {
            TryDeleteDirectory(profileDirectory);
            throw;
        }
        return profileDirectory;
    }

    /// <summary>
    /// Copies an existing profile with all its files, optionally stripping the integration credentials.
    /// </summary>
    /// <param name="sourceDirectory">The directory for the profile to duplicate.</param>
    /// <param name="displayName">What the new profile is called. Kept as typed, trimmed.</param>
    /// <param name="copyIntegrationCredentials">Whether the new profile should keep the integration credentials.</param>
    /// <param name="intoRoot">The folder to create the copy in; null is the source's own folder.</param>
    /// <returns>The new copy's directory.</returns>
    /// <exception cref="ArgumentException"><paramref name="displayName"/> is empty once trimmed.</exception>
    /// <exception cref="DirectoryNotFoundException">The source profile does not exist.</exception>
    public static string DuplicateProfile(string sourceDirectory, string displayName,
                                          bool copyIntegrationCredentials, string? intoRoot = null) {
        if (!Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException($"No profile at '{sourceDirectory}'.");
        var name = RequireName(displayName);

        // With no intoRoot the copy lands beside the source.
        var root = intoRoot ?? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(sourceDirectory))
                   ?? throw new InvalidOperationException("Could not work out where profiles live.");
        Directory.CreateDirectory(root);
        var folderName = UniqueFolderName(root, ToFolderName(name));
        var destination = Path.Combine(root, folderName);

        // The destination is a fresh name, so no file collides; .tmp files are not copied.
        CopyDirectory(sourceDirectory, destination);

        var copy = ProfileLoader.Load(destination);
        // The Id is set to the new folder name, as CreateBlankProfile does.
        copy.Id = folderName;
        copy.Name = name;
        // Stripping happens on the copy only; the source keeps its credentials.
        if (!copyIntegrationCredentials) ProfileIntegrations.StripCredentials(copy);
        ProfileLoader.Save(copy, destination);
        return destination;
    }

    public static string CreateProfileFrom(string sourceDirectory, string displayName)
        => DuplicateProfile(sourceDirectory, displayName, copyIntegrationCredentials: true);

    private static string RequireName(string displayName) {
        var trimmed = (displayName ?? "").Trim();
        if (trimmed.Length == 0) throw new ArgumentException("A profile needs a name.", nameof(displayName));
        return trimmed;
    }

    /// <summary>Removes a directory that may not exist and may be briefly locked.</summary>
    private static void TryDeleteDirectory(string path) {
        try {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // Best effort - the folder is empty apart from what we just wrote.
        }
    }

    /// <summary>
    /// Renames a profile's displayed name in place. The FOLDER name stays put.
    /// </summary>
    public static void RenameProfile(string profileDirectory, string displayName) {
        var name = (displayName ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("A profile needs a name.", nameof(displayName));
        var loaded = ProfileLoader.Load(profileDirectory);
        loaded.Name = name;
        ProfileLoader.Save(loaded, profileDirectory);
    }

    /// <summary>Deletes a profile folder entirely. Refuses the last one - a booth needs one to run.</summary>
    public static void DeleteProfile(string profileDirectory) {
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(profileDirectory))
                     ?? throw new InvalidOperationException("Could not work out where profiles live.");
        // The iOS tree is exempt from the last-one rule.
        if (!IsIosRoot(parent) && ListProfileDirectories(parent).Count <= 1)
            throw new InvalidOperationException("This is the only profile - a booth needs one to run.");
        Directory.Delete(profileDirectory, recursive: true);
    }

    /// <summary>
    /// Turns a display name into a filesystem-safe folder name: lower-cased, anything that is
    /// not an ASCII letter or digit collapsed to single hyphens, trimmed. Falls back to "profile" for
    /// a name with no usable characters.
    /// </summary>
    public static string ToFolderName(string displayName) {
        // "Summer Party! #2" becomes "summer-party-2"; a non-ASCII letter becomes a hyphen, so
        // "Café" becomes "caf"; "!!!" becomes "profile".
        var raw = (displayName ?? "").Trim().ToLowerInvariant();

        var slug = new string(raw.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        while (slug.Contains("--", StringComparison.Ordinal)) slug = slug.Replace("--", "-", StringComparison.Ordinal);
        slug = slug.Trim('-');

        return slug.Length == 0 ? "profile" : slug;
    }

    /// <summary>Appends -2, -3, ... until the folder name is free under the root.</summary>
    public static string UniqueFolderName(string root, string preferred) {
        // Only directories are checked; tries -2 up to -999, then throws.
        if (!Directory.Exists(Path.Combine(root, preferred))) return preferred;
        for (var suffix = 2; suffix < 1000; suffix++) {
            var candidate = $"{preferred}-{suffix}";
            if (!Directory.Exists(Path.Combine(root, candidate))) return candidate;
        }
        throw new InvalidOperationException($"Could not find a free folder name for '{preferred}'.");
    }

    private static string? FindProfilesNearApp(string appDirectory) {
        var dir = appDirectory;
        // Checks at most 8 folders, starting with appDirectory itself, and stops early at the
        // drive root.
        for (var i = 0; i < MaxParentLevels; i++) {
            var candidate = Path.Combine(dir, "profiles");
            if (Directory.Exists(candidate)) return candidate;

            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir));
            if (string.IsNullOrEmpty(parent)) break;

            dir = parent;
        }
        return null;
    }

    /// <summary>
    /// Whether the booth can write where it is - asked of the disk with a throwaway probe file.
    /// </summary>
    private static bool IsWritable(string directory) {
        // A unique name so the probe never clashes with an existing file.
        var probe = Path.Combine(directory, $".write-probe-{Guid.NewGuid():N}");
        try {
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        } catch (Exception) {
            return false;
        }
    }

    private static void CopyDirectory(string source, string destination) {
        Directory.CreateDirectory(destination);

        foreach (var file in Directory.GetFiles(source)) {
            if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;   // skip leftover temp files
            // Without overwrite an existing file throws rather than being replaced.
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: false);
        }
        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    private static string? Repoint(string? directory, IReadOnlyDictionary<string, string> moved)
        => directory is not null && moved.TryGetValue(Path.TrimEndingDirectorySeparator(directory), out var to) ? to : directory;
}
