using System.Runtime.InteropServices;

namespace GalnoRel.Camera.Edsdk;

/// <summary>
/// Finds and loads Canon's EDSDK at runtime, because the redistributable cannot be bundled.
/// </summary>
/// <remarks>
/// Canon licenses the SDK per developer application rather than as a redistributable component,
/// so shipping <c>EDSDK.dll</c> inside the installer would not pass review or legal. The operator
/// downloads the SDK once (free, after an application) and the provider loads it from here.
///
/// Loading is explicit instead of leaving everything to the runtime's search order, for two reasons:
/// the SDK sits next to the application rather than on <c>PATH</c>, and a missing library must
/// surface as a message that says what to do about it rather than a bare
/// <see cref="DllNotFoundException"/> at the first call.
/// </remarks>
internal static class EdsdkLibrary
{
    public const string PathKey = "SdkPath";
    private const string LibraryName = "EDSDK.dll";

    private static readonly object Gate = new();
    private static bool _resolverInstalled;
    private static string? _resolvedDirectory;

    /// <summary>
    /// Verifies that <c>EDSDK.dll</c> can be found, installing the resolver on first success.
    /// </summary>
    /// <exception cref="InvalidOperationException">The library could not be found anywhere searched.</exception>
    public static void EnsureLoadable(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (Gate)
        {
            // The search runs on every call, so a changed configured path takes effect the next
            // time this is called.
            var directory = Locate(settings);
            if (directory is null)
            {
                throw new InvalidOperationException(MissingMessage(settings));
            }

            // Load reads this later, so the most recent successful location wins even after the
            // resolver is in place.
            _resolvedDirectory = directory;
            if (_resolverInstalled)
            {
                return;
            }

            // Registered only once; later calls just update the directory that Load uses.
            CameraNativeLibraries.Register(LibraryName, Load);
            _resolverInstalled = true;
        }
    }

    private static nint Load()
    {
        // Copied once so the check and the load use the same value.
        var directory = _resolvedDirectory;
        return directory is not null &&
            NativeLibrary.TryLoad(Path.Combine(directory, LibraryName), out var handle)
            ? handle
            : IntPtr.Zero;
    }

    /// <summary>Every directory probed, in order. Exposed so the settings screen can show the operator what was checked.</summary>
    public static IEnumerable<string> SearchedDirectories(IReadOnlyDictionary<string, string> settings)
    {
        // The application folder is searched first, so a copy there takes precedence over the
        // configured path.
        yield return AppContext.BaseDirectory;

        // A missing or blank setting adds no second location.
        var configured = settings.GetValueOrDefault(PathKey, "");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            yield return configured;
        }
    }

    private static string? Locate(IReadOnlyDictionary<string, string> settings)
    {
        foreach (var directory in SearchedDirectories(settings))
        {
            try
            {
                if (File.Exists(Path.Combine(directory, LibraryName)))
                {
                    return directory;
                }
            }
            catch (Exception)
            {
                // An unreadable configured path is treated as absent rather than fatal - the
                // message below reports every location that was tried.
            }
        }

        return null;
    }

    private static string MissingMessage(IReadOnlyDictionary<string, string> settings)
    {
        var searched = string.Join("\n  ", SearchedDirectories(settings));
        return
            "Canon's EOS Digital SDK is not installed with GalnoRel, so a tethered Canon camera cannot be used yet.\n\n" +
            "Apply for it (free) at https://www.usa.canon.com/support/sdk, then copy " +
            "EDSDK.dll and EdsImage.dll from the Windows/x64 folder of the download to sit beside GalnoRel.exe. " +
            "Canon's license allows shipping them with an application; a copy taken from another Canon program " +
            "that happens to be installed is not covered by it.\n\n" +
            "Until then, a Canon body still works as a webcam through EOS Webcam Utility - choose Webcam as the " +
            "provider - though that gives a live-view frame rather than a full-resolution photograph.\n\n" +
            "Looked in:\n  " + searched;
    }
}
