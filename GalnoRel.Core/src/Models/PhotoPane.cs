using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>A picture area on a screen - where a captured photo, or a photo strip,
/// goes once the guest has taken their pictures.</summary>
public sealed class PhotoPane
{
    /// <summary>Whether this photo pane shows the last photo taken - picked as
    /// "last", or left unset.</summary>
    public bool FollowsTheLatestShot => !IsStrip
        && (string.Equals((Photo ?? "").Trim(), PhotoSelection.Last, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(Photo));

    /// <summary>Which design a strip pane shows. Null for a photo pane, which shows a
    /// picture rather than a strip.</summary>
    public string StripDesign { get; set; }

    /// <summary>Whether this pane is for a photo strip rather than pictures.</summary>
    [JsonIgnore]
    public bool IsStrip => StripDesign is not null;

    /// <summary>What the editor calls the pane.</summary>
    public string Describe() => IsStrip
        ? "Photo strip: " + SessionMedia.DescribeStripDesign(StripDesign)
        : PhotoSelection.Describe(Photo);

    /// <summary>A copy for the edit buffer, so neither holds the other's regions.</summary>
    public PhotoPane Clone() => new()
    {
        Id = Id,
        Region = Region.Clone(),
        Photo = Photo,
        StripDesign = StripDesign,
    };

    /// <summary>
    /// Left empty here. NextId gives new panes names like "photo1".
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Clone calls Region.Clone, so a pane whose Region was set to null throws when cloned.
    /// </summary>
    public LayoutRegion Region { get; set; } = new();

    /// <summary>Which picture to show - <see cref="PhotoSelection"/> words a pane
    /// reads and the picker writes.</summary>
    public string Photo { get; set; } = PhotoSelection.Last;

    /// <summary>A name for a new pane ("photo1") that no pane on the screen, and no
    /// layer it remembers, already uses.</summary>
    public static string NextId(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Tries photo1 through photo999 in order. A name is skipped if a pane uses it or the
        // screen remembers the layer "photo:" plus that name. After that, the random 8-character
        // suffix is not checked against existing names.
        for (var n = 1; n < 1000; n++)
        {
            var candidate = "photo" + n;
            // The comparison is ordinal, so a pane named "Photo1" does not block "photo1".
            if (screen.PhotoPanes.Any(p => string.Equals(p.Id, candidate, StringComparison.Ordinal))
                || ScreenLayers.IsRemembered(screen, "photo:" + candidate))
                continue;
            return candidate;
        }
        // Every number is taken: fall back to a random suffix.
        return "photo" + Guid.NewGuid().ToString("N")[..8];
    }
}
