/*
 * Holds immutable records for iOS marketplace accounts, licenses, devices and booths, plus a
 * helper that turns an e-mail and password into a 32-byte login key. PBKDF2-SHA256 stretches the
 * password, salted with the normalized e-mail, and HKDF then derives the final key.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalnoRel.Core.Ios;

public sealed record IosLicenseInfo(string Key, int Seats, bool Active, DateTime? LicensedUntil);

public sealed record IosPublishedBooth(string ProfileId, string ProfileName, int Version, DateTime UpdatedAt);

public sealed record IosAccountInfo(
    int Seats,
    int Used,
    List<IosLicenseInfo> Licenses,
    List<IosDeviceInfo> Devices,
    List<IosPublishedBooth> Profiles);

public sealed record IosDeviceLogin(string DeviceId, string Token, string Name, string Policy);

public sealed record IosBooth(
    string ProfileId,
    string ProfileName,
    string BucketBase,
    byte[] PackageKey,
    int Version,
    DateTime UpdatedAt);

public sealed record IosCheckin(bool Licensed, string Policy, string Name);

public static class VertexAccountKeys
{
    public const int Iterations = 600_000;

    public static string Normalize(string email) => email.Trim().ToLowerInvariant();

    /// <summary>Login secret derived from e-mail and password (32 bytes).</summary>
    public static byte[] AuthKey(string email, string password)
    {
        var root = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            Encoding.UTF8.GetBytes("boothmonitor-account|" + Normalize(email)),
            Iterations,
            HashAlgorithmName.SHA256,
            32);
        // HKDF runs with an empty salt and the info label "auth", which ties the output to the
        // login purpose.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, root, 32,
            Array.Empty<byte>(), Encoding.UTF8.GetBytes("auth"));
    }
}
