using System;
using System.IO;
using System.Text.Json;

namespace GalnoRel.Core;

/// <summary>
/// How long the booth keeps what it captures, and whether it cleans that up on its own.
///
/// Kept in its own file, storage.json, in the user's local application data.
/// </summary>
public sealed class StorageSettings
{
    /// <summary>
    /// How many days a capture is kept for. Thirty unless set.
    /// </summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>
    /// Whether the booth removes what is past the limit by itself. True unless set.
    /// </summary>
    public bool PurgeAutomatically { get; set; } = true;

    /// <summary>
    /// The path is rebuilt on each access from the current user's local application data folder.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "storage.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The stored settings, or the defaults when there are none - or when they are unreadable.</summary>
    public static StorageSettings Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and also falls back to the defaults.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<StorageSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new StorageSettings()
                : new StorageSettings();
        }
        catch (Exception)
        {
            // Any failure to read or parse gives the defaults, so Load never throws and a broken
            // file is replaced at the next Save.
            return new StorageSettings();
        }
    }

    public void Save()
    {
        // The folder is created first because WriteAllText does not create missing directories.
        // Errors from either call reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>
    /// Removes captures older than <see cref="RetentionDays"/> when <see cref="PurgeAutomatically"/>
    /// is on; otherwise removes nothing.
    /// </summary>
    public PurgeResult PurgeIfDue(DateTime nowUtc)
        => PurgeAutomatically ? CaptureLibrary.Purge(RetentionDays, nowUtc, null) : default;
}
