using System;
using System.IO;
using System.Text.Json;

namespace GalnoRel.Core.CustomCode;

/// <summary>The features this build can switch on or off. They live in their own file, outside the booth's
/// settings.</summary>
public sealed class ExperimentalSettings
{
    /// <summary>Off until somebody switches it on.</summary>
    public bool CustomCode { get; set; }

    /// <summary>The builder's switch. Null until someone switches it off or on here.</summary>
    public bool? IosBuilder { get; set; }

    /// <summary>
    /// The file sits in per-user local app data next to booth.json, apart from the booth's
    /// settings.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "experimental.json");

    /// <summary>The saved choices, or all off when the file is missing or can't be read.</summary>
    public static ExperimentalSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            // A file holding JSON null deserializes to null and falls back to defaults. A damaged
            // file also gives all off, and stays that way until Save writes over it.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ExperimentalSettings>(File.ReadAllText(path)) ?? new ExperimentalSettings()
                : new ExperimentalSettings();
        }
        catch (Exception)
        {
            return new ExperimentalSettings();
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // The folder is created first so the first save on a fresh machine succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Unlike BoothIdentity, write errors here are not caught and reach the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
        }));
    }
}
