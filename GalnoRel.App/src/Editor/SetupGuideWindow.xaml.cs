using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalnoRel.App.Studio;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

public partial class SetupGuideWindow : Window
{
    /// <summary>
    /// Shows a setup guide as numbered steps followed by bullet notes. It can open the guide's
    /// website or copy the whole guide as plain text. The constructor builds all rows once from the
    /// `SetupGuide`; the click handlers only read `_guide`.
    /// </summary>
    private readonly SetupGuide _guide;

    public SetupGuideWindow(SetupGuide guide)
    {
        InitializeComponent();
        SnapshotHook.Attach(this);
        _guide = guide;
        Title = "Step by step · " + guide.Title;
        TitleText.Text = guide.Title;
        IntroText.Text = guide.Intro;
        CheckedText.Text = "Steps checked against the site on " + guide.Checked + ". " +
            "If a menu has moved, the website button opens the page they start from.";

        // Each row is a grid with a fixed 34-pixel column for the round number badge and a star
        // column for the wrapping step text.
        for (var i = 0; i < guide.Steps.Count; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var badge = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = (Brush)ThemeResources.Res(this, "Brush.AccentSoft"),
                BorderBrush = (Brush)ThemeResources.Res(this, "Brush.Accent"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)ThemeResources.Res(this, "Brush.AccentHover"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            row.Children.Add(badge);
            var text = new TextBlock
            {
                Text = guide.Steps[i],
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 3, 0, 0)
            };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            Steps.Children.Add(row);
        }

        // The notes heading is hidden when there are no notes, so an empty section does not
        // appear.
        NotesHeader.Visibility = guide.Notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var note in guide.Notes)
        {
            Notes.Children.Add(new TextBlock
            {
                Text = "•  " + note,
                Style = (Style)ThemeResources.Res(this, "Text.Hint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        // A blank URL leaves nothing to open, so the button is disabled instead of failing on
        // click.
        OpenButton.IsEnabled = !string.IsNullOrWhiteSpace(guide.Url);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute hands the URL to the system's default handler, normally the browser. A
            // failure is reported in a message box instead of being thrown.
            Process.Start(new ProcessStartInfo(_guide.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the browser: " + ex.Message, "Open the website");
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The text follows the window's layout: title, intro, blank line, numbered steps, then the
        // notes block only when notes exist, and the URL last.
        var text = new System.Text.StringBuilder();
        text.AppendLine(_guide.Title);
        text.AppendLine(_guide.Intro);
        text.AppendLine();
        for (var i = 0; i < _guide.Steps.Count; i++)
        {
            text.AppendLine($"{i + 1}. {_guide.Steps[i]}");
        }
        if (_guide.Notes.Count > 0)
        {
            text.AppendLine();
            foreach (var note in _guide.Notes)
            {
                text.AppendLine("- " + note);
            }
        }
        text.AppendLine();
        text.AppendLine(_guide.Url);
        try
        {
            // Clipboard errors, such as another program holding the clipboard, are ignored so the
            // click never throws.
            Clipboard.SetText(text.ToString());
        }
        catch (Exception)
        {
        }
    }
}
