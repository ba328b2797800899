/*
 * Shows the booth's license state from the license service and runs its activate, recheck and
 * deactivate actions. Refresh rebuilds every element of the page from the current state, including
 * the plugin list, whose status words come from PluginsControl.StatusWord. Each action goes
 * through RunBusyAsync. It sets the busy flag and refreshes so the action controls are disabled,
 * awaits the service, then clears the flag and refreshes again so the page shows the new state.
 * Navigation to the plugins page is left to the host window through PluginsRequested.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core.Licensing;

namespace GalnoRel.App.Studio;

/// <summary>
/// The Settings > License page: status band, activate, recheck and deactivate for a GalnoRel
/// license, the legal shortcuts, and the third-party notices.
/// </summary>
public partial class LicenseControl : UserControl
{
    /// <summary>
    /// Taken from the application once, when the control is built, and used for every read and
    /// action.
    /// </summary>
    private readonly LicenseService _license = App.License;
    /// <summary>
    /// Set only inside RunBusyAsync; while it is true, the activate card and the deactivate button
    /// are disabled.
    /// </summary>
    private bool _busy;

    public LicenseControl()
    {
        InitializeComponent();
    }

    /// <summary>Shows the current license state. Called on open and after every change.</summary>
    public void Refresh()
    {
        var state = _license.State;
        ApplyBadge(state.Status);
        HeadlineText.Text = Describe(state);

        // Activation needs the public key shipped with the install. Say so and disable activation
        // when it is missing rather than letting every activation attempt fail.
        using var rsa = LicenseStore.CreatePublicKey();
        bool keyAvailable = rsa != null;
        NoKeyCard.Visibility = keyAvailable ? Visibility.Collapsed : Visibility.Visible;
        // Disabled both when the key is missing and while an action is running.
        ActivateCard.IsEnabled = keyAvailable && !_busy;

        TrialNotice.Visibility = state.IsWatermarked ? Visibility.Visible : Visibility.Collapsed;
        TrialNoticeText.Text = "Every photo, live view, preview and printed strip carries a watermark until this booth is licensed. Nothing else is limited.";

        // The countdown is the loudest signal on the page: a days remaining badge while the
        // license runs out, then a days left in grace badge once it has (the booth still runs).
        string? countdown = state.CountdownText(_license.NowUtc);
        CountdownBadge.Visibility = countdown == null ? Visibility.Collapsed : Visibility.Visible;
        if (countdown != null)
        {
            CountdownText.Text = countdown.ToUpperInvariant();
        }

        var payload = state.License;
        if (payload != null)
        {
            DetailsGrid.Visibility = Visibility.Visible;
            // A blank email leaves just the name; otherwise the email follows in brackets, as
            // "Name (mail)".
            CustomerText.Text = string.IsNullOrWhiteSpace(payload.CustomerEmail) ? payload.CustomerName : $"{payload.CustomerName} ({payload.CustomerEmail})";
            EditionText.Text = payload.Edition;
            // A null expiry means a perpetual license; otherwise the UTC expiry is shown as a
            // local month, day and year.
            ExpiresText.Text = payload.ExpiresUtc == null ? "Never. Perpetual license" : payload.ExpiresUtc.Value.ToLocalTime().ToString("MMMM d, yyyy");
            // Only a count of exactly 1 is singular, so 0 reads "0 booths".
            SeatsText.Text = payload.SeatCount == 1 ? "1 booth" : $"{payload.SeatCount} booths";
            LicenseIdText.Text = payload.LicenseId;
        }
        else
        {
            DetailsGrid.Visibility = Visibility.Collapsed;
        }

        // Shown for every status except Trial, Expired and Revoked included.
        DeactivateCard.Visibility = state.Status == LicenseStatus.Trial ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.IsEnabled = !_busy;
        FingerprintText.Text = _license.Fingerprint;

        // Plugins that unlock features of this booth.
        var plugins = App.Plugins.Licenses;
        PluginLicensesCard.Visibility = plugins.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Cleared first so that repeated refreshes replace the rows instead of adding to them.
        PluginLicensesList.Children.Clear();
        foreach (var plugin in plugins)
        {
            PluginLicensesList.Children.Add(new TextBlock
            {
                Text = $"{plugin.Plugin.Name}: {PluginsControl.StatusWord(plugin)}",
                Margin = new Thickness(0, 0, 0, 4),
            });
        }
    }

    /// <summary>Managing plugins lives on its own page, reached from here. The window switches to it.</summary>
    public event EventHandler? PluginsRequested;

    private void Plugins_Click(object sender, RoutedEventArgs e) => PluginsRequested?.Invoke(this, EventArgs.Empty);

    private void ApplyBadge(LicenseStatus status)
    {
        // Any status not listed, Trial included, shows as TRIAL.
        var (word, key) = status switch
        {
            LicenseStatus.Licensed => ("LICENSED", "Badge.Success"),
            LicenseStatus.Grace => ("RENEWAL DUE", "Badge.Warning"),
            LicenseStatus.Expired => ("EXPIRED", "Badge.Danger"),
            LicenseStatus.Revoked => ("REVOKED", "Badge.Danger"),
            _ => ("TRIAL", "Badge.Accent"),
        };
        StatusBadgeText.Text = word;
        // The badge style is looked up by the key chosen above and cast, so each key must name a
        // Style resource.
        StatusBadge.Style = (Style)ThemeResources.Res(this, key);
    }

    private static string Describe(LicenseState state) => state.Status switch
    {
        LicenseStatus.Licensed => "This booth is licensed. " + state.Reason,
        LicenseStatus.Grace => "The license has expired, but the booth still runs normally. " + state.Reason + " Renew before the grace period ends.",
        LicenseStatus.Expired => state.Reason + " New sessions are watermarked again. A renewed key takes effect right away.",
        LicenseStatus.Revoked => "This license was revoked. " + state.Reason + " New sessions are watermarked until a different key is activated.",
        _ => "This booth is running in trial mode. " + state.Reason,
    };

    private void CopyFingerprint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting the clipboard can fail, so the failure is reported in the status line
            // instead.
            Clipboard.SetText(_license.Fingerprint);
            ActivateStatusText.Text = "Machine code copied.";
        }
        catch (Exception ex)
        {
            ActivateStatusText.Text = $"Could not copy: {ex.Message}. The code is shown above.";
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string typed = KeyInput.Text.Trim();
        // The bare prefix the box is reset to counts as empty input.
        if (string.IsNullOrWhiteSpace(typed) || typed == "VB-")
        {
            ActivateStatusText.Text = "Paste the license key from your purchase email first.";
            return;
        }
        await RunBusyAsync(async () =>
        {
            var (ok, message) = await _license.ActivateAsync(typed);
            ActivateStatusText.Text = message;
            // Reset only on success, so a rejected key stays in the box to be corrected.
            if (ok) KeyInput.Text = "VB-";
        });
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await RunBusyAsync(async () => ActivateStatusText.Text = await _license.RefreshNowAsync());

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(Window.GetWindow(this),
            "Free this license's seat so it can be activated on another booth?\n\nThis booth goes back to trial mode and watermarks prints again. The key still works here or on another PC.",
            "Deactivate this machine", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        await RunBusyAsync(async () =>
        {
            var (_, message) = await _license.DeactivateAsync();
            ActivateStatusText.Text = message;
        });
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        // A second action started while one is running is ignored.
        if (_busy) return;
        _busy = true;
        Refresh();
        try { await action(); }
        finally
        {
            // Clearing the flag in finally re-enables the controls even when the action throws.
            _busy = false;
            Refresh();
        }
    }

    private void OpenEula_Click(object sender, RoutedEventArgs e) => OpenLegalFile("EULA.txt");
    private void OpenNotices_Click(object sender, RoutedEventArgs e) => OpenLegalFile("THIRD-PARTY-NOTICES.txt");

    private void OpenLegalFile(string name)
    {
        // The legal files are looked up next to the application binaries.
        string path = Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(path))
        {
            LegalStatusText.Text = $"{name} is missing. This copy was not installed from the official installer.";
            return;
        }
        try
        {
            // Shell execution opens the text file in whatever program the system associates with
            // it.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // Clears any message left by an earlier failed attempt.
            LegalStatusText.Text = "";
        }
        catch (Exception ex)
        {
            LegalStatusText.Text = $"Could not open {name}: {ex.Message}. It is at {path}.";
        }
    }
}
