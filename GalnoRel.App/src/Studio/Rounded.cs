/*
 * Clips a FrameworkElement to a rounded rectangle driven by an attached CornerRadius property.
 * Setting the property, in XAML, through SetRadius or through either Clip overload, runs
 * OnRadiusChanged. That hooks SizeChanged and fits the clip at once. Refit then rebuilds Clip from
 * the current ActualWidth and ActualHeight on every size change.
 */
using System.Windows;
using System.Windows.Media;

namespace GalnoRel.App.Studio;

/// <summary>
/// Rounds the corners of an element's content.
///
/// The clip is set from the attached radius and re-fitted whenever the element changes size so it stays exact.
/// </summary>
public static class Rounded
{
    /// <summary>
    /// The default radius is zero, so the change callback runs only once a value other than the
    /// current one is set.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached("Radius", typeof(CornerRadius), typeof(Rounded),
            new PropertyMetadata(new CornerRadius(0), OnRadiusChanged));

    public static void SetRadius(FrameworkElement element, CornerRadius value) => element.SetValue(RadiusProperty, value);
    public static CornerRadius GetRadius(FrameworkElement element) => (CornerRadius)element.GetValue(RadiusProperty);

    /// <summary>Sets the radius and hands the element back, so the call fits in one line.</summary>
    public static T Clip<T>(T element, double radius) where T : FrameworkElement
    {
        SetRadius(element, new CornerRadius(radius));
        return element;
    }

    public static T Clip<T>(T element, CornerRadius radius) where T : FrameworkElement
    {
        SetRadius(element, radius);
        return element;
    }

    private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // Removing before adding keeps one handler per element when the radius is changed more
        // than once.
        element.SizeChanged -= Refit;
        element.SizeChanged += Refit;
        // Refit ignores its event args, so null is passed for this direct call.
        Refit(element, null!);
    }

    private static void Refit(object sender, SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        var width = element.ActualWidth;
        var height = element.ActualHeight;
        // Before layout the size is zero, so no clip is set here; it is fitted on the first
        // SizeChanged.
        if (width <= 0 || height <= 0) return;

        var radius = GetRadius(element);
        if (radius.TopLeft == radius.TopRight && radius.TopLeft == radius.BottomLeft && radius.TopLeft == radius.BottomRight)
        {
            // The common case gets the plain rounded rectangle.
            element.Clip = new RectangleGeometry(new Rect(0, 0, width, height), radius.TopLeft, radius.TopLeft);
            return;
        }

        // A different radius per corner is clipped by an exact outline.
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Each corner is capped at half the shorter side so the arcs cannot overlap: a 100 by
            // 40 element with a top-left radius of 30 gets 20.
            var tl = Math.Min(radius.TopLeft, Math.Min(width, height) / 2);
            var tr = Math.Min(radius.TopRight, Math.Min(width, height) / 2);
            var br = Math.Min(radius.BottomRight, Math.Min(width, height) / 2);
            var bl = Math.Min(radius.BottomLeft, Math.Min(width, height) / 2);

            // The outline runs clockwise from the end of the top-left arc, with each straight edge
            // followed by the next corner's arc, and closes back at the start.
            context.BeginFigure(new Point(tl, 0), isFilled: true, isClosed: true);
            context.LineTo(new Point(width - tr, 0), false, false);
            if (tr > 0) context.ArcTo(new Point(width, tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(width, height - br), false, false);
            if (br > 0) context.ArcTo(new Point(width - br, height), new Size(br, br), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(bl, height), false, false);
            if (bl > 0) context.ArcTo(new Point(0, height - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(0, tl), false, false);
            if (tl > 0) context.ArcTo(new Point(tl, 0), new Size(tl, tl), 0, false, SweepDirection.Clockwise, false, false);
        }
        // Freezing makes the finished geometry read-only before it is set as the clip.
        geometry.Freeze();
        element.Clip = geometry;
    }
}
