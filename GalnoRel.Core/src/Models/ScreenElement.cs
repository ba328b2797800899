/*
 * Immutable record describing one screen element, compared by value, with optional attached parts.
 */
namespace GalnoRel.Core.Models;
/// <summary>
/// Unless given, elements are visible, attached parts are null, and ShowWhen defaults to Always.
/// </summary>
public sealed record ScreenElement(ScreenElementKind Kind, string Name, string Detail, LayoutRegion Region, bool Hidden = false, Hotspot Hotspot = null, ScreenAsset Asset = null, ScreenText Text = null, ScreenOverlay Overlay = null, PhotoPane PhotoPane = null, ShowWhen ShowWhen = GalnoRel.Core.Models.ShowWhen.Always);
