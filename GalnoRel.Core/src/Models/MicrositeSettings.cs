namespace GalnoRel.Core.Models;

/// <summary>
/// The page a guest opens from their link, when the booth serves its own rather than the built-in
/// gallery: its theme, its blocks, and which pictures it shows.
/// </summary>
public sealed class MicrositeSettings
{
    /// <summary>Whether the page built here is served. Off: the built-in gallery.</summary>
    public bool UseCustom { get; set; }

    /// <summary>The name in the guest's browser tab.</summary>
    public string Title { get; set; } = "Your photos";

    public string BackgroundColor { get; set; } = "#0F172A";
    public string CardColor { get; set; } = "#1E293B";
    public string TextColor { get; set; } = "#FFFFFF";

    /// <summary>Buttons and links.</summary>
    public string AccentColor { get; set; } = "#2563EB";

    /// <summary>A public image link shown at the top. Empty for none.</summary>
    public string LogoUrl { get; set; } = "";

    /// <summary>A public image link shown behind the page. Empty for the plain colour.</summary>
    public string BackgroundImageUrl { get; set; } = "";

    /// <summary>The page, top to bottom. Without a photos block the photos come last.</summary>
    public List<MicrositeBlock> Blocks { get; set; } = [];

    public bool ShowStrip { get; set; } = true;
    public bool ShowPhotos { get; set; } = true;
    public bool ShowAnimation { get; set; } = true;
    public bool AllowDownload { get; set; } = true;
    public bool AllowShare { get; set; } = true;

    /// <summary>A copy whose blocks are copies too.</summary>
    public MicrositeSettings Clone() => new()
    {
        UseCustom = UseCustom,
        Title = Title,
        BackgroundColor = BackgroundColor,
        CardColor = CardColor,
        TextColor = TextColor,
        AccentColor = AccentColor,
        LogoUrl = LogoUrl,
        BackgroundImageUrl = BackgroundImageUrl,
        Blocks = Blocks.Select(b => b.Clone()).ToList(),
        ShowStrip = ShowStrip,
        ShowPhotos = ShowPhotos,
        ShowAnimation = ShowAnimation,
        AllowDownload = AllowDownload,
        AllowShare = AllowShare,
    };
}
