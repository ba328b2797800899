/*
 * Checks the print providers. MockPrintProvider saves each copy of a sheet as a JPEG or simulates
 * a paper fault. MultiPrinterProvider routes jobs by printer id, falls back to the default and
 * builds each printer's provider only on first use. WindowsPrintProvider reports a missing printer
 * as not ready. Each test works in its own TempFolder, so saved files can be counted.
 */
using System.Drawing;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;
using GalnoRel.Printing;

using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Printing;

public class PrintProviderTests
{
    /// <summary>
    /// One slot and two strips per sheet, so the single photo appears twice side by side.
    /// </summary>
    private static StripLayout Layout() => new()
    {
        Enabled = true,
        Dpi = 50,
        StripsPerSheet = 2,
        Slots = [new() { PhotoIndex = 1, X = 0.1, Y = 0.1, Width = 0.8, Height = 0.5 }],
    };

    private static readonly byte[][] Photos = [Pictures.Solid(Color.Red)];

    [Fact]
    public async Task The_test_printer_saves_each_copy_of_the_sheet_or_acts_out_no_paper()
    {
        using var temp = new TempFolder();
        var folder = temp.Path;
        var printer = new MockPrintProvider(Layout, _ => null, 0, savePrintsToDisk: true, folder, simulateFault: false);
        // Two copies give two saved files.
        await printer.PrintAsync(Photos, new PrintJob(2, null));
        var saved = Directory.GetFiles(folder, "*.jpg");
        Assert.Equal(2, saved.Length);
        using (var sheet = Pictures.Open(File.ReadAllBytes(saved[0])))
        {
            Assert.Equal((Layout().SheetPixelWidth, Layout().SheetPixelHeight), (sheet.Width, sheet.Height));
            // 0.25 and 0.75 fall inside the slot of the left and the right strip.
            Pictures.Near(Color.Red, Pictures.At(sheet, 0.25, 0.35));
            Pictures.Near(Color.Red, Pictures.At(sheet, 0.75, 0.35));
        }
        Assert.True((await printer.CheckReadinessAsync()).IsReady);

        // Shares the folder with the first printer, so the file count afterwards shows the failed
        // print saved nothing.
        var faulty = new MockPrintProvider(Layout, _ => null, 0, true, folder, simulateFault: true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => faulty.PrintAsync(Photos, PrintJob.Single));
        Assert.False((await faulty.CheckReadinessAsync()).IsReady);
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public async Task Several_printers_each_take_the_jobs_that_name_them_and_answer_for_themselves()
    {
        using var temp = new TempFolder();
        var root = temp.Path;
        var set = new PrinterSet
        {
            DefaultPrinterId = "photo",
            Printers =
            [
                new BoothPrinter { Id = "photo", PrinterName = "DNP", Enabled = true },
                new BoothPrinter { Id = "office", PrinterName = "Laser", Enabled = true },
                new BoothPrinter { Id = "spare", PrinterName = "Spare", Enabled = false },
            ],
        };
        var made = new List<string>();
        // The factory records each id it is asked for, to show which printers were built and in
        // what order.
        var multi = new MultiPrinterProvider(set, printer =>
        {
            made.Add(printer.Id);
            // Each printer saves into its own subfolder, and only the office one simulates a
            // fault.
            return new MockPrintProvider(Layout, _ => null, 0, true, Path.Combine(root, printer.Id),
                simulateFault: printer.Id == "office");
        });

        await multi.PrintAsync(Photos, new PrintJob(1, null, "photo"));
        // A switched-off printer falls back to the default, as does no printer named.
        await multi.PrintAsync(Photos, new PrintJob(1, null, "spare"));
        await multi.PrintAsync(Photos, PrintJob.Single);
        await Assert.ThrowsAsync<InvalidOperationException>(() => multi.PrintAsync(Photos, new PrintJob(1, null, "office")));
        // Three jobs reached the photo printer: the one naming it, the one naming the disabled
        // spare, and the one naming none.
        Assert.Equal(3, Directory.GetFiles(Path.Combine(root, "photo")).Length);
        Assert.False(Directory.Exists(Path.Combine(root, "spare")));
        // The disabled spare was never built, and each used printer was built once, in the order
        // of first use.
        Assert.Equal(["photo", "office"], made);

        Assert.True((await multi.CheckPrinterReadinessAsync("photo")).IsReady);
        Assert.False((await multi.CheckPrinterReadinessAsync("office")).IsReady);
        // Overall readiness is true although the office printer is not ready, so it does not
        // require every printer to be ready.
        Assert.True((await multi.CheckReadinessAsync()).IsReady);
    }

    [Fact]
    public async Task A_windows_printer_that_is_not_installed_is_reported_not_ready_and_prints_nothing()
    {
        // The GUID makes the name unique, so no installed printer can match it.
        var printer = new WindowsPrintProvider("No such printer " + Guid.NewGuid(), 1, false, 0, Layout, _ => null);
        Assert.False((await printer.CheckReadinessAsync()).IsReady);
        Assert.False(PrinterCatalog.Exists("No such printer"));
        Assert.False(PrinterCatalog.TryPeekMedia("No such printer", out var media, out var complete));
        Assert.Empty(media);
        Assert.False(complete);
        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrintAsync(Photos, PrintJob.Single));
    }
}
