using System.IO;
using GalnoRel.Camera;
using GalnoRel.Core;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

namespace GalnoRel.App.Studio;

/// <summary>
/// The gate between a design and the kiosk. Studio calls this before it opens the booth: anything that would
/// go wrong at a real event is shown once, in one window, with links that take the owner to the setting.
/// </summary>
internal static class PreflightRunner
{
    // When the last quick internet check was made; a new one is made at most every 30 seconds.
    private static DateTime _lastQuickCheckUtc = DateTime.MinValue;

    /// <summary>True when there is nothing to say, or when the owner has read what was said and chose to
    /// open anyway. False sends them back to fix it.</summary>
    public static bool ConfirmedReadyToOpen(Profile profile, System.Windows.Window owner)
    {
        // An empty list opens no window, so a design with nothing to report goes straight to the
        // booth.
        var findings = Findings(profile);
        if (findings.Count == 0) return true;
        var window = new PreflightWindow(findings) { Owner = owner };
        window.ShowDialog();
        // Only "Open anyway" sets this. "Fix first", Esc, closing the window or following a
        // setting link all leave it false.
        return window.RunAnyway;
    }

    public static IReadOnlyList<PreflightFinding> Findings(Profile profile)
    {
        var testing = TestingSettings.Load();

        return Preflight.Check(profile, new PreflightContext(
            TestModeActive: testing.AnyMockActive,
            TestModeSummary: testing.ActiveSummary,
            Watermarked: App.License.State.IsWatermarked,
            FreeDiskBytes: FreeSpaceForCaptures(),
            Now: DateTime.Now,
            CameraProblem: DescribeCameraProblem(profile),
            AvailableMedia: StockedMedia(profile),
            PrinterName: ChosenPrinterName(profile),
            PrinterMedia: PrinterMedia(profile),
            SessionRecordingLocked: !PluginGates.SessionRecording,
            BackupCameraProblem: PluginGates.JalleDor ? DescribeBackupCameraProblem(profile, testing) : null,
            InternetDown: InternetDownForPreflight(profile, testing),
            HasMicrophone: Microphones.Names().Count > 0));
    }

    /// <summary>Does this design need a line at all, and is one actually up? Only screens that are shown
    /// and skipped when offline make the answer matter.</summary>
    private static bool InternetDownForPreflight(Profile profile, TestingSettings testing)
    {
        if (!profile.Screens.Any(s => s.SkipWhenOffline && !s.Hidden)) return false;

        // Testing always wins, the owner's way of walking a design in a shop that has a perfectly good line.
        if (testing.Enabled && testing.SimulateInternetDown) return true;

        // When the monitor already knows, or a quick check was made in the last 30 seconds, its answer
        // stands. Otherwise the line is asked once, waiting up to four seconds.
        var monitor = App.Internet;
        if (monitor.IsDown || monitor.HasAnswered ||
            DateTime.UtcNow - _lastQuickCheckUtc < TimeSpan.FromSeconds(30)) return monitor.IsDown;

        // The time is stamped before asking, so a check that fails or times out still holds off
        // the next one for 30 seconds.
        _lastQuickCheckUtc = DateTime.UtcNow;
        // A line that does not answer within four seconds counts as down.
        return !monitor.AnswersNow(timeout: TimeSpan.FromSeconds(4));
    }

    /// <summary>The media the chosen printer has loaded, only asked about when strips are printed.</summary>
    private static IReadOnlyList<PrintMedia> StockedMedia(Profile profile)
    {
        // With strips or printing off, this returns null rather than an empty list.
        if (!profile.StripLayout.Enabled || !profile.PrintOptions.Enabled) return null;
        return PrinterCatalog.MediaFor(ChosenPrinterName(profile));
    }

    private static string ChosenPrinterName(Profile profile)
    {
        var general = profile.Printers.NameFor(profile.StripLayout.PrinterId);
        return string.IsNullOrWhiteSpace(general) ? PrinterCatalog.DefaultPrinterName() : general;
    }

    /// <summary>Only asked about when print is on at all. Each active printer is read, whether it exists
    /// and, if it does, which media it has loaded.</summary>
    private static IReadOnlyList<PrinterMediaReading> PrinterMedia(Profile profile)
    {
        if (!profile.PrintOptions.Enabled) return null;

        var readings = new List<PrinterMediaReading>();
        foreach (var printer in profile.Printers.Active)
        {
            // A printer without a name of its own falls back to the default printer.
            var name = string.IsNullOrWhiteSpace(printer.PrinterName) ? PrinterCatalog.DefaultPrinterName() : printer.PrinterName;
            // The name is still blank when there is no default printer either. That printer is
            // then reported as not found, without asking the catalog.
            var found = !string.IsNullOrWhiteSpace(name) && PrinterCatalog.Exists(name);
            readings.Add(new PrinterMediaReading(printer.Id, printer.DisplayName, found,
                found ? PrinterCatalog.MediaFor(name) : Array.Empty<PrintMedia>()));
        }
        return readings;
    }

    private static string? DescribeCameraProblem(Profile profile)
    {
        // Providers are matched ignoring case. For Sony and Nikon only the SDK install is checked,
        // not whether a camera is plugged in.
        if (profile.Camera.Provider.Equals("SonyCrsdk", StringComparison.OrdinalIgnoreCase))
        {
            return SonySdk.IsInstalled(profile.Camera.Settings) ? null :
                "This profile uses a Sony camera over USB, but Sony's SDK files are not installed beside GalnoRel.exe.";
        }

        if (profile.Camera.Provider.Equals("NikonSdk", StringComparison.OrdinalIgnoreCase))
        {
            return NikonSdk.IsInstalled(profile.Camera.Settings) ? null :
                "This profile uses a Nikon camera over USB, but Nikon's camera modules are not installed.";
        }

        // Any provider other than Sony, Nikon or webcam is never reported as a problem.
        if (!profile.Camera.Provider.Equals("webcam", StringComparison.OrdinalIgnoreCase))
            return null;
        // Testing can pretend the camera is live, so a design can be worked through without one plugged in.
        if (TestingSettings.Load() is { Enabled: true, MockCamera: true }) return null;
        var cameras = CameraDevices.All();
        if (cameras.Count == 0) return "No camera is plugged into this PC.";
        if (CameraDevices.Resolve(profile.Camera.Settings, cameras) is not null) return null;
        return $"This profile uses {CameraDevices.Describe(profile.Camera.Settings)}, which is not plugged in.";
    }

    private static string? DescribeBackupCameraProblem(Profile profile, TestingSettings testing)
    {
        var smile = profile.JalleDor;
        if (!smile.HasBackupCamera) return null;
        if (testing.Enabled && testing.MockCamera) return null;

        // A collision message is returned as it stands, ahead of whether the backup camera is
        // plugged in.
        var collision = Kiosk.BackupCamera.Collision(profile);
        if (collision is not null) return collision;

        return CameraDevices.Resolve(smile.BackupCamera.Settings, CameraDevices.All()) is not null ? null :
            $"The backup camera, {CameraDevices.Describe(smile.BackupCamera.Settings)}, is not plugged in.";
    }

    /// <summary>The free space on the drive captures are written to, or null when it cannot be read.</summary>
    private static long? FreeSpaceForCaptures()
    {
        try
        {
            var pathRoot = Path.GetPathRoot(CaptureLibrary.Root);
            // A root that cannot be found, or any failure reading the drive, gives null, meaning
            // the free space is unknown.
            return string.IsNullOrEmpty(pathRoot) ? null : new DriveInfo(pathRoot).AvailableFreeSpace;
        }
        catch (Exception) { return null; }
    }
}
