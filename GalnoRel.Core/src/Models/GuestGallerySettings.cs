using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// The booth's own "Photo gallery" screen, where guests browse the strips taken so far: whether it
/// is on, what it shows, how it looks, and what a guest can do with a photo.
/// </summary>
public sealed class GuestGallerySettings
{
    public bool Enabled { get; set; }

    /// <summary>The screen's name, shown in Studio and at the top of the gallery. Blank for "Photo gallery".</summary>
    public string Title { get; set; } = "Photo gallery";

    /// <summary>What the gallery is called as a screen.</summary>
    [JsonIgnore]
    public string ScreenName => string.IsNullOrWhiteSpace(Title) ? "Photo gallery" : Title.Trim();

    /// <summary>Shown while there are no photos yet.</summary>
    public string EmptyMessage { get; set; } = "No photos yet. Yours will be here soon.";

    /// <summary>Whether only the event that is running is shown.</summary>
    public bool CurrentEventOnly { get; set; } = true;

    /// <summary>The most sessions shown, newest first.</summary>
    public int MaxSessions { get; set; } = 60;

    /// <summary>How tall one strip is in the grid, in pixels.</summary>
    public int TileHeight { get; set; } = 240;

    /// <summary>Image path relative to the profile folder. Empty for the plain colour.</summary>
    public string BackgroundImage { get; set; } = "";

    /// <summary>Painted over the image; part-transparent lets the image show.</summary>
    public string Background { get; set; } = "#E6101828";

    public string TextColor { get; set; } = "#FFFFFF";

    /// <summary>The screen the close button goes to. Blank or unknown returns to the start.</summary>
    public string? CloseScreenId { get; set; }

    /// <summary>The words on the close button. Blank shows "Done".</summary>
    public string CloseText { get; set; } = "Done";

    public bool AllowText { get; set; } = true;
    public bool AllowEmail { get; set; } = true;
    public bool AllowQr { get; set; } = true;
    public bool AllowReprint { get; set; }
    public bool AllowDelete { get; set; }

    /// <summary>Whether deleting asks for the attendant password first, when one is active.</summary>
    public bool RequirePinToDelete { get; set; } = true;

    /// <summary>Whether any button is switched on under an opened photo.</summary>
    [JsonIgnore]
    public bool AnyPhotoAction => AllowText || AllowEmail || AllowQr || AllowReprint || AllowDelete;
}
