using System.Threading;
using System.Threading.Tasks;

namespace GalnoRel.Core.Abstractions;

/// <summary>
/// Only Channel and SendAsync must be implemented; Prepare defaults to doing nothing.
/// </summary>
public interface IDeliveryProvider
{
    string Channel { get; }
    Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default);

    /// <summary>
    /// Lets a channel do its preparation for an image ahead of the send. Defaults to nothing for
    /// channels with nothing to prepare.
    /// </summary>
    void Prepare(byte[] imageData) { }
}
