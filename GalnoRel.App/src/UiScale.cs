using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.Core;

namespace GalnoRel.App;

/// <summary>
/// The interface's text size on this PC, shared by every window that tracks it and kept
/// between runs. Ctrl+0 in a tracked window sets it back to 100%.
/// </summary>
public static class UiScale
{
    /// <summary>The sizes the + and − buttons step through.</summary>
    public static readonly IReadOnlyList<double> ZoomSteps = [0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0];

    private static double? _zoom;

    public static event EventHandler? ZoomChanged;

    public static double Zoom
    {
        get => _zoom ??= Math.Clamp(WindowLayoutSettings.Load().Zoom, ZoomSteps[0], ZoomSteps[^1]);
        set
        {
            value = Math.Clamp(value, ZoomSteps[0], ZoomSteps[^1]);
            if (Math.Abs(value - Zoom) < 0.0001) return;
            _zoom = value;
            var settings = WindowLayoutSettings.Load();
            settings.Zoom = value;
            settings.Save();
            ZoomChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>The next step up (<paramref name="direction"/> +1) or down (−1) from <paramref name="zoom"/>.</summary>
    public static double StepFrom(double zoom, int direction) =>
        direction > 0
            ? ZoomSteps.FirstOrDefault(step => step > zoom + 0.001, ZoomSteps[^1])
            : ZoomSteps.LastOrDefault(step => step < zoom - 0.001, ZoomSteps[0]);

    /// <summary>
    /// Keeps <paramref name="root"/> at the text size. With <paramref name="controlHeightFollows"/>
    /// the whole window grows with it; with only <paramref name="controlFontFollows"/> the text
    /// grows and the controls keep their size; with neither the window keeps its own size.
    /// </summary>
    public static void Track(Window window, FrameworkElement root, bool controlFontFollows, bool controlHeightFollows)
    {
        var baseFont = TextElement.GetFontSize(root);
        void Apply()
        {
            if (controlHeightFollows)
                root.LayoutTransform = new ScaleTransform(Zoom, Zoom);
            else if (controlFontFollows)
                TextElement.SetFontSize(root, baseFont * Zoom);
        }
        EventHandler changed = (_, _) => Apply();
        ZoomChanged += changed;
        window.Closed += (_, _) => ZoomChanged -= changed;
        window.PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.D0 or Key.NumPad0)
            {
                Zoom = 1.0;
                e.Handled = true;
            }
        };
        Apply();
    }
}
