using System;
using System.IO;
using System.Text.Json;

namespace GalnoRel.Core.Cloud;

/// <summary>The identity this booth gave itself the first time anything needed one, kept in booth.json: an
/// id, and the machine's name as the booth's name to start with.</summary>
public sealed class BoothIdentity
{
    /// <summary>
    /// This is the same folder as experimental.json.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "booth.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Never blank: a missing id or name is filled in and saved.</summary>
    public static BoothIdentity Load()
    {
        BoothIdentity who;
        // A file that can't be read or parsed gives an empty identity. It then gets a new id and
        // is saved over the old file.
        try             { who = File.Exists(SettingsPath)
                            ? JsonSerializer.Deserialize<BoothIdentity>(File.ReadAllText(SettingsPath), JsonOptions)
                              ?? new BoothIdentity()
                            : new BoothIdentity(); }
        catch (Exception) { who = new BoothIdentity(); }

        var filled = false;
        if (string.IsNullOrWhiteSpace(who.Id))
        {
            // The id is "b-" plus the first 10 lowercase hex digits of a new GUID, 12 characters
            // in all.
            who.Id = "b-" + Guid.NewGuid().ToString("N")[..10];
            filled = true;
        }
        if (string.IsNullOrWhiteSpace(who.Name))
        {
            who.Name = SafeMachineName();
            filled = true;
        }

        // The file is written only when something was filled in, so a complete file is never
        // rewritten on load.
        if (filled) who.SaveQuietly();
        return who;
    }

    public void SaveQuietly()
    {
        // IO and permission errors are swallowed. The filled-in identity is still returned for
        // this run, and a new id is made next load if it was never saved.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // The machine name may be blank or unreadable, so "Booth" stands in for it.
    private static string SafeMachineName()
    {
        try
        {
            var name = Environment.MachineName;
            return string.IsNullOrWhiteSpace(name) ? "Booth" : name;
        }
        catch (Exception) { return "Booth"; }
    }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
