using System.Text.Json;
using GalnoRel.Ai;
using GalnoRel.Core.Abstractions;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Ai;

public class FalImageProviderTests
{
    /// <summary>A queue whose first status is final; <paramref name="result"/> gets the stand-in's address.</summary>
    private static (StandInServer, FalImageProvider) Queue(Func<string, string> result, string status = "COMPLETED")
    {
        var root = "";
        var server = new StandInServer(r => r.PathAndQuery switch
        {
            "/fal-ai/nano-banana/edit" => new(200, $"{{\"status_url\":\"{root}/status\",\"response_url\":\"{root}/response\"}}"),
            "/status" => new(200, $"{{\"status\":\"{status}\"}}"),
            "/response" => new(200, result(root)),
            _ => new(200, "", "image/png") { Bytes = TestPhotos.Png() },
        });
        root = server.BaseUrl;
        // The base address ends in a slash, so the default model's submit path lands on the edit
        // route matched above.
        return (server, new FalImageProvider("key", null, root + "/"));
    }

    [Fact]
    public async Task SendsPhotoAndReferences_AndReadsTheImageUrl()
    {
        var photo = TestPhotos.Jpeg();
        var (server, provider) = Queue(root => $"{{\"images\":[{{\"url\":\"{root}/out.png\"}}],\"has_nsfw_concepts\":[false]}}");
        // The tuple deconstruction cannot use a using declaration, so the server is disposed
        // through a discard instead.
        using var _ = server;

        var result = await provider.TransformAsync(photo, new AiRequest("comic", null, [TestPhotos.Png(), TestPhotos.Png()]));

        Assert.Equal(AiOutcome.Done, result.Outcome);
        Assert.True(AiImagePrep.IsJpeg(result.Jpeg!));
        var submit = server.Requests[0];
        // The key is sent with a Key scheme, not Bearer.
        Assert.Equal("Key key", submit.Headers["Authorization"]);
        using var body = JsonDocument.Parse(submit.Text);
        var urls = body.RootElement.GetProperty("image_urls");
        // The photo and both references are all sent in one image_urls array, with the photo first
        // as a data URI.
        Assert.Equal(3, urls.GetArrayLength());
        Assert.Equal(AiHttp.DataUri(photo), urls[0].GetString());
    }

    [Theory]
    [InlineData("COMPLETED", AiOutcome.Refused)]
    [InlineData("FAILED", AiOutcome.Failed)]
    public async Task AnNsfwFlagIsARefusalEvenWithAnImage_AndAFailedJobAFailure(string status, AiOutcome expected)
    {
        // The image URL here is an inline data URI, so no download route is needed for either
        // case.
        var (server, provider) = Queue(_ => "{\"images\":[{\"url\":\"data:image/png;base64,AAAA\"}],\"has_nsfw_concepts\":[true]}", status);
        using var _ = server;

        var result = await provider.TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic"));

        Assert.Equal(expected, result.Outcome);
        // Neither a flagged nor a failed job may return a picture.
        Assert.Null(result.Jpeg);
    }
}
