/*
 * Describes one printer model: its names, match strings, lifecycle, media widths and strip
 * cutting.
 */
using System.Collections.Generic;

namespace GalnoRel.Core.Models;

/// Printer facts.
public sealed record PrinterCapability(
    string Vendor,
    string Model,
    IReadOnlyList<string> Match,
    PrinterLifecycle Lifecycle,
    IReadOnlyList<double> MediaWidthInches,
    bool CutsStrips,
    string CutSettingName,
    string Note = "")
{
    /// <summary>
    /// Vendor and model joined by one space.
    /// </summary>
    public string FullName => Vendor + " " + Model;
}
