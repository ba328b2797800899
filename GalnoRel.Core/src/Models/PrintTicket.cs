namespace GalnoRel.Core.Models;

/// <summary>
/// One thing to print, handed to whichever output adapter is running.
/// </summary>
/// <param name="Copies">How many copies to print.</param>
/// <param name="PrinterId">The printer's id.</param>
/// <param name="WindowsPrinterName">The printer's name in Windows.</param>
/// <param name="DisplayName">The name to show for the printer.</param>
public sealed record PrintTicket(
    int Copies,
    string PrinterId,
    string WindowsPrinterName,
    string DisplayName);
