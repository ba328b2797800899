using System.Security.Cryptography;
using GalnoRel.Core.Licensing;

namespace GalnoRel.Core.Updates;

/// <summary>
/// One build the update service offers: its version, where the installer is, how big it is, and
/// the signature the installer must carry before anything runs it.
/// </summary>
public sealed class AvailableUpdate
{
    /// <summary>The offered version, such as "1.14.2".</summary>
    public string Version { get; set; } = "";

    /// <summary>A required update: skip and snooze do not hold it back.</summary>
    public bool Mandatory { get; set; }

    /// <summary>The installer's HTTPS address.</summary>
    public string Url { get; set; } = "";

    /// <summary>The installer's exact size in bytes; zero when the service did not say.</summary>
    public long SizeBytes { get; set; }

    /// <summary>What changed, as plain text.</summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Base64 RSA signature (PKCS#1 v1.5, SHA-256) of the installer's bytes, made with the
    /// issuer's key whose public half <see cref="LicenseStore"/> carries.
    /// </summary>
    public string Signature { get; set; } = "";

    /// <summary>The size for people, such as "84.2 MB", or "of unknown size" when it was not given.</summary>
    public string SizeText => SizeBytes > 0 ? CaptureLibrary.FormatBytes(SizeBytes) : "of unknown size";

    /// <summary>
    /// Complete enough to download and check: a version that reads as one, an absolute HTTPS
    /// address and a signature.
    /// </summary>
    public bool IsUsable =>
        System.Version.TryParse(Version, out _)
        && Uri.TryCreate(Url, UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps
        && !string.IsNullOrWhiteSpace(Signature);

    /// <summary>
    /// Whether this build is newer than <paramref name="currentVersion"/>. A current version that
    /// does not read counts as older, so the booth is still offered a readable build.
    /// </summary>
    public bool IsNewerThan(string currentVersion)
    {
        if (!System.Version.TryParse(Version, out var offered)) return false;
        if (!System.Version.TryParse(currentVersion, out var current)) return true;
        return Normalize(offered) > Normalize(current);
    }

    /// <summary>
    /// Whether <paramref name="installer"/> carries this update's <see cref="Signature"/>, checked
    /// with the built-in public key. Anything unreadable, or no key, fails.
    /// </summary>
    public bool Verify(byte[] installer)
    {
        ArgumentNullException.ThrowIfNull(installer);
        using var key = LicenseStore.CreatePublicKey();
        if (key is null || string.IsNullOrWhiteSpace(Signature)) return false;
        try
        {
            return key.VerifyData(installer, Convert.FromBase64String(Signature.Trim()),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Missing parts read as zero, so "1.2" and "1.2.0" are the same version.</summary>
    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
