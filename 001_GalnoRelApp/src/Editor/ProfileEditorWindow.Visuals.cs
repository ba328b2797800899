using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class ProfileEditorWindow
{
    private void AddElementVisual(Screen screen, ScreenElement element)
    {
        // Elements with a hotspot are drawn as buttons; the rest as layout regions.
        if (element.Hotspot is { } hotspot)
        {
            AddHotspotVisual(hotspot);
            return;
        }

        AddLayoutRegionVisual(screen, element);
    }
}
