using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalnoRel.App.Studio;

/// <summary>
/// Status is never colour alone: every badge is a shape plus a word, on a soft tinted
/// capsule. Green-and-red-only badges on the old screens were unreadable to colour-blind
/// staff and far too easy to mistake at trade-show distance.
/// </summary>
internal static class StatusPill
{
    /// <summary>
    /// Any state not listed here, including new ones, shows as a problem rather than as fine.
    /// </summary>
    public static StatusKind KindOf(ConnectionState state) => state switch
    {
        ConnectionState.Connected => StatusKind.Ok,
        ConnectionState.Degraded => StatusKind.Attention,
        ConnectionState.Simulated => StatusKind.Test,
        ConnectionState.NotInUse => StatusKind.Off,
        _ => StatusKind.Problem
    };

    /// <summary>
    /// KindOf never produces the "Checking" case; it is reached only by a StatusKind not listed
    /// here.
    /// </summary>
    public static string WordFor(StatusKind kind) => kind switch
    {
        StatusKind.Ok => "Connected",
        StatusKind.Attention => "Needs attention",
        StatusKind.Problem => "Not found",
        StatusKind.Test => "Test mode",
        StatusKind.Off => "Off",
        _ => "Checking"
    };

    /// <summary>A different shape for each state, so a dimmed-out screen still says what is wrong.</summary>
    public static string IconFor(StatusKind kind) => kind switch
    {
        StatusKind.Ok => StudioIcons.Check,
        StatusKind.Attention => StudioIcons.Alert,
        StatusKind.Problem => StudioIcons.Cross,
        StatusKind.Test => StudioIcons.Flask,
        StatusKind.Off => StudioIcons.Minus,
        _ => StudioIcons.Dots
    };

    /// <summary>
    /// Off has no arm of its own and takes the neutral grey default. Tint fills the capsule, Ink
    /// colours the icon and text, and Edge is the border.
    /// </summary>
    public static (Brush Tint, Brush Ink, Brush Edge) Colors(StatusKind kind) => kind switch
    {
        StatusKind.Ok => (Hex("#ECFDF3"), Hex("#067647"), Hex("#ABEFC6")),
        StatusKind.Attention => (Hex("#FFFAEB"), Hex("#B54708"), Hex("#FEDF89")),
        StatusKind.Problem => (Hex("#FEF3F2"), Hex("#B42318"), Hex("#FECDCA")),
        StatusKind.Test => (Hex("#F4F3FF"), Hex("#5925DC"), Hex("#D9D6FE")),
        _ => (Hex("#F2F4F7"), Hex("#344054"), Hex("#D0D5DD"))
    };

    /// <summary>
    /// ConvertFromString throws on a string it cannot parse. Each call makes a new brush, which is
    /// frozen so it cannot be changed later.
    /// </summary>
    private static SolidColorBrush Hex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The badge as used in rows: small icon + one word. The icon is the thing to read at
    /// distance; the word removes any doubt once you are close up.
    /// </summary>
    public static Border Pill(StatusKind kind, string? label = null, string? word = null, double fontSize = 11.5)
    {
        var (tint, ink, edge) = Colors(kind);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // The icon is 1.5 larger than the text, so 11.5 gives a 13 px icon. Its 2.5 stroke then
        // renders at about 1.35 px.
        var icon = StudioIcons.Draw(IconFor(kind), ink, fontSize + 1.5, 2.5);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 5, 0);
        content.Children.Add(icon);
        // The optional label sits between the icon and the status word. A null word falls back to
        // WordFor.
        if (label is not null)
        {
            content.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = ink,
                FontSize = fontSize,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = word ?? WordFor(kind),
            Foreground = ink,
            FontSize = fontSize,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });

        var pill = new Border
        {
            Background = tint,
            BorderBrush = edge,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = content
        };
        // Fully round whatever height it ends up: row pills grow with their text.
        pill.SizeChanged += (_, e) => pill.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
        return pill;
    }

    /// <summary>
    /// A tiny version for a corner of an icon tile: a small circle carrying an icon half its size.
    /// </summary>
    public static Border Badge(StatusKind kind, double size)
    {
        // The icon is half the circle's size, so a badge of size 20 carries a 10 px icon.
        var (tint, ink, edge) = Colors(kind);
        var badge = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = tint,
            BorderBrush = edge,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = StudioIcons.Draw(IconFor(kind), ink, size * 0.5, 2.5)
            }
        };
        return badge;
    }
}
