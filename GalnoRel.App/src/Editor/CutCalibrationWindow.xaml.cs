using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.App.Editor;

/// <summary>
/// Moves the picture on one printer's paper, for a printer that cuts or feeds a little off
/// centre. The correction is tried on a test sheet and saved per printer on this PC.
/// </summary>
public partial class CutCalibrationWindow : Window
{
    /// <summary>One press of an arrow, in inches.</summary>
    private const double Step = 0.01;

    private readonly string _printerName;
    private readonly Func<PrinterNudge, Task> _sendTestSheet;
    private readonly double _pixelsPerInch;
    private double _right, _down;

    /// <param name="printerName">The spooler's name, which the correction is saved under.</param>
    /// <param name="printerLabel">The name the operator knows the printer by.</param>
    /// <param name="preview">One strip as a PNG, or null to show the paper alone.</param>
    /// <param name="sendTestSheet">Prints a sheet with the given correction.</param>
    public CutCalibrationWindow(string printerName, string printerLabel, StripLayout layout, byte[]? preview,
        Func<PrinterNudge, Task> sendTestSheet)
    {
        InitializeComponent();
        _printerName = printerName;
        _sendTestSheet = sendTestSheet;
        HeadText.Text = "Move the picture on " + printerLabel;
        // One strip, drawn 320 units along its longer side.
        _pixelsPerInch = 320 / Math.Max(0.5, Math.Max(layout.StripWidthInches, layout.StripHeightInches));
        PaperFrame.Width = layout.StripWidthInches * _pixelsPerInch;
        PaperFrame.Height = layout.StripHeightInches * _pixelsPerInch;
        if (preview is { Length: > 0 })
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(preview))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            PictureImage.Source = image;
        }
        var saved = PrinterCalibration.Load().For(printerName);
        SetNudge(saved.RightInches, saved.DownInches);
    }

    /// <summary>True once a new position was saved for the printer.</summary>
    public bool Saved { get; private set; }

    private PrinterNudge Nudge => new() { PrinterName = _printerName, RightInches = _right, DownInches = _down };

    /// <summary>Takes a correction within the limits and shows it: the picture moves on the paper drawn.</summary>
    private void SetNudge(double right, double down)
    {
        _right = PrinterCalibration.Clamp(right);
        _down = PrinterCalibration.Clamp(down);
        RightBox.Text = _right.ToString("0.00", CultureInfo.CurrentCulture);
        DownBox.Text = _down.ToString("0.00", CultureInfo.CurrentCulture);
        PictureShift.X = _right * _pixelsPerInch;
        PictureShift.Y = _down * _pixelsPerInch;
        NudgeText.Text = Nudge.Describe();
    }

    /// <summary>What was typed in the boxes; text that is no number keeps the value it replaced.</summary>
    private void ReadBoxes() => SetNudge(Parse(RightBox.Text, _right), Parse(DownBox.Text, _down));

    private static double Parse(string text, double fallback) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : fallback;

    private void Box_LostFocus(object sender, RoutedEventArgs e) => ReadBoxes();

    private void Left_Click(object sender, RoutedEventArgs e) => SetNudge(_right - Step, _down);

    private void Right_Click(object sender, RoutedEventArgs e) => SetNudge(_right + Step, _down);

    private void Up_Click(object sender, RoutedEventArgs e) => SetNudge(_right, _down - Step);

    private void Down_Click(object sender, RoutedEventArgs e) => SetNudge(_right, _down + Step);

    private void Reset_Click(object sender, RoutedEventArgs e) => SetNudge(0, 0);

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        ReadBoxes();
        TestButton.IsEnabled = false;
        TestText.Text = "Sending a test sheet…";
        try
        {
            await _sendTestSheet(Nudge);
            TestText.Text = "Sent. Compare the white edges and move the picture again, or save.";
        }
        catch (Exception ex)
        {
            TestText.Text = "Could not print the test sheet: " + ex.Message;
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ReadBoxes();
        // Loaded afresh, so the other printers' corrections are kept as they are on disk.
        var calibration = PrinterCalibration.Load();
        calibration.Set(_printerName, _right, _down);
        try
        {
            calibration.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Could not save the position: " + ex.Message, Title);
            return;
        }
        Saved = true;
        DialogResult = true;
    }
}
