using System.Collections.Concurrent;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>
/// The booth's printers as one: each job goes to the printer it names, or to the booth default when
/// it names none or one that is off or gone, and readiness is answered for the printer asked about.
/// </summary>
public sealed class MultiPrinterProvider : IPrintProvider
{
    private readonly PrinterSet _printers;
    private readonly Func<BoothPrinter, IPrintProvider> _factory;
    /// <summary>One provider a printer, made the first time that printer is used.</summary>
    private readonly ConcurrentDictionary<string, IPrintProvider> _providers = new(StringComparer.OrdinalIgnoreCase);

    public MultiPrinterProvider(PrinterSet printers, Func<BoothPrinter, IPrintProvider> factory)
    {
        _printers = printers;
        _factory = factory;
    }

    public Task PrintAsync(IReadOnlyList<byte[]> photos, CancellationToken ct = default)
        => PrintAsync(photos, PrintJob.Single, ct);

    public Task PrintAsync(IReadOnlyList<byte[]> photos, PrintJob job, CancellationToken ct = default)
        => For(job.PrinterId).PrintAsync(photos, job, ct);

    public Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
        => For(null).CheckReadinessAsync(ct);

    public Task<DeviceReadiness> CheckPrinterReadinessAsync(string? printerId, CancellationToken ct = default)
        => For(printerId).CheckReadinessAsync(ct);

    private IPrintProvider For(string? printerId)
    {
        // An empty roster still prints, on the system default, as a booth without printers listed did.
        var printer = _printers.Resolve(printerId) ?? new BoothPrinter();
        return _providers.GetOrAdd(printer.Id ?? "", _ => _factory(printer));
    }
}
