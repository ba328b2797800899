/*
 * Binds the Testing page's controls to one TestingSettings instance, loaded once when the control
 * is built. Refresh copies the stored values into the controls, and each change handler copies the
 * controls back, saves them and calls RefreshState. RefreshState then redraws the banner, hints
 * and test-print count. The _loading flag stops the writes that Refresh makes to the controls from
 * being saved straight back.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.App.Editor;
using GalnoRel.Core;

namespace GalnoRel.App.Studio;

/// <summary>
/// The Testing page, and the single switch that replaces real hardware with bundled
/// stand-ins.
/// </summary>
/// <remarks>
/// This exists for demos and for working on GalnoRel from a desk. While any stand-in is
/// active the page shows a banner and the booth shows a TEST MODE badge, so that somebody
/// at an event can spot it when it is on.
/// </remarks>
public partial class TestingControl : UserControl
{
    /// <summary>
    /// Every handler changes and saves this same instance, so the page never reloads it from disk
    /// after construction.
    /// </summary>
    private readonly TestingSettings _settings = TestingSettings.Load();
    /// <summary>
    /// Starts true so that change events raised during InitializeComponent are ignored; Refresh
    /// sets it again while it fills the controls.
    /// </summary>
    private bool _loading = true;

    public TestingControl()
    {
        InitializeComponent();
        WheelScrollsPage.Attach(PageScroller);
        // The combo's items follow the order of Vendors, so its SelectedIndex is used directly as
        // an index into that array.
        VendorCombo.ItemsSource = Vendors.Select(v => v.Name).ToArray();
        _loading = false;
    }

    public void Refresh()
    {
        _loading = true;
        DelayRows.Visibility = AiDelayRows.Visibility
            = SettingsPanel.ShowAdvanced ? Visibility.Visible : Visibility.Collapsed;

        EnabledCheck.IsChecked = _settings.Enabled;
        MockCameraCheck.IsChecked = _settings.MockCamera;
        CameraFaultCheck.IsChecked = _settings.SimulateCameraFault;
        MockPrinterCheck.IsChecked = _settings.MockPrinter;
        SavePrintsCheck.IsChecked = _settings.SavePrintsToDisk;
        PrinterFaultCheck.IsChecked = _settings.SimulatePrinterFault;
        MockPaymentCheck.IsChecked = _settings.MockPayment;
        ApprovesCheck.IsChecked = _settings.PaymentApproves;
        // Clamping only changes what the slider shows; the stored delay is rewritten only when the
        // user moves the slider, because Delay_Changed ignores changes while _loading is set.
        DelaySlider.Value = Math.Clamp(_settings.PaymentDelayMs, DelaySlider.Minimum, DelaySlider.Maximum);
        MockAiCheck.IsChecked = _settings.MockAi;
        MockAiRefusesCheck.IsChecked = _settings.MockAiRefuses;
        InternetDownCheck.IsChecked = _settings.SimulateInternetDown;
        AiDelaySlider.Value = Math.Clamp(_settings.MockAiDelayMs, AiDelaySlider.Minimum, AiDelaySlider.Maximum);
        // FindIndex gives -1 for a vendor not in the table, which leaves the combo empty;
        // Vendor_Changed ignores -1.
        VendorCombo.SelectedIndex = Array.FindIndex(Vendors, v => v.Vendor == _settings.PaymentVendor);

        _loading = false;
        UpdateDelayLabel();
        UpdateAiDelayLabel();
        RefreshState();
    }

    private void RefreshState()
    {
        OptionsCard.Visibility = _settings.Enabled ? Visibility.Visible : Visibility.Collapsed;
        OffHint.Visibility = _settings.Enabled ? Visibility.Collapsed : Visibility.Visible;

        // The banner follows AnyMockActive, not Enabled, so it can appear even when the options
        // card is hidden.
        var active = _settings.AnyMockActive;
        ActiveBanner.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active)
            ActiveBannerText.Text = $"Test mode is on, simulating {_settings.ActiveSummary}. " +
                                    "The booth shows a TEST MODE badge. Turn it off before an event, " +
                                    "or guests pay nothing and get photos for free.";

        if (VendorCombo.SelectedIndex >= 0)
            VendorHint.Text = Vendors[VendorCombo.SelectedIndex].Hint;

        // Only .jpg files in the test print folder are counted, and any error while reading the
        // folder shows as zero.
        var prints = CountTestPrints();
        PrintCountText.Text = prints > 0 ? $"{prints} test print(s) saved" : "No test prints saved yet";
    }

    private static int CountTestPrints()
    {
        try
        {
            return Directory.Exists(TestingSettings.TestPrintDirectory)
                ? Directory.GetFiles(TestingSettings.TestPrintDirectory, "*.jpg").Length
                : 0;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// All the check boxes share this handler, so it rewrites every flag from the current boxes,
    /// not just the one that changed.
    /// </summary>
    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.Enabled = EnabledCheck.IsChecked == true;
        _settings.MockCamera = MockCameraCheck.IsChecked == true;
        _settings.SimulateCameraFault = CameraFaultCheck.IsChecked == true;
        _settings.MockPrinter = MockPrinterCheck.IsChecked == true;
        _settings.SavePrintsToDisk = SavePrintsCheck.IsChecked == true;
        _settings.SimulatePrinterFault = PrinterFaultCheck.IsChecked == true;
        _settings.MockPayment = MockPaymentCheck.IsChecked == true;
        _settings.PaymentApproves = ApprovesCheck.IsChecked == true;
        _settings.MockAi = MockAiCheck.IsChecked == true;
        _settings.MockAiRefuses = MockAiRefusesCheck.IsChecked == true;
        _settings.SimulateInternetDown = InternetDownCheck.IsChecked == true;
        Save();
    }

    private void AiDelay_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateAiDelayLabel();
        // The label can still be null while the XAML is loading, so the value is not saved then.
        // The cast drops the fraction, so 1499.7 ms is stored as 1499.
        if (_loading || AiDelayLabel is null) return;
        _settings.MockAiDelayMs = (int)AiDelaySlider.Value;
        Save();
    }

    private void UpdateAiDelayLabel()
    {
        if (AiDelayLabel is null) return;
        // For example, 2500 ms shows as "2.5s".
        AiDelayLabel.Text = $"{AiDelaySlider.Value / 1000d:0.0}s";
    }

    private void Vendor_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || VendorCombo.SelectedIndex < 0) return;
        _settings.PaymentVendor = Vendors[VendorCombo.SelectedIndex].Vendor;
        Save();
    }

    private void Delay_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateDelayLabel();
        if (_loading || DelayLabel is null) return;
        _settings.PaymentDelayMs = (int)DelaySlider.Value;
        Save();
    }

    private void UpdateDelayLabel()
    {
        if (DelayLabel is null) return;
        DelayLabel.Text = $"{DelaySlider.Value / 1000d:0.0}s";
    }

    /// <summary>
    /// If saving fails, the error is shown. RefreshState still runs, so the banner reflects the
    /// in-memory settings even when they were not written.
    /// </summary>
    private void Save()
    {
        try
        {
            _settings.Save();
            StatusText.Text = _settings.Enabled
                ? "Saved. The booth uses the stand-in hardware."
                : "Saved. The booth uses its real hardware.";
        }
        catch (Exception e)
        {
            StatusText.Text = "Could not save: " + e.Message;
        }
        RefreshState();
    }

    private void OpenPrints_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first lets it open before any test print exists; this does
            // nothing if the folder is already there.
            Directory.CreateDirectory(TestingSettings.TestPrintDirectory);
            // UseShellExecute makes Windows open the folder path in its own file view instead of
            // running it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TestingSettings.TestPrintDirectory)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Could not open the folder: " + ex.Message, "Open failed");
        }
    }

    /// <summary>
    /// The order of entries decides each vendor's position in the combo.
    /// </summary>
    private static readonly (MockPaymentVendor Vendor, string Name, string Hint)[] Vendors =
    [
        (MockPaymentVendor.Generic, "Generic terminal", "A plain card reader."),
        (MockPaymentVendor.Qibixx,
            "Qibixx bridge (Nayax or any MDB reader)",
            "Stands in for a Nayax or other MDB reader on a Qibixx bridge. Simulates the session, approval and vend confirmation.")
    ];
}
