/*
 * Checks ReplicateImageProvider. It creates a prediction, polls the get URL until it succeeds, and
 * downloads the first output. The photo and its references go under the input field name given to
 * the constructor. A failed prediction whose error text flags sensitive content is a refusal; any
 * other error is a failure.
 */
using System.Text.Json;
using GalnoRel.Ai;
using GalnoRel.Core.Abstractions;
using GalnoRel.Tests.Support;

namespace GalnoRel.Tests.Ai;

public class ReplicateImageProviderTests
{
    [Fact]
    public async Task SendsPhotoAndReferencesUnderTheInputName_PollsAndDownloadsTheOutput()
    {
        var photo = TestPhotos.Jpeg();
        var root = "";
        using var server = new StandInServer(r => r.PathAndQuery switch
        {
            "/v1/models/google/nano-banana/predictions" =>
                new(201, $"{{\"id\":\"p1\",\"status\":\"processing\",\"urls\":{{\"get\":\"{root}/v1/predictions/p1\"}}}}"),
            "/v1/predictions/p1" => new(200, $"{{\"id\":\"p1\",\"status\":\"succeeded\",\"output\":[\"{root}/out.png\"]}}"),
            _ => new(200, "", "image/png") { Bytes = TestPhotos.Png() },
        });
        root = server.BaseUrl;
        // The third argument, image_input, names the input field that carries the pictures as one
        // array.
        var provider = new ReplicateImageProvider("key", "google/nano-banana", "image_input", root + "/v1/");

        var result = await provider.TransformAsync(photo, new AiRequest("comic", null, [TestPhotos.Png()]));

        Assert.Equal(AiOutcome.Done, result.Outcome);
        Assert.True(AiImagePrep.IsJpeg(result.Jpeg!));
        var submit = server.Requests[0];
        Assert.Equal("Bearer key", submit.Headers["Authorization"]);
        using var body = JsonDocument.Parse(submit.Text);
        var images = body.RootElement.GetProperty("input").GetProperty("image_input");
        Assert.Equal(2, images.GetArrayLength());
        // The photo is first in the array, as a data URI, followed by the reference.
        Assert.Equal(AiHttp.DataUri(photo), images[0].GetString());
    }

    [Theory]
    [InlineData("The input or output was flagged as sensitive. Please try again with different inputs. (E005)", AiOutcome.Refused)]
    [InlineData("CUDA out of memory", AiOutcome.Failed)]
    public async Task AFlaggedPredictionIsARefusal_AndOtherFailuresFailures(string error, AiOutcome expected)
    {
        // The prediction is already failed in the create response, so this route is the only one
        // ever hit and no poll is needed.
        using var server = new StandInServer(_ => new(201,
            JsonSerializer.Serialize(new { id = "p1", status = "failed", error })));

        // With the model and input name both null, the request takes the layout checked below, not
        // an array.
        var result = await new ReplicateImageProvider("key", null, null, server.BaseUrl + "/v1/")
            .TransformAsync(TestPhotos.Jpeg(), new AiRequest("comic", null, [TestPhotos.Png()]));

        Assert.Equal(expected, result.Outcome);
        using var body = JsonDocument.Parse(server.Requests[0].Text);
        // FLUX Kontext takes one photo under input_image, and a reference as input_image_2.
        Assert.Equal(JsonValueKind.String, body.RootElement.GetProperty("input").GetProperty("input_image").ValueKind);
        Assert.True(body.RootElement.GetProperty("input").TryGetProperty("input_image_2", out _));
    }
}
