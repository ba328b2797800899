/*
 * Lists the plugin licenses installed on this booth, and lets the user add them by key or remove
 * them. Refresh rebuilds the whole list from App.Plugins.Licenses, and Row builds each entry in
 * code with a remove button tied to that plugin. Activating and removing both go through
 * RunBusyAsync. It disables the controls, logs any exception and reports it in the status line,
 * then re-enables the controls and rebuilds the list. Returning to the License page is left to the
 * host through BackRequested.
 */
using System.Windows;
using System.Windows.Controls;
using GalnoRel.Core.Licensing;

namespace GalnoRel.App.Studio;

/// <summary>
/// Plugins live in a page of their own, reached from the License page.
/// </summary>
public partial class PluginsControl : UserControl
{
    /// <summary>Asked to show the License page again.</summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Guards against overlapping actions, and is read by Refresh and Row to enable or disable the
    /// controls.
    /// </summary>
    private bool _busy;

    public PluginsControl()
    {
        InitializeComponent();
    }

    /// <summary>Shows what is installed. Called when the page opens and after every change.</summary>
    public void Refresh()
    {
        ActivateCard.IsEnabled = !_busy;

        var plugins = App.Plugins.Licenses;
        EmptyText.Visibility = plugins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PluginList.Children.Clear();
        // Rows are rebuilt on every refresh, so each remove button picks up the current busy
        // state.
        foreach (var plugin in plugins) PluginList.Children.Add(Row(plugin));
    }

    /// <summary>
    /// Shared with the License page; any status not listed, Trial included, reads "not active".
    /// </summary>
    internal static string StatusWord(PluginLicense plugin) => plugin.Status switch
    {
        LicenseStatus.Licensed => "active",
        LicenseStatus.Grace => "renewal due",
        LicenseStatus.Expired => "expired",
        LicenseStatus.Revoked => "revoked",
        _ => "not active",
    };

    /// <summary>
    /// A plugin's row, built in code: name and status, what it unlocks or why not, expiry and
    /// license ID, with the remove button docked at the right.
    /// </summary>
    private UIElement Row(PluginLicense plugin)
    {
        string expiry = plugin.Payload.ExpiresUtc is { } expires
            ? $"Expires {expires.ToLocalTime():MMMM d, yyyy}"
            : "Never expires";

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = $"{plugin.Plugin.Name}: {StatusWord(plugin)}",
            FontWeight = FontWeights.SemiBold,
        });
        text.Children.Add(new TextBlock
        {
            Text = plugin.Unlocks ? plugin.Plugin.Description : plugin.Reason,
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
            TextWrapping = TextWrapping.Wrap,
        });
        text.Children.Add(new TextBlock
        {
            Text = $"{expiry} · License ID {plugin.Payload.LicenseId}",
            Style = (Style)ThemeResources.Res(this, "Text.Hint"),
        });

        var remove = new Button
        {
            Content = "Remove from this booth",
            Style = (Style)ThemeResources.Res(this, "Button.Ghost"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 0, 0),
            IsEnabled = !_busy,
        };
        // The lambda captures this row's plugin, so each button removes only its own plugin.
        remove.Click += async (_, _) => await RemoveAsync(plugin);

        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 6) };
        // The button is docked right and added first, so the text, added last, fills the remaining
        // width.
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        row.Children.Add(text);
        return row;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string typed = KeyInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(typed) || typed == "VB-")
        {
            StatusText.Text = "Paste the plugin key first.";
            return;
        }
        await RunBusyAsync(async () =>
        {
            var (ok, message) = await App.Plugins.ActivateAsync(typed);
            StatusText.Text = message;
            // Reset only on success, so a rejected key stays in the box.
            if (ok) KeyInput.Text = "VB-";
        });
    }

    private async Task RemoveAsync(PluginLicense plugin)
    {
        var confirm = MessageBox.Show(Window.GetWindow(this),
            $"Remove {plugin.Plugin.Name} from this booth?\n\nIts page and features disappear from Studio and the booth stops using them. Profiles keep their settings. The key still works here or on another booth.",
            "Remove plugin", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        await RunBusyAsync(async () =>
        {
            // Removal is by plugin ID, not by license ID.
            var (_, message) = await App.Plugins.DeactivateAsync(plugin.Plugin.Id);
            StatusText.Text = message;
        });
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        // A click while an action is running is ignored.
        if (_busy) return;
        _busy = true;
        Refresh();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The failure is logged and shown, so it does not escape to the async void click
            // handlers.
            App.LogHandled(ex, "Plugins");
            StatusText.Text = $"Could not update the plugin: {ex.Message}";
        }
        finally
        {
            // The finally block re-enables the controls whether the action succeeded or failed.
            _busy = false;
            Refresh();
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
