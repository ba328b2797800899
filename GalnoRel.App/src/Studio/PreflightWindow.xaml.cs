/*
 * Shows the preflight findings as a modal list of cards and reports the owner's choice through
 * RunAnyway. The constructor counts Serious findings to choose the subtitle and the default
 * button, and leaves card building to SourceInitialized. Each card's detail text gets setting
 * links whose callback closes the window and sends a StudioWindow owner to that setting.
 */
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core;

namespace GalnoRel.App.Studio;

/// <summary>
/// The list of things the design would run into at a real event, shown once before the booth opens. Each
/// finding can carry links to the setting where it is fixed, and following one takes the owner there.
/// </summary>
public partial class PreflightWindow : Window
{
    /// <summary>
    /// Set only by Run_Click. Closing by Fix, by a setting link or by the title bar leaves it
    /// false.
    /// </summary>
    public bool RunAnyway { get; private set; }

    public PreflightWindow(IReadOnlyList<PreflightFinding> findings)
    {
        InitializeComponent();
        SnapshotHook.Attach(this);

        var blockers = findings.Count(f => f.Severity == PreflightSeverity.Serious);
        SubtitleText.Text = blockers > 0
            ? $"{blockers} of these will change what guests see. You can still open the booth."
            : "Worth a look before you open. You can still open the booth.";

        // Cards are built once ShowDialog creates the window's handle, which is after an
        // object-initializer Owner has been assigned, so the Owner check in BuildCard sees it.
        SourceInitialized += (_, _) =>
        {
            foreach (var finding in findings) FindingsPanel.Children.Add(BuildCard(finding));
        };

        // With any Serious finding, Enter triggers Fix instead of Run.
        if (blockers > 0)
        {
            RunButton.IsDefault = false;
            FixButton.IsDefault = true;
            FixButton.Focus();
        }
    }

    private FrameworkElement BuildCard(PreflightFinding finding)
    {
        var (border, fill) = finding.Severity switch
        {
            PreflightSeverity.Serious => ("Brush.Danger", "Brush.DangerSoft"),
            PreflightSeverity.Warning => ("Brush.Warning", "Brush.WarningSoft"),
            _ => ("Brush.BorderStrong", "Brush.Card"),
        };

        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = finding.Headline,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeResources.Res(this, "Brush.TextPrimary"),
        });
        // The callback is passed only when the owner is a StudioWindow, since SettingChosen casts
        // Owner to that type; otherwise null is passed.
        content.Children.Add(SettingLinks.Fill(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = ThemeResources.Res(this, "Brush.TextSecondary"),
        }, finding.Detail, Owner is StudioWindow ? SettingChosen : null));

        return new Border
        {
            Background = ThemeResources.Res(this, fill), BorderBrush = ThemeResources.Res(this, border),
            BorderThickness = new Thickness(4, 1, 1, 1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 13, 16, 14), Margin = new Thickness(0, 0, 0, 10), Child = content,
        };

        void SettingChosen(string page, string label)
        {
            // Setting DialogResult ends the modal dialog with RunAnyway still false, so the caller
            // does not open the booth.
            DialogResult = false;
            ((StudioWindow)Owner).GoToSetting(page, label);
        }
    }

    private void Run_Click(object sender, RoutedEventArgs e) { RunAnyway = true; DialogResult = true; }
    private void Fix_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
