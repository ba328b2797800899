using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Kiosk;

/// <summary>
/// Shows a booth window at the size the booth's panel really is (its diagonal and resolution),
/// centred in black on a bigger monitor, so a design can be judged as a guest will see it.
/// Off, or with no panel size set, the window's content fills it.
/// </summary>
public static class PanelSizeView
{
    public static void Apply(Window window, Grid root, DisplaySettings display, bool atPanelSize)
    {
        if (!atPanelSize || display.PanelWidthInches <= 0 || display.PanelHeightInches <= 0)
        {
            root.Width = double.NaN;
            root.Height = double.NaN;
            return;
        }
        // WPF's unit is 1/96 inch, whatever the monitor; never larger than the window itself.
        root.Width = Math.Min(display.PanelWidthInches * 96, window.Width);
        root.Height = Math.Min(display.PanelHeightInches * 96, window.Height);
        root.HorizontalAlignment = HorizontalAlignment.Center;
        root.VerticalAlignment = VerticalAlignment.Center;
        window.Background = Brushes.Black;
    }
}
