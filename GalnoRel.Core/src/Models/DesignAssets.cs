namespace GalnoRel.Core.Models;

/// <summary>
/// Turning one background image into another.
///
/// GalnoRel draws a background in the design's first background color, scaled to
/// the screen, with any image over it. An image that stays up with no button
/// is an asset. Whatever a button can show or hide is an overlay, which names the
/// buttons that show it with the Show action.
/// </summary>
public static class DesignAssets
{
    /// <summary>How the image opens, from what the guest sees the moment the page loads.</summary>
    public static DesignAssetShows ShowsOf(Screen screen, ScreenOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(overlay);
        // Ordinal comparison. With no DefaultOverlayId, every overlay waits for a button.
        return string.Equals(screen.DefaultOverlayId, overlay.Id, StringComparison.Ordinal)
            ? DesignAssetShows.WhenScreenOpens
            : DesignAssetShows.WhenAButtonShowsIt;
    }

    /// <summary>
    /// An image file can be an always-on background; a GIF cannot, because browsers
    /// stop animating a GIF in a background.
    /// </summary>
    public static bool CanBeAlwaysOn(string path) => ScreenMedia.KindOf(path) == ScreenMediaKind.Image;

    /// <summary>How many steps show this overlay, across the whole screen.</summary>
    public static int StepsShowing(Screen screen, string overlayId)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Counts every Show action naming the overlay: button actions, actions on entering the
        // screen, keybinds and form submit. A screen with no form adds none. Two buttons showing
        // it count as 2.
        return screen.Hotspots.SelectMany(h => h.Actions)
            .Concat(screen.OnEnterActions)
            .Concat(screen.Keybinds.SelectMany(k => k.Actions))
            .Concat(screen.Form?.OnSubmitActions ?? [])
            .Count(a => a.Type == ActionType.ShowOverlay && string.Equals(a.Target, overlayId, StringComparison.Ordinal));
    }

    /// <summary>An id for a new asset: "asset" plus a number no other asset or remembered layer uses.</summary>
    public static string NextAssetId(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Starts past the asset count, so three assets asset1 to asset3 give asset4 on the first
        // try. Ids whose layer is still remembered are skipped, so a new asset never inherits an
        // old asset's place.
        for (var n = screen.Assets.Count + 1; ; n++)
        {
            var id = "asset" + n;
            if (screen.Assets.All(a => a.Id != id) && !ScreenLayers.IsRemembered(screen, "asset:" + id))
            {
                return id;
            }
        }
    }

    /// <summary>
    /// A fresh overlay id from a name a person typed, beside any id already in the screen.
    /// </summary>
    public static string NextOverlayId(Screen screen, string wanted)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var seed = FormField.IdFrom(wanted);
        var candidate = seed;
        // Suffixes start at 2: "logo", then "logo_2", then "logo_3".
        var n = 2;
        while (screen.Overlays.Any(o => string.Equals(o.Id, candidate, StringComparison.Ordinal))
               || ScreenLayers.IsRemembered(screen, "overlay:" + candidate))
        {
            candidate = $"{seed}_{n}";
            n++;
        }
        return candidate;
    }

    /// <summary>
    /// Makes an always-on asset into a background the guest can show or hide.
    ///
    /// The asset leaves the screen entirely; <paramref name="shows"/> says whether the
    /// new overlay opens with the screen or waits for a button's Show action. The
    /// asset's layer stands in for the overlays slot, so the stack keeps the picture
    /// where it was.
    /// </summary>
    public static ScreenOverlay ToOverlay(Screen screen, ScreenAsset asset, DesignAssetShows shows)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(asset);
        // The enum's default value names neither choice, so it is rejected.
        if (shows == default)
        {
            throw new ArgumentException(
                "An asset overlay shows when the screen opens or when a button shows it.", nameof(shows));
        }

        var overlay = new ScreenOverlay
        {
            Id = NextOverlayId(screen, asset.Name),
            Name = asset.Name,
            Path = asset.Path,
            Region = asset.Region.IsFullScreen ? null : asset.Region,
            Hidden = asset.Hidden,
        };
        // The position is read before the asset's layer is forgotten, so the overlays slot can
        // take it.
        var at = screen.LayerOrder.IndexOf("asset:" + asset.Id);
        screen.Assets.Remove(asset);
        ScreenLayers.Forget(screen, "asset:" + asset.Id);
        screen.Overlays.Add(overlay);
        // All overlays share one "overlay" slot. If it already exists, the asset's old position is
        // not kept. Min guards against the order having shrunk.
        if (at >= 0 && !screen.LayerOrder.Contains("overlay"))
        {
            screen.LayerOrder.Insert(Math.Min(at, screen.LayerOrder.Count), "overlay");
        }
        if (shows == DesignAssetShows.WhenScreenOpens)
        {
            screen.DefaultOverlayId = overlay.Id;
        }
        return overlay;
    }

    /// <summary>
    /// Makes a shapeless overlay into an always-on asset - possible when only the
    /// screen's default shows it and no button's Show action names it. Returns null
    /// when a button shows it, because showing and hiding changes what the guest sees.
    /// </summary>
    public static ScreenAsset ToAsset(Screen screen, ScreenOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(overlay);
        // GIFs are refused, and so is any overlay that some action shows, including an action run
        // on entering the screen.
        if (!CanBeAlwaysOn(overlay.Path) || StepsShowing(screen, overlay.Id) > 0)
        {
            return null;
        }

        var at = overlay.Region ?? LayoutRegion.Full();
        var asset = new ScreenAsset
        {
            Id = NextAssetId(screen),
            Path = overlay.Path,
            X = at.X,
            Y = at.Y,
            Width = at.Width,
            Height = at.Height,
            Hidden = overlay.Hidden,
        };
        // The slot's position is read before RemoveOverlay may forget it.
        var overlaySlot = screen.LayerOrder.IndexOf("overlay");
        RemoveOverlay(screen, overlay);
        screen.Assets.Add(asset);
        // An empty layer order is left empty.
        if (screen.LayerOrder.Count > 0)
        {
            var lastButton = screen.LayerOrder.FindLastIndex(k => k.StartsWith("button:", StringComparison.Ordinal));
            // If this was the last overlay, the asset takes the vacated overlays slot. Otherwise
            // it goes in at the last button's position, or at the end when there is no button.
            var above = overlaySlot >= 0 && screen.Overlays.Count == 0
                ? overlaySlot
                : lastButton;
            screen.LayerOrder.Insert(above < 0 ? screen.LayerOrder.Count : Math.Min(above, screen.LayerOrder.Count), "asset:" + asset.Id);
        }
        return asset;
    }

    /// <summary>
    /// Removes an overlay and everything that refers to it: its layer, and the
    /// DefaultOverlayId that would otherwise point at nothing.
    /// </summary>
    public static void RemoveOverlay(Screen screen, ScreenOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(overlay);
        screen.Overlays.Remove(overlay);
        ScreenLayers.Forget(screen, "overlay:" + overlay.Id);
        // The shared slot is dropped only when the last overlay goes.
        if (screen.Overlays.Count == 0)
        {
            ScreenLayers.Forget(screen, "overlay");
        }
        // Without this, the screen would open with an overlay that no longer exists.
        if (string.Equals(screen.DefaultOverlayId, overlay.Id, StringComparison.Ordinal))
        {
            screen.DefaultOverlayId = null;
        }
    }

}
