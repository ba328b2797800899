/*
 * Turns SVG-style path strings into flat line icons. Each string is parsed once into a frozen
 * Geometry, cached by its text, and shared by every icon drawn from it. Draw places that geometry
 * on a fixed 24-unit canvas and scales it to the requested size, which is how the status badges
 * and the page rail get their pictures.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalnoRel.App.Studio;

/// <summary>
/// One icon style for the whole app: thin neutral line icons (Lucide/Feather style).
/// The left rail and the status badges are the only places that steal colour, so an icon
/// always means the same thing and never the same picture twice.
/// </summary>
internal static class StudioIcons
{
    // -- the icons themselves --

    public const string Home = "M3 10 L12 3 L21 10 V20 A1 1 0 0 1 20 21 H4 A1 1 0 0 1 3 20 Z M9 21 V13 H15 V21";
    /// <summary>
    /// Every path uses the same 24 by 24 coordinate grid that Draw's canvas assumes, so all icons
    /// scale alike.
    /// </summary>
    public const string Monitor = "M4 3 H20 A2 2 0 0 1 22 5 V15 A2 2 0 0 1 20 17 H4 A2 2 0 0 1 2 15 V5 A2 2 0 0 1 4 3 Z M8 21 H16 M12 17 V21";
    public const string Image = "M5 3 H19 A2 2 0 0 1 21 5 V19 A2 2 0 0 1 19 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z M7 9 A2 2 0 1 0 11 9 A2 2 0 1 0 7 9 Z M21 15 L16 10 L5 21";
    public const string Folder = "M4 20 H20 A2 2 0 0 0 22 18 V8 A2 2 0 0 0 20 6 H12 L10 3 H4 A2 2 0 0 0 2 5 V18 A2 2 0 0 0 4 20 Z";
    public const string Door = "M18 20 V6 A2 2 0 0 0 16 4 H8 A2 2 0 0 0 6 6 V20 M2 20 H22 M14 12 V12.01";
    public const string CreditCard = "M4 5 H20 A2 2 0 0 1 22 7 V17 A2 2 0 0 1 20 19 H4 A2 2 0 0 1 2 17 V7 A2 2 0 0 1 4 5 Z M2 10 H22";
    public const string Send = "M22 2 L11 13 M22 2 L15 22 L11 13 L2 9 Z";
    public const string BarChart = "M12 20 V10 M18 20 V4 M6 20 V16";
    public const string Star = "M12 2 L15.09 8.26 L22 9.27 L17 14.14 L18.18 21.02 L12 17.77 L5.82 21.02 L7 14.14 L2 9.27 L8.91 8.26 Z";
    public const string Camera = "M23 19 A2 2 0 0 1 21 21 H3 A2 2 0 0 1 1 19 V8 A2 2 0 0 1 3 6 H7 L9 3 H15 L17 6 H21 A2 2 0 0 1 23 8 Z M8 13 A4 4 0 1 0 16 13 A4 4 0 1 0 8 13 Z";
    public const string Printer = "M6 9 V2 H18 V9 M6 18 H4 A2 2 0 0 1 2 16 V11 A2 2 0 0 1 4 9 H20 A2 2 0 0 1 22 11 V16 A2 2 0 0 1 20 18 H18 M6 14 H18 V22 H6 Z";
    public const string Pulse = "M22 12 H18 L15 21 L9 3 L6 12 H2";
    public const string Cpu = "M6 4 H18 A2 2 0 0 1 20 6 V18 A2 2 0 0 1 18 20 H6 A2 2 0 0 1 4 18 V6 A2 2 0 0 1 6 4 Z M9 9 H15 V15 H9 Z M9 1 V4 M15 1 V4 M9 20 V23 M15 20 V23 M20 9 H23 M20 14 H23 M1 9 H4 M1 14 H4";
    public const string Tablet = "M6 2 H18 A2 2 0 0 1 20 4 V20 A2 2 0 0 1 18 22 H6 A2 2 0 0 1 4 20 V4 A2 2 0 0 1 6 2 Z M12 18 H12.01";
    public const string Flask = "M9 3 H15 M10 3 V9 L4.5 18.5 A1.7 1.7 0 0 0 6 21 H18 A1.7 1.7 0 0 0 19.5 18.5 L14 9 V3";
    public const string Mail = "M4 4 H20 A2 2 0 0 1 22 6 V18 A2 2 0 0 1 20 20 H4 A2 2 0 0 1 2 18 V6 A2 2 0 0 1 4 4 Z M22 7 L12 13 L2 7";
    public const string Message = "M21 15 A2 2 0 0 1 19 17 H7 L3 21 V5 A2 2 0 0 1 5 3 H19 A2 2 0 0 1 21 5 Z";
    public const string Qr = "M3 3 H10 V10 H3 Z M14 3 H21 V10 H14 Z M3 14 H10 V21 H3 Z M14 14 H17 V17 H14 Z M20 14 V14.01 M14 20 V20.01 M20 20 H17 V17";
    public const string Cloud = "M17.5 19 H9 A7 7 0 1 1 15.71 10 H17.5 A4.5 4.5 0 1 1 17.5 19 Z";
    public const string Check = "M20 6 L9 17 L4 12";
    public const string Cross = "M18 6 L6 18 M6 6 L18 18";
    public const string Alert = "M12 6 V13 M12 17.5 V17.51";
    public const string Minus = "M5 12 H19";
    /// <summary>
    /// Segments only 0.01 long, as here and in Alert, show as dots because Draw gives every stroke
    /// round caps.
    /// </summary>
    public const string Dots = "M6 12 H6.01 M12 12 H12.01 M18 12 H18.01";

    /// <summary>The rail icon for a page.</summary>
    public static string ForPage(string label) => label switch
    {
        "Home" => Home,
        "Screens" => Monitor,
        "Photos" => Image,
        "Media" => Folder,
        "This booth" => Door,
        "Payment" => CreditCard,
        "Delivery" => Send,
        "Activity" => BarChart,
        "Camera" => Camera,
        "Printers" => Printer,
        "Monitoring" => Pulse,
        "This PC" => Cpu,
        "Devices" => Tablet,
        "JalleDor Features" => Star,
        _ => Flask
    };

    /// <summary>
    /// The cache is keyed by the exact path text, so two identical strings share one geometry.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Parsed = new();

    public static Geometry Geometry(string data)
    {
        // The dictionary is read and written without a lock, so calls are expected on one thread.
        if (!Parsed.TryGetValue(data, out var geometry))
        {
            // A malformed string throws here, before anything is stored, so nothing is cached for
            // it.
            geometry = System.Windows.Media.Geometry.Parse(data);
            // Freezing makes the geometry read-only, so one instance can back many Path elements
            // without copies.
            geometry.Freeze();
            Parsed[data] = geometry;
        }
        return geometry;
    }

    /// <summary>One icon, flat. Sized to its em square so it sits next to the text it illustrates.</summary>
    public static FrameworkElement Draw(string data, Brush stroke, double size, double thickness = 2)
    {
        // The Viewbox scales the stroke along with the shape, so the thickness is in grid units.
        // For example, size 13 with thickness 2.5 draws a line about 2.5 × 13 / 24 ≈ 1.35 pixels
        // wide. Turning off hit testing lets clicks pass through to the control behind the icon.
        var host = new Viewbox { Width = size, Height = size, IsHitTestVisible = false };
        // The fixed 24-unit canvas gives the Viewbox a constant frame to scale. Without it, each
        // icon would be scaled to its own path's bounds.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Path
        {
            Data = Geometry(data),
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
        host.Child = canvas;
        return host;
    }
}
