using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalnoRel.Core;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Licensing;

namespace GalnoRel.App;

/// <summary>
/// The program: the services every window shares (the licence, the plugins, the internet
/// monitor, the log) and the restart that hands the kiosk over to a new process.
/// </summary>
public partial class App : Application
{
    /// <summary>The argument a restarted process gets: open the kiosk on the folder that follows it.</summary>
    public const string KioskArgument = "--kiosk";

    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel");

    private static readonly object LogGate = new();

    // Published once, whichever thread asks first: the hourly check-in and the connection
    // readings reach these off the UI thread, and a second instance would miss the windows'
    // subscriptions to the first.
    private static LicenseService? _license;
    private static PluginLicenseService? _plugins;
    private static InternetMonitor? _internet;

    /// <summary>The booth's product licence, read from this machine's hardware.</summary>
    public static LicenseService License => LazyInitializer.EnsureInitialized(ref _license, () => new LicenseService(new MachineIdentityReader()));

    /// <summary>The plugin licences, judged against the same machine fingerprint.</summary>
    public static PluginLicenseService Plugins => LazyInitializer.EnsureInitialized(ref _plugins, () => new PluginLicenseService(() => License.Fingerprint));

    /// <summary>Session recording and the rest of the JalleDor features need their plugin.</summary>
    public static bool SessionRecordingUnlocked => Plugins.IsUnlocked(PluginCatalog.SessionRecording);

    /// <summary>Watches whether the internet answers, for the screens that skip themselves offline.</summary>
    public static InternetMonitor Internet => LazyInitializer.EnsureInitialized(ref _internet, () => new InternetMonitor());

    /// <summary>Test mode's simulated outage wins; otherwise what the monitor last heard.</summary>
    public static bool InternetDown(GalnoRel.Core.TestingSettings testing) =>
        testing.Enabled && testing.SimulateInternetDown || Internet.IsDown;

    /// <summary>The file every handled error is written to.</summary>
    public static string LogPath => Path.Combine(DataFolder, "galnorel.log");

    /// <summary>Where an error nothing handled is written before the booth reports it.</summary>
    public static string CrashLogPath => Path.Combine(DataFolder, "crash.log");

    /// <summary>
    /// Writes an error that was caught and dealt with, with where it happened. Never throws:
    /// a log that can't be written must not become a second failure.
    /// </summary>
    public static void LogHandled(Exception exception, string context) =>
        Append(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{context}] {exception}");

    private static void Append(string path, string text)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, text + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine(text);
        }
    }

    /// <summary>Held for the whole run: one GalnoRel at a time on this PC.</summary>
    private Mutex? _oneInstance;

    /// <summary>Asks the licences to check in with their server whenever a check-in is due.</summary>
    private Timer? _licenceCheckIn;

    public App()
    {
        DispatcherUnhandledException += OnUnexpectedError;
    }

    /// <summary>
    /// One instance at a time. A process started by a restart opens the kiosk on the folder it is
    /// handed, once the one before has closed, or goes back to the profile a switch came from
    /// when that folder won't open; otherwise the kiosk opens on the remembered profile
    /// when "always start in kiosk" is on and Shift is not held, and the launcher opens when not.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string? restartedOn = e.Args.Length == 2 && e.Args[0] == KioskArgument ? e.Args[1] : null;
        _oneInstance = new Mutex(false, @"Local\GalnoRel.Booth");
        if (!TakeInstance(_oneInstance, restartedOn is null ? TimeSpan.Zero : TimeSpan.FromSeconds(30)))
        {
            _oneInstance = null;
            Shutdown();
            return;
        }

        _licenceCheckIn = new Timer(_ => _ = CheckInAsync(), null, TimeSpan.Zero, TimeSpan.FromHours(1));
        // The Storage page's "delete automatically": old captures go once a start, off the UI thread.
        Task.Run(() =>
        {
            try { StorageSettings.Load().PurgeIfDue(DateTime.UtcNow); }
            catch (Exception ex) { LogHandled(ex, "Storage purge"); }
        });
        // Resolving the root may move the profiles out of an install folder and repoint the saved
        // settings on disk, so the settings are read after it.
        var profiles = ProfileStorage.ListProfileDirectories(ProfileStorage.ResolveProfilesRoot(AppContext.BaseDirectory));
        var settings = LauncherSettings.Load();
        string? kiosk = restartedOn ??
            (settings.AlwaysStartInKiosk && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? settings.ResolveStartupProfile(profiles) : null);
        Window? first = null;
        if (kiosk is not null)
        {
            try
            {
                first = new MainWindow(kiosk);
            }
            catch (Exception ex)
            {
                LogHandled(ex, "Start kiosk");
                // A switched-to profile that won't open goes back to the one it came from, which
                // then tells the phone why; anything else comes up in the launcher.
                if (restartedOn is not null &&
                    ProfileSwitchJournal.RollBack(ProfileSwitchJournal.DefaultPath, restartedOn, ex.Message) is { } back &&
                    Restart(null, back)) return;
            }
        }
        (first ?? new LauncherWindow()).Show();
    }

    /// <summary>The licence and the plugins each decide whether a check-in is due; a failed one waits for the next hour.</summary>
    private static async Task CheckInAsync()
    {
        try
        {
            await License.RefreshIfDueAsync();
            await Plugins.RefreshIfDueAsync();
        }
        catch (Exception ex)
        {
            LogHandled(ex, "Licence check-in");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _licenceCheckIn?.Dispose();
        _oneInstance?.ReleaseMutex();
        base.OnExit(e);
    }

    /// <summary>Waits up to <paramref name="wait"/> for the instance before this one to let go.</summary>
    private static bool TakeInstance(Mutex mutex, TimeSpan wait)
    {
        try { return mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { return true; } // the one before ended without letting go: ours now
    }

    /// <summary>
    /// An error nothing caught: written to the crash log, and the kiosk, when it is open, goes
    /// out of service with a message rather than the program closing under a guest.
    /// </summary>
    private void OnUnexpectedError(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Append(CrashLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.Exception}");
        if (Windows.OfType<MainWindow>().FirstOrDefault() is { } kiosk)
        {
            kiosk.ReportUnexpectedError(e.Exception, CrashLogPath);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Starts a new process on the kiosk of <paramref name="directory"/> and closes this one.
    /// False, and nothing happens, when the booth has already restarted too often lately.
    /// </summary>
    public bool RestartOnProfile(Window window, string directory) => Restart(window, directory);

    /// <summary>Restarts the kiosk on the profile it runs, as a command asked.</summary>
    public bool RestartOnRequest(Window window) =>
        Restart(window, (window as MainWindow)?.ProfileDirectory);

    private bool Restart(Window? window, string? directory)
    {
        if (!new RestartLimit(Path.Combine(DataFolder, "restarts.txt")).TryTake(DateTime.UtcNow)) return false;
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        if (!string.IsNullOrEmpty(directory))
        {
            start.ArgumentList.Add(KioskArgument);
            start.ArgumentList.Add(directory);
        }
        Process.Start(start);
        window?.Close();
        Shutdown();
        return true;
    }
}
