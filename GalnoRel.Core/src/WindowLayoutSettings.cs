using System.IO;
using System.Text.Json;

namespace GalnoRel.Core;

/// <summary>
/// How this computer's windows were last laid out: the editors' side panels, where each window
/// stood and the text size. Kept per machine, like <see cref="EditorPreferences"/>.
/// </summary>
public sealed class WindowLayoutSettings
{
    /// <summary>Side panel widths by editor and side; a negative width is a folded panel.</summary>
    public Dictionary<string, double> Panels { get; set; } = new();

    /// <summary>Each window's last place as left, top, width, height and 1 when maximized.</summary>
    public Dictionary<string, double[]> Placements { get; set; } = new();

    /// <summary>The interface's text size, 1 being 100%.</summary>
    public double Zoom { get; set; } = 1.0;

    static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "window-layout.json");

    public static WindowLayoutSettings Load()
    {
        try
        {
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<WindowLayoutSettings>(File.ReadAllText(SettingsPath)) ?? new WindowLayoutSettings()
                : new WindowLayoutSettings();
        }
        catch (Exception)
        {
            // A damaged file costs the layout, never a window opening.
            return new WindowLayoutSettings();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
        }
        catch (Exception)
        {
            // Not worth interrupting anybody over.
        }
    }
}
