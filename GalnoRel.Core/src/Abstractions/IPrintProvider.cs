using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoRel.Core.Abstractions;

/// <summary>
/// CheckPrinterReadinessAsync defaults to the overall check and ignores printerId, null or not.
/// </summary>
public interface IPrintProvider
{
    /// <summary>
    /// The PrintJob overload lands here by default, so a provider implementing only this still
    /// serves callers that pass a job.
    /// </summary>
    Task PrintAsync(IReadOnlyList<byte[]> photos, CancellationToken ct = default);

    /// <summary>
    /// Prints under a <see cref="PrintJob"/>. Defaults to ignoring the job, so a provider without
    /// the distinction prints exactly as before.
    /// </summary>
    Task PrintAsync(IReadOnlyList<byte[]> photos, PrintJob job, CancellationToken ct = default)
        => PrintAsync(photos, ct);

    /// <summary>
    /// Can we still drive it? The default declares the printer ready; a provider with a real check
    /// overrides this.
    /// </summary>
    Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
        => Task.FromResult(DeviceReadiness.Ready);

    /// <summary>
    /// Asks whether the named printer is ready right now. A provider with one printer answers with
    /// its overall check; one that can drive several answers per printer.
    /// </summary>
    Task<DeviceReadiness> CheckPrinterReadinessAsync(string? printerId, CancellationToken ct = default)
        => CheckReadinessAsync(ct);
}
