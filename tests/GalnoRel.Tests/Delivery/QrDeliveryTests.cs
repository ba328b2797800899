using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Delivery.S3;

namespace GalnoRel.Tests.Delivery;

public sealed class QrDeliveryTests
{
    [Fact]
    public async Task Prepare_then_send_shows_a_png_qr_of_the_link_from_one_publish()
    {
        string root = Directory.CreateTempSubdirectory("galnorel-qr-").FullName;
        try
        {
            // The offline test mode's bucket: a local folder behind the same R2 host the kiosk builds.
            var host = new R2PhotoHost(new LocalFolderStorage(root), "https://photos.test", () => "QRQR2345", "Booth",
                new MicrositeSettings(), "", enabled: true, null);
            int publishes = 0;
            using var qr = new QrDeliveryProvider((d, animated, ready, ct) =>
            {
                publishes++;
                return host.PublishForQrAsync(d, animated, ready, ct);
            });
            var shown = new List<byte[]>();
            qr.QrCodeReady += (_, png) => shown.Add(png);
            byte[] photo = [0xFF, 0xD8, 0xFF, 0xE0, 9, 9];

            qr.Prepare(photo);
            await qr.SendAsync("", photo);

            Assert.Equal(1, publishes);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, shown.Single()[..4]);
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(root, "s", "QRQR2345", "strip.jpg")));
            Assert.True(File.Exists(Path.Combine(root, "s", "QRQR2345", "index.html")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
