namespace GalnoRel.Core.Ios;

using GalnoRel.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What we know about an iOS device: the pixel size of its screen, how big that
/// screen is in inches, and where its unsafe edges lie.
/// </summary>
/// <remarks>
/// A profile names the device it is for, and the device fills in the numbers, so
/// nobody has to type in a width, height and diagonal by hand.
/// </remarks>
public static class IosDevices
{
    /// <summary>
    /// Portrait pixels.
    /// </summary>
    public static readonly IReadOnlyList<IosDevice> All = new IosDevice[]
    {
        new("ipad-pro-13", "iPad Pro 13″", 2064, 2752, 13.0, false, 2, 0, 20, 18),
        new("ipad-air-13", "iPad Air 13″", 2048, 2732, 13.0, false, 2, 0, 20, 18),
        new("ipad-pro-11", "iPad Pro 11″", 1668, 2420, 11.0, false, 2, 0, 20, 18),
        new("ipad-air-11", "iPad Air 11″ / iPad", 1640, 2360, 11.0, false, 2, 0, 20, 18),
        new("ipad-mini", "iPad mini", 1488, 2266, 8.3, false, 2, 0, 20, 21),

        new("iphone-17-pro-max", "iPhone 17 Pro Max / 16 Pro Max", 1320, 2868, 6.9, true, 3, 62, 34, 55),
        new("iphone-air", "iPhone Air", 1260, 2736, 6.5, true, 3, 62, 34, 55),
        new("iphone-17", "iPhone 17 / 17 Pro / 16 Pro", 1206, 2622, 6.3, true, 3, 62, 34, 55),
        new("iphone-16", "iPhone 16 / 15", 1179, 2556, 6.1, true, 3, 59, 34, 55),
    };

    public static IosDevice Default => All[0];

    /// <summary>
    /// Case-insensitive, and null when no device has the id.
    /// </summary>
    public static IosDevice? Find(string id) => All.FirstOrDefault(
        d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The device a profile is for, or <see cref="Default"/> when its identifier is
    /// not one in the list.
    /// </summary>
    public static IosDevice For(DisplaySettings display) => Find(display.Device) ?? Default;

    /// <summary>
    /// Fills the display's pixel size, diagonal, surround and device from a
    /// device choice, with a portrait window taking its width and height the
    /// other way round.
    /// </summary>
    public static void Apply(DisplaySettings display, IosDevice device, bool portrait)
    {
        // The id is stored so that For finds this device again.
        display.Device = device.Id;
        (display.ResolutionWidth, display.ResolutionHeight) = device.Pixels(portrait);
        display.DiagonalInches = device.DiagonalInches;

        // The glass is the screen: there is no surround around it.
        display.SurroundInches = 0;
    }

    /// <summary>Whether <paramref name="display"/> is exactly this device's screen.</summary>
    public static bool Matches(DisplaySettings display, IosDevice device)
    {
        // Either orientation matches, since the window may be portrait or landscape.
        var (width, height) = device.Pixels(portrait: true);
        if (width == display.ResolutionWidth && height == display.ResolutionHeight) return true;

        (width, height) = device.Pixels(portrait: false);
        return width == display.ResolutionWidth && height == display.ResolutionHeight;
    }

    /// <summary>
    /// The device's unsafe edges as fractions of its window (left, top, right,
    /// bottom), measured in the window's own orientation.
    /// </summary>
    public static (double Left, double Top, double Right, double Bottom) EdgeFractions(
        DisplaySettings display)
    {
        // An unknown device id falls back to the first device's edges.
        var device = For(display);
        // A square window counts as portrait.
        var portrait = display.ResolutionHeight >= display.ResolutionWidth;
        var (width, height) = device.Pixels(portrait);
        var edges = device.Edges(portrait);
        return ((double)edges.Left / width, (double)edges.Top / height,
                (double)edges.Right / width, (double)edges.Bottom / height);
    }

    /// <summary>
    /// Whether a rectangle given as fractions of the window, with its top-left corner
    /// at (<paramref name="x" />, <paramref name="y" />), reaches into the device's
    /// unsafe edges or has a corner in one of its rounded-off corners. A rectangle
    /// covering the whole window is never counted as unsafe.
    /// </summary>
    public static bool InUnsafeEdge(DisplaySettings display, double x, double y,
        double width, double height)
    {
        // A layer at 0.999 or more in both directions covers the whole window and passes even
        // though it overlaps every edge. The tolerance absorbs fractions rounded just below 1.
        if (width >= 0.999 && height >= 0.999) return false;

        var (invalidLeft, invalidTop, invalidRight, invalidBottom) = EdgeFractions(display);
        if (x < invalidLeft || y < invalidTop
            || x + width > 1 - invalidRight || y + height > 1 - invalidBottom) return true;

        var device = For(display);
        var portrait = display.ResolutionHeight >= display.ResolutionWidth;
        var (screenWidth, screenHeight) = device.Pixels(portrait);
        var corner = device.Edges(portrait).Corner;

        // Each corner of the rectangle is tested against a quarter circle of radius corner pixels,
        // inset from the screen corner. With corner 55, a point 10 px in from both edges is 45 px
        // past the inset on each axis. 45² + 45² = 4050 > 3025, so it is unsafe. At 20 px in, 35²
        // + 35² = 2450, which is inside.
        foreach (var (px, py) in new[] { (x, y), (x + width, y), (x, y + height),
                                         (x + width, y + height) })
        {
            // Fractions become pixels because the corner radius is in pixels of the window's
            // orientation.
            var cornerX = px * screenWidth;
            var cornerY = py * screenHeight;
            var outside = Math.Max(cornerX < corner ? corner - cornerX
                : cornerX > screenWidth - corner ? cornerX - (screenWidth - corner) : 0, 0.0);
            var below = Math.Max(cornerY < corner ? corner - cornerY
                : cornerY > screenHeight - corner ? cornerY - (screenHeight - corner) : 0, 0.0);
            if (outside > 0 && below > 0
                && outside * outside + below * below > (double)corner * corner) return true;
        }
        return false;
    }
}
