using System.Text.Json;
using GalnoRel.Delivery;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

public sealed class EmailTests
{
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4];

    private static EmailDeliveryProvider Smtp(SmtpListener smtp, PhotoLinks? links) =>
        new("127.0.0.1", smtp.Port, "booth", "app-password", "booth@example.com", useSsl: false, links);

    [Fact]
    public async Task Smtp_sends_a_link_when_a_photo_host_is_online_and_attaches_the_photo_otherwise()
    {
        using var smtp = new SmtpListener();
        using var cloudinary = new StandInServer(_ => new StandInReply(200, """{"secure_url":"https://res.test/demo/image/upload/v1/a.jpg"}"""));
        var online = new PhotoLinks(null, null, new CloudinaryPhotoHost("demo", "preset") { BaseUrl = cloudinary.BaseUrl });

        await Smtp(smtp, online).SendAsync("guest@example.com", Jpeg);
        await Smtp(smtp, new PhotoLinks(null, null, null)).SendAsync("guest@example.com", Jpeg);

        string link = SmtpListener.Unfold(smtp.Messages[0]);
        Assert.Contains("Content-Type: text/html", link);
        Assert.Contains("href=\"https://res.test/demo/image/upload/v1/a.jpg\"", link);
        Assert.Contains("src=\"https://res.test/demo/image/upload/w_800,q_70/v1/a.jpg\"", link);
        string attached = smtp.Messages[1];
        Assert.Contains("name=photo.jpg", attached);
        Assert.Contains(Convert.ToBase64String(Jpeg), attached);
    }

    [Fact]
    public async Task Smtp_refuses_a_photo_over_the_attachment_cap_before_connecting()
    {
        using var smtp = new SmtpListener();
        var big = new byte[18 * 1024 * 1024 + 1];

        await Assert.ThrowsAsync<InvalidOperationException>(() => Smtp(smtp, null).SendAsync("guest@example.com", big));
        Assert.Empty(smtp.Messages);
    }

    [Fact]
    public async Task Brevo_posts_the_photo_with_its_api_key_and_reports_a_refusal()
    {
        int status = 201;
        using var brevo = new StandInServer(_ => new StandInReply(status, """{"message":"Key not found"}"""));
        var provider = new BrevoEmailProvider(" key-1 ", "booth@example.com", "Booth") { BaseUrl = brevo.BaseUrl };

        await provider.SendAsync("guest+tag@example.com", Jpeg);
        status = 401;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SendAsync("guest@example.com", Jpeg));

        var sent = brevo.Requests[0];
        Assert.Equal("/v3/smtp/email", sent.PathAndQuery);
        Assert.Equal("key-1", sent.Headers["api-key"]);
        using var json = JsonDocument.Parse(sent.Body);
        Assert.Equal("guest+tag@example.com", json.RootElement.GetProperty("to")[0].GetProperty("email").GetString());
        Assert.Equal(Convert.ToBase64String(Jpeg), json.RootElement.GetProperty("attachment")[0].GetProperty("content").GetString());
        Assert.Contains("(401): {\"message\":\"Key not found\"}", refused.Message);
    }

    [Fact]
    public async Task SendGrid_posts_the_photo_with_a_bearer_token()
    {
        using var sendGrid = new StandInServer(_ => new StandInReply(202, ""));
        var provider = new SendGridEmailProvider("SG.key", "booth@example.com") { BaseUrl = sendGrid.BaseUrl };

        await provider.SendAsync("guest@example.com", Jpeg);

        var sent = sendGrid.Requests[0];
        Assert.Equal("/v3/mail/send", sent.PathAndQuery);
        Assert.Equal("Bearer SG.key", sent.Headers["Authorization"]);
        using var json = JsonDocument.Parse(sent.Body);
        Assert.Equal("guest@example.com", json.RootElement.GetProperty("personalizations")[0].GetProperty("to")[0].GetProperty("email").GetString());
        Assert.Equal("photo.jpg", json.RootElement.GetProperty("attachments")[0].GetProperty("filename").GetString());
    }

    [Fact]
    public async Task An_address_list_is_refused_before_anything_is_sent()
    {
        using var sendGrid = new StandInServer(_ => new StandInReply(202, ""));
        var provider = new SendGridEmailProvider("SG.key", "booth@example.com") { BaseUrl = sendGrid.BaseUrl };

        await Assert.ThrowsAsync<ArgumentException>(() => provider.SendAsync("a@example.com, b@example.com", Jpeg));
        Assert.Empty(sendGrid.Requests);
    }
}
