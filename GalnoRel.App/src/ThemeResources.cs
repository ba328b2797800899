using System.Windows;
using System.Windows.Media;

namespace GalnoRel.App;

/// <summary>
/// Looks a theme key up from an element, so a window's own resources can override the
/// application's. A missing key throws, as a mistyped key should.
/// </summary>
public static class ThemeResources
{
    /// <summary>The resource under <paramref name="key"/>: a brush, a style or a font family.</summary>
    public static dynamic Res(FrameworkElement element, string key) => element.FindResource(key);

    /// <summary>The brush under <paramref name="key"/>, for a foreground.</summary>
    public static Brush Ink(FrameworkElement element, string key) => (Brush)element.FindResource(key);
}
