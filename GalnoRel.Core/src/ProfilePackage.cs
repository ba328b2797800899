using System.IO.Compression;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>
/// Moves a whole booth profile between machines as one file.
/// <para>
/// A package is an ordinary zip container holding the profile folder exactly as
/// <see cref="ProfilePaths"/> lays it out, plus a small manifest and nothing
/// else. There is no bespoke format to document or to lock anybody in: rename
/// the file to <c>.zip</c> and every tool in the world opens it, which is the
/// same reason screen zips and kiosk bundles are zips.
/// </para>
/// <para>
/// Export is read-only against the source profile. Import writes into a fresh
/// folder and removes it again on any failure, so a package that turns out to
/// be damaged or hostile leaves the profiles folder exactly as it was.
/// </para>
/// </summary>
public static class ProfilePackage
{
    /// <summary>
    /// <c>.vbprofile</c>, and why export cannot simply offer <c>.zip</c>.
    /// <para>
    /// A profile folder is mostly PNGs, which do not compress at all, so a
    /// profile is the same size either way. The extension is about WordPress:
    /// its upload allow-list has historically been a compiled-in set of image
    /// types, and accepting <c>.zip</c> is an opt-in that almost nobody turns
    /// on, while a type not on the list is refused at the front door with no
    /// plugin hook added. A browsable folder on a shared host is the intended
    /// way to get a package onto a kiosk, so an upload that bounces there would
    /// fail in a hard place to diagnose.
    /// </para>
    /// <para>
    /// What is in the file is unchanged and deliberately zip: the .io browser
    /// build reads packages client-side with a zip library and no new machinery,
    /// and the same bytes run unchanged under Wine for a Linux kiosk.
    /// </para>
    /// </summary>
    public const string FileExtension = ".vbprofile";

    /// <summary>Format of the package envelope, not of the profile inside it.</summary>
    public const int FormatVersion = 6;

    public const string ManifestEntryName = "galnorel-profile.json";

    /// <summary>
    /// Everything inside a package lives under this one folder, so an unzip
    /// into a tidy location never scatters a profile's files across whatever
    /// else happens to be sitting alongside it.
    /// </summary>
    public const string PayloadPrefix = "profile/";

    // Generous enough for any realistic booth, small enough that a package
    // which turns out to be a zip bomb is refused instead of filling the disk.
    public const long MaxUnpackedBytes = 2L << 30;

    /// <summary>
    /// Case-insensitive so a manifest whose keys differ only in case still reads.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// The lowest format version a profile can be written at.
    /// <para>
    /// Version 1 is what every build before 1.12 wrote: the envelope is the
    /// same, and every profile file means exactly what it did then. A profile
    /// that uses nothing added since stamps 1, so exporting a classic booth
    /// produces a file its current maker can still open, borrow from, and hand
    /// to someone running 1.11.
    /// </para>
    /// </summary>
    public static int FormatVersionFor(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Every place an action can sit: screen entry, hotspots, screen keybinds, form submit (an
        // absent form adds nothing) and profile-wide keybinds.
        var actions = profile.Screens.SelectMany(screen => screen.OnEnterActions
                .Concat(screen.Hotspots.SelectMany(h => h.Actions))
                .Concat(screen.Keybinds.SelectMany(k => k.Actions))
                .Concat(screen.Form?.OnSubmitActions ?? new List<BoothAction>()))
            .Concat(profile.Keybinds.SelectMany(k => k.Actions))
            .ToList();

        // The checks run from the highest version down, so a profile that uses features from
        // several versions stamps the highest one that applies.
        bool usesCustomPrices = actions.Any(a => a.Type == ActionType.BeginPaymentSession && a.PriceId != null);
        if (usesCustomPrices)
        {
            return 6;
        }

        bool sendsSessionVideo = actions.Any(a =>
            a.Type == ActionType.TriggerDelivery && a.Send == DeliveryContent.SessionVideo);

        bool usesRules = actions.Any(a =>
            {
                var when = a.When;
                // A missing When, or one with null or empty Checks, is not a rule on its own, but
                // a step-block marker action always counts as one.
                return (when != null && when.Checks != null && when.Checks.Count > 0) || StepBlocks.IsMarker(a.Type);
            }) ||
            profile.Screens.Any(s => s.ElementRules.Count > 0 || s.SkipWhen != null);
        if (usesRules)
        {
            return 5;
        }

        bool usesOffline = profile.Screens.Any(s => s.SkipWhenOffline || s.ShowSessionVideo);
        if (sendsSessionVideo || usesOffline)
        {
            return 3;
        }

        bool usesNumbers = actions.Any(a => a.Price != null ||
            (a.Type == ActionType.AskForNumber && a.Number != null &&
             (!string.IsNullOrWhiteSpace(a.Number.SaveAs) || a.Number.Step > 1)));
        if (usesNumbers)
        {
            return 2;
        }

        return 1;
    }

    public static string FileDialogFilter => "GalnoRel profile (*.vbprofile)|*.vbprofile|All files (*.*)|*.*";

    /// <summary>
    /// Writes the profile at <paramref name="profileDirectory"/> to one file.
    /// </summary>
    public static ProfilePackageInfo Export(string profileDirectory, string packagePath, bool includeCredentials = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profileDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        if (!Directory.Exists(profileDirectory))
        {
            throw new DirectoryNotFoundException($"No profile at '{profileDirectory}'.");
        }

        var profile = ProfileLoader.Load(profileDirectory);
        var entries = Directory.EnumerateFiles(profileDirectory, "*", SearchOption.AllDirectories)
            // A staging write that was cut short should not be shipped, and is
            // overwritten by the next save anyway. Everything else in the
            // folder is the profile: settings and kiosk markers live in the
            // parent directory precisely so that they are not picked up here.
            .Where(path => !path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Trimming the separator first stops a path ending in a slash from yielding an empty
        // folder name.
        string folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(profileDirectory));
        var info = new ProfilePackageInfo
        {
            FormatVersion = FormatVersionFor(profile),
            ProfileId = profile.Id,
            ProfileName = string.IsNullOrWhiteSpace(profile.Name) ? folderName : profile.Name,
            Description = profile.Description,
            ScreenCount = profile.Screens.Count,
            StripDesignCount = profile.StripDesigns.Count,
            FileCount = entries.Count,
            TotalBytes = entries.Sum(SizeOf),
            ExportedUtc = DateTime.UtcNow,
            ExportedByVersion = typeof(ProfilePackage).Assembly.GetName().Version?.ToString(3) ?? "",
            IncludedCredentials = includeCredentials
                ? ProfileIntegrations.SharingConcernsIn(profile).ToList()
                : new List<string>(),
        };

        // Resolved to a full path so that a bare file name still yields its working-directory
        // parent.
        string? parent = Path.GetDirectoryName(Path.GetFullPath(packagePath));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // Written to a temporary name and promoted only once the archive is
        // closed, so a failure part-way through cannot leave behind something
        // that looks like a finished package but is half a zip.
        string partial = packagePath + ".partial";
        try
        {
            using (var destination = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(destination, ZipArchiveMode.Create))
            {
                // The manifest is built from the files on disk, so FileCount and TotalBytes
                // include profile.json at its original size even when a sanitised copy is written
                // in its place.
                WriteEntry(archive, ManifestEntryName, JsonSerializer.SerializeToUtf8Bytes(info, ManifestJson));

                // profile.json may have to be rewritten, so it is carried in
                // memory rather than streamed off disk alongside everything
                // else. It is a few kilobytes.
                string profileFile = "profile.json";
                // Null means profile.json is copied unchanged, either because credentials were
                // requested or because there was nothing to strip.
                byte[]? sanitised = includeCredentials ? null : SanitisedProfileJson(profile);

                foreach (string path in entries)
                {
                    // Entry names always use forward slashes under PayloadPrefix, which is the
                    // form Import expects to strip.
                    string relative = Path.GetRelativePath(profileDirectory, path).Replace('\\', '/');
                    var entry = archive.CreateEntry(PayloadPrefix + relative, CompressionLevel.Optimal);
                    // Keeps each file's modification time in the package.
                    entry.LastWriteTime = File.GetLastWriteTime(path);

                    if (string.Equals(relative, profileFile, StringComparison.OrdinalIgnoreCase) && sanitised != null)
                    {
                        using var content = entry.Open();
                        content.Write(sanitised, 0, sanitised.Length);
                        continue;
                    }

                    using var source = File.OpenRead(path);
                    using var target = entry.Open();
                    source.CopyTo(target);
                }
            }

            // An existing file at packagePath is replaced only here, once the archive has been
            // closed.
            File.Move(partial, packagePath, overwrite: true);
        }
        catch (Exception)
        {
            // The destination itself is never touched on failure, so a previous package of the
            // same name survives.
            TryDeleteFile(partial);
            throw;
        }

        return info;
    }

    /// <summary>
    /// The manifest of a package, without unpacking it. This is what lets an
    /// import dialog show what it is about to add — name, size,
    /// whether photographs travel, when, and from what build — instead of
    /// asking someone to trust an unlabelled zip.
    /// </summary>
    public static ProfilePackageInfo Peek(string packagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);

        using var archive = OpenPackage(packagePath);
        return ReadManifest(archive, packagePath);
    }

    /// <summary>
    /// Unpacks a package as a new profile and returns its folder.
    /// <para>
    /// The folder is chosen, never accepted: the name comes out of the profiles
    /// folder, so a package carrying <c>..\\..</c> or an absolute path can only
    /// ever unpack inside the profile folder.
    /// </para>
    /// </summary>
    public static string Import(string packagePath, string profilesRoot, string? nameOverride = null, long maxUnpackedBytes = MaxUnpackedBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(profilesRoot);

        using var archive = OpenPackage(packagePath);
        var info = ReadManifest(archive, packagePath);
        // Packages at this build's format or any older one are accepted; only a newer one is
        // refused.
        if (info.FormatVersion > FormatVersion)
        {
            throw new InvalidDataException(
                $"This profile was exported by a newer version of GalnoRel (format {info.FormatVersion}, and this build reads {FormatVersion}). Update GalnoRel and try again.");
        }

        string name = string.IsNullOrWhiteSpace(nameOverride) ? info.ProfileName : nameOverride.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            // Falls back to the manifest's profile id when neither the override nor the packaged
            // name has any text.
            name = info.ProfileId;
        }

        Directory.CreateDirectory(profilesRoot);
        // The folder name always comes from the profiles root and is made unique, so an import
        // never lands in or overwrites an existing profile.
        string folderName = ProfileStorage.UniqueFolderName(profilesRoot, ProfileStorage.ToFolderName(name));
        string destination = Path.Combine(profilesRoot, folderName);

        int files = 0;
        long unpacked = 0;
        try
        {
            Directory.CreateDirectory(destination);

            foreach (var entry in archive.Entries)
            {
                // The budget is on what the package claims before any of it
                // is trusted: the declared size is checked too, so a hostile
                // entry cannot ask for a terabyte up front.
                if (unpacked + entry.Length > maxUnpackedBytes)
                {
                    // With the default limit of 2L << 30 = 2,147,483,648 bytes, this reports 2048
                    // MB.
                    throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' unpacks to more than {maxUnpackedBytes / (1L << 20)} MB, which is not a booth profile. Nothing was imported.");
                }

                if (!entry.FullName.StartsWith(PayloadPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                string relative = entry.FullName[PayloadPrefix.Length..];
                // Directory entries are skipped; folders are created as needed from the file paths
                // below.
                if (relative.Length == 0 || relative.EndsWith('/') || relative.EndsWith('\\'))
                {
                    continue;
                }

                // A zip entry is just a string: it can name ..\..\somewhere
                // else entirely, or an absolute path. Nothing in this codebase
                // resolves its own names any more safely than that, so the
                // check is spelled out rather than left to whichever file API
                // happens to be called next.
                string target = SafeTargetPath(destination, relative, packagePath);
                // The target always resolves inside destination, so its parent directory is never
                // null.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                using (var source = entry.Open())
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Counts the bytes actually inflated, because the declared length can
                        // understate them; the limit holds even when an entry lies about its size.
                        unpacked += read;
                        if (unpacked > maxUnpackedBytes)
                        {
                            throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' unpacks to more than {maxUnpackedBytes / (1L << 20)} MB, which is not a booth profile. Nothing was imported.");
                        }
                        output.Write(buffer, 0, read);
                    }
                }
                files++;
            }

            // profile.json has to sit directly under the payload folder, or the import is treated
            // as empty.
            if (files == 0 || !File.Exists(Path.Combine(destination, "profile.json")))
            {
                throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' does not contain a profile.");
            }

            // Re-read rather than trust the manifest on the outside, and
            // re-save so the copy sits on disk the way every other profile
            // does, with the same line endings and the same empty-collection
            // omissions.
            var profile = ProfileLoader.Load(destination);
            // The id is reset to the new folder name rather than kept from the exporting machine,
            // so it agrees with where the profile now lives.
            profile.Id = folderName;
            profile.Name = name;
            ProfileLoader.Save(profile, destination);
        }
        catch (Exception)
        {
            // Removes everything written so far, and cleanup errors are swallowed so the original
            // exception is the one that surfaces.
            TryDeleteDirectory(destination);
            throw;
        }

        return destination;
    }

    private static ZipArchive OpenPackage(string packagePath)
    {
        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException($"No profile package at '{packagePath}'.", packagePath);
        }
        try
        {
            return ZipFile.OpenRead(packagePath);
        }
        catch (InvalidDataException)
        {
            // Rethrown with a message that names only the file, to be shown to the person
            // importing.
            throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' is not a GalnoRel profile file. It could not be opened.");
        }
    }

    private static ProfilePackageInfo ReadManifest(ZipArchive archive, string packagePath)
    {
        var manifest = archive.GetEntry(ManifestEntryName);
        if (manifest == null)
        {
            throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' is not a GalnoRel profile file. It has no profile manifest.");
        }

        using var stream = manifest.Open();
        try
        {
            // Deserialize returns null for a manifest that is just the JSON literal null, which is
            // treated as unreadable too.
            return JsonSerializer.Deserialize<ProfilePackageInfo>(stream, ManifestJson)
                ?? throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' has an unreadable profile manifest.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' has an unreadable profile manifest: {error.Message}");
        }
    }

    private static string SafeTargetPath(string destination, string relative, string packagePath)
    {
        string full = Path.GetFullPath(destination);
        // The trailing separator keeps a sibling folder from passing the prefix test: with root
        // "C:\p\Booth\", a resolved "C:\p\BoothOld\x.png" is refused, where a bare "C:\p\Booth"
        // prefix would let it through.
        string root = full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
        string candidate = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        // GetFullPath collapses any ".." segments, and Combine lets an absolute candidate replace
        // the base, so both escape routes show up in the resolved path and fail the check below.
        string resolved = Path.GetFullPath(Path.Combine(full, candidate));
        if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"'{Path.GetFileName(packagePath)}' tries to write outside the profile folder ('{relative}') and was not imported.");
        }
        return resolved;
    }

    private static byte[]? SanitisedProfileJson(Profile profile)
    {
        // With nothing to strip, profile.json is shipped byte for byte rather than re-serialised.
        if (ProfileIntegrations.SharingConcernsIn(profile).Count == 0)
        {
            return null;
        }
        // The stripped copy is a clone, so the loaded profile is left exactly as it was read.
        var copy = ProfileLoader.Clone(profile);
        ProfileIntegrations.StripForSharing(copy);
        return Encoding.UTF8.GetBytes(ProfileLoader.ToJson(copy));
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] content)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(content, 0, content.Length);
    }

    private static long SizeOf(string path)
    {
        try
        {
            // An unreadable file counts as 0 bytes, so TotalBytes is a best effort; the same file
            // can still fail later when it is opened for copying.
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
