using QRCoder;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Delivery;

/// <summary>
/// Serves the photo from this machine and raises <see cref="QrCodeReady"/> with
/// a QR image pointing at it. The caller decides what to do with that image –
/// show it on screen, print it on the thermal printer – because delivery
/// components deliberately don't reference WPF or printing.
/// </summary>
public sealed class QrDeliveryProvider : IDeliveryProvider, IDisposable
{
    private readonly LocalPhotoServer? _server;
    private readonly CloudinaryPhotoHost? _cloud;
    private readonly Func<byte[], bool, CancellationToken, Task<string>>? _publish;
    private readonly bool _ownsServer;

    public string Channel => "Qr";

    /// <summary>
    /// The on-prem server, so the QR link is minted from the same server the
    /// rest of the run uses and the address-bar preview stays truthful. Null in
    /// the <see cref="CloudinaryPhotoHost"/> and publish-delegate overloads.
    /// </summary>
    public LocalPhotoServer? Server => _server;

    /// <summary>Fires with a ready-to-use PNG: scannable link URL in, QR bitmap out.</summary>
    public event EventHandler<byte[]>? QrCodeReady;

    public QrDeliveryProvider(int port = 8787)
    {
        _server = new LocalPhotoServer(port);
        _server.Start();
        _ownsServer = true;
    }

    /// <summary>
    /// Shares an already-running photo server instead of binding its own port.
    /// Used when the same server also backs the overlay's address-bar preview,
    /// so what the guest sees and what the QR encodes are provably the same thing.
    /// The server's lifetime stays with the caller.
    /// </summary>
    public QrDeliveryProvider(LocalPhotoServer server)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _ownsServer = false;
    }

    /// <summary>
    /// Online tier: the photo is uploaded to Cloudinary, so the QR points at the
    /// Cloudinary URL. Lets a Cloudinary user's first run work without hosting
    /// anything on the booth computer.
    /// </summary>
    public QrDeliveryProvider(CloudinaryPhotoHost cloud)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _ownsServer = false;
    }

    /// <summary>
    /// Lets the caller decide where the photo is published, for instance a host
    /// shared with other delivery services; the delegate returns the URL the QR
    /// encodes.
    /// </summary>
    public QrDeliveryProvider(
        Func<byte[], bool, CancellationToken, Task<string>> publish)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _ownsServer = false;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        bool animated = PhotoLinks.LooksLikeGif(imageData);
        // Publish delegate first, then Cloudinary, then the local server; exactly one is set by
        // whichever constructor ran.
        string link = _publish is not null
            ? await _publish(imageData, animated, ct)
            : _cloud is not null
                ? await _cloud.UploadAsync(imageData, animated, ct)
                : _server!.PublishPhoto(imageData, animated);

        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(
            link, QRCodeGenerator.ECCLevel.Q, forceUtf8: false);

        // One QR module = 20 px: comfortable to scan from a short distance on a
        // phone screen.
        byte[] png = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 20, drawQuietZones: true);
        QrCodeReady?.Invoke(this, png);
    }

    public void Dispose()
    {
        // A shared server belongs to the caller and is left running.
        if (_ownsServer) _server?.Dispose();
    }
}
