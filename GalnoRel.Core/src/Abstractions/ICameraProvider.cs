using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoRel.Core.Abstractions;

/// <summary>
/// Only these three members lack a default body; everything below falls back to an interface
/// default, so a provider implements just what it needs.
/// </summary>
public interface ICameraProvider
{
    /// <summary>
    /// The default ReconnectAsync calls this again, so a provider relying on that default is
    /// connected more than once.
    /// </summary>
    Task ConnectAsync(CancellationToken ct = default);
    event EventHandler<byte[]> LiveFrameAvailable;
    Task<byte[]> CaptureAsync(CancellationToken ct = default);

    /// <summary>
    /// Can we still drive it? The default declares the hardware ready; a provider with a real check
    /// overrides this.
    /// </summary>
    Task<DeviceReadiness> CheckReadinessAsync(CancellationToken ct = default)
        => Task.FromResult(DeviceReadiness.Ready);

    /// <summary>
    /// Start over with the camera. The default is a fresh <see cref="ConnectAsync"/>; a provider that
    /// recovers differently overrides this.
    /// </summary>
    Task ReconnectAsync(CancellationToken ct = default) => ConnectAsync(ct);

    /// <summary>
    /// Whether the frames this provider hands out can be mirrored by the caller. Defaults to true.
    /// </summary>
    bool FramesAreMirrorable => true;

    /// <summary>
    /// Tells the provider whether anyone is still looking at its live view. Defaults to "wanted";
    /// setting it is ignored unless a provider overrides it.
    /// </summary>
    bool LiveViewWanted { get => true; set { } }

    /// <summary>
    /// Hints that the live view should be opened before the first frame is needed. A hint, not a
    /// promise. No-op by default.
    /// </summary>
    void WarmUpLiveView() { }

    /// <summary>
    /// The frame rate to record at. Defaults to 0 (undecided); setting it is ignored unless a provider
    /// overrides it.
    /// </summary>
    int RecordingFps { get => 0; set { } }
}
