using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Studio;

/// <summary>
/// Every screen of the profile as a tile, in the sections the flow gives them: the guest flow in
/// the order a guest meets it, the interruptions, the ready-made screens and the rest. A tile opens
/// its screen in the editor, or a ready-made screen's settings page, and hides or shows it.
/// </summary>
public sealed class ScreensGalleryControl : UserControl
{
    private const int TileWidth = 200;

    private readonly Profile _profile;
    private readonly string _profileDirectory;
    private readonly StackPanel _page = new() { Margin = new Thickness(0, 0, 0, 16) };

    public ScreensGalleryControl(Profile profile, string profileDirectory)
    {
        _profile = profile;
        _profileDirectory = profileDirectory;
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _page };
    }

    /// <summary>The profile was changed here; the text says how.</summary>
    public event EventHandler<string>? ProfileChanged;

    /// <summary>A screen, by id, to open in its editor.</summary>
    public event EventHandler<string>? ConfigureRequested;

    /// <summary>A settings page to open, for a screen the booth builds from that page.</summary>
    public event EventHandler<string>? SettingsPageRequested;

    /// <summary>Draws the tiles again from the profile.</summary>
    public void Refresh()
    {
        _page.Children.Clear();
        var sections = ScreenGraph.Sections(_profile);
        if (sections.Count == 0)
        {
            _page.Children.Add(Styled(new TextBlock { Text = "No screens yet." }, "Text.SectionHeader"));
            var open = Button("Open the screen editor");
            open.Click += (_, _) => ConfigureRequested?.Invoke(this, _profile.StartScreenId);
            _page.Children.Add(open);
            return;
        }

        foreach (var section in sections)
        {
            _page.Children.Add(Styled(new TextBlock { Text = section.Title, Margin = new Thickness(0, 12, 0, 0) }, "Text.SectionHeader"));
            _page.Children.Add(Styled(new TextBlock { Text = section.Detail, Margin = new Thickness(0, 2, 0, 8), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left }, "Text.SectionSubtitle"));
            var tiles = new WrapPanel();
            foreach (var screen in section.Screens) tiles.Children.Add(Tile(screen, section.Kind));
            _page.Children.Add(tiles);
        }
    }

    private UIElement Tile(Screen screen, ScreenSectionKind kind)
    {
        var name = string.IsNullOrWhiteSpace(screen.Name) ? screen.Id : screen.Name;
        var body = new StackPanel { Width = TileWidth };
        body.Children.Add(Picture(screen));
        body.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 8, 0, 0),
        });
        var notes = new List<string>();
        if (screen.Hidden) notes.Add("Hidden");
        if (screen.CustomCode is not null) notes.Add("Custom Code");
        if (notes.Count > 0) body.Children.Add(Styled(new TextBlock { Text = string.Join(" · ", notes) }, "Text.Badge"));
        body.Children.Add(Styled(new TextBlock { Text = ScreenGraph.FlowOf(_profile, screen).Describe(), Margin = new Thickness(0, 4, 0, 0) }, "Text.Hint"));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // A ready-made screen is built by the booth from its settings page, so that is where it opens.
        Action open = kind == ScreenSectionKind.ReadyMade
            ? () => SettingsPageRequested?.Invoke(this, "Guest gallery")
            : () => ConfigureRequested?.Invoke(this, screen.Id);
        var configure = Button(kind == ScreenSectionKind.ReadyMade ? "Settings" : "Configure");
        configure.Click += (_, _) => open();
        buttons.Children.Add(configure);
        if (!screen.PreConfigured)
        {
            var hide = Button(screen.Hidden ? "Show" : "Hide");
            hide.ToolTip = "A hidden screen is passed over: the booth goes on to where the screen would have led.";
            hide.Click += (_, _) =>
            {
                screen.Hidden = !screen.Hidden;
                ProfileChanged?.Invoke(this, $"'{name}' is {(screen.Hidden ? "hidden from guests" : "shown again")}.");
                Refresh();
            };
            buttons.Children.Add(hide);
        }
        body.Children.Add(buttons);

        var tile = new Border { Child = body, Margin = new Thickness(0, 0, 12, 12), Cursor = Cursors.Hand };
        tile.SetResourceReference(StyleProperty, "Card.Interactive");
        // A double click anywhere on the tile is the same as its first button.
        tile.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) open(); };
        // A picture dropped on a screen of the profile's own becomes its design, copied into the
        // profile as the screen editor copies one.
        tile.AllowDrop = !screen.PreConfigured;
        tile.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files
                || !ScreenMedia.IsSupported(files[0]) || ScreenMedia.KindOf(files[0]) != ScreenMediaKind.Image) return;
            try { screen.BackgroundImage = ProfileAssets.CopyInto(_profileDirectory, "screens", files[0]); }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), $"Could not use that design: {ex.Message}", "Design"); return; }
            ProfileChanged?.Invoke(this, $"'{name}' has a new design.");
            Refresh();
        };
        return tile;
    }

    /// <summary>The screen's background picture at the screen's shape, or its icon when it has none.</summary>
    private UIElement Picture(Screen screen)
    {
        var display = _profile.Display;
        double height = display.DesignWidth > 0 && display.DesignHeight > 0
            ? Math.Min(TileWidth * (double)display.DesignHeight / display.DesignWidth, TileWidth * 1.5)
            : TileWidth * 9 / 16.0;
        var frame = new Border { Width = TileWidth, Height = height, CornerRadius = new CornerRadius(6), ClipToBounds = true };
        frame.SetResourceReference(Border.BackgroundProperty, "Brush.CardMuted");

        UIElement Icon()
        {
            var icon = StudioIcons.Draw(StudioIcons.Monitor, (Brush)ThemeResources.Res(this, "Brush.TextMuted"), 32);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            return icon;
        }

        if (screen.BackgroundKind == ScreenMediaKind.Image && !string.IsNullOrWhiteSpace(screen.BackgroundImage))
        {
            var path = Path.Combine(_profileDirectory, screen.BackgroundImage.Replace('/', Path.DirectorySeparatorChar));
            frame.Child = ThumbnailLoader.Load(path, TileWidth,
                bitmap => new Image { Source = bitmap, Stretch = Stretch.UniformToFill }, Icon);
        }
        else
        {
            frame.Child = Icon();
        }
        return frame;
    }

    private static Button Button(string text)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 8, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        return button;
    }

    private static T Styled<T>(T element, string style) where T : FrameworkElement
    {
        element.SetResourceReference(StyleProperty, style);
        if (element is TextBlock block) block.TextWrapping = TextWrapping.Wrap;
        return element;
    }
}
