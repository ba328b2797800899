using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// Gate in front of exporting a profile as a share pack: tells the user what the file
/// will contain, and while the opt-in is on lists every secret in it and requires the
/// user to type a confirmation word.
/// </summary>
public partial class ExportProfileWindow : Window
{
    /// <summary>The word that has to be typed before shared secrets leave the booth.</summary>
    public const string ConfirmationWord = "EXPORT";

    private readonly IReadOnlyList<string> _concerns;

    public ExportProfileWindow(Profile profile, string profileName)
    {
        InitializeComponent();
        ArgumentNullException.ThrowIfNull(profile);
        // The concern list is computed once here; the count in the hint and the listed items both
        // come from this snapshot.
        _concerns = ProfileIntegrations.SharingConcernsIn(profile);

        HeadlineText.Text = $"Export '{profileName}'";
        // With nothing to warn about the checkbox is hidden, so IsChecked stays false and
        // IncludeCredentials can never become true.
        if (_concerns.Count == 0)
        {
            IncludeCheck.Visibility = Visibility.Collapsed;
            IncludeHint.Text = "This profile holds no API keys or account details. The file is safe to share.";
        }
        else
        {
            IncludeHint.Text = $"Off: none of your {_concerns.Count} account details go in the file. "
                             + "Check it only for a backup or to move the booth to another PC you own.";
            CredentialList.ItemsSource = _concerns;
            Loaded += (_, _) => ContinueButton.Focus();
        }
    }

    /// <summary>True only when the operator ticked include AND typed the confirmation word.</summary>
    public bool IncludeCredentials
        => IncludeCheck.IsChecked == true && ConfirmationTyped;

    /// <summary>
    /// Trim accepts stray spaces around the word, but the ordinal comparison is case-sensitive, so
    /// "export" does not count.
    /// </summary>
    private bool ConfirmationTyped
        => string.Equals(ConfirmBox.Text.Trim(), ConfirmationWord, StringComparison.Ordinal);

    private void Include_Changed(object sender, RoutedEventArgs e)
    {
        var include = IncludeCheck.IsChecked == true;
        WarningPanel.Visibility = include ? Visibility.Visible : Visibility.Collapsed;
        if (!include)
        {
            // Unticking clears the typed word, so ticking again requires typing it again.
            ConfirmBox.Clear();
        }
        else
        {
            ConfirmBox.Focus();
        }
        UpdateButton();
    }

    private void Confirm_Changed(object sender, TextChangedEventArgs e) => UpdateButton();

    private void UpdateButton()
    {
        var include = IncludeCheck.IsChecked == true;
        // Continue stays enabled when credentials are excluded and only waits on the word while
        // the box is ticked.
        ContinueButton.IsEnabled = !include || ConfirmationTyped;
        ContinueButton.Content = include && ConfirmationTyped
            ? "Choose where to save (with credentials)..."
            : "Choose where to save...";
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // The rule is checked again here instead of relying only on the button's enabled state.
        if (IncludeCheck.IsChecked == true && !ConfirmationTyped)
        {
            ConfirmBox.Focus();
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
