using System.Collections.Concurrent;
using System.Drawing.Printing;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// What Windows knows about the PC's printers: their names, the default, whether one can print,
/// and the paper sizes its driver offers. A spooler that does not answer reads as no printers.
/// </summary>
public static class PrinterCatalog
{
    /// <summary>Paper sizes read so far, by printer name; drivers can take seconds to answer.</summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<PrintMedia>> Media = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> InstalledPrinters()
    {
        try
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>The printer Windows prints on when none is named, or null when there is none.</summary>
    public static string? DefaultPrinterName()
    {
        try
        {
            var settings = new PrinterSettings();
            return settings.IsValid && !string.IsNullOrWhiteSpace(settings.PrinterName) ? settings.PrinterName : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool Exists(string name)
        => InstalledPrinters().Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the printer is installed and its driver answers.</summary>
    public static DeviceReadiness CheckReadiness(string name)
    {
        if (!Exists(name)) return DeviceReadiness.NotReady($"The printer \"{name}\" is not installed.");
        try
        {
            return new PrinterSettings { PrinterName = name }.IsValid
                ? DeviceReadiness.Ready
                : DeviceReadiness.NotReady($"The printer \"{name}\" does not answer.");
        }
        catch (Exception ex)
        {
            return DeviceReadiness.NotReady($"The printer \"{name}\" does not answer: {ex.Message}");
        }
    }

    /// <summary>
    /// The paper sizes the printer's driver offers, in inches. Read once and kept; a printer that
    /// does not answer gives an empty list, which is not kept, so the next call asks again.
    /// </summary>
    public static IReadOnlyList<PrintMedia> MediaFor(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return [];
        if (Media.TryGetValue(name, out var known)) return known;
        try
        {
            var settings = new PrinterSettings { PrinterName = name };
            if (!settings.IsValid) return [];
            // PaperSize measures in hundredths of an inch.
            var read = settings.PaperSizes.Cast<PaperSize>()
                .Select(size => new PrintMedia(size.PaperName, size.Width / 100.0, size.Height / 100.0))
                .ToList();
            Media[name] = read;
            return read;
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// The paper sizes already read for the printer, without asking the driver. False, with an
    /// empty list, until <see cref="MediaFor"/> has read them.
    /// </summary>
    public static bool TryPeekMedia(string? name, out IReadOnlyList<PrintMedia> media, out bool complete)
    {
        if (!string.IsNullOrWhiteSpace(name) && Media.TryGetValue(name, out var known))
        {
            media = known;
            complete = true;
            return true;
        }
        media = [];
        complete = false;
        return false;
    }
}
