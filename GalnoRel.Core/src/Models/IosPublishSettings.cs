namespace GalnoRel.Core.Models;

/// <summary>
/// The key this profile's iOS packages are sealed with, and the profile it was made for, so a
/// copied profile makes its own rather than sharing one.
/// </summary>
public sealed class IosPublishSettings
{
    /// <summary>The package key, base64. Empty until the first publish.</summary>
    public string PackageKey { get; set; } = "";

    /// <summary>The id of the profile <see cref="PackageKey"/> was made for.</summary>
    public string KeyForProfileId { get; set; } = "";
}
