/*
 * Draws the pixel ruler for the photo editor. Callers pass the image length, zoom scale and scroll
 * offset through Set, which stores them and asks for a redraw only when a value has really
 * changed. OnRender fills the background and picks a major tick step for the current zoom. It then
 * walks image-pixel values in minor steps, mapping each one to a screen position, and draws ticks
 * from the inner edge with numbers on the major ticks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GalnoRel.App.Editor;

/// <summary>
/// Pixel-unit ruler beside the photo editor. Tick spacing adapts to the zoom so
/// numbers stay legible at every scale; each major step holds five minor steps.
/// </summary>
internal sealed class PixelRuler : FrameworkElement
{
    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Brush Ink = Frozen(Color.FromRgb(0x9A, 0xA0, 0xAA));
    private static readonly Pen Major = new(Frozen(Color.FromRgb(0x8A, 0x90, 0x9C)), 1);
    private static readonly Pen Minor = new(Frozen(Color.FromRgb(0x5B, 0x61, 0x70)), 1);
    private static readonly Brush Ground = Frozen(Color.FromRgb(0x2A, 0x2A, 0x30));

    /// <summary>
    /// The brushes come out of Frozen already frozen, but the Pen objects do not, so they are
    /// frozen here once the static fields are set.
    /// </summary>
    static PixelRuler() { Major.Freeze(); Minor.Freeze(); }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>True for the top edge (ticks grow down); false for the left edge.</summary>
    public bool Horizontal { get; init; } = true;

    private double _length;   // photo extent along the axis, in image pixels
    private double _scale = 1;    // screen px per image px
    private double _offset;   // how far image pixel 0 lies before the ruler's start (the scroll offset)

    public void Set(double lengthPixels, double scale, double offset)
    {
        // Differences below these tolerances skip InvalidateVisual, so repeated calls with the
        // same values during scrolling or layout cost nothing.
        if (Math.Abs(lengthPixels - _length) < 0.01
            && Math.Abs(scale - _scale) < 0.0001
            && Math.Abs(offset - _offset) < 0.01)
        {
            return;
        }
        _length = lengthPixels;
        _scale = scale;
        _offset = offset;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double span = Horizontal ? ActualWidth : ActualHeight;
        double cross = Horizontal ? ActualHeight : ActualWidth;
        dc.DrawRectangle(Ground, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // With nothing to measure, only the background is painted.
        if (span <= 0 || _scale <= 0 || _length <= 0)
        {
            return;
        }

        // Takes the first candidate that spans at least 60 screen px. At scale 0.5: 50→25, 100→50,
        // 200→100, so major is 200 and minor is 40. If no candidate reaches 60, 1000 is kept.
        double major = 100;
        foreach (double candidate in new[] { 50.0, 100, 200, 250, 500, 1000 })
        {
            major = candidate;
            if (candidate * _scale >= 60) { break; }
        }
        double minor = major / 5.0;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Minor is always a whole number (10 to 200), so value steps exactly. The 0.01 slack still
        // admits a tick at exactly _length.
        for (double value = 0; value <= _length + 0.01; value += minor)
        {
            double position = value * _scale - _offset;
            // Position only grows with value, so values before the visible start are skipped and
            // the loop ends past the far edge.
            if (position < -1)
            {
                continue;
            }
            if (position > span + 1)
            {
                break;
            }
            bool isMajor = Math.Abs(value % major) < 0.01;
            double tick = isMajor ? cross * 0.55 : cross * 0.22;
            Pen pen = isMajor ? Major : Minor;
            // Rounding and adding 0.5 centres the 1-px line on a device pixel, so it draws sharp.
            double coordinate = Math.Round(position) + 0.5;
            if (Horizontal)
            {
                // Ticks grow from the edge facing the image: 55% of the ruler's thickness for
                // major, 22% for minor.
                dc.DrawLine(pen, new Point(coordinate, cross), new Point(coordinate, cross - tick));
            }
            else
            {
                dc.DrawLine(pen, new Point(cross, coordinate), new Point(cross - tick, coordinate));
            }
            if (isMajor)
            {
                int number = (int)value;
                var label = new FormattedText(
                    number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, Face, 9, Ink, pixelsPerDip);
                if (Horizontal)
                {
                    dc.DrawText(label, new Point(coordinate + 3, 1));
                }
                else
                {
                    // Rotating −90° about the label's own origin makes vertical-ruler numbers read
                    // bottom to top beside their tick.
                    dc.PushTransform(new RotateTransform(-90, 2, coordinate - 2));
                    dc.DrawText(label, new Point(2, coordinate - 2));
                    dc.Pop();
                }
            }
        }
    }
}
