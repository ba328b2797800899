using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoRel.Core.Abstractions;

public interface IPaymentProvider
{
    event EventHandler SessionApproved;
    event EventHandler SessionDeclined;

    /// <summary>
    /// The task returns no outcome; whether the session was approved or declined is reported
    /// through the two events above.
    /// </summary>
    Task BeginSessionAsync(decimal amount, CancellationToken ct = default);
    Task<bool> ConfirmVendAsync(CancellationToken ct = default);   // false = vend did not complete
    Task CloseSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Can it still take money? The default declares the reader ready; a provider with a real check
    /// overrides this.
    /// </summary>
    Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
        => Task.FromResult(DeviceReadiness.Ready);
}
