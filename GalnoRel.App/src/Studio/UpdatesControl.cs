/*
 * The Updates page is built entirely in code, and Refresh reloads the saved UpdateSettings into
 * its labels, switches and history list each time it is called. CheckAsync asks the update service
 * for a newer version and records the check. It shows Download and install only when UpdateGate
 * lets the found update be offered, and keeps that update in _offered. InstallAsync downloads
 * _offered into the temp folder, starts msiexec and closes the app. Both share the _busy flag, so
 * a second click while either runs does nothing, and both end in Refresh, which turns Check back
 * on.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.App.Updates;
using GalnoRel.Core.Updates;

namespace GalnoRel.App.Studio;

/// <summary>
/// The Updates page: which version this is, a check with the update service, the download and
/// install of what it offers, how the booth looks for updates on its own, and what was
/// installed before.
/// </summary>
public sealed class UpdatesControl : UserControl
{
    private readonly TextBlock _running;
    private readonly TextBlock _lastCheck;
    private readonly TextBlock _result;
    private readonly TextBlock _notes;
    private readonly Button _check;
    private readonly Button _install;
    private readonly ProgressBar _progress;
    private readonly CheckBox _automatic;
    private readonly CheckBox _onLaunch;
    private readonly CheckBox _background;
    private readonly CheckBox _metered;
    private readonly CheckBox _beta;
    private readonly StackPanel _history;
    /// <summary>
    /// Replaced by each Refresh and each switch click. CheckAsync passes it to the update client
    /// and records the check time in it.
    /// </summary>
    private UpdateSettings _settings = UpdateSettings.Load();
    /// <summary>
    /// Set from every check result, including one the gate refused or one with no update.
    /// InstallAsync returns at once while it is null.
    /// </summary>
    private AvailableUpdate? _offered;
    /// <summary>
    /// Checked at the top of CheckAsync and InstallAsync and by Refresh when enabling Check. It is
    /// set and cleared on the UI thread, so it needs no lock.
    /// </summary>
    private bool _busy;

    /// <summary>The version of GalnoRel that is running, as the update service compares it.</summary>
    public static string CurrentVersion { get; } =
        typeof(UpdatesControl).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public UpdatesControl()
    {
        _running = Styled(new TextBlock(), "Text.SectionSubtitle");
        _lastCheck = Styled(new TextBlock(), "Text.Hint");
        _result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), FontWeight = FontWeights.SemiBold };
        _notes = Styled(new TextBlock { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed }, "Text.Hint");
        _check = new Button { Content = "Check for updates", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
        _check.SetResourceReference(StyleProperty, "Button.Primary");
        _check.Click += async (_, _) => await CheckAsync();
        _install = new Button { Content = "Download and install", Padding = new Thickness(14, 6, 14, 6), Visibility = Visibility.Collapsed };
        _install.SetResourceReference(StyleProperty, "Button.Primary");
        _install.Click += async (_, _) => await InstallAsync();
        // The range is 0 to 1 because the download reports a fraction: 0.5 fills half the bar.
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };

        var checkCard = Card(
            Styled(new TextBlock { Text = "Updates" }, "Text.SectionHeader"),
            _running,
            _lastCheck,
            new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = { _check, _install } },
            _progress,
            _result,
            _notes);

        // Click, not Checked, so that Refresh setting the boxes never saves.
        _automatic = Switch("Look for updates on their own", s => s.AutomaticChecks, (s, v) => s.AutomaticChecks = v);
        _onLaunch = Switch("Also look when the booth or the launcher opens", s => s.CheckOnLaunch, (s, v) => s.CheckOnLaunch = v);
        _background = Switch("Download an update in the background, ready to install", s => s.DownloadInBackground, (s, v) => s.DownloadInBackground = v);
        _metered = Switch("Download over a metered connection (a phone hotspot, a capped line)", s => s.AllowMetered, (s, v) => s.AllowMetered = v);
        // The box writes the channel string but reads back WantsBeta, so after saving it shows
        // whatever the saved channel works out to.
        _beta = Switch("Take beta versions", s => s.WantsBeta, (s, v) => s.Channel = v ? "beta" : "stable");
        var settingsCard = Card(
            Styled(new TextBlock { Text = "How the booth updates" }, "Text.SectionHeader"),
            Styled(new TextBlock
            {
                Text = "The booth offers an update on its own screen only between guests, never during a booked event, " +
                       "and installing it needs the attendant password.",
            }, "Text.SectionSubtitle"),
            _automatic, _onLaunch, _background, _metered, _beta);
        settingsCard.Margin = new Thickness(0, 16, 0, 0);

        _history = new StackPanel();
        var historyCard = Card(Styled(new TextBlock { Text = "Installed before" }, "Text.SectionHeader"), _history);
        historyCard.Margin = new Thickness(0, 16, 0, 0);

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children = { checkCard, settingsCard, historyCard },
            },
        };
    }

    /// <summary>Reads the saved settings into the page. Call it each time the page is shown.</summary>
    public void Refresh()
    {
        _settings = UpdateSettings.Load();
        _running.Text = "You are running GalnoRel " + CurrentVersion + ".";
        // LastCheckUtc is null until the first recorded check, which gives "Not checked yet."
        // rather than a time.
        _lastCheck.Text = _settings.LastCheckUtc is { } last
            ? "Last checked " + last.ToLocalTime().ToString("MMM d, h:mm tt") + "."
            : "Not checked yet.";
        _automatic.IsChecked = _settings.AutomaticChecks;
        _onLaunch.IsChecked = _settings.CheckOnLaunch;
        _background.IsChecked = _settings.DownloadInBackground;
        _metered.IsChecked = _settings.AllowMetered;
        _beta.IsChecked = _settings.WantsBeta;
        // Check stays off while a check or install runs, and in any copy without a service
        // address.
        _check.IsEnabled = !_busy && _settings.HasService;
        // This overwrites whatever result a check just showed, because CheckAsync also ends in
        // Refresh.
        if (!_settings.HasService)
            ShowResult("This copy has no update service address, so it cannot check.", null);

        // The list is rebuilt from scratch so that repeated Refresh calls do not add duplicate
        // rows.
        _history.Children.Clear();
        foreach (var installed in _settings.History)
            _history.Children.Add(Styled(new TextBlock
            {
                Text = installed.Version + "  ·  " + installed.WhenUtc.ToLocalTime().ToString("MMM d, yyyy h:mm tt"),
            }, "Text.Hint"));
        if (_settings.History.Count == 0)
            _history.Children.Add(Styled(new TextBlock { Text = "Nothing yet." }, "Text.Hint"));
    }

    private async Task CheckAsync()
    {
        if (_busy) return;
        _busy = true;
        _check.IsEnabled = false;
        _install.Visibility = Visibility.Collapsed;
        ShowResult("Checking...", null);
        try
        {
            var result = await UpdateClient.CheckAsync(_settings, CurrentVersion,
                MainWindow.SafeFingerprint(), MainWindow.SafeLicenceKey());
            // The check is recorded before the result is looked at, so a failed check also counts
            // as the time last checked.
            _settings.RecordCheck(DateTime.UtcNow);
            _settings.SaveQuietly();
            _offered = result.Update;
            if (!result.Checked)
                ShowResult(result.Problem, null);
            else if (result.Update is not { } update)
                ShowResult("GalnoRel is up to date.", null);
            else
            {
                // Here the operator asked, so a skip or a later does not hide the update: the gate
                // is asked without them. A metered connection still does, unless it is allowed.
                var gate = UpdateGate.CanOffer(update, new UpdateSettings { AllowMetered = _settings.AllowMetered },
                    new BoothMoment(false, false, MeteredConnection.IsMetered()), DateTime.UtcNow);
                // When the gate refuses, the version and size still show and its Reason is added
                // to the message, but the install button stays hidden.
                var offered = gate.Allowed;
                ShowResult($"GalnoRel {update.Version} is {(update.Mandatory ? "a required update" : "available")}. " +
                           $"The download is {update.SizeText}." + (offered ? "" : " " + gate.Reason), update.Notes);
                _install.Visibility = offered ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        finally
        {
            _busy = false;
            // This runs in finally so that Check comes back even when the client throws. Refresh
            // reloads settings from disk, which by then include the check just saved.
            Refresh();
        }
    }

    private async Task InstallAsync()
    {
        if (_busy || _offered is not { } update) return;
        _busy = true;
        _check.IsEnabled = false;
        _install.IsEnabled = false;
        _progress.Value = 0;
        _progress.Visibility = Visibility.Visible;
        ShowResult("Downloading " + update.SizeText + "...", update.Notes);
        // Files go under the temp folder's GalnoRel directory, named by version, for example
        // GalnoRel-2.4.1.msi. The installer log is written beside the file as
        // GalnoRel-2.4.1.install.log.
        string path = Path.Combine(Path.GetTempPath(), "GalnoRel", "GalnoRel-" + update.Version + ".msi");
        // Progress<double> is created here on the UI thread and posts its callbacks back to it, so
        // the bar can be set directly.
        var got = await UpdateClient.DownloadAsync(update, path, new Progress<double>(p => _progress.Value = p));
        _progress.Visibility = Visibility.Collapsed;
        // This needs a value of its own because TryLaunch, which assigns it, is skipped when the
        // download is not ready.
        string problem = "";
        if (got.Ready && UnattendedInstaller.TryLaunch(got.Path, out problem, letWindowsAskForAdmin: true))
        {
            // The history entry is saved before shutdown, because the process exits straight after
            // and would otherwise leave no record of the install.
            _settings.RecordInstalled(update.Version, DateTime.UtcNow);
            _settings.SaveQuietly();
            ShowResult("Installing. GalnoRel closes and reopens.", null);
            // The installer takes over from here.
            Application.Current.Shutdown();
            return;
        }

        // The message uses the launch problem when the file arrived and the download problem when
        // it did not. The notes stay on screen either way.
        ShowResult(got.Ready ? "The installer could not be started: " + problem : got.Problem, update.Notes);
        _busy = false;
        // Refresh does not touch the install button, so it stays visible and enabled, and the same
        // _offered can be tried again.
        _install.IsEnabled = true;
        Refresh();
    }

    private void ShowResult(string text, string? notes)
    {
        _result.Text = text;
        _notes.Text = notes?.Trim() ?? "";
        // Notes that are null or only whitespace hide the block instead of showing an empty line.
        _notes.Visibility = string.IsNullOrWhiteSpace(notes) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One setting's box, saved on the click that changes it.</summary>
    private CheckBox Switch(string label, Func<UpdateSettings, bool> read, Action<UpdateSettings, bool> write)
    {
        var box = new CheckBox { Content = label, Margin = new Thickness(0, 8, 0, 0) };
        box.Click += (_, _) =>
        {
            // Loaded fresh, so a check the booth recorded meanwhile is kept.
            var settings = UpdateSettings.Load();
            // An indeterminate box reads as false here.
            write(settings, box.IsChecked == true);
            settings.SaveQuietly();
            // The page's copy is kept in step so that a check started next uses the choice just
            // made.
            _settings = settings;
            // The box is set from what was written, so it matches the saved value even where the
            // write and the read differ, as with the beta channel.
            box.IsChecked = read(settings);
        };
        return box;
    }

    private static Border Card(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        var card = new Border { Child = panel };
        // A resource reference is looked up again when the theme's resources change, and a missing
        // key leaves the default look without throwing.
        card.SetResourceReference(StyleProperty, "Card");
        return card;
    }

    /// <summary>
    /// Returns the element it was given so it can sit inside a collection initializer. Text
    /// wraps.
    /// </summary>
    private static T Styled<T>(T element, string style) where T : FrameworkElement
    {
        element.SetResourceReference(StyleProperty, style);
        // Only TextBlocks are given wrapping, and every styled TextBlock on this page gets it.
        if (element is TextBlock text) text.TextWrapping = TextWrapping.Wrap;
        return element;
    }
}
