/*
 * Checks OpenAiImageProvider, which sends a multipart form to images/edits with a Bearer key and
 * reads a base64 picture from data. A 400 error whose code marks moderation is a refusal; other
 * error codes are failures.
 */
using System.Text;
using GalnoRel.Ai;
using GalnoRel.Core.Abstractions;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Ai;

public class OpenAiImageProviderTests
{
    [Fact]
    public async Task SendsPhotoAndReferencesAsImageFiles_AndReadsTheBase64Picture()
    {
        var answer = Convert.ToBase64String(TestPhotos.Png());
        using var server = new StandInServer(_ => new(200, $"{{\"created\":1,\"data\":[{{\"b64_json\":\"{answer}\"}}]}}"));
        // The second argument is the model. The third is left null, yet the form below must still
        // contain medium.
        var provider = new OpenAiImageProvider("key", "gpt-image-1-mini", null, server.BaseUrl + "/v1/");

        var result = await provider.TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic", null, [TestPhotos.Png()]));

        Assert.Equal(AiOutcome.Done, result.Outcome);
        Assert.True(AiImagePrep.IsJpeg(result.Jpeg!));
        var request = server.Requests[0];
        Assert.Equal("/v1/images/edits", request.PathAndQuery);
        Assert.Equal("Bearer key", request.Headers["Authorization"]);
        // Latin1 maps each byte to one character, so binary picture data in the form cannot break
        // the decoding and the field names stay searchable.
        var form = Encoding.Latin1.GetString(request.Body);
        // Splitting on the field name yields one more piece than there are matches, so this counts
        // two image[] parts: the photo and one reference.
        Assert.Equal(2, form.Split("name=\"image[]\"").Length - 1);
        Assert.Contains("gpt-image-1-mini", form);
        Assert.Contains("medium", form);
    }

    [Theory]
    [InlineData("{\"error\":{\"message\":\"Your request was rejected by the safety system.\",\"code\":\"moderation_blocked\"}}", AiOutcome.Refused)]
    [InlineData("{\"error\":{\"message\":\"Billing hard limit has been reached.\",\"code\":\"billing_hard_limit_reached\"}}", AiOutcome.Failed)]
    public async Task ModerationIsARefusal_AndOtherErrorsFailures(string answer, AiOutcome expected)
    {
        // Both cases answer HTTP 400, so only the error code separates a refusal from a failure.
        using var server = new StandInServer(_ => new(400, answer));

        var result = await new OpenAiImageProvider("key", null, "low", server.BaseUrl + "/v1/")
            .TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic"));

        Assert.Equal(expected, result.Outcome);
    }
}
