using System.Text.Json.Serialization;

namespace GalnoRel.Core;

/// <summary>
/// The manifest a <see cref="ProfilePackage"/> carries beside the profile: what is inside, when
/// and by which build it was exported, and which account details travel with it.
/// </summary>
public sealed class ProfilePackageInfo
{
    /// <summary>The envelope format the profile needs; see <see cref="ProfilePackage.FormatVersionFor"/>.</summary>
    public int FormatVersion { get; set; }

    public string ProfileId { get; set; } = "";
    public string ProfileName { get; set; } = "";
    public string? Description { get; set; }
    public int ScreenCount { get; set; }
    public int StripDesignCount { get; set; }

    /// <summary>Files in the profile folder, profile.json included.</summary>
    public int FileCount { get; set; }

    /// <summary>Their size on disk before packing.</summary>
    public long TotalBytes { get; set; }

    public DateTime ExportedUtc { get; set; }
    public string ExportedByVersion { get; set; } = "";

    /// <summary>The account details left in the package, described for a person. Empty when they were stripped.</summary>
    public List<string> IncludedCredentials { get; set; } = [];

    /// <summary>Whether anyone holding the file holds live account details too.</summary>
    [JsonIgnore]
    public bool CarriesCredentials => IncludedCredentials.Count > 0;
}
