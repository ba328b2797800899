namespace GalnoRel.Core.Models;

/// <summary>
/// A pose window on a strip overlay, in overlay pixels.
/// </summary>
public sealed record OverlayWindow(int Photo, int X, int Y, int Width, int Height);

/// <summary>
/// A designed strip overlay as shipped with the booth, with its size and
/// optional photo windows and text boxes.
/// </summary>
public sealed record OverlayDesign(
    string Name,
    string Label,
    int WidthPx,
    int HeightPx,
    string SwappedFile,
    DateTime? SwappedUtc,
    IReadOnlyList<OverlayWindow>? Windows = null,
    int Dpi = 0,
    string? Template = null,
    IReadOnlyList<OverlayWindow>? TextBoxes = null);
