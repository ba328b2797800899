namespace GalnoRel.Core.Models;

/// <summary>
/// What each supported printer can do, as far as GalnoRel knows.
///
/// GalnoRel prints through whatever driver a printer already has installed
/// in Windows, so it cannot see whether the paper cutter is switched on in that
/// driver. This is the part that knows which printers need the reminder.
///
/// Printers are matched by the name Windows reports.
/// </summary>
public static class PrinterCapabilities
{
    /// <summary>
    /// Static fields initialise in textual order, so these three must stay above All. If All were
    /// declared first, its entries would be built while these are still null.
    /// </summary>
    private static readonly double[] SixInch = [6];
    private static readonly double[] EightInch = [8];
    private static readonly double[] FourAndAHalfInch = [4.5];

    /// <summary>Based on what Windows reports, else null rather than guessing.</summary>
    public static PrinterCapability? ForPrinterName(string? printerName)
    {
        // Null, empty and whitespace-only names give null rather than a guess.
        if (string.IsNullOrWhiteSpace(printerName)) return null;

        // Every match string is lowercase and compared ordinally, so a new entry with a capital
        // letter would never match. The invariant culture keeps 'I' from lowering to a letter no
        // match string has. OrderByDescending is stable, which is what lets ties go to the earlier
        // entry. For example, "CHC-S2145" contains "chc-s2" (CS2, length 6) and "chc-s2145"
        // (S2145, length 9), so it resolves to the S2145.
        var name = printerName.ToLowerInvariant();
        // The longest match wins. Ties go to the earlier entry in the list.
        return All
            .SelectMany(c => c.Match.Where(m => name.Contains(m, StringComparison.Ordinal)).Select(m => (c, m.Length)))
            .OrderByDescending(hit => hit.Length)
            .Select(hit => hit.c)
            .FirstOrDefault();
    }

    /// <summary>
    /// The line to show under the printer name, for a printer whose own driver
    /// can cut the strips - or null when nothing needs saying.
    /// </summary>
    public static string? StripCutReminder(PrinterCapability? capability)
    {
        // Also covers a null capability, printers that do not cut, and any entry whose setting
        // name is empty, since there would be no setting to name. The 8 inch printers fall out
        // here.
        if (capability is not { CutsStrips: true, CutSettingName.Length: > 0 }) return null;

        // The setting is quoted exactly as the entry spells it, for example '2 inch cut' for the
        // DS620A, so staff can find it in the driver.
        return $"Make sure '{capability.CutSettingName}' is on in the {capability.FullName}'s own driver " +
               ("(Windows printer preferences). The printer cuts the sheet itself, and " +
                "GalnoRel cannot read that setting. Run the test print below: two " +
                "separate strips means it is on.");
    }

    /// <summary>The wording for a printer that is no longer sold or is being retired, else null.</summary>
    public static string? LifecycleNote(PrinterCapability? capability) => capability?.Lifecycle switch
    {
        PrinterLifecycle.InService => $"The {capability.FullName} is no longer sold, but it is still " +
                                      "widely used and media is still supplied.",
        PrinterLifecycle.EndOfLife => $"The {capability.FullName} is being retired by its manufacturer, " +
                                      "and media and spare parts are being discontinued. Finish existing " +
                                      "stock on it and plan a replacement before next season.",
        _ => null,
    };

    /// <summary>
    /// Every printer GalnoRel has workflow knowledge for, grouped by vendor.
    ///
    /// Roll sizes are not kept here; see <see cref="PrintMediaCatalog"/>.
    /// </summary>
    public static readonly IReadOnlyList<PrinterCapability> All =
    [
        new(
            vendor: "DNP",
            model: "DS-RX1HS",
            match: ["rx1hs", "rx1 hs", "ds-rx1", "dsrx1"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2 inch cut",
            note: "About 700 4x6 prints per roll, the highest of DNP's current range."),
        new(
            vendor: "DNP",
            model: "DS620A",
            match: ["ds620", "ds 620"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2 inch cut",
            note: "The only current DNP that also does 5x7 and panoramic 6x14 and 6x20."),
        new(
            vendor: "DNP",
            model: "DS820A",
            match: ["ds820", "ds 820"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: EightInch,
            cutsStrips: false,
            cutSettingName: "",
            note: "An 8 inch printer for 8x10 and 8x12. Not a strip printer."),
        new(
            vendor: "DNP",
            model: "QW410",
            match: ["qw410", "qw 410"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: FourAndAHalfInch,
            cutsStrips: true,
            cutSettingName: "cut",
            note: "Compact and portable, but only about 150 prints per roll."),

        new(
            vendor: "DNP",
            model: "DS40",
            match: ["ds40", "ds 40"],
            lifecycle: PrinterLifecycle.EndOfLife,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2 inch cut",
            note: "DNP is discontinuing DS40 media and spares. Fine to finish existing stock on, not to build a booth around."),
        new(
            vendor: "DNP",
            model: "DS80",
            match: ["ds80", "ds 80"],
            lifecycle: PrinterLifecycle.EndOfLife,
            stripWidthsInches: EightInch,
            cutsStrips: false,
            cutSettingName: "",
            note: "DNP is discontinuing DS80 media and spares."),

        new(
            vendor: "Citizen",
            model: "CX-02",
            match: ["cx-02", "cx02"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: "Prints anything from 6x2 to 6x8 off one roll. The driver offers 300 dpi for speed or 600 for quality."),
        new(
            vendor: "Citizen",
            model: "CY-02",
            match: ["cy-02", "cy02"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: ""),

        new(
            vendor: "Mitsubishi",
            model: "CP-M1A",
            match: ["cp-m1a", "cpm1a", "cp m1a"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6 cut",
            note: "About 750 4x6 prints per roll. Mitsubishi's current choice for a fixed booth."),
        new(
            vendor: "Mitsubishi",
            model: "CP-D70DW",
            match: ["cp-d70", "cpd70", "cp d70"],
            lifecycle: PrinterLifecycle.InService,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6 cut",
            note: "No longer sold, but very widely deployed and still supplied."),
        new(
            vendor: "Mitsubishi",
            model: "CP-K60DW-S",
            match: ["cp-k60", "cpk60", "cp k60"],
            lifecycle: PrinterLifecycle.InService,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6 cut",
            note: "No longer sold. Four print sizes off one 6 inch roll."),

        new(
            vendor: "HiTi",
            model: "P525L",
            match: ["p525", "p 525"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: "4x6 media cuts into two 2x6 strips."),
        new(
            vendor: "HiTi",
            model: "P720L",
            match: ["p720", "p 720"],
            lifecycle: PrinterLifecycle.InService,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: "No longer sold, but about 1000 4x6 prints per roll keeps it in service."),
        new(
            vendor: "HiTi",
            model: "P630A",
            match: ["p630", "p 630"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: ""),
        new(
            vendor: "HiTi",
            model: "P910L",
            match: ["p910", "p 910"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: EightInch,
            cutsStrips: false,
            cutSettingName: "",
            note: "An 8 inch printer for 8x10 and 8x12. Not a strip printer."),

        new(
            vendor: "Sinfonia",
            model: "S3",
            match: ["sinfonia s3", "color stream s3", "chc-s3", "s3 printer"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: "The successor to the S2145."),
        new(
            vendor: "Sinfonia",
            model: "CS2",
            match: ["cs2", "chc-s2"],
            lifecycle: PrinterLifecycle.Current,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: "Compact. 2x6, 4x6, 5x7 and 6x8."),
        new(
            vendor: "Sinfonia",
            model: "S2145",
            match: ["s2145", "s1245", "chc-s2145"],
            lifecycle: PrinterLifecycle.InService,
            stripWidthsInches: SixInch,
            cutsStrips: true,
            cutSettingName: "2x6",
            note: "Officially discontinued, and still one of the most common printers at events."),
    ];
}
