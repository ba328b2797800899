/*
 * Turns Black Forest Labs' two-step job into one awaited AiResult. TransformAsync shrinks the
 * photo with AiImagePrep.PrepareForSend, posts the BuildBody JSON to Endpoint with the x-key
 * header, and keeps the polling_url from the reply. It then polls that address once a second,
 * reading each reply with ParsePoll, until the job is ready, moderated or failed. A ready image is
 * downloaded and passed through AiImagePrep.EnsureJpeg. Once the null checks pass, every outcome
 * except cancellation becomes a Done, Refused or Failed result carrying the elapsed time.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// Black Forest Labs' FLUX.1 Kontext, which the company is aimed at for exactly this job: turning
/// a photo into a figurine, doll, or clay model while keeping the face in, instead of inventing a
/// new person the way text-to-image models do.
/// </summary>
/// <remarks>
/// Two calls rather than one. The first returns at once with a polling address; the generation
/// has to be asked for again until it lands. The key goes in the x-key header.
/// </remarks>
public sealed class BflImageProvider : IAiPhotoTransformer
{
    private readonly string _apiKey;
    private readonly string _defaultModel;

    public string Service => "Bfl";

    public BflImageProvider(string apiKey, string defaultModel)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("Black Forest Labs needs an API key.");
        _apiKey = apiKey.Trim();
        // A blank setting falls back to flux-kontext-pro. A non-blank request.Model still
        // overrides this default on each call.
        _defaultModel = string.IsNullOrWhiteSpace(defaultModel) ? "flux-kontext-pro" : defaultModel.Trim();
    }

    public static string Endpoint(string model) => "https://api.bfl.ai/v1/" + model.Trim('/');

    public static string BuildBody(string prompt, byte[] jpeg)
    {
        // The same bare base64 string, with no data: prefix, fills both input_image and the
        // one-element input_images array.
        var uri = Convert.ToBase64String(jpeg);
        return JsonSerializer.Serialize(new
        {
            prompt,
            input_image = uri,
            input_images = new[] { uri },
            output_format = "jpeg",
            safety_tolerance = 2,
        }, AiHttp.Json);
    }

    public async Task<AiResult> TransformAsync(
        byte[] jpeg, AiRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        ArgumentNullException.ThrowIfNull(request);
        var watch = Stopwatch.StartNew();
        var model = string.IsNullOrWhiteSpace(request.Model) ? _defaultModel : request.Model.Trim();
        try
        {
            string pollingUrl;
            using (var submit = new HttpRequestMessage(HttpMethod.Post, Endpoint(model)))
            {
                submit.Headers.Add("x-key", _apiKey);
                submit.Content = new StringContent(
                    BuildBody(request.Prompt, AiImagePrep.PrepareForSend(jpeg)), Encoding.UTF8, "application/json");
                using var response = await AiHttp.Client.SendAsync(submit, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return AiResult.Failed(
                        $"Black Forest Labs ({(int)response.StatusCode}): {AiHttp.Shorten(json)}", watch.Elapsed);
                using var document = JsonDocument.Parse(json);
                // A missing polling_url becomes an empty string, so one length check rejects both
                // an absent address and an empty one.
                pollingUrl = AiHttp.StringAt(document.RootElement, "polling_url") ?? "";
                if (pollingUrl.Length == 0)
                    return AiResult.Failed(
                        "Black Forest Labs gave no polling address: " + AiHttp.Shorten(json, 160), watch.Elapsed);
            }

            while (true)
            {
                // The wait comes before each request, so the first poll goes out a second after
                // submission. The delay also observes the token.
                await Task.Delay(1000, ct).ConfigureAwait(false);
                using var poll = new HttpRequestMessage(HttpMethod.Get, pollingUrl);
                poll.Headers.Add("x-key", _apiKey);
                using var response = await AiHttp.Client.SendAsync(poll, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The poll reply's HTTP status is not checked. A body that is not JSON makes
                // ParsePoll throw, and the catch below turns that into Failed.
                var (status, imageUrl) = ParsePoll(json);
                switch (status)
                {
                    case "Ready":
                        if (imageUrl is null)
                            return AiResult.Failed("Black Forest Labs said Ready with no image", watch.Elapsed);
                        var bytes = await AiHttp.DownloadAsync(imageUrl, ct).ConfigureAwait(false);
                        return AiResult.Done(AiImagePrep.EnsureJpeg(bytes), watch.Elapsed);
                    case "Pending" or "Queued" or "Processing":
                        continue;
                    // Moderation is reported as Refused rather than Failed, so callers can tell a
                    // blocked picture from a broken call.
                    case "Content Moderated" or "Request Moderated":
                        return AiResult.Refused("Black Forest Labs: " + status, watch.Elapsed);
                    // Any other status ends the loop, including the empty one returned for a reply
                    // with no status field. When the status is empty, the message shows the
                    // shortened reply instead.
                    default:
                        return AiResult.Failed(
                            "Black Forest Labs: " + (status.Length > 0 ? status : AiHttp.Shorten(json, 160)),
                            watch.Elapsed);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming Failed. The shared client's timeout
            // also surfaces as a TaskCanceledException, so it leaves here too.
            throw;
        }
        catch (Exception exception)
        {
            return AiResult.Failed("Black Forest Labs: " + exception.Message, watch.Elapsed);
        }
    }

    /// <summary>
    /// The status is empty when missing, and the image address comes from result.sample or is null.
    /// Input that is not JSON throws.
    /// </summary>
    public static (string Status, string? ImageUrl) ParsePoll(string json)
    {
        using var document = JsonDocument.Parse(json);
        return (
            AiHttp.StringAt(document.RootElement, "status") ?? "",
            AiHttp.StringAt(document.RootElement, "result", "sample"));
    }
}
