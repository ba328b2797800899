using System.IO;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// A still image with an explicit rectangle and opacity, drawn over a design screen.
/// </summary>
public sealed class ScreenOverlay
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public LayoutRegion? Region { get; set; }
    public double Opacity { get; set; } = 1.0;

    /// <summary>Authored but not currently drawn.</summary>
    public bool Hidden { get; set; }

    /// <summary>
    /// Derived from Path, so not stored.
    /// </summary>
    [JsonIgnore] public ScreenMediaKind Kind => ScreenMedia.KindOf(Path);
    /// <summary>
    /// Whitespace-only counts as unset: Name, then file name without extension, then Id.
    /// </summary>
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? (string.IsNullOrWhiteSpace(Path) ? Id : System.IO.Path.GetFileNameWithoutExtension(Path))
        : Name;

    /// <summary>
    /// Region goes through its own Clone rather than being shared.
    /// </summary>
    public ScreenOverlay Clone() => new()
    {
        Id = Id,
        Name = Name,
        Path = Path,
        Region = Region?.Clone(),
        Opacity = Opacity,
        Hidden = Hidden,
    };
}
