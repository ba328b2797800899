using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using GalnoRel.App.Editor;
using GalnoRel.Core;
using GalnoRel.Core.Security;
using GalnoRel.App.Kiosk;
using GalnoRel.Core.Models;
using GalnoRel.Data;
using GalnoRel.App.Studio;

namespace GalnoRel.App;

public partial class LauncherWindow : Window
{
    private static string WindowsRoot =>
        ProfileStorage.ResolveProfilesRoot(AppContext.BaseDirectory);

    /// <summary>The folder the company's profiles and plugins actually live in, which for an iOS
    /// booth is inside the normal one.</summary>
    private string CurrentRoot => _ios ? ProfileStorage.IosProfilesRoot(WindowsRoot) : WindowsRoot;

    /// <summary>
    /// Kept in step with ProfileCombo.Items by index. SelectedProfileDirectory relies on that, and
    /// only LoadProfileList changes the two.
    /// </summary>
    private readonly List<string> _profileDirectories = new();
    private readonly LauncherSettings _settings;
    private LauncherLock _lock;
    private bool _unlockedThisVisit;
    private bool _loading;
    private bool _ios;
    /// <summary>
    /// Held only for the life of this window. The iOS choice is never written to settings.
    /// </summary>
    private string? _lastIos;

    public LauncherWindow()
    {
        _settings = LauncherSettings.Load();
        _lock = LauncherLock.Load();
        InitializeComponent();
        SnapshotHook.Attach(this);

        // Keep the window above the taskbar at every display scale.
        MaxHeight = SystemParameters.WorkArea.Height;

        ShowBrandLogo();
        BuildText.Text = DescribeBuild();
        ShowLockState();

        // Setting the check boxes below raises their Checked and Unchecked handlers. _loading
        // stops those handlers from writing settings or the startup registration back.
        _loading = true;
        ShowPlatform();
        LoadProfileList();
        AlwaysKioskCheck.IsChecked = _settings.AlwaysStartInKiosk;
        StartWithWindowsCheck.IsChecked = StartupRegistration.IsEnabled();
        _loading = false;

        // Update Check: a quiet question the moment this window opens, and only that, so an
        // update never lands in the middle of a booth day. Yes opens Studio on its Updates page.
        Loaded += async (_, _) => await OfferUpdateIfAnyAsync();
    }

    private async System.Threading.Tasks.Task OfferUpdateIfAnyAsync()
    {
        // Returns when there is no update or the operator declines it.
        if (!await Updates.UpdateAnnouncer.OfferIfAnyAsync(this)) return;
        var directory = SelectedProfileDirectory;
        if (directory == null)
        {
            MessageBox.Show(this, "Open Studio and go to Updates.", "Updates");
            return;
        }
        // The way into Studio asks for the same passwords as Open Studio.
        if (!LauncherAllows(LauncherAction.OpenStudio, "open Studio")) return;

        try
        {
            var profile = ProfileLoader.Load(directory);
            if (!IsStudioUnlocked(profile)) return;
            var editor = new StudioWindow(profile, directory);
            editor.Show();
            editor.GoTo("Updates");
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Studio could not be opened (" + ex.Message
                + "). Open it yourself and go to Updates.", "Could not open Updates");
        }
    }

    /// <summary>
    /// Shows the brand logo image on its round plate in place of the plain wordmark.
    /// Optional: if the image cannot be found or read, the wordmark stays.
    /// </summary>
    private void ShowBrandLogo()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "brand", "vertex-logo.png");
        if (!File.Exists(path)) return;
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file at EndInit, so the file is not held open.
            // IgnoreImageCache decodes it from disk again instead of reusing an earlier decode.
            // Freeze makes the bitmap read-only.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            BrandLogo.Source = bitmap;
            BrandLogoPlate.Visibility = Visibility.Visible;
            BrandWordmark.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            // Keep the wordmark.
        }
    }

    /// <summary>
    /// Describes the code that is running: its version and when this executable was last
    /// written, in local time.
    /// </summary>
    private static string DescribeBuild()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        try
        {
            // A null ProcessPath becomes an empty path, which File.GetLastWriteTime throws on. The
            // catch then gives the version-only line.
            var stamp = File.GetLastWriteTime(Environment.ProcessPath ?? "");
            // ToString(3) shows major.minor.build, for example 2.4.1.
            return $"Photo booth kiosk software  ·  v{version?.ToString(3)}  ·  built {stamp:MMM d, h:mm tt}";
        }
        catch (Exception)
        {
            return "Photo booth kiosk software  ·  v" + version?.ToString(3);
        }
    }

    /// <summary>
    /// Fills the picker with the profiles on the selected platform, one platform at a time,
    /// and selects the wanted one.
    /// </summary>
    private void LoadProfileList(string? selectDirectory = null)
    {
        // The previous value is restored rather than cleared, because the constructor calls this
        // while _loading is already true and must keep it true for the check boxes set afterwards.
        // While it is true, ProfileCombo_SelectionChanged does not save the selection the rebuild
        // causes.
        var wasLoading = _loading;
        _loading = true;
        _profileDirectories.Clear();
        ProfileCombo.Items.Clear();

        var directories = ProfileStorage.ListProfileDirectories(CurrentRoot);
        var names = directories.Select(DescribeProfile).ToList();
        var runs = LastRuns();
        for (var i = 0; i < directories.Count; i++)
        {
            _profileDirectories.Add(directories[i]);
            // Names are compared case-insensitively in the current culture. A name shared by two
            // or more profiles makes each card show its folder name in brackets, so the cards can
            // be told apart.
            var duplicated = names.Count(n => string.Equals(n, names[i], StringComparison.CurrentCultureIgnoreCase)) > 1;
            ProfileCombo.Items.Add(ProfileCard.For(directories[i], names[i], duplicated, runs, _ios));
        }

        UpdateProfileButtons();
        if (ProfileCombo.Items.Count > 0)
        {
            // An explicit directory wins. Otherwise iOS uses the in-memory _lastIos, and Windows
            // uses the saved start-up choice.
            var wanted = selectDirectory ?? (_ios ? _lastIos : _settings.ResolveStartupProfile(_profileDirectories));
            // FindIndex compares paths exactly, so a path that differs only in case is not found.
            // Both a missing path and a null wanted fall back to the first profile.
            var index = wanted == null ? 0 : _profileDirectories.FindIndex(d => d == wanted);
            ProfileCombo.SelectedIndex = index < 0 ? 0 : index;
        }
        _loading = wasLoading;
    }

    /// <summary>The name a profile is listed under. A profile whose file will not open is still
    /// listed, because hiding it would look like the booth had lost it and tempted someone to
    /// create a second one over the top.</summary>
    private static string DescribeProfile(string directory)
    {
        try
        {
            var name = ProfileLoader.Load(directory).Name;
            // A blank stored name falls back to the folder name.
            return string.IsNullOrWhiteSpace(name) ? Path.GetFileName(directory) : name;
        }
        catch (Exception)
        {
            // This suffixed text is also the name Delete asks to have typed back and the name
            // AvailableName compares against.
            return Path.GetFileName(directory) + " (will not open)";
        }
    }

    /// <summary>When each profile last ran a session and how many it has run, read from the
    /// booth's own session history. A booth whose history cannot be read simply shows every
    /// profile as never run, which is what a fresh install looks like anyway.</summary>
    private static Dictionary<string, (DateTime LastRan, int Sessions)> LastRuns()
    {
        // Profile Ids are matched case-insensitively. Only the sessions that
        // GetRecentSessions(2000) returns are counted.
        var runs = new Dictionary<string, (DateTime, int)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var group in new EventLogger().GetRecentSessions(2000).GroupBy(s => s.ProfileId, StringComparer.OrdinalIgnoreCase))
                runs[group.Key] = (group.Max(s => s.StartedUtc), group.Count());
        }
        catch (Exception)
        {
            // The cards say "Never run" rather than failing.
        }
        return runs;
    }

    private void UpdateProfileButtons()
    {
        var any = _profileDirectories.Count > 0;
        DuplicateProfileButton.IsEnabled = any;
        RenameProfileButton.IsEnabled = any;
        ExportProfileButton.IsEnabled = any;
        // On Windows, the last remaining profile cannot be deleted. On iOS, every profile can be.
        DeleteProfileButton.IsEnabled = _profileDirectories.Count > (_ios ? 0 : 1);
        CopyToIosButton.Visibility = PluginGates.IosBuilder && !_ios ? Visibility.Visible : Visibility.Collapsed;
        CopyToIosButton.IsEnabled = any;
    }

    // --- Platform --------------------------------------------------------------------

    private void WindowsTab_Click(object sender, RoutedEventArgs e) => SwitchPlatform(false);

    private void IosTab_Click(object sender, RoutedEventArgs e) => SwitchPlatform(true);

    private void SwitchPlatform(bool ios, string? select = null)
    {
        _ios = ios;
        ShowPlatform();
        LoadProfileList(select);
        StatusText.Text = "";
    }

    private void ShowPlatform()
    {
        var enabled = PluginGates.IosBuilder;
        // With the iOS Builder gate off, the tab is forced back to Windows, so CurrentRoot never
        // points at the iOS root.
        if (!enabled) _ios = false;
        PlatformTabs.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        WindowsTabButton.IsChecked = !_ios;
        IosTabButton.IsChecked = _ios;

        var ios = _ios ? Visibility.Visible : Visibility.Collapsed;
        PublishButton.Visibility = ios;
        PublishHint.Visibility = ios;
        // There is no booth PC, so unattended start-up has nothing to apply to.
        UnattendedCard.Visibility = _ios ? Visibility.Collapsed : Visibility.Visible;

        ProfilesHint.Text = _ios
            ? "An iOS profile is a booth for an iPad or iPhone. You design it here, and the hardware is picked on the device."
            : "A profile is the whole booth: screens, strip, pricing, delivery and hardware. The selected one runs and is what Studio edits.";
        ListHint.Text = _ios
            ? "New starts an empty iOS booth. To bring a Windows booth over, use Copy to iOS on the Windows booths tab."
            : "New starts an empty booth. Import adds a profile and never replaces one you have.";
    }

    private void RememberSelection(string? directory)
    {
        // Only a Windows choice is saved. An iOS choice is forgotten when the window closes.
        if (_ios) _lastIos = directory;
        else
        {
            _settings.LastProfileDirectory = directory;
            SaveSettings();
        }
    }

    /// <summary>
    /// Brings a Windows booth over to iOS as a new profile. The Windows profile is left
    /// unchanged.
    /// </summary>
    private void CopyToIos_Click(object sender, RoutedEventArgs e)
    {
        var directory = SelectedProfileDirectory;
        if (directory == null) return;
        if (!LauncherAllows(LauncherAction.CreateProfile, "copy this profile to iOS")) return;
        Profile windowsProfile;
        try
        {
            windowsProfile = ProfileLoader.Load(directory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open that profile, so it cannot be copied: " + ex.Message, "Copy to iOS");
            return;
        }

        var dialog = new CopyToIosWindow(windowsProfile, directory, ProfileStorage.IosProfilesRoot(WindowsRoot)) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.CreatedDirectory == null) return;
        // Set here as well, so coming back to the iOS tab later in this visit selects the copy
        // again.
        _lastIos = dialog.CreatedDirectory;
        SwitchPlatform(true, dialog.CreatedDirectory);
        StatusText.Text = $"Copied to iOS as '{DescribeProfile(dialog.CreatedDirectory)}'. '{DescribeProfile(directory)}' is unchanged.";
    }

    /// <summary>Run demo: runs an iOS profile on this PC, with nothing to set up.</summary>
    private void RunDemo(string directory)
    {
        try
        {
            MainWindow.Demo(directory).Show();
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "Run demo");
            MessageBox.Show(this, "The demo could not start: " + ex.Message, "Run demo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private string? AskForName(string title, string defaultValue)
    {
        var dialog = new TextPromptWindow(title, "Profile name", defaultValue) { Owner = this };
        if (dialog.ShowDialog() != true) return null;
        var name = dialog.Value.Trim();
        // A name that is too long is shortened rather than refused.
        if (name.Length > ProfileLimits.MaxProfileName)
        {
            // Cut to 60 chars, then trailing spaces are dropped. Example: a 75-char name becomes
            // 60 or fewer. It cannot become empty, because the input was trimmed first.
            name = name[..ProfileLimits.MaxProfileName].TrimEnd();
            StatusText.Text = $"Names are limited to {ProfileLimits.MaxProfileName} characters. Shortened to '{name}'.";
        }
        if (name.Length > 0) return name;

        StatusText.Text = "A profile needs a name.";
        return null;
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        // Help opens with the selected profile, when there is one that opens.
        Profile? selected = null;
        var directory = SelectedProfileDirectory;
        if (directory != null)
        {
            try { selected = ProfileLoader.Load(directory); }
            catch (Exception) { /* no profile selected, or it will not open */ }
        }
        new HelpWindow(selected) { Owner = this }.ShowDialog();
    }

    // --- The launcher's own lock ------------------------------------------------------

    private void LauncherLockButton_Click(object sender, RoutedEventArgs e)
    {
        // The stored file governs. After a change the lock is read again, and a lock that was
        // just set counts as unlocked for the rest of this visit.
        var dialog = new LauncherLockWindow(LauncherLock.Load()) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Changed)
        {
            _lock = LauncherLock.Load();
            // Setting a lock counts as unlocked for this visit. Turning it off leaves this false.
            _unlockedThisVisit = _lock.IsSet;
            StatusText.Text = _lock.IsSet ? "The launcher lock is saved." : "The launcher lock is off.";
        }
        ShowLockState();
    }

    /// <summary>Shows whether the launcher is protected right now, and whether this visit
    /// has unlocked it.</summary>
    private void ShowLockState()
    {
        if (!_lock.ProtectsAnything)
        {
            LauncherLockGlyph.Text = "\uE785";
            LauncherLockText.Text = "Lock";
            LauncherLockButton.ToolTip = "Lock the launcher with a password of its own";
            return;
        }
        LauncherLockGlyph.Text = _unlockedThisVisit ? "\uE785" : "\uE72E";
        LauncherLockText.Text = _unlockedThisVisit ? "Unlocked" : "Locked";
        LauncherLockButton.ToolTip = _unlockedThisVisit
            ? "Unlocked until this window closes. Click to change the lock."
            : "Protected actions ask for the launcher password. Click to change the lock.";
    }

    /// <summary>Returns true when the action may go ahead: unprotected, already unlocked this
    /// visit, or the right password was typed. A wrong password says so and returns false.</summary>
    private bool LauncherAllows(LauncherAction action, string what)
    {
        // One correct password unlocks every protected action until this window closes, not just
        // the action that asked. Cancelling the keyboard returns false without a message.
        if (_unlockedThisVisit || !_lock.Protects(action)) return true;

        var keyboard = new TouchKeyboardWindow("Enter the launcher password to " + what, TouchKeyboardMode.Password) { Owner = this };
        if (keyboard.ShowDialog() != true) return false;
        // A null result is checked as an empty password.
        if (!_lock.Verify(keyboard.Result ?? ""))
        {
            StatusText.Text = "Wrong launcher password.";
            return false;
        }
        _unlockedThisVisit = true;
        ShowLockState();
        return true;
    }

    // --- New and Import ---------------------------------------------------------------

    /// <summary>
    /// New creates an empty profile: on iOS under the name asked for, otherwise through the
    /// new-profile dialog, which may copy services over from an existing profile. No existing
    /// profile is modified.
    /// </summary>
    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!LauncherAllows(LauncherAction.CreateProfile, "create a profile")) return;

        if (_ios)
        {
            var iosName = AskForName("New iOS booth", "New iOS Booth");
            if (iosName == null) return;
            try
            {
                var directory = ProfileStorage.CreateBlankIosProfile(CurrentRoot, iosName);
                SelectCreated(directory, iosName, "It is sized for the " + Core.Ios.IosDevices.Default.Name + ". Open Studio to build it.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not create the profile: " + ex.Message, "New profile");
            }
            return;
        }

        // Only the Windows profiles listed now are offered as sources to copy services from.
        var sources = _profileDirectories.Select(dir => new NewProfileWindow.ProfileChoice(dir, DescribeProfile(dir))).ToList();
        var dialog = NewProfileWindow.ForNew(this, sources, "New Booth", SelectedProfileDirectory);
        if (dialog.ShowDialog() != true) return;

        try
        {
            // This is the same root as WindowsRoot, which is CurrentRoot here because the iOS
            // branch returned above.
            var directory = ProfileStorage.CreateBlankProfile(ProfileStorage.ResolveProfilesRoot(AppContext.BaseDirectory),
                dialog.ProfileName, dialog.IntegrationSourceDirectory, dialog.SelectedIntegrations);
            SelectCreated(directory, dialog.ProfileName,
                $"{DescribeCopiedIntegrations(dialog.SelectedIntegrations.Count)} Open Studio to build it.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not create the profile: " + ex.Message, "New profile");
        }
    }

    /// <summary>Duplicate copies the selected profile under a new name. Its API keys and
    /// passwords are copied only when the user chooses so.</summary>
    private void DuplicateProfile_Click(object sender, RoutedEventArgs e)
    {
        var directory = SelectedProfileDirectory;
        if (directory == null) return;
        if (!LauncherAllows(LauncherAction.CreateProfile, "duplicate this profile")) return;
        Profile profile;
        try
        {
            profile = ProfileLoader.Load(directory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open that profile, so it cannot be duplicated: " + ex.Message, "Duplicate profile");
            return;
        }

        var dialog = NewProfileWindow.ForDuplicate(this, profile, DescribeProfile(directory) + " copy");
        if (dialog.ShowDialog() != true) return;

        try
        {
            var copy = ProfileStorage.DuplicateProfile(directory, dialog.ProfileName, dialog.CopyCredentials);
            SelectCreated(copy, dialog.ProfileName, dialog.CopyCredentials
                ? "Its API keys and passwords were copied too."
                : ProfileIntegrations.HasCredentials(profile)
                    ? "Its API keys and passwords were not copied. Paste each one in again."
                    : null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not duplicate the profile: " + ex.Message, "Duplicate profile");
        }
    }

    /// <summary>After New or Duplicate, make the new profile the selected one and saved, so Run
    /// Booth and Studio act on it rather than the one that was selected before.</summary>
    private void SelectCreated(string directory, string name, string? extra)
    {
        LoadProfileList(directory);
        RememberSelection(directory);
        StatusText.Text = $"Created '{name}'. It is now the active profile." + (string.IsNullOrWhiteSpace(extra) ? "" : " " + extra.Trim());
    }

    private static string DescribeCopiedIntegrations(int count) => count switch
    {
        0 => "Nothing was copied from another profile.",
        1 => "One service was copied over.",
        _ => $"{count} services were copied over.",
    };

    private void RenameProfile_Click(object sender, RoutedEventArgs e)
    {
        var directory = SelectedProfileDirectory;
        if (directory == null) return;
        if (!LauncherAllows(LauncherAction.ManageProfile, "rename this profile")) return;
        var name = AskForName("Rename profile", DescribeProfile(directory));
        if (name == null) return;

        try
        {
            ProfileStorage.RenameProfile(directory, name);
            LoadProfileList(directory);
            StatusText.Text = $"Renamed to '{name}'.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not rename the profile: " + ex.Message, "Rename profile");
        }
    }

    /// <summary>Deleting a profile asks for its name to be typed back first. The photos taken
    /// with it are kept, and the confirmation says so.</summary>
    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        var directory = SelectedProfileDirectory;
        if (directory == null) return;
        if (!LauncherAllows(LauncherAction.ManageProfile, "delete this profile")) return;
        var name = DescribeProfile(directory);

        var confirm = new TextPromptWindow("Delete profile",
            $"This permanently deletes '{name}', with its screens, strip layout and every setting. It cannot be undone." +
            Environment.NewLine + Environment.NewLine +
            "Photos already taken are kept." +
            Environment.NewLine + Environment.NewLine +
            "Type the profile's name to confirm:", "") { Owner = this };
        if (confirm.ShowDialog() != true) return;

        // The typed text is trimmed and matched case-insensitively. For a profile that will not
        // open, the text to type includes " (will not open)".
        if (!string.Equals(confirm.Value.Trim(), name, StringComparison.CurrentCultureIgnoreCase))
        {
            StatusText.Text = $"That did not match '{name}'. Nothing was deleted.";
            return;
        }

        try
        {
            ProfileStorage.DeleteProfile(directory);
            LoadProfileList();
            // No directory is passed, so the reload picks the start-up profile or the first one. A
            // null selection is saved when the list is now empty.
            RememberSelection(SelectedProfileDirectory);
            StatusText.Text = $"Deleted '{name}'.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not delete the profile: " + ex.Message, "Delete profile");
        }
    }

    private void ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        var directory = SelectedProfileDirectory;
        if (directory == null) return;
        if (!LauncherAllows(LauncherAction.ManageProfile, "export this profile")) return;
        var name = DescribeProfile(directory);
        Profile profile;
        try
        {
            profile = ProfileLoader.Load(directory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open that profile, so it cannot be exported: " + ex.Message, "Export profile");
            return;
        }

        // Credentials leave the PC only on a deliberate switch, never by default, so a package
        // can be swapped between booths or with staff without carrying anyone's accounts.
        var consent = new ExportProfileWindow(profile, name) { Owner = this };
        if (consent.ShowDialog() != true) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export profile",
            Filter = ProfilePackage.FileDialogFilter,
            DefaultExt = ".vbprofile",
            AddExtension = true,
            FileName = ProfileStorage.ToFolderName(name) + ".vbprofile",
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var info = ProfilePackage.Export(directory, dialog.FileName, consent.IncludeCredentials);
            StatusText.Text = $"Exported '{info.ProfileName}' ({info.ScreenCount} screen(s), {info.FileCount} file(s), {DescribeSize(info.TotalBytes)}) to {Path.GetFileName(dialog.FileName)}."
                + (info.CarriesCredentials ? $" It carries {info.IncludedCredentials.Count} of your account details. Treat the file as a live credential." : " No account details are in it.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not export the profile: " + ex.Message, "Export profile");
        }
    }

    /// <summary>
    /// Import adds the profile beside the existing ones. Its folder name is made to be unique,
    /// so importing can never overwrite a profile on this PC, and its display name is suffixed
    /// (Name (2)) when a profile with that name already exists.
    /// </summary>
    private void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!LauncherAllows(LauncherAction.CreateProfile, "import a profile")) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import profile",
            Filter = ProfilePackage.FileDialogFilter,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;

        ProfilePackageInfo info;
        try
        {
            info = ProfilePackage.Peek(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not read that file: " + ex.Message, "Import profile");
            return;
        }

        var confirm = $"'{info.ProfileName}'" +
            (string.IsNullOrWhiteSpace(info.Description) ? "" : Environment.NewLine + info.Description) +
            Environment.NewLine + Environment.NewLine +
            $"{info.ScreenCount} screen(s), {info.StripDesignCount} saved strip design(s), {info.FileCount} file(s), {DescribeSize(info.TotalBytes)}." +
            Environment.NewLine +
            $"Exported {info.ExportedUtc.ToLocalTime():MMM d, yyyy, h:mm tt}" +
            (string.IsNullOrWhiteSpace(info.ExportedByVersion) ? "" : " by GalnoRel " + info.ExportedByVersion) +
            "." + Environment.NewLine + Environment.NewLine +
            "This is added as a new profile. Nothing on this PC is changed." + Environment.NewLine + Environment.NewLine +
            (info.CarriesCredentials
                ? "This file includes the sender's credentials:" + Environment.NewLine +
                  string.Join(Environment.NewLine, info.IncludedCredentials.Select(c => "  - " + c)) + Environment.NewLine + Environment.NewLine +
                  "The booth will use those accounts and bill them. Replace them under Delivery, Cloud and AI Setup before an event." + Environment.NewLine + Environment.NewLine
                : "It carries no API keys or account details. Each service needs setting up before it can send." + Environment.NewLine + Environment.NewLine) +
            "Import it?";
        if (MessageBox.Show(this, confirm, "Import profile", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        try
        {
            // The package always lands in the current tab's root first, with a 2 GiB cap (2L *
            // 1024 * 1024 * 1024 = 2,147,483,648 bytes). Only after it is unpacked can its IsIos
            // flag be read, so a package from the other platform is moved afterwards.
            var directory = ProfilePackage.Import(dialog.FileName, CurrentRoot, AvailableName(info.ProfileName), 2L * 1024 * 1024 * 1024);
            var ios = ProfileLoader.Load(directory).IsIos;
            if (ios != _ios)
            {
                if (ios && !PluginGates.IosBuilder)
                {
                    // The folder was created a moment ago by this import, so deleting it removes
                    // nothing that was on this PC before.
                    Directory.Delete(directory, true);
                    MessageBox.Show(this, "That file holds an iOS booth. Turn on the iOS Builder under Studio > This PC > Experimental, then import it again.", "Import profile");
                    return;
                }
                var moveTo = ios ? ProfileStorage.IosProfilesRoot(WindowsRoot) : WindowsRoot;
                // The target root may not exist yet, for example the iOS root before any iOS
                // profile has been made.
                Directory.CreateDirectory(moveTo);
                // UniqueFolderName keeps the move from colliding with a folder already under the
                // other root.
                var moved = Path.Combine(moveTo, ProfileStorage.UniqueFolderName(moveTo, Path.GetFileName(directory)));
                Directory.Move(directory, moved);
                directory = moved;
                // The tab is switched before the list is reloaded, so the reload reads the root
                // the profile now lives in and can select it.
                _ios = ios;
                ShowPlatform();
            }
            LoadProfileList(directory);
            RememberSelection(directory);
            StatusText.Text = $"Imported '{DescribeProfile(directory)}'. It is now the active profile.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not import the profile: " + ex.Message, "Import profile");
        }
    }

    /// <summary>The name an import should use: the wanted name, or that name with (2), (3) and
    /// so on when a profile on this platform already has it.</summary>
    private string AvailableName(string wanted)
    {
        var baseName = string.IsNullOrWhiteSpace(wanted) ? "Imported Booth" : wanted.Trim();
        // Only the names on the current tab are considered. Example: with "Wedding" and "Wedding
        // (2)" taken, the result is "Wedding (3)".
        var existing = _profileDirectories.Select(DescribeProfile).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!existing.Contains(baseName)) return baseName;
        for (var number = 2; number < 1000; number++)
        {
            var candidate = $"{baseName} ({number})";
            if (!existing.Contains(candidate)) return candidate;
        }
        // Once (2) to (999) are all taken, the wanted name is used as it is. The folder name is
        // still made unique by the import.
        return baseName;
    }

    /// <summary>
    /// Binary units. For example, 1,572,864 bytes shows as "1.5 MB" and 2,048 bytes as "2 KB". KB
    /// is shown with no decimals, and MB and GB with at most one.
    /// </summary>
    private static string DescribeSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024 * 1024):0.#} GB",
        >= 1024 * 1024 => $"{bytes / (1024d * 1024):0.#} MB",
        >= 1024 => $"{bytes / 1024d:0} KB",
        _ => $"{bytes} bytes",
    };

    /// <summary>
    /// Null when nothing is selected or the index falls outside the directory list.
    /// </summary>
    private string? SelectedProfileDirectory =>
        ProfileCombo.SelectedIndex >= 0 && ProfileCombo.SelectedIndex < _profileDirectories.Count
            ? _profileDirectories[ProfileCombo.SelectedIndex] : null;

    private void ProfileCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The caption is updated even while loading. Only the saving below is skipped.
        RunKioskButton.Content = (_ios ? "Run demo" : "Run Booth") + (ProfileCombo.SelectedItem is ProfileCard card ? "  ·  " + card.Name : "");
        if (_loading) return;

        // Remember the choice even when the window is closed straight away.
        var directory = SelectedProfileDirectory;
        if (directory != null) RememberSelection(directory);
    }

    private void AlwaysKioskCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        _settings.AlwaysStartInKiosk = AlwaysKioskCheck.IsChecked == true;
        // With nothing selected, the previously saved profile is kept.
        _settings.LastProfileDirectory = SelectedProfileDirectory ?? _settings.LastProfileDirectory;
        SaveSettings();

        StatusText.Text = _settings.AlwaysStartInKiosk
            ? "This booth now starts in kiosk mode. Hold Shift while it starts to get back here."
            : "This booth now starts on this screen.";
    }

    private void StartWithWindowsCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        var wanted = StartWithWindowsCheck.IsChecked == true;
        if (StartupRegistration.TrySetEnabled(wanted, out var problem))
        {
            StatusText.Text = wanted ? "GalnoRel starts when this Windows account signs in." : "GalnoRel no longer starts with Windows.";
            return;
        }

        // Put the switch back so this window does not promise what Windows refused to do.
        _loading = true;
        StartWithWindowsCheck.IsChecked = StartupRegistration.IsEnabled();
        _loading = false;
        MessageBox.Show(this, "Could not change the Windows startup setting: " + problem, "Startup");
    }

    private bool IsStudioUnlocked(Profile profile)
    {
        // Checks the profile's own Studio lock, which is separate from the launcher lock.
        if (!profile.Security.StudioLocked) return true;

        var keyboard = new TouchKeyboardWindow(
            "Enter the admin password to open Studio",
            TouchKeyboardMode.Password) { Owner = this };
        if (keyboard.ShowDialog() != true) return false;

        if (profile.Security.VerifyPassword(keyboard.Result ?? ""))
            return true;

        StatusText.Text = "Wrong password.";
        return false;
    }

    private void SaveSettings()
    {
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not save this setting: " + ex.Message;
        }
    }

    private void RunKioskButton_Click(object sender, RoutedEventArgs e)
    {
        var directory = SelectedProfileDirectory;
        if (directory == null)
        {
            MessageBox.Show(this, "No profiles yet. Press New to create one.", "No profiles");
            return;
        }
        // The no-profiles message comes before the lock, so an empty booth never asks for a
        // password.
        if (!LauncherAllows(LauncherAction.RunBooth, "run the booth")) return;

        if (_ios)
        {
            RunDemo(directory);
            return;
        }

        try
        {
            // The pre-flight check asks before the booth opens.
            if (!PreflightRunner.ConfirmedReadyToOpen(ProfileLoader.Load(directory), this)) return;
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "Pre-flight");
            MessageBox.Show(this, "This profile could not be checked: " + ex.Message, "Could not start the booth",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Window booth;
        try
        {
            booth = new MainWindow(directory);
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "Run Booth");
            MessageBox.Show(this, "The booth could not start: " + ex.Message, "Could not start the booth",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The booth is shown before the launcher closes.
        booth.Show();
        Close();
    }

    /// <summary>Opens Studio on its iOS Devices page, where the selected iOS profile is sent to
    /// a connected device.</summary>
    private void PublishButton_Click(object sender, RoutedEventArgs e)
        => OpenStudio("iOS Devices");

    private void OpenEditorButton_Click(object sender, RoutedEventArgs e) => OpenStudio();

    private void OpenStudio(string? page = null)
    {
        var directory = SelectedProfileDirectory;
        if (directory == null)
        {
            MessageBox.Show(this, "No profiles yet. Press New to create one.", "No profiles");
            return;
        }
        if (!LauncherAllows(LauncherAction.OpenStudio, "open Studio")) return;

        Profile profile;
        try
        {
            profile = ProfileLoader.Load(directory);
        }
        catch (Exception ex)
        {
            App.LogHandled(ex, "Open Studio");
            MessageBox.Show(this,
                "Could not open that profile: " + ex.Message +
                Environment.NewLine + Environment.NewLine +
                "Delete it and import a copy, or restore its files.",
                "Could not open Studio");
            return;
        }
        // The profile's own Studio password is separate from the launcher lock. Both can be asked
        // for in turn.
        if (!IsStudioUnlocked(profile)) return;

        var editor = new StudioWindow(profile, directory);
        editor.Show();
        if (page != null) editor.GoTo(page);
        Close();
    }

    /// <summary>
    /// Bound by the list's item template. Folder stays empty unless the name is shared.
    /// </summary>
    private sealed record ProfileCard(string Name, string Folder, string Detail, string Ran, string Initial, System.Windows.Media.Brush Tint, System.Windows.Media.Brush Picture, Visibility IosBadge)
    {
        public static ProfileCard For(string directory, string name, bool duplicated,
            IReadOnlyDictionary<string, (DateTime LastRan, int Sessions)> runs, bool ios)
        {
            var folder = Path.GetFileName(directory);
            var detail = "";
            var ran = "Never run";
            // A profile that will not open keeps a null picture. The picture layer is then
            // transparent, and the tinted initial beneath it shows.
            System.Windows.Media.Brush picture = null!;
            try
            {
                var profile = ProfileLoader.Load(directory);
                var parts = new List<string> { profile.PaymentOptions.Enabled ? "Charges" : "Free" };

                var modes = string.Join(", ", profile.CaptureModes.EnabledKindsFor(profile.Session)
                    .Select(k => profile.CaptureModes.LabelOf(k).ToLowerInvariant()));
                if (modes.Length > 0) parts.Add(modes);

                parts.Add(!profile.PrintOptions.Enabled ? "no prints"
                    : profile.StripLayout.Enabled
                        ? $"{profile.StripLayout.StripWidthInches:0.#}×{profile.StripLayout.StripHeightInches:0.#} strip"
                        : "plain photo prints");

                // Only the channels that are ready to send are listed.
                var channels = profile.DeliveryChannels
                    .Where(Core.Models.DeliveryServices.IsReady)
                    .Select(c => Core.Models.DeliveryServices.ChannelLabel(c.Provider))
                    .ToList();
                parts.Add(channels.Count == 0 ? "no sending" : string.Join(", ", channels) + " ready");

                if (profile.Cloud.Enabled) parts.Add("cloud on");

                if (ios)
                {
                    // An iOS card names the device the booth is sized for instead of the
                    // booth PC's printing and sending.
                    var device = Core.Ios.IosDevices.For(profile.Display);
                    // An iOS card replaces the whole list, dropping the print, sending and cloud
                    // parts built above.
                    parts = new List<string> { device.Name + (profile.Display.IsPortrait ? ", upright" : ", on its side"),
                                               profile.PaymentOptions.Enabled ? "Charges" : "Free" };
                    if (modes.Length > 0) parts.Add(modes);
                    ran = "Not published yet";
                }

                detail = string.Join(" · ", parts);
                picture = ProfilePicture.Brush(directory, profile.Picture, 88);
                // Run history is looked up by profile Id, case-insensitively, and never for an iOS
                // card.
                if (!ios && runs.TryGetValue(profile.Id, out var stats))
                    ran = $"Last ran {stats.LastRan.ToLocalTime():MMM d, h:mm tt} · {stats.Sessions:N0} session{(stats.Sessions == 1 ? "" : "s")}";
            }
            catch (Exception)
            {
                detail = "This profile will not open. Delete it or restore its files.";
            }

            // A colour derived from the name, so profiles can be told apart at a glance and the
            // same profile gets the same colour every time.
            var brush = new System.Windows.Media.SolidColorBrush(FromHsl(StableHue(name), 0.45, 0.42));
            brush.Freeze();
            // Takes the first UTF-16 char. An empty name shows "?".
            var initial = name.Length > 0 ? name[..1].ToUpperInvariant() : "?";
            return new ProfileCard(name, duplicated ? "(" + folder + ")" : "", detail, ran, initial, brush, picture,
                ios ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>FNV-1a of the name, reduced to a hue in degrees.</summary>
        private static int StableHue(string name)
        {
            // The 32-bit FNV-1a offset basis and prime, applied to each UTF-16 char. uint
            // multiplication wraps, and the result modulo 360 is always a hue from 0 to 359.
            uint hash = 2166136261;
            foreach (var c in name)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)(hash % 360);
        }

        /// <summary>
        /// h is in degrees from 0 to 360; s and l run from 0 to 1. With the card's s = 0.45 and l =
        /// 0.42: c = 0.378 and m = 0.231, so every channel lies between 58 and 155. For example, h
        /// = 0 gives RGB(155, 58, 58).
        /// </summary>
        private static System.Windows.Media.Color FromHsl(double h, double s, double l)
        {
            var c = (1 - Math.Abs(2 * l - 1)) * s;
            var x = c * (1 - Math.Abs((h / 60) % 2 - 1));
            var m = l - c / 2;
            var (r, g, b) = h < 60 ? (c, x, 0.0)
                : h < 120 ? (x, c, 0.0)
                : h < 180 ? (0.0, c, x)
                : h < 240 ? (0.0, x, c)
                : h < 300 ? (x, 0.0, c)
                : (c, 0.0, x);
            // The byte casts truncate rather than round, so 0.609 * 255 = 155.3 becomes 155.
            return System.Windows.Media.Color.FromRgb(
                (byte)((r + m) * 255),
                (byte)((g + m) * 255),
                (byte)((b + m) * 255));
        }
    }
}
