/*
 * Holds a fixed table of known printers, matches a Windows printer name to one entry, and turns
 * that entry into optional text for the operator. ForPrinterName lowercases the name and returns
 * the entry with the longest match string found inside it. StripCutReminder and LifecycleNote both
 * take that result, which may be null, and return null when there is nothing to say. For
 * LifecycleNote this covers a null capability and a Current printer, since only InService and
 * EndOfLife have wording. The table is built once when the class is first used and is not changed
 * afterwards.
 */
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
    /// These arrays must stay declared above All. Static field initializers run in textual order,
    /// and All reads them. If they were moved below it, every MediaWidthInches in the table would
    /// be null. Each array is shared by every entry of that width rather than copied per entry.
    /// </summary>
    private static readonly double[] SixInch = [6];
    /// <summary>
    /// In this table every eight inch entry (DS820A, DS80, P910L) is also marked as not cutting
    /// strips and has an empty cut setting name.
    /// </summary>
    private static readonly double[] EightInch = [8];
    /// <summary>
    /// Used only by the QW410 entry, whose cut setting name is just "cut".
    /// </summary>
    private static readonly double[] FourAndAHalfInch = [4.5];

    /// <summary>Based on what Windows reports, else null rather than guessing.</summary>
    public static PrinterCapability? ForPrinterName(string? printerName)
    {
        // Returns null before the lowercase call, so that call never sees a null string. A blank
        // name would match no entry anyway.
        if (string.IsNullOrWhiteSpace(printerName)) return null;

        // Every Match string in the table is written in lowercase, so lowercasing the name here
        // lets the Ordinal Contains act as a case-insensitive search. One entry can produce
        // several hits, one for each of its strings found in the name. OrderByDescending is a
        // stable sort, so equal lengths keep table order. Example: "Sinfonia CHC-S2145" becomes
        // "sinfonia chc-s2145". CS2 hits "chc-s2" (length 6), and S2145 hits "s2145" (5) and
        // "chc-s2145" (9). The longest hit, 9, selects S2145 rather than CS2.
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
        // The property pattern gives null when the capability is null, when CutsStrips is false,
        // or when CutSettingName is null or empty. A printer must both cut and have a setting name
        // for the reminder to appear. In this table the non-cutting entries all carry an empty
        // name, so for example the DS820A gets null here.
        if (capability is not { CutsStrips: true, CutSettingName.Length: > 0 }) return null;

        // The pattern above has already proved capability is not null here. The text depends only
        // on CutSettingName and FullName. For the DS620A entry it begins "Make sure '2 inch cut'
        // is on in the", followed by that entry's FullName.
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
            Vendor: "DNP",
            Model: "DS-RX1HS",
            Match: ["rx1hs", "rx1 hs", "ds-rx1", "dsrx1"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2 inch cut",
            Note: "About 700 4x6 prints per roll, the highest of DNP's current range."),
        new(
            Vendor: "DNP",
            Model: "DS620A",
            Match: ["ds620", "ds 620"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2 inch cut",
            Note: "The only current DNP that also does 5x7 and panoramic 6x14 and 6x20."),
        new(
            Vendor: "DNP",
            Model: "DS820A",
            Match: ["ds820", "ds 820"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: EightInch,
            CutsStrips: false,
            CutSettingName: "",
            Note: "An 8 inch printer for 8x10 and 8x12. Not a strip printer."),
        new(
            Vendor: "DNP",
            Model: "QW410",
            Match: ["qw410", "qw 410"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: FourAndAHalfInch,
            CutsStrips: true,
            CutSettingName: "cut",
            Note: "Compact and portable, but only about 150 prints per roll."),

        new(
            Vendor: "DNP",
            Model: "DS40",
            Match: ["ds40", "ds 40"],
            Lifecycle: PrinterLifecycle.EndOfLife,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2 inch cut",
            Note: "DNP is discontinuing DS40 media and spares. Fine to finish existing stock on, not to build a booth around."),
        new(
            Vendor: "DNP",
            Model: "DS80",
            Match: ["ds80", "ds 80"],
            Lifecycle: PrinterLifecycle.EndOfLife,
            MediaWidthInches: EightInch,
            CutsStrips: false,
            CutSettingName: "",
            Note: "DNP is discontinuing DS80 media and spares."),

        new(
            Vendor: "Citizen",
            Model: "CX-02",
            Match: ["cx-02", "cx02"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: "Prints anything from 6x2 to 6x8 off one roll. The driver offers 300 dpi for speed or 600 for quality."),
        new(
            Vendor: "Citizen",
            Model: "CY-02",
            Match: ["cy-02", "cy02"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: ""),

        new(
            Vendor: "Mitsubishi",
            Model: "CP-M1A",
            Match: ["cp-m1a", "cpm1a", "cp m1a"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6 cut",
            Note: "About 750 4x6 prints per roll. Mitsubishi's current choice for a fixed booth."),
        new(
            Vendor: "Mitsubishi",
            Model: "CP-D70DW",
            Match: ["cp-d70", "cpd70", "cp d70"],
            Lifecycle: PrinterLifecycle.InService,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6 cut",
            Note: "No longer sold, but very widely deployed and still supplied."),
        new(
            Vendor: "Mitsubishi",
            Model: "CP-K60DW-S",
            Match: ["cp-k60", "cpk60", "cp k60"],
            Lifecycle: PrinterLifecycle.InService,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6 cut",
            Note: "No longer sold. Four print sizes off one 6 inch roll."),

        new(
            Vendor: "HiTi",
            Model: "P525L",
            Match: ["p525", "p 525"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: "4x6 media cuts into two 2x6 strips."),
        new(
            Vendor: "HiTi",
            Model: "P720L",
            Match: ["p720", "p 720"],
            Lifecycle: PrinterLifecycle.InService,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: "No longer sold, but about 1000 4x6 prints per roll keeps it in service."),
        new(
            Vendor: "HiTi",
            Model: "P630A",
            Match: ["p630", "p 630"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: ""),
        new(
            Vendor: "HiTi",
            Model: "P910L",
            Match: ["p910", "p 910"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: EightInch,
            CutsStrips: false,
            CutSettingName: "",
            Note: "An 8 inch printer for 8x10 and 8x12. Not a strip printer."),

        new(
            Vendor: "Sinfonia",
            Model: "S3",
            Match: ["sinfonia s3", "color stream s3", "chc-s3", "s3 printer"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: "The successor to the S2145."),
        new(
            Vendor: "Sinfonia",
            Model: "CS2",
            Match: ["cs2", "chc-s2"],
            Lifecycle: PrinterLifecycle.Current,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: "Compact. 2x6, 4x6, 5x7 and 6x8."),
        new(
            Vendor: "Sinfonia",
            Model: "S2145",
            Match: ["s2145", "s1245", "chc-s2145"],
            Lifecycle: PrinterLifecycle.InService,
            MediaWidthInches: SixInch,
            CutsStrips: true,
            CutSettingName: "2x6",
            Note: "Officially discontinued, and still one of the most common printers at events."),
    ];
}
