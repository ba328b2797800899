using GalnoRel.Core.Cloud;
using System.Text;
using GalnoRel.Core.Models;
using GalnoRel.Delivery;
using GalnoRel.Delivery.S3;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

public sealed class PhotoLinksTests
{
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4];

    [Fact]
    public async Task Cloudinary_uploads_with_the_unsigned_preset_and_links_the_page_and_a_small_copy()
    {
        using var cloudinary = new StandInServer(_ => new StandInReply(200, """{"secure_url":"https://res.test/demo/image/upload/v7/x.gif"}"""));
        var links = new PhotoLinks(null, null, new CloudinaryPhotoHost("demo", "booth-preset") { BaseUrl = cloudinary.BaseUrl });

        var link = await links.ForAsync("GIF89a...."u8.ToArray());

        var sent = cloudinary.Requests[0];
        Assert.Equal("/v1_1/demo/image/upload", sent.PathAndQuery);
        Assert.Contains("booth-preset", sent.Text);
        Assert.Contains("filename=photos.gif", sent.Text);
        Assert.Equal("https://res.test/demo/image/upload/v7/x.gif", link.ViewUrl);
        Assert.Equal("https://res.test/demo/image/upload/w_600/v7/x.gif", link.MediaUrl);
        Assert.True(links.HostsOnline);
    }

    [Fact]
    public async Task R2_puts_the_session_in_the_bucket_and_links_its_gallery_page()
    {
        using var bucket = new R2BucketStandIn();
        var host = new R2PhotoHost(bucket.Storage(), "https://photos.test/", () => "ABCD2345", "Wedding",
            new MicrositeSettings(), "p/{code}", enabled: true, () => [Jpeg, Jpeg]);
        var links = new PhotoLinks(null, null, null, host);

        var link = await links.ForAsync(Jpeg);

        Assert.Equal("https://photos.test/p/ABCD2345", link.ViewUrl);
        Assert.Equal("https://photos.test/s/ABCD2345/strip.jpg", link.MediaUrl);
        Assert.True(link.IsGalleryPage);
        Assert.Equal(Jpeg, bucket.Objects["/bucket/s/ABCD2345/strip.jpg"]);
        Assert.Contains("/bucket/s/ABCD2345/IMG_2.jpg", bucket.Objects.Keys);
        Assert.Contains("\"Photos\": 2", Encoding.UTF8.GetString(bucket.Objects["/bucket/s/ABCD2345/session.json"]));
        Assert.Contains("/bucket/s/ABCD2345/index.html", bucket.Objects.Keys);
        Assert.Contains("https://photos.test/s/ABCD2345/index.html", Encoding.UTF8.GetString(bucket.Objects["/bucket/p/ABCD2345"]));
    }

    [Fact]
    public async Task A_send_after_the_session_upload_keeps_what_the_gallery_already_holds()
    {
        using var bucket = new R2BucketStandIn();
        bucket.Objects["/bucket/s/ABCD2345/session.json"] = Encoding.UTF8.GetBytes(CloudJson.Serialize(new SessionManifest
        {
            Code = "ABCD2345",
            Photos = 3,
            Files = ["s/ABCD2345/strip.jpg", "s/ABCD2345/IMG_1.jpg", "s/ABCD2345/recording.mp4"],
        }));
        var host = new R2PhotoHost(bucket.Storage(), "https://photos.test/", () => "ABCD2345", "Wedding",
            new MicrositeSettings(), "", enabled: true, () => []);

        await new PhotoLinks(null, null, null, host).ForAsync(Jpeg);

        string manifest = Encoding.UTF8.GetString(bucket.Objects["/bucket/s/ABCD2345/session.json"]);
        Assert.Contains("\"Photos\": 3", manifest);
        Assert.Contains("s/ABCD2345/recording.mp4", manifest);
        Assert.Contains("src=\"recording.mp4\"", Encoding.UTF8.GetString(bucket.Objects["/bucket/s/ABCD2345/index.html"]));
    }
}
