using System.IO;
using System.Text.Json;

namespace GalnoRel.Core;

/// <summary>
/// These are choices that belong to the person at the computer, not to any one template, so they live in the
/// app's data folder instead of inside a template where one person's screen grid would turn up in a colleague's copy.
/// </summary>
public sealed class EditorPreferences
{
    public bool ScreenGrid { get; set; }
    public bool ShowAtPanelSize { get; set; }
    public bool AutoSave { get; set; }
    public double ScreenSnapPixels { get; set; } = 64;
    public double StripSnapInches { get; set; } = 0.125;

    /// <summary>
    /// Whether the shortcuts for the detailed settings are shown. Off for somebody installing GalnoRel for
    /// the first time, on for anybody who was here before those shortcuts existed and already knows where they are.
    /// </summary>
    public bool? ShowAdvancedSettings { get; set; }

    /// <summary>
    /// Decides the default exactly once, the first time GalnoRel starts on a machine that has no answer for it yet.
    /// Checking again and again would switch the shortcuts back on after somebody had deliberately put them away.
    /// </summary>
    public static void DecideAdvancedDefault()
    {
        var preferences = Load();
        // Null means no answer has been stored yet; true and false are both answers and are kept
        // as they are.
        if (preferences.ShowAdvancedSettings != null) return;

        // This is checked before Save, which creates the folder and writes this file into it.
        // Checked afterwards, every machine would look like an existing install.
        preferences.ShowAdvancedSettings = IsExistingInstall(Path.GetDirectoryName(SettingsPath)!);
        preferences.Save();
    }

    /// <summary>
    /// An existing install is one that already wrote something in its data folder: a profile, or a preference
    /// saved by an older version of the program.
    /// </summary>
    public static bool IsExistingInstall(string perPcFolder) =>
        Directory.Exists(perPcFolder) && Directory.EnumerateFileSystemEntries(perPcFolder).Any();

    /// <summary>
    /// "1080x1920>1080x1920" is the form under which a declined scale is remembered: the size this computer
    /// runs at, and the size the template was made for. Naming both means a template with the same pixel
    /// dimensions but a different design size is still asked about.
    /// </summary>
    public static string ScreenSizeKey(int thisWidth, int thisHeight, int designWidth, int designHeight)
    {
        // For a 1080x1920 screen showing a 1920x1080 design, this gives "1080x1920>1920x1080".
        return thisWidth + "x" + thisHeight + ">" + designWidth + "x" + designHeight;
    }

    public bool StripSnap { get; set; } = true;
    public bool StripGrid { get; set; } = true;

    /// <summary>
    /// Screen-size combinations the empty-template widget has declined, each named in <see cref="ScreenSizeKey"/> form.
    /// It remembers them because it asks once per screen; without this it would ask again every time the editor opens.
    /// </summary>
    public List<string> DisregardedScreenSizes { get; set; } = new();

    /// <summary>
    /// Which monitors the booth window and the second screen open on.
    /// </summary>
    public string BoothMonitor { get; set; } = "";
    public string SecondScreenMonitor { get; set; } = "";

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// LocalApplicationData stays on this computer, so these choices are kept per machine.
    /// </summary>
    static string SettingsPath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "editor-preferences.json");

    public static EditorPreferences Load()
    {
        try
        {
            // Properties missing from the file keep their initialisers. A file from an older
            // version therefore loads with snaps of 64 and 0.125 and ShowAdvancedSettings still
            // null. A file holding just null also falls back to the defaults.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<EditorPreferences>(File.ReadAllText(SettingsPath), JsonOptions) ?? new EditorPreferences()
                : new EditorPreferences();
        }
        catch (Exception)
        {
            // A damaged file costs the person their preferences, never the editor opening.
            return new EditorPreferences();
        }
    }

    public void Save()
    {
        try
        {
            // The folder may not exist yet on a first save.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception)
        {
            // Not having been saved is not worth interrupting the editor over.
        }
    }

}
