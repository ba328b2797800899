using System.IO;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>An artwork image placed on the strip, over the background and under the photos.</summary>
public sealed class StripAsset
{
    /// <summary>Set when saved: just the file name, resolved with the project's assets folder.</summary>
    public string Path { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// These are fractions of the strip's width and height, as CoversStrip compares them. A new
    /// asset starts at zero offset, half the width and a tenth of the height.
    /// </summary>
    public double Width { get; set; } = 0.5d;
    public double Height { get; set; } = 0.1d;
    /// <summary>Above the photos, painted after them, so a border can frame a demo. Absent on
    /// strips saved before it existed, which read as above.</summary>
    public bool AbovePhotos { get; set; } = true;
    /// <summary>Degrees clockwise, around its own centre.</summary>
    public double Rotation { get; set; }

    /// <summary>The name as the editors show it - the file's, without the folder.</summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>
    /// Copies every property. Any new property must be listed here too, or StripLayout.Clone and
    /// ApplyDesign drop it.
    /// </summary>
    public StripAsset Clone() => new()
    {
        Path = Path, X = X, Y = Y, Width = Width, Height = Height, AbovePhotos = AbovePhotos,
        Rotation = Rotation,
    };
}

/// <summary>One photo slot on the strip; coordinates are percentages (0-1 of strip width/height).</summary>
public sealed class StripSlot
{
    /// <summary>1-based, must be consecutive across the layout.</summary>
    public int PhotoIndex { get; set; } = 1;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }

    public StripSlot Clone() => new()
    {
        PhotoIndex = PhotoIndex, X = X, Y = Y, Width = Width, Height = Height,
        Rotation = Rotation,
    };
}

/// <summary>A branded photo-strip layout in physical inches for printing.</summary>
public sealed class StripLayout
{
    /// <summary>Off: the strip prints as the photo on its own.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults give a 2 by 6 inch strip at 300 dpi, two to a sheet: a 4 by 6 inch sheet of 1200 by
    /// 1800 pixels.
    /// </summary>
    public double StripWidthInches { get; set; } = 2.0d;
    public double StripHeightInches { get; set; } = 6.0d;
    public int Dpi { get; set; } = 300;
    public int StripsPerSheet { get; set; } = 2;
    public string BackgroundColor { get; set; } = "#FFFFFF";
    /// <summary>Background image path (resolved at run time).</summary>
    public string? BackgroundImage { get; set; }
    /// <summary>Foreground image path, painted last over everything including the photos.</summary>
    public string? ForegroundImage { get; set; }
    /// <summary>The AI filter this strip expects, when it was made with one. Null is no AI.</summary>
    public string? AiFilterId { get; set; }
    /// <summary>The printer this design prints on: printer name plus which of its paper trays.</summary>
    public string? PrinterId { get; set; }
    public List<StripSlot> Slots { get; set; } = [];
    public List<StripAsset> Assets { get; set; } = [];
    public List<StripText> Texts { get; set; } = [];

    private AutoLayoutSettings _autoLayout = new();

    public AutoLayoutSettings AutoLayout
    {
        get => _autoLayout;
        // Null, as from JSON, becomes default settings, so AutoLayout is never null for readers.
        set => _autoLayout = value ?? new AutoLayoutSettings();
    }

    /// <summary>
    /// Left out of the JSON while null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StripOverlaySwap? OverlaySwap { get; set; }

    /// <summary>Whether a strip text carries <c>{</c> substitutions, which often change the text
    /// from one session to the next.</summary>
    public static bool ChangesPerSession(StripText text) =>
        text.Text?.Contains('{') == true;

    /// <summary>Whether an asset reaches all the way across the strip.</summary>
    public static bool CoversStrip(StripAsset asset) =>
        asset.X <= 0.02 && asset.Y <= 0.02 && asset.Width >= 0.96 && asset.Height >= 0.96;

    /// <summary>What prints from this layout: with an overlay swap set, its image becomes the
    /// foreground and any full-strip asset above the photos is dropped.</summary>
    public StripLayout AsDrawn()
    {
        var swap = OverlaySwap;
        // Without a swap image the layout itself comes back, not a copy, so a caller must not edit
        // the result.
        if (swap?.Path is not { Length: > 0 }) return this;
        // Edits go on a copy so the saved design keeps its assets and foreground.
        var layout = Clone();
        layout.ForegroundImage = swap.Path;
        // Only a full-strip asset above the photos is the frame the swap replaces. Art below the
        // photos or smaller than the strip stays.
        layout.Assets.RemoveAll(a => a.AbovePhotos && CoversStrip(a));
        return layout;
    }

    /// <summary>The full width the strips are laid out within.</summary>
    public double SheetWidthInches => StripWidthInches * Math.Max(1, StripsPerSheet);

    public double SheetHeightInches => StripHeightInches;

    /// <summary>
    /// Math.Round goes to even on .5: 2.5 inches at 301 dpi is 752.5, which gives 752.
    /// StripsPerSheet below 1 counts as 1 here.
    /// </summary>
    public int SheetPixelWidth => (int)Math.Round(SheetWidthInches * Dpi);

    /// <summary>
    /// Strips sit side by side, so the sheet is one strip tall.
    /// </summary>
    public int SheetPixelHeight => StripPixelHeight;

    public int StripPixelWidth => (int)Math.Round(StripWidthInches * Dpi);

    public int StripPixelHeight => (int)Math.Round(StripHeightInches * Dpi);

    /// <summary>Highest photo slot index the layout expects.</summary>
    public int RequiredPhotoCount => Slots.Count == 0 ? 0 : Slots.Max(s => s.PhotoIndex);

    /// <summary>Builds photo slots using the same gutter rules as capture layout generation.</summary>
    public static List<StripSlot> BuildEvenSlots(int photoCount) =>
        StripLayoutOps.BuildSlots(photoCount, new AutoLayoutSettings());

    /// <summary>Replaces generated photo slot rectangles from the current auto-layout settings.</summary>
    public void RegenerateSlots(int photoCount) =>
        Slots = StripLayoutOps.BuildSlots(photoCount, AutoLayout);

    /// <summary>The classic 2x6 photo strip; <paramref name="photoCount"/> slots laid to the gutters.</summary>
    public static StripLayout PhotoStrip2x6(int photoCount) =>
        StripPresets.ClassicStrip.Build(photoCount);

    /// <summary>A full-bleed single 4x6 print: one slot filling the sheet.</summary>
    public static StripLayout FullPhoto4x6() => StripPresets.FullPhoto4x6.Build(1);

    /// <summary>A 4x6 collage with <paramref name="photoCount"/> slots.</summary>
    public static StripLayout Collage4x6(int photoCount) =>
        StripPresets.Collage4x6.Build(photoCount);

    /// <summary>Replaces this design with a preset's shape and slots, but keeps the rest of the
    /// design - printer, AI filter, branding and overlay.</summary>
    public void ApplyPreset(StripLayout preset)
    {
        // Only size, strips per sheet, auto-layout and slots come over. Dpi, Enabled, background,
        // foreground, assets, texts, printer, AI filter and overlay stay as they are. The slots
        // and settings are cloned, so the preset is not shared.
        StripWidthInches = preset.StripWidthInches;
        StripHeightInches = preset.StripHeightInches;
        StripsPerSheet = preset.StripsPerSheet;
        AutoLayout = preset.AutoLayout.Clone();
        Slots = preset.Slots.Select(s => s.Clone()).ToList();
    }

    public StripLayout Clone() =>
        new()
        {
            AiFilterId = AiFilterId,
            PrinterId = PrinterId,
            Enabled = Enabled,
            StripWidthInches = StripWidthInches,
            StripHeightInches = StripHeightInches,
            Dpi = Dpi,
            StripsPerSheet = StripsPerSheet,
            BackgroundColor = BackgroundColor,
            BackgroundImage = BackgroundImage,
            ForegroundImage = ForegroundImage,
            Slots = [.. Slots.Select(slot => slot.Clone())],
            Assets = [.. Assets.Select(asset => asset.Clone())],
            Texts = [.. Texts.Select(text => text.Clone())],
            AutoLayout = AutoLayout.Clone(),
            OverlaySwap = OverlaySwap?.Clone(),
        };

    public void ApplyDesign(StripLayout design)
    {
        // Clone first so this layout never shares slot, asset or text lists or the auto-layout
        // with design, even when design is this layout.
        var copy = design.Clone();
        Enabled = copy.Enabled;
        StripWidthInches = copy.StripWidthInches;
        StripHeightInches = copy.StripHeightInches;
        Dpi = copy.Dpi;
        StripsPerSheet = copy.StripsPerSheet;
        BackgroundColor = copy.BackgroundColor;
        BackgroundImage = copy.BackgroundImage;
        ForegroundImage = copy.ForegroundImage;
        Slots = copy.Slots;
        Assets = copy.Assets;
        Texts = copy.Texts;
        AutoLayout = copy.AutoLayout;
        AiFilterId = copy.AiFilterId;
        PrinterId = copy.PrinterId;
        OverlaySwap = copy.OverlaySwap;
    }
}
