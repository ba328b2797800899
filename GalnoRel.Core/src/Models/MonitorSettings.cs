/*
 * Holds the live monitor's adjustable settings with their defaults: a refresh interval, a theme
 * name, switches for each shown item and remote-control options. Clone copies every settable
 * property into a new instance, so later edits to the copy leave the original unchanged.
 */
namespace GalnoRel.Core.Models;

/// <summary>Photographer settings for the live monitor.</summary>
public sealed class MonitorSettings
{
    public int UpdateIntervalSeconds { get; set; } = 60;
    public string Theme { get; set; } = "Light";
    public bool ShowScreen { get; set; } = true;
    public bool ShowUptime { get; set; } = true;
    public bool ShowCamera { get; set; } = true;
    public bool ShowPrinter { get; set; } = true;
    public bool ShowCardReader { get; set; } = true;
    public bool ShowPrints { get; set; } = true;
    public bool ShowEvents { get; set; } = true;
    /// <summary>
    /// ShowPhotos is the only Show flag that starts out false.
    /// </summary>
    public bool ShowPhotos { get; set; }
    public bool ShowVersion { get; set; } = true;
    public bool ShowRevenue { get; set; } = true;
    public bool RemoteProfiles { get; set; }
    public string RemoteControlPin { get; set; } = "";
    public string RemoteServer { get; set; } = "https://ntfy.sh";
    /// <summary>
    /// The comparison ignores case, so "dark" or "DARK" also counts, while any other text,
    /// including the default "Light", reads as not dark.
    /// </summary>
    public bool IsDark => string.Equals(Theme, "Dark", StringComparison.OrdinalIgnoreCase);
    public MonitorSettings Clone() => new()
    {
        RemoteProfiles = RemoteProfiles,
        UpdateIntervalSeconds = UpdateIntervalSeconds,
        Theme = Theme,
        ShowScreen = ShowScreen,
        ShowUptime = ShowUptime,
        ShowCamera = ShowCamera,
        ShowPrinter = ShowPrinter,
        ShowCardReader = ShowCardReader,
        ShowPrints = ShowPrints,
        ShowEvents = ShowEvents,
        ShowPhotos = ShowPhotos,
        ShowVersion = ShowVersion,
        ShowRevenue = ShowRevenue,
        RemoteControlPin = RemoteControlPin,
        RemoteServer = RemoteServer
    };
}
