using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// A new named print design: a print format to start from and a name, laid out for the number
/// of photos the session takes. The formats the printer holds are marked, so the design is one
/// the booth can print.
/// </summary>
public partial class NewStripDesignWindow : Window
{
    private readonly Profile _profile;
    private readonly IReadOnlyList<PrintMedia> _media;
    private readonly int _sessionPhotos;

    public NewStripDesignWindow(Profile profile, IReadOnlyList<PrintMedia> media, int sessionPhotos)
    {
        InitializeComponent();
        _profile = profile;
        _media = media;
        _sessionPhotos = sessionPhotos;
        NameBox.Text = StripDesignCatalog.FreeName(profile, "My print style");
        foreach (var preset in StripPresets.All)
        {
            FormatList.Items.Add(new ListBoxItem
            {
                Content = preset.Name + (Holds(preset) is null ? "" : "   ✓ in the printer"),
                Tag = preset,
            });
        }
        // Starts on the first format the printer holds, or the classic strip when it holds none.
        FormatList.SelectedItem = FormatList.Items.Cast<ListBoxItem>().FirstOrDefault(i => Holds((StripPreset)i.Tag) is not null)
            ?? FormatList.Items[0];
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>The name chosen, once ShowDialog returned true.</summary>
    public string? DesignName { get; private set; }

    /// <summary>The new design, switched on, once ShowDialog returned true.</summary>
    public StripLayout? Layout { get; private set; }

    private StripPreset? Chosen => (FormatList.SelectedItem as ListBoxItem)?.Tag as StripPreset;

    private MediaMatch? Holds(StripPreset preset) =>
        PrintMediaCatalog.Match(_media, preset.SheetWidthInches, preset.SheetHeightInches);

    private void Format_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Chosen is not { } preset)
        {
            return;
        }
        // With no media known, nothing is said about the printer.
        var printer = _media.Count == 0
            ? ""
            : Holds(preset) is { } match
                ? " The printer holds " + match.Media.DescribeWithName() + "."
                : " The printer does not hold a " + preset.DescribeSheet() + " sheet.";
        FormatHint.Text = preset.Hint + printer;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0 || Chosen is not { } preset)
        {
            NameBox.Focus();
            return;
        }
        // A taken name is refused, as a rename does, rather than replacing that design.
        if (_profile.StripDesigns.ContainsKey(name))
        {
            MessageBox.Show(this, "There is already a design called '" + name + "'.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return;
        }
        DesignName = name;
        Layout = preset.Build(_sessionPhotos);
        DialogResult = true;
    }
}
