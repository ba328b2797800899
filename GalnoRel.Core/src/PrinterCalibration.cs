using System.Text.Json;

namespace GalnoRel.Core;

/// <summary>One printer's correction, in inches; down is positive.</summary>
public sealed class PrinterNudge
{
    public string PrinterName { get; set; } = "";

    public double RightInches { get; set; }

    public double DownInches { get; set; }

    /// <summary>
    /// Kept out of the JSON file. Clamp rounds to multiples of 0.001, so a stored value is either
    /// zero or at least 0.001 away from it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsZero => Math.Abs(RightInches) < 0.0005 && Math.Abs(DownInches) < 0.0005;

    /// <summary>Words describing the correction, for a settings line.</summary>
    public string Describe()
    {
        if (IsZero)
        {
            return "Not moved - the picture prints centered.";
        }

        var parts = new List<string>();
        if (Math.Abs(RightInches) >= 0.0005)
        {
            parts.Add($"{Math.Abs(RightInches):0.00} in {(RightInches > 0 ? "right" : "left")}");
        }

        if (Math.Abs(DownInches) >= 0.0005)
        {
            parts.Add($"{Math.Abs(DownInches):0.00} in {(DownInches > 0 ? "down" : "up")}");
        }

        // For example, Right -0.1 and Down 0.05 give "Moved 0.10 in left and 0.05 in down."
        return "Moved " + string.Join(" and ", parts) + ".";
    }
}

/// <summary>
/// Where a printer puts the image it is sent, corrected by a small offset.
/// Kept per printer, each correction limited to MaxInches in either direction.
/// </summary>
public sealed class PrinterCalibration
{
    public const double MaxInches = 0.25;

    public static string FilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "printer-calibration.json");

    public List<PrinterNudge> Printers { get; set; } = [];

    /// <summary>
    /// A null or unknown name gets a fresh zero nudge that is never added to Printers, so changes
    /// to it are kept only if passed to Set.
    /// </summary>
    public PrinterNudge For(string? printerName)
    {
        var name = printerName?.Trim() ?? "";
        return Printers.FirstOrDefault(p => string.Equals(p.PrinterName, name, StringComparison.OrdinalIgnoreCase)) ?? new PrinterNudge { PrinterName = name };
    }

    /// <summary>Record a set printer's correction, replacing what was there.</summary>
    public void Set(string? printerName, double rightInches, double downInches)
    {
        // Match For case-insensitively, or a printer already calibrated under another
        // spelling is left alongside the new record instead of being replaced by it.
        var name = printerName?.Trim() ?? "";
        Printers.RemoveAll(p => string.Equals(p.PrinterName, name, StringComparison.OrdinalIgnoreCase));
        var nudge = new PrinterNudge { PrinterName = name, RightInches = Clamp(rightInches), DownInches = Clamp(downInches) };

        // A printer at zero needs no record, which also keeps the file to the printers
        // that have actually been moved.
        if (!nudge.IsZero)
        {
            Printers.Add(nudge);
        }
    }

    /// <summary>
    /// A non-finite input becomes 0 rather than a limit. For example, 0.4 gives 0.25, -0.12345
    /// gives -0.123, and NaN gives 0.
    /// </summary>
    public static double Clamp(double inches) => double.IsFinite(inches) ? Math.Round(Math.Clamp(inches, -MaxInches, MaxInches), 3) : 0;

    public static PrinterCalibration Load()
    {
        // A missing, unreadable or malformed file loads as no corrections, so every printer prints
        // centered instead of the load failing.
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<PrinterCalibration>(File.ReadAllText(FilePath), JsonOptions) ?? new PrinterCalibration()
                : new PrinterCalibration();
        }
        catch (Exception)
        {
            return new PrinterCalibration();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The settings go to a side file first and only then replace the real one, so a write that
        // fails part way leaves the previous file whole.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Case-insensitive names let a hand-edited file with other casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
}
