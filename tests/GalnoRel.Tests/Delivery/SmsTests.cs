using System.Text;
using System.Text.Json;
using GalnoRel.Delivery;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Delivery;

public sealed class SmsTests : IDisposable
{
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4];
    private readonly string _root = Directory.CreateTempSubdirectory("galnorel-sms-").FullName;
    private readonly LocalPhotoServer _server;
    private readonly PhotoLinks _links;

    public SmsTests()
    {
        _server = new LocalPhotoServer(StandInServer.FreePort(), _root, "127.0.0.1");
        // A public base address makes the booth's own photo reachable from outside, so it can be an MMS.
        _links = new PhotoLinks(_server, "https://photos.test/", null);
    }

    [Fact]
    public async Task Twilio_sends_an_mms_with_the_public_photo_and_reports_a_refusal()
    {
        int status = 201;
        using var twilio = new StandInServer(_ => new StandInReply(status, """{"message":"The 'To' number is not valid."}"""));
        var provider = new SmsDeliveryProvider("AC1", "token", "+15550001111", _links) { BaseUrl = twilio.BaseUrl };

        await provider.SendAsync("+15552223333", Jpeg);
        status = 400;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SendAsync("+1", Jpeg));

        var sent = twilio.Requests[0];
        Assert.Equal("/2010-04-01/Accounts/AC1/Messages.json", sent.PathAndQuery);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("AC1:token")), sent.Headers["Authorization"]);
        var form = Form(sent.Text);
        Assert.Equal("+15552223333", form["To"]);
        Assert.Equal("+15550001111", form["From"]);
        Assert.StartsWith("https://photos.test/photos/", form["MediaUrl"]);
        Assert.Contains("Twilio refused the message (400)", refused.Message);
    }

    [Fact]
    public async Task ClickSend_sends_an_mms_and_fails_on_a_message_the_envelope_calls_a_success()
    {
        string status = "SUCCESS";
        using var clickSend = new StandInServer(_ => new StandInReply(200,
            $$$"""{"response_code":"SUCCESS","data":{"messages":[{"status":"{{{status}}}"}]}}"""));
        var provider = new ClickSendSmsProvider("user", "key", "Booth", _links) { BaseUrl = clickSend.BaseUrl };

        await provider.SendAsync("+61411111111", Jpeg);
        status = "INVALID_RECIPIENT";
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SendAsync("+61400000000", Jpeg));

        var sent = clickSend.Requests[0];
        Assert.Equal("/v3/mms/send", sent.PathAndQuery);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:key")), sent.Headers["Authorization"]);
        using var json = JsonDocument.Parse(sent.Body);
        Assert.StartsWith("https://photos.test/photos/", json.RootElement.GetProperty("media_file").GetString());
        Assert.Equal("+61411111111", json.RootElement.GetProperty("messages")[0].GetProperty("to").GetString());
        Assert.EndsWith("INVALID_RECIPIENT", refused.Message);
    }

    [Fact]
    public async Task ClickSend_sends_a_text_link_when_the_photo_only_opens_on_the_venue_wifi()
    {
        using var clickSend = new StandInServer(_ => new StandInReply(200, """{"response_code":"SUCCESS"}"""));
        var lanOnly = new PhotoLinks(_server, null, null);
        var provider = new ClickSendSmsProvider("user", "key", "Booth", lanOnly) { BaseUrl = clickSend.BaseUrl };

        await provider.SendAsync("+61411111111", Jpeg);

        var sent = clickSend.Requests[0];
        Assert.Equal("/v3/sms/send", sent.PathAndQuery);
        string body = JsonDocument.Parse(sent.Body).RootElement.GetProperty("messages")[0].GetProperty("body").GetString()!;
        Assert.Contains(_server.BaseUrl, body);
        Assert.EndsWith("(open this while you are on the venue's wifi)", body);
    }

    [Fact]
    public async Task Textbelt_posts_the_link_and_reports_the_error_it_answers()
    {
        string answer = """{"success":true}""";
        using var textbelt = new StandInServer(_ => new StandInReply(200, answer));
        var provider = new TextbeltSmsProvider("tb-key", _links) { BaseUrl = textbelt.BaseUrl };

        await provider.SendAsync("5552223333", Jpeg);
        answer = """{"success":false,"error":"Out of quota"}""";
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SendAsync("5552223333", Jpeg));

        var form = Form(textbelt.Requests[0].Text);
        Assert.Equal("/text", textbelt.Requests[0].PathAndQuery);
        Assert.Equal("5552223333", form["phone"]);
        Assert.Equal("tb-key", form["key"]);
        Assert.Contains("https://photos.test/photos/", form["message"]);
        Assert.Equal("Textbelt did not send the text: Out of quota", refused.Message);
    }

    private static Dictionary<string, string> Form(string body) =>
        body.Split('&').Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
