using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Core.Updates;
using GalnoRel.App.Kiosk;
using GalnoRel.App.Studio;
using GalnoRel.App.Updates;
using GalnoRel.Data;
using GalnoRel.Delivery.Ntfy;

namespace GalnoRel.App;

/// <summary>
///     The booth itself, shown full screen. It renders whichever screen the flow says is
///     current, and when a screen has several buttons, the whole screen is one image with
///     invisible hotspots laid over each button so the designer's work shows through.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow() : this(ResolveDefaultProfileDirectory())
    {
    }

    public MainWindow(string profileDirectory) : this(profileDirectory, false)
    {
    }

    /// <summary>A demo instance doesn't connect to the real printer or camera.</summary>
    public static MainWindow Demo(string profileDirectory) => new MainWindow(profileDirectory, true);

    /// <summary>
    /// Null means profiles may be changed. The same text is also sent in the status list, so the
    /// phone can show why it can't.
    /// </summary>
    private string? ProfilesBlocked()
    {
        if (!_profile.Monitor.RemoteProfiles) return "Off on this booth. Check \"Let Booth Monitor switch and upload profiles\" under Phone app.";
        return null;
    }

    private string? RefuseProfileCommand(RemoteCommand command)
    {
        // The order decides which reason the phone sees. Source first, then this booth's setting,
        // then the key.
        if (command.Device == null) return "Profiles change from the Booth Monitor app only.";
        string? why = ProfilesBlocked();
        if (why != null) return why;
        // Required for a switch as well as an upload, so both commands are refused on the same
        // terms.
        if (_phones.Settings.CommandKeyBytes == null)
            return "This booth has no key to seal profiles with. Pair the phone again under Phone app.";
        return null;
    }

    private (bool Ok, string Message) SwitchProfileFromPhone(RemoteCommand command)
    {
        string? refused = RefuseProfileCommand(command);
        if (refused != null) return (false, "Profile not switched. " + refused);

        SwitchProfileRequest? request = RemoteProfiles.ParseSwitch(command.Args);
        if (request == null) return (false, "Profile not switched. The request could not be read.");

        string? chosen = RemoteProfiles.Find(ProfileStorage.ListProfileDirectories(ProfilesRoot), request.Profile);
        if (chosen == null)
            return (false, "Profile not switched. This booth has no profile called '" + request.Profile + "'.");

        return OfferSwitch(command, chosen);
    }

    private async Task<(bool Ok, string Message)> UploadProfileFromPhoneAsync(RemoteCommand command)
    {
        string? refused = RefuseProfileCommand(command);
        if (refused != null) return (false, "Profile not uploaded. " + refused);

        UploadProfileRequest? request = RemoteProfiles.ParseUpload(command.Args);
        if (request == null) return (false, "Profile not uploaded. The request could not be read.");

        // Taken now, not after the download: the download can take minutes, and the booth could change
        // profile before it finishes, so keeping what was asked for would keep the wrong one's design.
        string? running = _profile.SourceDirectory;
        if (running == null) return (false, "Profile not uploaded. This booth's profile has no folder.");

        // Only off this phone link's own command server.
        var server = _phones.Settings.Server;
        if (!RemoteProfiles.UrlAllowed(request.Url, server))
            return (false, "Profile not uploaded. The file is not on this booth's command server.");

        // MaxBytes, 15,728,640 bytes, is the most that is fetched. A null result covers
        // every failed download, so one message serves them all.
        byte[]? sealedPackage =
            await NtfyNotifier.DownloadAsync(request.Url, RemoteProfiles.MaxBytes, CancellationToken.None);
        if (sealedPackage == null)
            return (false, "Profile not uploaded. The file could not be downloaded. Files last 3 hours. Send it again.");

        // The key is read again after the download rather than reused from the refusal check. The
        // download can take minutes, and both a missing key and a file that won't open give the
        // same answer.
        byte[]? key = _phones.Settings.CommandKeyBytes;
        byte[]? package = key == null ? null : PhoneLink.OpenBytes(sealedPackage, key);
        if (key == null || package == null)
            return (false, "Profile not uploaded. The file wasn't sealed for this booth.");

        // Convert.ToHexString gives upper-case hex, so the comparison ignores case and a
        // lower-case digest in the request still matches.
        if (!string.Equals(
            Convert.ToHexString(SHA256.HashData(package)), request.Sha256, StringComparison.OrdinalIgnoreCase))
            return (false, "Profile not uploaded. The file that arrived is not the one sent.");

        // The unpacking of the folder is off the UI thread.
        string staging = Path.Combine(Path.GetTempPath(), "GalnoRel", "upload-" + Guid.NewGuid().ToString("N"));

        string directory;
        // Only the exception kinds listed in the catch become a message to the phone. Any other
        // leaves this method unhandled.
        try
        {
            Directory.CreateDirectory(staging);
            var packageFile = Path.Combine(staging, request.FileName);
            await File.WriteAllBytesAsync(packageFile, package);

            // Loaded from the folder captured before the download, so the import copies from the
            // profile that was running when the request arrived.
            Profile source = ProfileLoader.Load(running);
            directory = await Task.Run(() =>
                RemoteProfiles.ImportUpload(packageFile, ProfilesRoot, source));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException
                                      or System.Text.Json.JsonException or InvalidOperationException
                                      or ArgumentException)
        {
            App.LogHandled(ex, "UploadProfile");
            return (false, "Profile not uploaded. " + RemoteProfiles.PlainMessage(ex.Message));
        }
        finally
        {
            // The staging folder goes whether the import worked or threw. A failed delete is only
            // logged, so it never replaces the upload's own result or the exception being handled.
            try
            {
                Directory.Delete(staging, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                App.LogHandled(ex, "UploadProfile tidy");
            }
        }

        // MinValue makes the cached list look older than five minutes, so the next status rebuilds
        // it and the new profile reaches the phone straight away.
        _profileListUtc = DateTime.MinValue;
        var name = NameOf(directory);

        if (!request.Activate)
            return (true, "Uploaded as " + name + ". Switch to it from the app.");

        // Offered the same way a switch is - to run it needs a restart, and a booth mid-session finishes first.
        (bool Ok, string Message) switched = OfferSwitch(command, directory);
        return (switched.Ok, "Uploaded as " + name + ". " + switched.Message);
    }

    private static string NameOf(string directory) =>
        RemoteProfiles.List([directory], null)[0].Name;

    /// <summary>
    ///     Switches when it is safe, holds when it isn't. A switch has to wait for the guest to
    ///     finish, the same as an update does.
    /// </summary>
    private (bool Ok, string Message) OfferSwitch(RemoteCommand command, string directory)
    {
        string? running = _profile.SourceDirectory;
        if (running != null && RemoteProfiles.SamePath(running, directory))
            return (true, "Already running " + _profile.Name + ".");

        // The booth re-reads the named folder, so a folder that no longer loads is refused here.
        string? whyNot = RemoteProfiles.CheckTarget(directory);
        if (whyNot != null)
            return (false, "Profile not switched. " + RemoteProfiles.PlainMessage(whyNot));

        var name = NameOf(directory);
        var pending = new PendingProfileSwitch(command, directory, name);
        // At most one switch is held at a time. Busy means another is already waiting, and a
        // second is refused rather than queued.
        switch (_pendingProfile.Offer(pending, GuestInBooth))
        {
            case IdleGate.Held:
                return (true, "Switches to " + name + " when the guest finishes.");
            case IdleGate.AlreadyWaiting:
                return (false,
                    "Profile not switched. A switch is already waiting for the guest to finish. Send this one after it.");
            // Any other gate answer means nobody is in the booth, so the switch happens at once.
            default:
                return SwitchNow(command, directory, name);
        }
    }

    /// <summary>
    ///     Writes the journal and saves the chosen profile, so the next process boots from it.
    /// </summary>
    private (bool Ok, string Message) SwitchNow(RemoteCommand command, string directory, string name)
    {
        string? from = _profile.SourceDirectory;
        if (from == null) return (false, "Profile not switched. This booth's profile has no folder.");
        string journalPath = ProfileSwitchJournal.DefaultPath;

        try
        {
            // Read off the profile.json being left, so a profile that hadn't set up its own still talks
            // to the phone the customer has.
            Profile incoming = ProfileLoader.Load(directory);
            RemoteProfiles.CarryRemoteLink(ProfileLoader.Load(from), incoming);
            // The incoming profile is saved before the journal is written. If that save throws, no
            // journal exists and the next start behaves as a normal one.
            ProfileLoader.Save(incoming, directory);

            // The successor process reads this journal in SettleProfileSwitch to learn where it
            // came from and which command to answer.
            new ProfileSwitchJournal(from, directory, command.Id, command.Command, DateTime.UtcNow, null)
                .Save(journalPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                      or System.Text.Json.JsonException)
        {
            App.LogHandled(ex, "SwitchProfile");
            return (false, "Profile not switched. It could not be saved. See the booth's log.");
        }

        var app = Application.Current as App;
        if (app is null || !app.RestartOnProfile(this, directory))
        {
            // Without the restart the journal is dropped, so the new profile is not picked up.
            ProfileSwitchJournal.Clear(journalPath);
            return (false,
                "Profile not switched. The booth has restarted too often in the last few minutes. Try again later.");
        }

        // Set only once the restart has been accepted, never when the switch fails.
        _switchingProfile = true;
        return (true, "Switching to " + name + ". The booth restarts and is back in about a minute.");
    }

    /// <summary>Runs when the last session ends, where a switch that arrived mid-session comes to life.</summary>
    private void ApplyPendingProfile()
    {
        // Nothing happens unless a switch is waiting and the guest has left. Taking it empties the
        // gate for the next offer.
        if (_pendingProfile.TakeWhenIdle(GuestInBooth) is not { } pending) return;

        // Refused again at the last moment - the folder can have been deleted while the session ran.
        (bool Ok, string Message) result =
            RemoteProfiles.CheckTarget(pending.Directory) is { } whyNot
                ? (false, "Profile not switched. " + RemoteProfiles.PlainMessage(whyNot))
                : SwitchNow(pending.Command, pending.Directory, pending.Name);

        // The phone was told "when the guest finishes" at the time. This log, note and ack carry
        // the real outcome.
        _eventLogger.Log(_profile.Id, "RemoteCommand", pending.Command.Command + ": " + result.Message);
        _cloud.Note(result.Ok ? "info" : "fault", "From Booth Monitor: " + result.Message);
        _cloud.LastCommand = new RemoteCommandAck(pending.Command.Id, pending.Command.Command, result.Ok,
            result.Message, DateTime.UtcNow);
    }

    /// <summary>
    ///     If this process is the successor of one that switched profile, finishes the job - records the
    ///     profile as the one this machine is now on and tells the phone the switch happened (or why it
    ///     didn't). Does nothing in a normal start.
    /// </summary>
    private void SettleProfileSwitch()
    {
        var path = ProfileSwitchJournal.DefaultPath;
        ProfileSwitchJournal? pending;
        // A demo never settles a switch. When the running profile has no folder, the journal is
        // left on disk for a later start.
        if (_demo || (pending = ProfileSwitchJournal.Load(path)) is null ||
            _profile.SourceDirectory is not { } running) return;

        // First, because every step below can run long.
        ProfileSwitchJournal.Clear(path);

        (var switched, var message) = pending.Outcome(running, _profile.Name);

        // Written only for a switch that happened, so the launcher starts on what is actually running.
        if (switched)
            try
            {
                LauncherSettings launcher = LauncherSettings.Load();
                launcher.LastProfileDirectory = running;
                // From becomes the previous profile, and ProfilesForStatus marks it for the phone
                // as the one to go back to.
                launcher.PreviousProfileDirectory = pending.From;
                launcher.Save();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                App.LogHandled(ex, "SwitchProfile remember");
            }

        message = RemoteProfiles.PlainMessage(message);
        _eventLogger.Log(_profile.Id, "RemoteCommand", pending.Command + ": " + message);
        _cloud.Note(switched ? "info" : "fault", "From Booth Monitor: " + message);
        _cloud.LastCommand = new RemoteCommandAck(pending.CommandId, pending.Command, switched, message, DateTime.UtcNow);
        // Owed rather than pushed here, so the phone hears the outcome on the next status push.
        _statusPushOwed = true;
    }

    /// <summary>Every selectable program folder, marked up for the phone list.</summary>
    private GalnoRel.Core.Cloud.ProfilesStatus? ProfilesForStatus()
    {
        // When phones are off or remote profiles are refused, the phone gets no list at all.
        if (!PhonesOn || !_profile.Monitor.RemoteProfiles)
            return null;

        try
        {
            // Walking every profile folder and reading a profile.json from each must not run on every
            // status tick. It changes only when one is added, changed or removed, so keep the list for
            // a few minutes - it still reaches the phone within that.
            if (_profileList is null ||
                DateTime.UtcNow - _profileListUtc > TimeSpan.FromMinutes(5))
            {
                _profileList = RemoteProfiles.List(
                    ProfileStorage.ListProfileDirectories(ProfilesRoot),
                    _profile.SourceDirectory);
                _profileListUtc = DateTime.UtcNow;
            }

            // Matched on the folder name alone, ignoring case. Trimming first means
            // "C:\Profiles\Wedding\" gives "Wedding" rather than an empty name.
            var previous = LauncherSettings.Load().PreviousProfileDirectory;
            var previousEntry = previous is null
                ? null
                : _profileList.FirstOrDefault(e =>
                        string.Equals(
                            e.Folder,
                            Path.GetFileName(Path.TrimEndingDirectorySeparator(previous)),
                            StringComparison.OrdinalIgnoreCase));
            // Null if that entry has gone or is still active
            var previousFolder = previousEntry is { Active: false } ? previousEntry.Folder : null;

            // The last value is true while a switch is held for the guest to finish.
            return new GalnoRel.Core.Cloud.ProfilesStatus(_profileList, previousFolder, ProfilesBlocked(), _pendingProfile.Waiting is not null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.LogHandled(ex, "Profiles for status");
            return null;
        }
    }

    /// <summary>Checking when the booth starts, then on the update timer - never while somebody is in it.</summary>
    private void BeginUpdateWatch()
    {
        _updateSettings = UpdateSettings.Load();
        // Guarded, because an exception escaping this async event handler would otherwise bring
        // down the booth instead of showing a fault.
        _updateTimer.Tick += async (_, _) => await GuardedAsync(LookForUpdateAsync, "Update check");
        _updateTimer.Start();

        if (_updateSettings.ShouldCheckOnLaunch())
        {
            // Not the moment the window opens - let the screen, the printer checks and the network
            // settle first.
            var soon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // Stops itself on its first tick, so the launch check runs exactly once, 20 seconds
            // in.
            soon.Tick += async (_, _) =>
            {
                soon.Stop();
                await GuardedAsync(LookForUpdateAsync, "Update check");
            };
            soon.Start();
        }
    }

    /// <summary>
    /// The event check uses local time, so a scheduled event is judged by the booth's own clock.
    /// </summary>
    private GalnoRel.Core.Updates.BoothMoment CurrentBoothMoment() => new(
        _stateMachine.CurrentSession != null,
        _profile.Activity.EventAt(DateTime.Now) != null,
        GalnoRel.App.Updates.MeteredConnection.IsMetered());

    // Back at the welcome screen, nobody in a session.
    private bool IsIdle => _stateMachine.CurrentSession == null
                           && string.Equals(_stateMachine.CurrentScreen.Id, _profile.StartScreenId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Asks the service, and offers the update if there is one and the booth is between guests.</summary>
    private async Task LookForUpdateAsync()
    {
        // The order matters. A check already running, an offer already on screen or a guest in the
        // booth each end the tick before any network call.
        if (_updateWorkInFlight) return;
        if (_updateOfferShown) return; // Already on the screen, and still waiting on a deliberate answer
        if (!IsIdle) return;

        // An update found earlier is offered again without asking the service a second time.
        AvailableUpdate? held = _offeredUpdate;
        if (held is not null)
        {
            OfferUpdateIfAllowed(held); // A hold for later, tried again once the booth is free
            return;
        }

        if (!_updateSettings.ShouldCheck(DateTime.UtcNow) && !_updateSettings.ShouldCheckOnLaunch()) return;

        // Set before the first await, because the timer keeps ticking while the check and download
        // are awaited. The finally clears it even when they throw.
        _updateWorkInFlight = true;
        try
        {
            UpdateCheckResult result = await UpdateClient.CheckAsync(
                _updateSettings,
                GalnoRel.App.Studio.UpdatesControl.CurrentVersion,
                SafeFingerprint(),
                SafeLicenceKey(),
                CancellationToken.None);
            // A check that found nothing is still a check - the booth asks once a day, not on every loop.
            _updateSettings.RecordCheck(DateTime.UtcNow);
            _updateSettings.SaveQuietly();
            // An unreachable service and "no update" both end here. The check is still recorded,
            // so a failure waits for the next day too.
            if (!result.Checked || result.Update is not { } update) return;

            // Kept even if it can't be offered now, so a later tick offers it from the hold above.
            _offeredUpdate = update;

            // Download in the background when the settings say so and the update could be offered now
            if (_updateSettings.DownloadInBackground &&
                UpdateGate.CanOffer(update, _updateSettings, CurrentBoothMoment(), DateTime.UtcNow).Allowed)
            {
                // Named by version, so the same update downloads to the same file.
                string path = InstallerPathFor(update);
                UpdateClient.DownloadResult got = await UpdateClient.DownloadAsync(update, path);
                if (got.Ready) _readyInstallerPath = got.Path; // Otherwise installing downloads it instead
            }

            OfferUpdateIfAllowed(update);
        }
        finally
        {
            _updateWorkInFlight = false;
        }
    }

    /// <summary>Puts the offer on the screen, but only if it is allowed to be there - again, right now.</summary>
    private void OfferUpdateIfAllowed(AvailableUpdate update)
    {
        if (_updateOfferShown) return;
        if (!IsIdle) return; // Somebody has come in since the download finished - wait until they are out again
        if (!UpdateGate.CanOffer(update, _updateSettings, CurrentBoothMoment(), DateTime.UtcNow).Allowed) return;

        // Marked as shown before the banner is filled, so a tick arriving meanwhile stops at the
        // first guard.
        _updateOfferShown = true;
        UpdateBannerTitle.Text = update.Mandatory
            ? "GalnoRel " + update.Version + " is a required update"
            : "GalnoRel " + update.Version + " is available";

        string size = ReadyInstallerFor(update).Length > 0
            ? "Already downloaded and checked. Installing takes a moment."
            : "The download is " + update.SizeText + ".";

        string notes = string.IsNullOrWhiteSpace(update.Notes) ? "" : "\n\n" + update.Notes.Trim();
        UpdateBannerBody.Text =
            $"You are running {GalnoRel.App.Studio.UpdatesControl.CurrentVersion}. {size} " +
            "Profiles, designs and photos are kept." + notes;

        // A required update offers no skip, only install or later.
        UpdateIgnoreButton.Visibility = update.Mandatory ? Visibility.Collapsed : Visibility.Visible;
        UpdateBannerStatus.Visibility = Visibility.Collapsed;
        UpdateBannerProgress.Visibility = Visibility.Collapsed;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void HideUpdateBanner()
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>Where an update's installer is downloaded: named by version, so the same update
    /// downloads to the same file.</summary>
    private static string InstallerPathFor(AvailableUpdate update) =>
        Path.Combine(Path.GetTempPath(), "GalnoRel", "GalnoRel-" + update.Version + ".msi");

    /// <summary>The installer already downloaded for this same version, or "" when there is none.</summary>
    private string ReadyInstallerFor(AvailableUpdate update) =>
        string.Equals(Path.GetFileName(_readyInstallerPath), Path.GetFileName(InstallerPathFor(update)),
            StringComparison.OrdinalIgnoreCase) ? _readyInstallerPath : "";

    private async void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        AvailableUpdate? update = _offeredUpdate;
        if (update is null) { HideUpdateBanner(); return; }

        // A guest can have come in after the banner appeared, so this is checked again before the
        // password is asked for.
        if (_stateMachine.CurrentSession != null)
        {
            UpdateBannerStatus.Text = "Somebody is using the booth. The update waits.";
            UpdateBannerStatus.Visibility = Visibility.Visible;
            return;
        }

        if (!await AttendantApprovesAsync("Attendant password to install the update")) return;

        // All three buttons stay disabled while the download and launch run, so a second click
        // cannot start them twice. Each failure path turns them back on.
        UpdateInstallButton.IsEnabled = false;
        UpdateLaterButton.IsEnabled = false;
        UpdateIgnoreButton.IsEnabled = false;

        string path = ReadyInstallerFor(update);
        if (path.Length == 0)
        {
            UpdateBannerStatus.Text = "Downloading " + update.SizeText + "...";
            UpdateBannerStatus.Visibility = Visibility.Visible;
            UpdateBannerProgress.Value = 0;
            UpdateBannerProgress.Visibility = Visibility.Visible;

            string dest = InstallerPathFor(update);
            // Progress<double> is created on the UI thread and reports back through it, so the bar
            // can be set directly.
            UpdateClient.DownloadResult got = await UpdateClient.DownloadAsync(
                update, dest,
                new Progress<double>(p => UpdateBannerProgress.Value = p));

            UpdateBannerProgress.Visibility = Visibility.Collapsed;
            if (!got.Ready)
            {
                UpdateBannerStatus.Text = got.Problem;
                UpdateInstallButton.IsEnabled = true;
                UpdateLaterButton.IsEnabled = true;
                UpdateIgnoreButton.IsEnabled = true;
                return;
            }
            path = got.Path;
        }

        UpdateBannerStatus.Text = "Installing. The booth closes and reopens.";
        // From the banner, Windows may ask for admin rights. The remote path below passes false.
        if (!UnattendedInstaller.TryLaunch(path, out string problem, true))
        {
            UpdateBannerStatus.Text = "The installer could not be started: " + problem;
            UpdateInstallButton.IsEnabled = true;
            UpdateLaterButton.IsEnabled = true;
            UpdateIgnoreButton.IsEnabled = true;
            return;
        }

        // Recorded only once the installer has actually started.
        _updateSettings.RecordInstalled(update.Version, DateTime.UtcNow);
        _updateSettings.SaveQuietly();
        // The installer takes over from here and restarts the booth once the files are in place.
        Application.Current.Shutdown();
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        _updateSettings.RemindLater(DateTime.UtcNow, 24);
        _updateSettings.SaveQuietly();
        HideUpdateBanner();
        // Answered: the held update is offered again once the reminder is due.
        _updateOfferShown = false;
    }

    private async void UpdateIgnore_Click(object sender, RoutedEventArgs e)
    {
        // Skipping an update is an attendant's call, not a guest's - and it is the call most likely to
        // quietly leave a booth short of a security fix.
        if (!await AttendantApprovesAsync("Attendant password to skip this update")) return;

        AvailableUpdate? update = _offeredUpdate;
        if (update is not null)
        {
            // The skip is stored against this version alone, so a later version is offered again.
            _updateSettings.Skip(update.Version);
            _updateSettings.SaveQuietly();
        }
        HideUpdateBanner();
        // Answered, and the skipped update is dropped, so the next check asks the service.
        _updateOfferShown = false;
        _offeredUpdate = null;
    }

    internal static string SafeFingerprint()
    {
        try { return App.License.Fingerprint; }
        catch (Exception) { return ""; }
    }

    internal static string SafeLicenceKey()
    {
        try
        {
            return App.License.State.License?.LicenseId ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    ///     Checks for an update and, if there is one, downloads it, starts the installer and closes the
    ///     booth so the installer can reopen it on the new version.
    /// </summary>
    internal async Task<(bool Ok, string Message)> UpdateAndRestartAsync()
    {
        string current = UpdatesControl.CurrentVersion;
        UpdateCheckResult check;
        try
        {
            check = await UpdateClient.CheckAsync(
                _updateSettings,
                current,
                SafeFingerprint(),
                SafeLicenceKey(),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            return (false, "Could not check for an update: " + ex.Message);
        }

        // Checked is false when the service could not be reached, which differs from reaching it
        // and finding no update.
        if (!check.Checked)
            return (false, "Could not reach the update service. Nothing was changed.");

        AvailableUpdate? update = check.Update;
        if (update is null)
            return (true, "Already on the latest version (" + current + "). Nothing to install.");

        // Only an installer already downloaded for this same version is reused.
        string path = ReadyInstallerFor(update);
        if (path.Length == 0)
        {
            string dest = InstallerPathFor(update);
            UpdateClient.DownloadResult got = await UpdateClient.DownloadAsync(update, dest);
            if (!got.Ready)
                return (false, "The update could not be downloaded. Nothing was changed: " + got.Problem);
            path = got.Path;
        }

        // Unlike the banner, this never lets Windows ask for admin rights.
        if (!UnattendedInstaller.TryLaunch(path, out string problem, letWindowsAskForAdmin: false))
            return (false, "The installer could not be started. Nothing was changed: " + problem);

        _updateSettings.RecordInstalled(update.Version, DateTime.UtcNow);
        _updateSettings.SaveQuietly();
        Application.Current.Shutdown();

        return (true, "Updating to " + update.Version + " and restarting.");
    }

    /// <summary>One AI photo has been taken or has failed. Restyle and fill this session's tokens so
    /// the screen shows the real thing.</summary>
    private void OnAiPhotoReady()
    {
        Screen screen = _stateMachine.CurrentScreen;
        // Only a screen with AI-conditional elements is rebuilt. Any other keeps its layers and
        // has just the image and texts refreshed.
        if (screen.ElementConditions.Values.Any(w =>
                w is ShowWhen.AiPendingOnly or ShowWhen.AiDoneOnly))
        {
            // Rebuild the screen so its conditional elements follow the new state.
            RenderScreen(screen);
        }
        else
        {
            // Paint a returned AI image on its existing layer rather than redrawing the whole screen,
            // and restyle the texts that depend on it separately.
            RenderStripPreview(screen);
            RefreshScreenTexts();
        }
    }

    // Restyles the screen-text visuals in place from the token table; the photo, strip and background
    // are untouched, so a returning result or a token tick never repaints the whole page.
    private void RefreshScreenTexts()
    {
        ResolveScreenTexts();
        if (_stateMachine.IsAiPending) StartAiTicker();
        else StopAiTicker();
    }

    // Keep ticking while the result is still on its way, so the screen's own countdown and status
    // text move rather than sitting frozen. The tick re-checks IsAiPending each second and folds in
    // any result that has arrived by then.
    private void StartAiTicker()
    {
        // Only one ticker runs at a time. A second start while one is running does nothing.
        if (_aiTicker is not null) return;
        _aiTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _aiTicker.Tick += (_, _) =>
        {
            if (!_stateMachine.IsAiPending)
            {
                StopAiTicker();
                // The ticker is stopped first, so the refresh this triggers finds nothing pending
                // and does not start a new one.
                OnAiPhotoReady(); // pick up a result that landed since the last repaint
                return;
            }
            ResolveScreenTexts();
        };
        _aiTicker.Start();
    }

    private void ResolveScreenTexts()
    {
        var tokens = _stateMachine.ScreenTokens;
        // Only a Grid tagged with a ScreenText whose first child is a TextBlock is restyled.
        // Everything else on the layers is left as it is.
        foreach (UIElement child in _dynamicLayers.SelectMany(layer => layer.Children.OfType<UIElement>())
                     .Concat(HotspotCanvas.Children.OfType<UIElement>()))
            if (child is Grid block && block.Tag is ScreenText text && block.Children.Count > 0 &&
                block.Children[0] is TextBlock textBlock)
                StyledInlines.SetStyled(textBlock, text.Text, tokens);
    }

    private void StopAiTicker()
    {
        // Cleared so the next StartAiTicker builds a fresh timer.
        _aiTicker?.Stop();
        _aiTicker = null;
    }

    /// <summary>
    ///     One AI photo reached a definite outcome. It is logged, and alerted when it did not succeed.
    /// </summary>
    private void OnAiPhotoFinished(AiPhotoReport report)
    {
        // Any outcome other than Succeeded or Refused is logged as a failure.
        string kind = report.Outcome switch
        {
            AiOutcome.Done => "AiGenerated",
            AiOutcome.Refused => "AiRefused",
            _ => "AiFailed"
        };

        // Index is zero-based, so index 0 reads "photo 1". "0.#" turns 12.34 s into "12.3s" and
        // 12.0 s into "12s".
        string detail =
            $"{report.Service} {report.Model} photo {report.Index + 1} in {report.Elapsed.TotalSeconds:0.#}s" +
            (string.IsNullOrEmpty(report.Reason) ? "" : ": " + report.Reason);

        _eventLogger.Log(_profile.Id, kind, detail, report.EstimatedCost, report.SessionCode);

        // A refusal alerts too, since anything short of success does.
        if (report.Outcome != AiOutcome.Done)
            _cloud.Alert("ai-failed",
                string.IsNullOrEmpty(report.Reason) ? report.Service : report.Service + ": " + report.Reason);
    }

    // Late AI photos were filed into a session: log it and queue the session for the cloud again.
    private void OnAiSessionUpdated(string code)
    {
        _eventLogger.Log(_profile.Id, "AiSessionUpdated", "late AI photos filed", null, code);
        // Only a session still held in the recent records is queued again. Older codes are logged
        // only.
        if (_recentRecords.TryGetValue(code, out SessionRecord? record))
            QueueSessionForCloud(code, record);
    }

    private string? SessionCodeOrNull => _stateMachine.CurrentSession?.Code;

    /// <summary>
    ///     Runs work so that a failure is logged and reported as a fault rather than crashing the booth.
    /// </summary>
    private async Task GuardedAsync(Func<Task> work, string what)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // Every exception is caught here, so the caller never sees one. The attendant gets one
            // sentence, and the detail goes to the log and the fault.
            App.LogHandled(ex, what);
            // A single sentence on the screen is what an attendant can act on. A stack trace is not.
            OnFault(new BoothFault(BoothComponent.Unknown, "Something went wrong. Please tell an attendant.",
                what + " failed: " + ex.Message));
        }
    }

    private static string? TrialWatermarkText =>
        App.License.State.IsWatermarked ? "GALNOREL TRIAL" : null;
}
