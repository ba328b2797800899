using System.Windows;
using GalnoRel.Core;

namespace GalnoRel.App;

/// <summary>
/// Opens a window where it was last closed on this PC, as long as that place is still on a
/// screen; otherwise it opens where Windows puts it.
/// </summary>
public static class WindowPlacement
{
    public static void Track(Window window, string key)
    {
        if (WindowLayoutSettings.Load().Placements.TryGetValue(key, out var saved) && saved.Length == 5 &&
            OnScreen(new Rect(saved[0], saved[1], saved[2], saved[3])))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved[0];
            window.Top = saved[1];
            window.Width = saved[2];
            window.Height = saved[3];
            if (saved[4] == 1) window.WindowState = WindowState.Maximized;
        }

        window.Closing += (_, _) =>
        {
            // RestoreBounds keeps the normal place of a maximized window.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty || bounds.Width <= 0) return;
            var settings = WindowLayoutSettings.Load();
            settings.Placements[key] =
                [bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized ? 1 : 0];
            settings.Save();
        };
    }

    /// <summary>Whether at least a grip's worth of the window's top lies on the desktop.</summary>
    private static bool OnScreen(Rect place)
    {
        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var grip = new Rect(place.Left, place.Top, place.Width, 40);
        grip.Intersect(desktop);
        return place.Width > 100 && place.Height > 100 && !grip.IsEmpty && grip.Width >= 100;
    }
}
