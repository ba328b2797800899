namespace GalnoRel.Camera;

/// <summary>
/// Finds the Canon EDSDK once it is on the machine. The SDK is installed separately, so
/// the engine looks for it rather than carrying a copy.
/// </summary>
public static class CanonSdk
{
    /// <summary>Where the SDK came from - recorded so it can be re-checked without guessing again.</summary>
    public const string PathKey = "SdkPath";

    /// <summary>Where a photographer fetches it from. A class library has no app to open it, so
    /// it carries the address and leaves the opening to whatever runs it.</summary>
    public const string ApplicationUrl = "https://www.usa.canon.com/support/sdk";

    /// <summary>Everywhere the SDK is looked for, in the order it is looked for.</summary>
    public static IReadOnlyList<string> SearchedDirectories(
        IReadOnlyDictionary<string, string>? settings = null) =>
        Edsdk.EdsdkLibrary.SearchedDirectories(settings ?? new Dictionary<string, string>()).ToList();

    /// <summary>The folder the SDK is installed in, or null if it is not here.</summary>
    public static string? InstalledIn(IReadOnlyDictionary<string, string>? settings = null)
    {
        // The first folder in search order that holds EDSDK.dll wins, even if a later folder also
        // has a copy.
        foreach (string dir in SearchedDirectories(settings))
        {
            try
            {
                if (File.Exists(Path.Combine(dir, "EDSDK.dll")))
                    return dir;
            }
            catch (Exception)
            {
                // A folder nobody is allowed to look in is not an installation.
            }
        }
        // Null when none of the searched folders contains EDSDK.dll.
        return null;
    }

    /// <summary>
    /// Whether the SDK is there at all - not whether a camera is attached, and not whether
    /// what is there is the full SDK rather than a stub. The SDK itself is not started to find out.
    /// </summary>
    public static bool IsInstalled(IReadOnlyDictionary<string, string>? settings = null) =>
        InstalledIn(settings) is not null;
}
