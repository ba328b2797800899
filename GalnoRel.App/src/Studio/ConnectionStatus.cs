using System.Management;
using System.Net.NetworkInformation;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Camera;
using GalnoRel.Payment;
using GalnoRel.Printing;

namespace GalnoRel.App.Studio;

/// <summary>
/// Reads the booth's devices without assuming how the booth is built. It names what this PC can see — a
/// camera plugged in, a printer installed — against what the profile asks for. A payment reader is only
/// read when the booth takes payments. When the PC does not match the profile the reason lands in the
/// detail, reworded for a lay person rather than quoted straight from a DLL.
/// </summary>
public static class ConnectionStatus
{
    /// <summary>
    /// Names holding any of these, anywhere and ignoring case, are ruled out even when they also
    /// say Canon or EOS.
    /// </summary>
    private static readonly string[] NotACameraMarkers =
        ["selphy", "printer", "pixma", "imageclass", "imagerunner", "scanner", "mf"];

    /// <summary>
    /// Camera and printer readings as Disconnected, naming the fault, for a booth whose own records will not
    /// open. A profile that is unreadable on disk needs fixing to go on, so it says so before anyone tries
    /// the booth.
    /// </summary>
    public static IReadOnlyList<ConnectionReading> Unreadable(Exception error)
    {
        // Both readings carry the same detail, because one unreadable profile stops both checks.
        var detail = $"Could not be checked: {error.Message}";
        return [new ConnectionReading("Camera", ConnectionState.Disconnected, detail),
                new ConnectionReading("Printer", ConnectionState.Disconnected, detail)];
    }

    /// <summary>What the App's internet monitor last heard; the tests, which can't start the WPF App, answer it themselves.</summary>
    internal static Func<bool> InternetIsDown = () => App.Internet.IsDown;

    public static IReadOnlyList<ConnectionReading> Read(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Test settings are loaded once per Read, so every reading in one check agrees on test
        // mode.
        var testing = TestingSettings.Load();
        // Readings always come as camera, printer, payment reader only when payments are on, then
        // internet. At most four.
        var readings = new List<ConnectionReading>(4)
        {
            Simulating(testing, testing.MockCamera)
                ? new ConnectionReading("Camera", ConnectionState.Simulated, CameraStandIn(testing))
                : Camera(profile),
            Simulating(testing, testing.MockPrinter) && profile.PrintOptions.Enabled
                ? new ConnectionReading("Printer", ConnectionState.Simulated, PrinterStandIn(testing))
                : Printer(profile)
        };
        // Only a booth that moves money mentions the card machine at all, so a booth which charges nobody
        // is not shown a machine it has no use for.
        if (profile.PaymentOptions.Enabled)
        {
            readings.Add(Simulating(testing, testing.MockPayment)
                ? new ConnectionReading("Payment reader", ConnectionState.Simulated, PaymentStandIn(testing))
                : Payment(profile));
        }
        readings.Add(Internet(profile, testing));
        return readings;
    }

    /// <summary>
    /// When a part is running as a stand in, that is what it is called and on a line of its own — not read
    /// off the hardware, because on a real booth there is no hardware behind it.
    /// </summary>
    private static bool Simulating(TestingSettings testing, bool thisDevice) =>
        testing.Enabled && thisDevice;

    private static string CameraStandIn(TestingSettings testing) =>
        "Test mode · " + (testing.SimulateCameraFault
            ? "stand-in camera, simulating a disconnect"
            : "stand-in camera, nothing plugged in");

    private static string PrinterStandIn(TestingSettings testing) =>
        "Test mode · " + (testing.SimulatePrinterFault
            ? "stand-in printer, simulating no paper"
            : testing.SavePrintsToDisk
                ? "stand-in printer, sheets saved to disk"
                : "stand-in printer, nothing printed");

    private static string PaymentStandIn(TestingSettings testing) =>
        "Test mode · " + (testing.PaymentApproves
            ? $"stand-in {testing.PaymentVendor.ToString().ToLowerInvariant()} reader, approves without charging"
            : $"stand-in {testing.PaymentVendor.ToString().ToLowerInvariant()} reader, declines every session");

    private static ConnectionReading Camera(Profile profile)
    {
        // The provider is compared lowercased, so its case in the profile does not matter.
        var provider = profile.Camera.Provider.ToLowerInvariant();

        if (provider == "canonedsdk")
        {
            // The SDK is checked before looking for a body, so a missing SDK is reported first.
            if (!CanonSdk.IsInstalled(profile.Camera.Settings))
                return new ConnectionReading("Camera", ConnectionState.Disconnected,
                    "Canon SDK is not installed");
            return CanonBodyAttached()
                ? new ConnectionReading("Camera", ConnectionState.Connected, "Canon body attached over USB")
                : new ConnectionReading("Camera", ConnectionState.Disconnected,
                    "No Canon body attached. Check it is on and not in playback or Wi-Fi mode");
        }

        if (provider == "sonycrsdk")
        {
            if (!SonySdk.IsInstalled(profile.Camera.Settings))
                return new ConnectionReading("Camera", ConnectionState.Disconnected,
                    "Sony SDK is not installed");
            return SonySdk.BodyAttached(profile.Camera.Settings)
                ? new ConnectionReading("Camera", ConnectionState.Connected, "Sony body attached over USB")
                : new ConnectionReading("Camera", ConnectionState.Disconnected,
                    "No Sony body found. Check it is in PC Remote USB mode and Sony's driver is installed");
        }

        if (provider == "nikonsdk")
        {
            if (!NikonSdk.IsInstalled(profile.Camera.Settings))
                return new ConnectionReading("Camera", ConnectionState.Disconnected,
                    "Nikon camera support is not installed");
            return NikonBodyAttached()
                ? new ConnectionReading("Camera", ConnectionState.Connected, "Nikon body attached over USB")
                : new ConnectionReading("Camera", ConnectionState.Disconnected,
                    "No Nikon body attached. Check it is on, not in playback, and its USB mode is PTP/PC");
        }

        // Any provider other than the three SDKs and webcam is reported as not openable here.
        if (provider != "webcam")
            return new ConnectionReading("Camera", ConnectionState.Disconnected,
                $"{CameraVendors.NameOf(profile.Camera.Provider)} cannot be opened by this build");

        var available = CameraDevices.All();
        if (available.Count == 0)
            return new ConnectionReading("Camera", ConnectionState.Disconnected,
                "No camera plugged into this PC");

        // Resolve gives null when the configured device is not among those plugged in.
        var chosen = CameraDevices.Resolve(profile.Camera.Settings, available);
        return chosen is not null
            ? new ConnectionReading("Camera", ConnectionState.Connected, chosen.Name)
            : new ConnectionReading("Camera", ConnectionState.Disconnected,
                $"{CameraDevices.Describe(profile.Camera.Settings)} is not plugged in");
    }

    /// <summary>
    /// Whether a Canon body is showing itself over USB right now, without opening it: it is looked for
    /// among the WPD and Camera device classes. Anything that rules itself out by name (printers,
    /// scanners) is not a body.
    /// </summary>
    private static bool CanonBodyAttached()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'WPD' OR PNPClass = 'Camera'");
            foreach (var entity in searcher.Get())
            {
                // A null Name becomes empty, which matches no vendor and is skipped.
                var name = entity["Name"]?.ToString() ?? "";
                // The name must mention Canon or EOS before the markers are checked.
                if (!(name.Contains("Canon", StringComparison.OrdinalIgnoreCase) ||
                      name.Contains("EOS", StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (NotACameraMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase)))
                    continue;
                return true;
            }
        }
        catch (Exception)
        {
            // A reading that cannot be taken must not flag a body that may be there.
            return true;
        }
        // False only after every WPD and Camera entity has been seen without a match.
        return false;
    }

    /// <summary>Same shape as <see cref="CanonBodyAttached"/>; film scanners are not bodies.</summary>
    private static bool NikonBodyAttached()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'WPD' OR PNPClass = 'Camera'");
            foreach (var entity in searcher.Get())
            {
                var name = entity["Name"]?.ToString() ?? "";
                if (name.Contains("Nikon", StringComparison.OrdinalIgnoreCase) &&
                    !name.Contains("scan", StringComparison.OrdinalIgnoreCase) &&
                    !name.Contains("coolscan", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (Exception)
        {
            // As with Canon, a failed query counts as attached so a body that may be there is not
            // flagged.
            return true;
        }
        return false;
    }

    /// <summary>
    /// The printer messages that mean a supply has run out rather than the printer having a fault.
    /// </summary>
    private static readonly HashSet<string> MediaMessages = new(StringComparer.OrdinalIgnoreCase)
    {
        "Out of paper", "Out of ink/ribbon", "Paper problem"
    };

    private static ConnectionReading Printer(Profile profile)
    {
        var set = profile.Printers;
        var main = set.Default;
        if (main is null)
            return new ConnectionReading("Printer", ConnectionState.Disconnected,
                "No printer is set up for this booth");

        var (state, detail) = ReadOne(main);

        // Spares are the active printers other than the default, matched by Id, so the default is
        // never read twice.
        var spare = set.Active.Where(p => p.Id != main.Id).ToList();
        if (spare.Count > 0)
        {
            // Only spares that are not Connected are listed. With the main printer ready and two
            // spares ready, the detail reads "Main · 2 more ready". The reading's state is always
            // the main printer's, whatever the spares show.
            var spareStates = spare.Select(p => (p, Reading: ReadOne(p))).Where(x => x.Reading.State != ConnectionState.Connected)
                                   .Select(x => $"{x.p.DisplayName}: {x.Reading.Detail}").ToList();
            detail += spareStates.Count == 0
                ? $" · {spare.Count} more ready"
                : " · " + string.Join(" · ", spareStates);
        }

        return new ConnectionReading("Printer", state, detail);
    }

    private static (ConnectionState State, string Detail) ReadOne(BoothPrinter printer)
    {
        // An empty name means the Windows default printer is used, and that default is reported
        // Connected without reading its queue.
        var name = printer.PrinterName ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            var systemDefault = PrinterCatalog.DefaultPrinterName();
            return string.IsNullOrWhiteSpace(systemDefault)
                ? (ConnectionState.Disconnected, "No printer chosen, and Windows has no default")
                : (ConnectionState.Connected, $"{systemDefault} (Windows default)");
        }

        // Existence is checked first so a missing printer gets its own message rather than a
        // readiness error.
        if (!PrinterCatalog.Exists(name))
            return (ConnectionState.Disconnected, $"'{name}' is not installed on this PC");

        try
        {
            var readiness = PrinterCatalog.CheckReadiness(name);
            // Only an exact match to one of MediaMessages, ignoring case, counts as a supply
            // running out. A null or longer message is treated as a fault.
            if (readiness.IsReady)
                return (ConnectionState.Connected, name);
            // A supply running out is a day to day matter, not a fault of the printer itself, so it is not
            // reported as disconnected.
            var state = MediaMessages.Contains(readiness.Message ?? "")
                ? ConnectionState.NotInUse
                : ConnectionState.Disconnected;
            return (state, $"{name}: {readiness.Message}");
        }
        catch (Exception)
        {
            // The printer is installed; we just could not read its queue state. Do not flag it as missing.
            return (ConnectionState.Connected, name);
        }
    }

    private static ConnectionReading Payment(Profile profile)
    {
        var provider = profile.Payment.Provider;

        // The mock provider reads as NotInUse rather than Simulated, and it is checked before the
        // Stripe key or a serial port.
        if (string.Equals(provider, "Mock", StringComparison.OrdinalIgnoreCase))
            return new ConnectionReading("Payment", ConnectionState.NotInUse,
                "Stand-in reader. Approves without charging anyone");

        if (string.Equals(provider, "Stripe QR", StringComparison.OrdinalIgnoreCase))
        {
            // A missing key becomes an empty string, so KeyProblem always gets a string.
            var key = profile.Payment.Settings.GetValueOrDefault("SecretKey", "");
            var problem = StripeQrPaymentProvider.KeyProblem(key);
            return problem is null
                ? new ConnectionReading(provider, ConnectionState.Connected,
                    StripeQrPaymentProvider.IsTestKey(key)
                        ? "Test-mode key set. No real money"
                        : "Restricted key set")
                : new ConnectionReading(provider, ConnectionState.Disconnected, problem);
        }

        // The ?? catches a port stored as null, which GetValueOrDefault would pass through.
        var port = profile.Payment.Settings.GetValueOrDefault("Port", "") ?? "";
        if (string.IsNullOrWhiteSpace(port))
            return new ConnectionReading(provider, ConnectionState.Disconnected,
                "No serial port chosen");

        try
        {
            // Port names match ignoring case. This only shows the port exists, not that a reader
            // answers on it.
            return SerialPorts.Names().Any(n => string.Equals(n, port, StringComparison.OrdinalIgnoreCase))
                ? new ConnectionReading(provider, ConnectionState.Connected, $"{port} is present")
                : new ConnectionReading(provider, ConnectionState.Disconnected, $"{port} is not on this PC");
        }
        catch (Exception ex)
        {
            return new ConnectionReading(provider, ConnectionState.Disconnected, ex.Message);
        }
    }

    private static ConnectionReading Internet(Profile profile, TestingSettings testing)
    {
        // The internet has no per-device mock flag, so test mode plus SimulateInternetDown is
        // enough to fake an outage.
        if (testing.Enabled && testing.SimulateInternetDown)
            return new ConnectionReading("Internet", ConnectionState.Simulated,
                "Test mode · pretending the internet is down");

        try
        {
            // A missing network is Degraded rather than Disconnected, because the booth still runs
            // and only texts, emails and uploads wait.
            if (!NetworkInterface.GetIsNetworkAvailable())
                return new ConnectionReading("Internet", ConnectionState.Degraded,
                    "No network connection. Texts, emails and cloud uploads wait");

            // The first adapter that is up and not loopback gives its name, in the order Windows
            // lists them.
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up &&
                                     n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

            if (adapter is null)
                return new ConnectionReading("Internet", ConnectionState.Degraded,
                    "No network connection. Texts, emails and cloud uploads wait");

            // Whether anything on this booth actually relies on the internet. An offline booth may still have
            // an adapter up, so we name it and whether it is really unreachable rather than trusting the link.
            var needsInternet = profile.Screens.Any(s => s.SkipWhenOffline && !s.Hidden);
            // The internet is only reported as down when a visible screen skips itself offline.
            // Otherwise an adapter that is up reads as Connected even without internet.
            return needsInternet && InternetIsDown()
                ? new ConnectionReading("Internet", ConnectionState.Degraded, $"{adapter.Name} is connected but has no internet")
                : new ConnectionReading("Internet", ConnectionState.Connected, adapter.Name);
        }
        catch (Exception)
        {
            // Only a failure to read the network state at all counts as Disconnected.
            return new ConnectionReading("Internet", ConnectionState.Disconnected,
                "Could not read the network state");
        }
    }
}
