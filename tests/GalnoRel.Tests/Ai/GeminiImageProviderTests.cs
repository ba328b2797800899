using System.Text.Json;
using GalnoRel.Ai;
using GalnoRel.Core.Abstractions;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Ai;

public class GeminiImageProviderTests
{
    [Fact]
    public async Task SendsPromptPhotoAndReferences_AndReadsTheInlinePicture()
    {
        var photo = TestPhotos.Jpeg();
        var answer = Convert.ToBase64String(TestPhotos.Png());
        // The answer puts a text part before the picture, so the provider must search the parts
        // for inline data rather than take the first one.
        using var server = new StandInServer(_ => new(200,
            "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Here you go\"},"
            + $"{{\"inlineData\":{{\"mimeType\":\"image/png\",\"data\":\"{answer}\"}}}}]}},\"finishReason\":\"STOP\"}}]}}"));
        // With no model in the request, the default model name ends up in the request path.
        var provider = new GeminiImageProvider("key", null, server.BaseUrl + "/models/");

        var result = await provider.TransformAsync(photo, new AiRequest("comic", null, [TestPhotos.Png()]));

        Assert.Equal(AiOutcome.Done, result.Outcome);
        // 32×24 is the size of the PNG in the answer, so the result is that picture converted, not
        // the input photo.
        Assert.Equal(new System.Drawing.Size(32, 24), TestPhotos.SizeOf(result.Jpeg!));
        Assert.True(AiImagePrep.IsJpeg(result.Jpeg!));
        var request = server.Requests[0];
        Assert.Equal("/models/gemini-3.1-flash-image:generateContent", request.PathAndQuery);
        Assert.Equal("key", request.Headers["x-goog-api-key"]);
        using var body = JsonDocument.Parse(request.Text);
        var parts = body.RootElement.GetProperty("contents")[0].GetProperty("parts");
        Assert.Equal("comic", parts[0].GetProperty("text").GetString());
        // The photo travels as raw base64 in inline_data, unlike the data URIs used by other
        // providers.
        Assert.Equal(Convert.ToBase64String(photo), parts[1].GetProperty("inline_data").GetProperty("data").GetString());
        // Three parts means prompt, photo and one reference, and no extras.
        Assert.Equal(3, parts.GetArrayLength());
    }

    [Theory]
    [InlineData(200, "{\"promptFeedback\":{\"blockReason\":\"SAFETY\"}}", AiOutcome.Refused)]
    [InlineData(200, "{\"candidates\":[{\"finishReason\":\"IMAGE_SAFETY\"}]}", AiOutcome.Refused)]
    [InlineData(200, "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Sure!\"}]},\"finishReason\":\"STOP\"}]}", AiOutcome.Failed)]
    [InlineData(400, "{\"error\":{\"code\":400,\"message\":\"API key not valid.\",\"status\":\"INVALID_ARGUMENT\"}}", AiOutcome.Failed)]
    public async Task BlocksAreRefusals_AndNoPictureOrAnErrorIsAFailure(int status, string answer, AiOutcome expected)
    {
        // Every request gets the same status and body.
        using var server = new StandInServer(_ => new(status, answer));

        var result = await new GeminiImageProvider("key", null, server.BaseUrl + "/models/")
            .TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic"));

        Assert.Equal(expected, result.Outcome);
        // In none of these cases may any picture be returned.
        Assert.Null(result.Jpeg);
    }
}
