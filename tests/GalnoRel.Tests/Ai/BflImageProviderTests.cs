using System.Text.Json;
using GalnoRel.Ai;
using GalnoRel.Core.Abstractions;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Ai;

public class BflImageProviderTests
{
    [Fact]
    public async Task SendsPhotoAndReferences_PollsUntilReady_AndDownloadsTheSample()
    {
        var photo = TestPhotos.Jpeg();
        // The handlers capture root by reference and run only when requests arrive. That happens
        // after BaseUrl is known and assigned below, so the URLs they embed point back at the same
        // server.
        var root = "";
        using var server = new StandInServer(r => r.PathAndQuery switch
        {
            "/v1/flux-kontext-max" => new(200, $"{{\"id\":\"1\",\"polling_url\":\"{root}/poll\"}}"),
            "/poll" => new(200, $"{{\"status\":\"Ready\",\"result\":{{\"sample\":\"{root}/sample.png\"}}}}"),
            _ => new(200, "", "image/png") { Bytes = TestPhotos.Png() },
        });
        root = server.BaseUrl;
        // The base address ends in /v1/, so a submit for model flux-kontext-max lands on the path
        // matched above.
        var provider = new BflImageProvider("key", null, root + "/v1/");

        var result = await provider.TransformAsync(photo,
            new AiRequest("comic", "flux-kontext-max", [TestPhotos.Png()]));

        Assert.Equal(AiOutcome.Done, result.Outcome);
        Assert.True(AiImagePrep.IsJpeg(result.Jpeg!));
        // The 32×24 size proves the downloaded sample, not the input photo, was converted to JPEG
        // and returned.
        Assert.Equal(new System.Drawing.Size(32, 24), TestPhotos.SizeOf(result.Jpeg!));
        var submit = server.Requests[0];
        Assert.Equal("key", submit.Headers["x-key"]);
        using var body = JsonDocument.Parse(submit.Text);
        // The small input photo must be sent as its exact base64 bytes, with no re-encoding.
        Assert.Equal(Convert.ToBase64String(photo), body.RootElement.GetProperty("input_image").GetString());
        // The PNG reference must arrive as a JPEG in the second image field.
        Assert.True(AiImagePrep.IsJpeg(Convert.FromBase64String(body.RootElement.GetProperty("input_image_2").GetString()!)));
    }

    [Fact]
    public async Task ModeratedIsARefusal_AndAnErrorStatusAFailure()
    {
        var root = "";
        using var server = new StandInServer(r => r.PathAndQuery switch
        {
            "/v1/flux-kontext-pro" => new(200, $"{{\"polling_url\":\"{root}/poll\"}}"),
            "/v1/flux-2-pro" => new(402, "{\"detail\":\"Insufficient credits\"}"),
            _ => new(200, "{\"status\":\"Content Moderated\"}"),
        });
        root = server.BaseUrl;
        var provider = new BflImageProvider("key", null, root + "/v1/");

        // With no model given, the request goes to the flux-kontext-pro path. Its poll answers
        // Content Moderated.
        var refused = await provider.TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic"));
        var failed = await provider.TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic", "flux-2-pro"));

        Assert.Equal(AiOutcome.Refused, refused.Outcome);
        Assert.Equal(AiOutcome.Failed, failed.Outcome);
        // The reason has to name the HTTP status code the service returned.
        Assert.Contains("402", failed.Reason);
    }

    [Fact]
    public async Task CancellationWhilePollingPropagates()
    {
        var root = "";
        // Polling never leaves Pending, so only the 2.5 s token can end the call.
        using var server = new StandInServer(r => r.PathAndQuery == "/poll"
            ? new(200, "{\"status\":\"Pending\"}")
            : new(200, $"{{\"polling_url\":\"{root}/poll\"}}"));
        root = server.BaseUrl;
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(2500));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new BflImageProvider("key", null, root + "/v1/").TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic"), timeout.Token));
        // At least the submit and one poll must have happened, which shows the cancellation
        // arrived while the provider was polling.
        Assert.True(server.Requests.Count >= 2);
    }
}
