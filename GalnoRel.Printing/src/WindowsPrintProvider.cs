using System.Drawing;
using System.Drawing.Printing;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// Prints the session's sheet on a Windows printer through the spooler: the strip design filled
/// with the photos, fitted to the page without margins, turned to match the paper.
/// </summary>
public sealed class WindowsPrintProvider : IPrintProvider
{
    private readonly string? _name;
    private readonly int _copies;
    private readonly bool _duplex;
    private readonly int _sharpenAmount;
    private readonly Func<StripLayout> _stripLayout;
    private readonly Func<string, string?> _assets;

    /// <param name="name">the printer as Windows names it; null prints on the system default</param>
    /// <param name="copies">the copies a print without a job makes</param>
    /// <param name="duplex">print on both sides where the printer can</param>
    /// <param name="sharpenAmount">0 to 100</param>
    /// <param name="stripLayout">read at every print, so a design picked mid-visit is used</param>
    /// <param name="assets">turns a design's file name into a path</param>
    public WindowsPrintProvider(string? name, int copies, bool duplex, int sharpenAmount,
        Func<StripLayout> stripLayout, Func<string, string?> assets)
    {
        _name = name;
        _copies = copies;
        _duplex = duplex;
        _sharpenAmount = sharpenAmount;
        _stripLayout = stripLayout;
        _assets = assets;
    }

    /// <summary>
    /// Where the picture is moved on the paper; null takes the position saved for this printer
    /// on this PC.
    /// </summary>
    public PrinterNudge? Nudge { get; init; }

    public Task PrintAsync(IReadOnlyList<byte[]> photos, CancellationToken ct = default)
        => PrintAsync(photos, new PrintJob(_copies, null), ct);

    public Task PrintAsync(IReadOnlyList<byte[]> photos, PrintJob job, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var layout = _stripLayout();
        // The spooler call blocks, so the whole job runs off the caller's thread.
        return Task.Run(() =>
        {
            using var sheet = SessionImageComposer.ComposeSheet(layout, _assets, _sharpenAmount, photos, job.Tokens);
            ct.ThrowIfCancellationRequested();
            Print(sheet, job.SafeCopies);
        }, ct);
    }

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
        => Task.Run(() => (_name ?? PrinterCatalog.DefaultPrinterName()) is { } name
            ? PrinterCatalog.CheckReadiness(name)
            : DeviceReadiness.NotReady("No printer is set up on this PC."), ct);

    private void Print(Bitmap sheet, int copies)
    {
        using var document = new PrintDocument();
        if (_name is not null) document.PrinterSettings.PrinterName = _name;
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException($"The printer \"{_name ?? "default"}\" is not installed.");

        document.DocumentName = "GalnoRel print";
        document.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, short.MaxValue);
        if (_duplex && document.PrinterSettings.CanDuplex) document.PrinterSettings.Duplex = Duplex.Vertical;
        document.DefaultPageSettings.Landscape = sheet.Width > sheet.Height;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // No "Printing page 1" window over the booth.
        document.PrintController = new StandardPrintController();
        var nudge = Nudge ?? PrinterCalibration.Load().For(document.PrinterSettings.PrinterName);
        document.PrintPage += (_, e) =>
        {
            // The page in hundredths of an inch; the origin sits at the printable corner, so the
            // hard margins are stepped back over to fill the paper.
            var page = e.PageBounds;
            var scale = Math.Min(page.Width / (float)sheet.Width, page.Height / (float)sheet.Height);
            var w = sheet.Width * scale;
            var h = sheet.Height * scale;
            var x = (page.Width - w) / 2f - e.PageSettings.HardMarginX;
            var y = (page.Height - h) / 2f - e.PageSettings.HardMarginY;
            // The saved position, in inches, moves the picture where a printer cuts off centre.
            x += (float)(nudge.RightInches * 100);
            y += (float)(nudge.DownInches * 100);
            e.Graphics!.DrawImage(sheet, x, y, w, h);
            e.HasMorePages = false;
        };
        document.Print();
    }
}
