using QRCoder;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Delivery;

/// <summary>
/// "Send" that shows a slip on the booth screen with a link and a QR code. Higher
/// residual risk: a cash-paying walk-in may not be able to scan (or want to scan a code they
/// were handed); the slip has to read well from where the person stands. Always pair this with
/// a plain attendant prompt.
/// </summary>
public sealed class QrDeliveryProvider : IDeliveryProvider, IDisposable
{
    private readonly LocalPhotoServer _server;
    private readonly CloudinaryPhotoHost? _cloud;
    /// <summary>
    /// Called with the photo, whether it is a GIF, a callback for a link known before hosting
    /// finishes, and a token that stops hosting; its task yields the final link.
    /// </summary>
    private readonly Func<byte[], bool, Action<string>, CancellationToken, Task<string>>? _publish;
    // Keep at most one publish per photo; a repeat send of the same photo waits on the same link.
    private readonly object _gate = new();
    /// <summary>
    /// The latest publish, read and replaced only under _gate.
    /// </summary>
    private Published? _last;

    public string Channel => "Qr";

    /// <summary>The photo browser this slip points at.</summary>
    public LocalPhotoServer Server => _server;

    /// <summary>Raised when the QR image for the currently-shown photo is ready.</summary>
    public event EventHandler<byte[]>? QrCodeReady;

    public QrDeliveryProvider(int port = 8787)
    {
        _server = new LocalPhotoServer(port);
        _server.Start();
        _ownsServer = true;
    }

    public QrDeliveryProvider(LocalPhotoServer server)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _ownsServer = false;
    }

    /// <summary>Hosts the photo on Cloudinary rather than on this machine's photo server.</summary>
    public QrDeliveryProvider(CloudinaryPhotoHost cloud)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _ownsServer = false;
    }

    /// <summary>Hosts the photo through the given function, which may report the link before it
    /// finishes and stops hosting when its token is canceled.</summary>
    public QrDeliveryProvider(Func<byte[], bool, Action<string>, CancellationToken, Task<string>> publish)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _ownsServer = false;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        bool gif = PhotoLinks.LooksLikeGif(imageData);
        string url;
        if (_publish is not null)
        {
            var published = Publish(imageData);
            // The slip is shown as soon as any link exists, which may be the early one; the method
            // then waits for hosting to finish. Canceling ct ends only this wait; hosting stops
            // only through Published.Stop.
            url = await published.Link.WaitAsync(ct);
            Raise(url);
            await published.Done.WaitAsync(ct);
            return;
        }
        if (_cloud is not null)
            url = await _cloud.UploadAsync(imageData, gif, ct);
        else
            url = _server.PublishPhoto(imageData, gif);
        Raise(url);
    }

    /// <summary>Start publishing before the photo is on screen, for the hosts that
    /// need more than a couple of seconds.</summary>
    public void Prepare(byte[] imageData)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        if (_publish is not null)
            Publish(imageData);
    }

    /// <summary>Publish the photo once per image; a later send re-waits on the same link.</summary>
    private Published Publish(byte[] data)
    {
        lock (_gate)
        {
            // Reuse depends on the same array instance, not equal bytes. A publish that faulted or
            // was canceled is started afresh instead of being handed out again.
            if (_last is { Data: var prior } && ReferenceEquals(prior, data)
                && !_last.Done.IsFaulted && !_last.Done.IsCanceled)
            {
                return _last;
            }
            // Only one photo is hosted at a time: replacing it stops the previous one.
            _last?.Stop.Cancel();      // stop hosting the previous photo once it is replaced
            var stop = new CancellationTokenSource();
            // Waiters resume off this thread, so they do not run inside the lock or inside the
            // publish callback.
            var link = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The early link and the final result both use TrySetResult, so whichever comes second
            // is ignored instead of throwing.
            var done = _publish!(data, PhotoLinks.LooksLikeGif(data), early => link.TrySetResult(early), stop.Token);
            _ = done.ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully) link.TrySetResult(t.Result);
                else if (t.IsCanceled) link.TrySetCanceled();
                else link.TrySetException(t.Exception!.InnerExceptions);
                // Reading Exception marks a failed link task as observed, so it does not raise
                // UnobservedTaskException when no sender is waiting.
                _ = link.Task.Exception;               // observed: waiters may all have gone
            }, TaskScheduler.Default);
            return _last = new Published(data, link.Task, done, stop);
        }
    }

    private sealed record Published(byte[] Data, Task<string> Link, Task Done, CancellationTokenSource Stop);

    /// <summary>Encodes the link as a PNG QR code for whoever shows the slip.</summary>
    private void Raise(string url)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        var handler = QrCodeReady;
        // With no subscriber, no PNG is rendered.
        if (handler is null) return;
        var qr = new PngByteQRCode(data);
        handler.Invoke(this, qr.GetGraphic(20));               // 20 px per module.
    }

    private readonly bool _ownsServer;

    public void Dispose()
    {
        // Only the server this instance created and started is disposed; a server passed in
        // belongs to the caller.
        if (_ownsServer) _server?.Dispose();
    }
}
