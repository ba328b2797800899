namespace GalnoRel.Camera;

/// <summary>
/// Finds the Nikon MAID SDK modules: next to the executable (<c>nikon\</c>), in the executable's
/// folder, or at an SdkPath from device settings.
/// </summary>
public static class NikonSdk
{
    public const string PathKey = "SdkPath";
    /// <summary>
    /// An empty or missing value accepts every module found.
    /// </summary>
    public const string ModuleKey = "Module"; // file name (without directory) of the .md3/ControlServiceLayer.dll to use
    public const string ApplicationUrl = "https://sdk.nikonimaging.com/apply/";

    public static IEnumerable<string> SearchedDirectories(IReadOnlyDictionary<string, string> settings)
    {
        var configured = settings.GetValueOrDefault(PathKey, "");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured SdkPath is searched before the built-in locations.
            yield return configured!;
        }

        yield return Path.Combine(AppContext.BaseDirectory, "nikon");
        yield return AppContext.BaseDirectory;
    }

    /// <summary>Candidate module paths, ordered by file name descending. Only folders holding an
    /// NkdPTP.dll directly are used, and subfolders are scanned one level deep, never recursively.</summary>
    public static IReadOnlyList<string> Modules(IReadOnlyDictionary<string, string> settings)
    {
        var wanted = settings.GetValueOrDefault(ModuleKey, "") ?? "";
        var found = new List<string>();
        foreach (var root in SearchedRootsAndTheirSubfolders(settings))
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                // A folder without NkdPTP.dll directly inside it contributes no modules, even if
                // it holds md3 files.
                if (!File.Exists(System.IO.Path.Combine(root, "NkdPTP.dll")))
                {
                    continue;
                }

                foreach (var module in Directory.EnumerateFiles(root, "*.md3").Concat(Directory.EnumerateFiles(root, "ControlServiceLayer.dll")))
                {
                    if (string.IsNullOrWhiteSpace(wanted) || System.IO.Path.GetFileName(module).Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(module);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Sorted by file name without extension, descending and case-insensitive, which sets the
        // order ConnectAsync tries modules.
        return found.OrderByDescending(m => System.IO.Path.GetFileNameWithoutExtension(m), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The searched directories themselves, then one level of subfolders beneath each
    /// (sorted): an SDK may install per camera, e.g. nikon\Z5 and nikon\D500, each with its own
    /// ControlServiceLayer.dll and md3 drivers.</summary>
    private static IEnumerable<string> SearchedRootsAndTheirSubfolders(IReadOnlyDictionary<string, string> settings)
    {
        foreach (var root in SearchedDirectories(settings))
        {
            yield return root;
            string[] subfolders;
            try
            {
                subfolders = Directory.Exists(root) ? Directory.GetDirectories(root) : Array.Empty<string>();
            }
            catch (Exception)
            {
                // An unreadable root still counts as searched itself, but its subfolders are
                // skipped.
                continue;
            }

            // Sorted case-insensitively so the subfolder order does not depend on the file system.
            Array.Sort(subfolders, StringComparer.OrdinalIgnoreCase);
            foreach (var subfolder in subfolders)
            {
                yield return subfolder;
            }
        }
    }

    public static bool IsInstalled(IReadOnlyDictionary<string, string> settings)
    {
        return Modules(settings).Count > 0;
    }

    /// <summary>Booth-facing message for the device page when the SDK is absent. Written in the
    /// booth's voice: plain, no fault codes, and no step an operator could not carry out.</summary>
    public static string MissingMessage(IReadOnlyDictionary<string, string> settings)
    {
        var dirs = string.Join("\n  ", SearchedDirectories(settings));
        return
            "This copy of GalnoRel was built without Nikon camera support, so a tethered Nikon camera cannot be used.\n\n" +
            "These files are normally installed with GalnoRel. Reinstall from the latest download, and if that does not fix it email " +
            "support@photobooth-help.example - this is not something you can install yourself.\n\n" +
            "In the meantime a Nikon body still works: choose Webcam or capture card and use the camera's HDMI output into a capture stick - " +
            "that gives a live-view frame rather than a full-resolution photograph.\n\n" +
            "Looked in:\n  " + dirs;
    }
}
