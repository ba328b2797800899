using System.Text.Json.Serialization;

namespace GalnoRel.Core;

/// <summary>
/// Development switches that substitute mock devices for real hardware, so the full
/// flow can be walked with no printer, camera or payment terminal connected—and
/// demonstrated at a trade show. Persisted to <c>%LOCALAPPDATA%\GalnoRel\testing.json</c>.
/// </summary>
public sealed class TestingSettings
{
    /// <summary>Master switch; off by default.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// These default to on, so turning on Enabled by itself mocks the camera, printer and payment
    /// terminal.
    /// </summary>
    public bool MockCamera { get; set; } = true;
    public bool MockPrinter { get; set; } = true;
    public bool MockPayment { get; set; } = true;

    /// <summary>Which vendor the mock payment terminal reports itself as.</summary>
    public MockPaymentVendor PaymentVendor { get; set; }

    /// <summary>Whether the mock terminal approves charges (false exercises the decline path).</summary>
    public bool PaymentApproves { get; set; } = true;

    /// <summary>How long the simulated customer "tapping/inserting" takes.</summary>
    public int PaymentDelayMs { get; set; } = 800;

    /// <summary>Intentional failure injections, showing the operator message, retry and
    /// recovery without yanking a real cable.</summary>
    public bool SimulatePrinterFault { get; set; }
    /// <summary>
    /// The fault injections and MockAiRefuses count neither toward AnyMockActive nor in
    /// ActiveSummary; of the simulated outages, only SimulateInternetDown does.
    /// </summary>
    public bool SimulateCameraFault { get; set; }
    public bool SimulateInternetDown { get; set; }

    /// <summary>Mocks the AI image service. On by default behind the master switch.</summary>
    public bool MockAi { get; set; } = true;

    /// <summary>Makes the mock AI service refuse an upload, demonstrating the refusal path.</summary>
    public bool MockAiRefuses { get; set; }

    /// <summary>The mock AI "still working" delay (6 s by default).</summary>
    public int MockAiDelayMs { get; set; } = 6000;

    /// <summary>Writes the finished print files somewhere visible (on by default).</summary>
    public bool SavePrintsToDisk { get; set; } = true;

    /// <summary>Folder the mock cloud backup writes to, for demos without a live connection.
    /// Empty unless set; <see cref="ForDemo"/> puts it next to testing.json in LocalAppData.</summary>
    public string MockCloudFolder { get; set; } = "";

    /// <summary>Where test print files are written: a folder under the LocalAppData\
    /// GalnoRel application folder.</summary>
    public static string TestPrintDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "test-prints");

    /// <summary>
    /// Enums are stored by name. Reordering MockPaymentVendor members leaves saved files readable,
    /// but renaming a member does not.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>True when testing is enabled and any mock device or simulated outage is on.</summary>
    [JsonIgnore]
    public bool AnyMockActive => Enabled && (MockCamera || MockPrinter || MockPayment || MockAi || SimulateInternetDown);

    /// <summary>Human-readable list of the active mocks, for a persistent on-screen banner.</summary>
    [JsonIgnore]
    public string ActiveSummary
    {
        get
        {
            // Nothing is listed while the master switch is off, whatever the other flags say.
            if (!Enabled) return "";
            var parts = new List<string>();
            if (MockCamera) parts.Add("camera");
            if (MockPrinter) parts.Add("printer");
            // The vendor name is lower-cased, so with the defaults the banner reads camera,
            // printer, the vendor's payment entry, then AI.
            if (MockPayment) parts.Add($"{PaymentVendor.ToString().ToLowerInvariant()} payment");
            if (MockAi) parts.Add("AI");
            if (SimulateInternetDown) parts.Add("no internet");
            // Empty when testing is enabled but every listed mock is off.
            return parts.Count == 0 ? "" : string.Join(", ", parts);
        }
    }

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "testing.json");

    /// <summary>The demo defaults: mock camera, printer and payment terminal, AI mocked,
    /// prints saved to disk, and the mock cloud backup in a demo-cloud folder in
    /// LocalAppData.</summary>
    public static TestingSettings ForDemo() => new()
    {
        Enabled = true,
        MockCamera = true,
        MockPrinter = true,
        MockPayment = true,
        PaymentApproves = true,
        MockAi = true,
        SavePrintsToDisk = true,
        MockCloudFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "demo-cloud"),
    };

    /// <summary>
    /// A missing file, a JSON null, or any read or parse error all return fresh defaults, so this
    /// never throws. Properties absent from the file keep their initializer defaults.
    /// </summary>
    public static TestingSettings Load()
    {
        try
        {
            return File.Exists(SettingsPath)
                ? System.Text.Json.JsonSerializer.Deserialize<TestingSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new()
                : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    public void Save()
    {
        // The folder may not exist before the first save. Unlike Load, a failed write throws to
        // the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        System.IO.File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(this, JsonOptions));
    }
}
