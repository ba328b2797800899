namespace GalnoRel.Core.Models;

/// <summary>
/// A keyboard key, or a cabinet button wired as one, and what it does: taps a hotspot of the
/// screen showing, or runs its own steps. Kept on a screen for that screen only, or on the profile
/// for every screen.
/// </summary>
public sealed class Keybind
{
    /// <summary>The key as it is named on screen, modifiers first, e.g. "F5" or "Ctrl+Shift+P".</summary>
    public string? Key { get; set; }

    /// <summary>The hotspot the key taps. Null to run <see cref="Actions"/> instead.</summary>
    public string? HotspotId { get; set; }

    public List<BoothAction> Actions { get; set; } = [];

    /// <summary>Whether two key names name the same key: ignoring case and surrounding spaces. A blank
    /// name never matches anything.</summary>
    public static bool Matches(string? key, string? other)
        => !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(other)
           && string.Equals(key.Trim(), other.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The binding a key press runs on <paramref name="screen"/>: the screen's own key first, then
    /// the profile's key for every screen. The every-screen keys rest while <paramref name="busy"/>
    /// (a card being asked for, the screen's own steps running) and on the screens the booth shows
    /// by itself.
    /// </summary>
    public static Keybind? Find(Profile profile, Screen screen, string key, bool busy)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(screen);
        var own = screen.Keybinds.FirstOrDefault(k => Matches(k.Key, key));
        if (own is not null) return own;
        if (busy || screen.PreConfigured || screen.IsInterruption) return null;
        return profile.Keybinds.FirstOrDefault(k => Matches(k.Key, key));
    }
}
