using System.Runtime.InteropServices;
using GalnoRel.Camera.Sony;

namespace GalnoRel.Camera;

/// <summary>
/// Finds the booth's Sony support - its shim, vbsony.dll, over Sony's camera SDK - which ships
/// beside GalnoRel.exe, or in the folder <c>SdkPath</c> names, and starts it for whoever needs it.
/// The SDK is started once for all its users and released when the last one is done.
/// </summary>
public static class SonySdk
{
    /// <summary>The device setting that points at the folder holding the shim.</summary>
    public const string PathKey = "SdkPath";

    /// <summary>How long a look for attached bodies waits for the SDK to find them.</summary>
    internal const byte DiscoverySeconds = 3;

    private static readonly object Gate = new();
    private static int _users;

    /// <summary>The folders searched, in order.</summary>
    private static IEnumerable<string> SearchedDirectories(IReadOnlyDictionary<string, string> settings)
    {
        yield return AppContext.BaseDirectory;
        var configured = settings.GetValueOrDefault(PathKey, "");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            yield return configured;
        }
    }

    /// <summary>The folder the shim was found in, or null if it is not here.</summary>
    public static string? InstalledIn(IReadOnlyDictionary<string, string>? settings = null)
    {
        foreach (var directory in SearchedDirectories(settings ?? new Dictionary<string, string>()))
        {
            try
            {
                if (File.Exists(Path.Combine(directory, SonyShimNative.Library)))
                {
                    return directory;
                }
            }
            catch (Exception)
            {
                // An unreadable folder is simply not a match.
            }
        }

        return null;
    }

    /// <summary>Whether the shim is there at all - not whether it loads, nor whether a camera is attached.</summary>
    public static bool IsInstalled(IReadOnlyDictionary<string, string>? settings = null) => InstalledIn(settings) is not null;

    /// <summary>Whether the SDK sees a Sony body on the cable. Anything that goes wrong asking reads as no.</summary>
    public static bool BodyAttached(IReadOnlyDictionary<string, string>? settings = null)
    {
        try
        {
            Start(settings ?? new Dictionary<string, string>());
            try
            {
                if (SonyShimNative.vbsony_enum(out var found, DiscoverySeconds) != 0)
                {
                    return false;
                }

                try
                {
                    return SonyShimNative.vbsony_enum_count(found) > 0;
                }
                finally
                {
                    SonyShimNative.vbsony_enum_release(found);
                }
            }
            finally
            {
                Stop();
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Loads the shim from where it was found and starts the SDK if nobody has yet. Pair with <see cref="Stop"/>.</summary>
    internal static void Start(IReadOnlyDictionary<string, string> settings)
    {
        lock (Gate)
        {
            var directory = InstalledIn(settings) ?? throw new InvalidOperationException(
                "This copy of GalnoRel was built without Sony camera support: vbsony.dll is not beside GalnoRel.exe. Reinstall from the latest download.");
            var path = Path.Combine(directory, SonyShimNative.Library);
            CameraNativeLibraries.Register(SonyShimNative.Library, () => NativeLibrary.Load(path));
            if (_users == 0)
            {
                var abi = SonyShimNative.vbsony_abi_version();
                if (abi != SonyShimNative.ExpectedAbi)
                {
                    throw new InvalidOperationException(
                        $"The Sony support in {directory} is version {abi}, but this GalnoRel needs version {SonyShimNative.ExpectedAbi}. Reinstall from the latest download.");
                }

                var result = SonyShimNative.vbsony_init();
                if (result != 0)
                {
                    throw new InvalidOperationException("Could not start Sony's camera SDK: " + SonyShimNative.Describe(result));
                }
            }

            _users++;
        }
    }

    /// <summary>Releases the SDK once its last user is done.</summary>
    internal static void Stop()
    {
        lock (Gate)
        {
            if (_users > 0 && --_users == 0)
            {
                SonyShimNative.vbsony_release();
            }
        }
    }
}
