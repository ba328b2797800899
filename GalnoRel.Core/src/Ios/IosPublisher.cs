namespace GalnoRel.Core.Ios;

using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// One published version of an iOS profile, sealed with the profile's own package key
/// (<see cref="IosCrypto" />).
/// </summary>
public sealed record IosVersion(
    /// <summary>1, 2, 3 - a rollback is a new version whose content is an old one.</summary>
    int Version,

    /// <summary>The package's key in the bucket, <c>ios/{id}/v3.vbp</c>.</summary>
    string File,

    /// <summary>The sealed package's SHA-256.</summary>
    string Sha256,

    /// <summary>Bytes.</summary>
    long Size,

    DateTime PublishedUtc,

    string Notes,

    /// <summary>For a rollback: the version it brings back.</summary>
    int? RolledBackFrom = null);

/// <summary>
/// Publishes and rolls back the iOS profiles the repository serves to devices.
/// </summary>
/// <remarks>
/// <c>latest.json</c> names the version to run; the full list (<c>versions.json</c>) is
/// kept for rolling back.
/// </remarks>
public static class IosPublisher
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary><c>ios/{id}/</c></summary>
    public static string Folder(string profileId) => $"ios/{profileId}/";

    public static string LatestKey(string profileId) => $"{Folder(profileId)}latest.json";
    public static string VersionsKey(string profileId) => $"{Folder(profileId)}versions.json";

    /// <summary>
    /// The profile's package key, minted on first publish and carried in the profile from
    /// then on. Returned with whether the profile was changed, so the caller saves it once.
    /// </summary>
    public static (byte[] Key, bool Changed) EnsurePackageKey(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var settings = profile.IosPublish;
        // The key is reused only when it was minted for this profile's id. A profile copied under
        // a new id gets a key of its own.
        if (settings.PackageKey.Length > 0 && settings.KeyForProfileId == profile.Id)
            return (Convert.FromBase64String(settings.PackageKey), false);

        var key = IosCrypto.NewPackageKey();
        settings.PackageKey = Convert.ToBase64String(key);
        settings.KeyForProfileId = profile.Id;
        return (key, true);
    }

    public static async Task<IReadOnlyList<IosVersion>> VersionsAsync(
        ICloudStorage storage, string profileId, CancellationToken ct = default)
    {
        var bytes = await storage.GetAsync(VersionsKey(profileId), ct);
        // A missing list means nothing has been published yet.
        return bytes is null
            ? Array.Empty<IosVersion>()
            : JsonSerializer.Deserialize<List<IosVersion>>(bytes, Json) ?? new List<IosVersion>();
    }

    /// <summary>
    /// Saves the profile as a new sealed version and makes it the latest.
    /// </summary>
    public static async Task<IosVersion> PublishAsync(
        string profileDirectory, ICloudStorage storage, string notes, CancellationToken ct = default)
    {
        var profile = ProfileLoader.Load(profileDirectory);
        if (!profile.IsIos)
            throw new InvalidOperationException("Only iOS profiles are published to a device.");

        var (key, changed) = EnsurePackageKey(profile);
        // The new key is saved before sealing, so no package is sealed with a key the profile does
        // not hold.
        if (changed) ProfileLoader.Save(profile, profileDirectory);

        var versions = (await VersionsAsync(storage, profile.Id, ct)).ToList();
        // Versions 1 to 3 give 4. An empty list gives 1.
        var next = versions.Count == 0 ? 1 : versions.Max(v => v.Version) + 1;

        // A fresh name per call keeps concurrent publishes from sharing a temp file.
        var temp = Path.Combine(Path.GetTempPath(), $"vxp-{Guid.NewGuid():N}.vbprofile");
        byte[] sealedPackage;
        try
        {
            ProfilePackage.Export(profileDirectory, temp, true);
            sealedPackage = IosCrypto.Seal(key, await File.ReadAllBytesAsync(temp, ct));
        }
        finally
        {
            // Only IOException is swallowed, so a failed delete does not replace an export or
            // sealing error.
            try { File.Delete(temp); } catch (IOException) { }
        }

        var file = $"{Folder(profile.Id)}v{next}.vbp";
        // Each version file is written once under a new number, which is what lets it be cached as
        // immutable.
        await storage.PutAsync(file, sealedPackage, "application/octet-stream",
            "public, max-age=31536000, immutable", ct);

        var version = new IosVersion(next, file, IosCrypto.Sha256Hex(sealedPackage), sealedPackage.Length,
            DateTime.UtcNow, notes.Trim());
        versions.Add(version);
        await WriteListsAsync(storage, profile.Id, versions, version, ct);
        return version;
    }

    /// <summary>
    /// Makes an old version the one to run again, as a NEW latest version - not by moving
    /// the pointer back, so the version number only ever grows.
    /// </summary>
    public static async Task<IosVersion> RollBackAsync(
        ICloudStorage storage, string profileId, int toVersion, CancellationToken ct = default)
    {
        var versions = (await VersionsAsync(storage, profileId, ct)).ToList();
        var target = versions.FirstOrDefault(v => v.Version == toVersion)
            ?? throw new InvalidOperationException($"There is no version {toVersion} to go back to.");

        // File, Sha256 and Size are kept from the target, so the new version points at the same
        // package and nothing is uploaded.
        var latest = target with
        {
            Version = versions.Max(v => v.Version) + 1,
            PublishedUtc = DateTime.UtcNow,
            Notes = $"Back to version {target.Version}" + (target.Notes.Length > 0 ? $": {target.Notes}" : ""),
            RolledBackFrom = target.RolledBackFrom ?? target.Version,
        };
        versions.Add(latest);
        await WriteListsAsync(storage, profileId, versions, latest, ct);
        return latest;
    }

    private static async Task WriteListsAsync(
        ICloudStorage storage, string profileId, List<IosVersion> versions, IosVersion latest,
        CancellationToken ct)
    {
        // The list is written first and latest.json second. If the second write fails, the list
        // already holds the new version while latest still names the old one.
        await storage.PutAsync(VersionsKey(profileId), JsonSerializer.SerializeToUtf8Bytes(versions, Json),
            "application/json", "no-cache", ct);
        await storage.PutAsync(LatestKey(profileId), JsonSerializer.SerializeToUtf8Bytes(latest, Json),
            "application/json", "no-cache", ct);
    }

    public static IosVersion ReadVersion(byte[] json) =>
        JsonSerializer.Deserialize<IosVersion>(json, Json)!;
}
