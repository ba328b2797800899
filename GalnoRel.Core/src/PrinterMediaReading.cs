using GalnoRel.Core.Models;

namespace GalnoRel.Core;

/// <summary>One printer's own media, as read off that printer – the unit <see cref="PreflightFindings"/> compares printers in.</summary>
public sealed record PrinterMediaReading(
    string PrinterId,
    string Label,
    bool Installed,
    IReadOnlyList<PrintMedia> Media);
