using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalnoRel.Core;

/// <summary>
/// Settings the launcher remembers between runs: which profile to start with and whether to skip the
/// version hub.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>When true, the launcher runs the booth as soon as it's checked for updates. Off by default so an update lands where a human can see it.</summary>
    public bool AlwaysStartInKiosk { get; set; }

    /// <summary>The last profile chosen in the hub; restored verbatim when it's still on disk.</summary>
    public string? LastProfileDirectory { get; set; }

    /// <summary>The profile to come back to when the booth ran with one other than the one we'd have picked ourselves.</summary>
    /// <remarks>
    /// Kept apart from <see cref="LastProfileDirectory"/> because that one is <i>what the booth ran
    /// last</i>, and a profile named on the command line afterwards overwrites it.
    /// </remarks>
    public string? PreviousProfileDirectory { get; set; }

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoRel", "launcher.json");

    public static LauncherSettings Load()
    {
        // Any failure to read or parse the file, corrupt JSON included, starts from defaults
        // rather than stopping the launcher.
        try
        {
            if (!File.Exists(SettingsPath)) return new LauncherSettings();
            // A file holding the JSON literal null deserializes to null, so that also falls back
            // to defaults.
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new LauncherSettings();
        }
        catch (Exception) { return new LauncherSettings(); }
    }

    public void Save()
    {
        // The first save creates the GalnoRel folder under local app data.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // ---------------------------------------------------------------- profile memory

    /// <summary>Which profile to start the booth with, preferring the one we last ran when it still exists.</summary>
    /// <remarks>
    /// Kept here (Core) so the launcher and the booth can never disagree.
    /// </remarks>
    public string? ResolveStartupProfile(IReadOnlyList<string> availableProfileDirectories)
    {
        var remembered = LastProfileDirectory;
        // The remembered profile is used only if it is one of the offered directories (compared
        // case-insensitively) and still exists on disk.
        if (remembered is not null
            && availableProfileDirectories.Any(dir => string.Equals(dir, remembered, StringComparison.OrdinalIgnoreCase))
            && Directory.Exists(remembered))
        {
            return remembered;
        }
        // Otherwise the first offered profile is used, or null when none are offered.
        return availableProfileDirectories.FirstOrDefault();
    }
}
