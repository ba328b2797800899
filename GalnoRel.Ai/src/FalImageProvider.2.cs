/*
 * Runs a photo edit through fal.ai's queue and returns the finished image as one awaited AiResult.
 * TransformAsync posts the BuildBody JSON to SubmitEndpoint and keeps the status_url and
 * response_url from the reply. It polls the status address until it reads COMPLETED, then fetches
 * the response address. ParseImageUrl pulls the image address and the NSFW flag out of that body.
 * The image is decoded or downloaded, then converted with AiImagePrep.EnsureJpeg.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// fal.ai, a marketplace with most of the interesting open image models behind one key. Model
/// ids look like <c>fal-ai/nano-banana/edit</c> or <c>fal-ai/flux-pro/kontext</c>.
/// </summary>
/// <remarks>
/// fal does not run image models synchronously. A request is queued and answers with two
/// addresses: one to poll for the status and one to fetch the result once it is done. The status
/// is checked once a second until the job completes or fails.
/// </remarks>
public sealed class FalImageProvider : IAiPhotoTransformer
{
    private readonly string _apiKey;
    private readonly string _defaultModel;

    public string Service => "Fal";

    public FalImageProvider(string apiKey, string defaultModel)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("fal.ai needs an API key.");
        _apiKey = apiKey.Trim();
        // Both this default and a per-request model are stripped of surrounding whitespace and
        // slashes. A blank setting falls back to fal-ai/nano-banana/edit.
        _defaultModel = string.IsNullOrWhiteSpace(defaultModel) ? "fal-ai/nano-banana/edit" : defaultModel.Trim().Trim('/');
    }

    public static string SubmitEndpoint(string model) => "https://queue.fal.run/" + model.Trim('/');

    public static string BuildBody(string prompt, byte[] jpeg)
    {
        // The shrunk photo travels inline as a data URI, set both as image_url and as a
        // one-element image_urls array. Only one image is asked for, because only the first usable
        // address is read back.
        var uri = AiHttp.DataUri(jpeg);
        return JsonSerializer.Serialize(new
        {
            prompt,
            image_url = uri,
            image_urls = new[] { uri },
            output_format = "jpeg",
            num_images = 1,
        }, AiHttp.Json);
    }

    public async Task<AiResult> TransformAsync(
        byte[] jpeg, AiRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        ArgumentNullException.ThrowIfNull(request);
        var watch = Stopwatch.StartNew();
        var model = string.IsNullOrWhiteSpace(request.Model) ? _defaultModel : request.Model.Trim().Trim('/');
        try
        {
            string statusUrl;
            string responseUrl;
            using (var submit = new HttpRequestMessage(HttpMethod.Post, SubmitEndpoint(model)))
            {
                // The key goes in Authorization as "Key " plus the key. The poll and fetch
                // requests repeat this header, but the final image download does not.
                submit.Headers.Add("Authorization", "Key " + _apiKey);
                submit.Content = new StringContent(
                    BuildBody(request.Prompt, AiImagePrep.PrepareForSend(jpeg)), Encoding.UTF8, "application/json");
                using var response = await AiHttp.Client.SendAsync(submit, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return AiResult.Failed(
                        $"fal.ai ({(int)response.StatusCode}): {AiHttp.Shorten(json)}", watch.Elapsed);
                using var document = JsonDocument.Parse(json);
                statusUrl = AiHttp.StringAt(document.RootElement, "status_url") ?? "";
                responseUrl = AiHttp.StringAt(document.RootElement, "response_url") ?? "";
                // Both addresses are required: the status address drives the loop, and the
                // response address is the only place the result is fetched from.
                if (statusUrl.Length == 0 || responseUrl.Length == 0)
                    return AiResult.Failed(
                        "fal.ai accepted the request but gave no status address: " + AiHttp.Shorten(json, 160),
                        watch.Elapsed);
            }

            while (true)
            {
                // The delay sits at the end of the loop, so the first status check happens at once
                // and cancellation is checked before every request.
                ct.ThrowIfCancellationRequested();
                using var poll = new HttpRequestMessage(HttpMethod.Get, statusUrl);
                poll.Headers.Add("Authorization", "Key " + _apiKey);
                using var response = await AiHttp.Client.SendAsync(poll, ct).ConfigureAwait(false);
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using (var document = JsonDocument.Parse(json))
                {
                    var status = AiHttp.StringAt(document.RootElement, "status") ?? "";
                    if (string.Equals(status, "COMPLETED", StringComparison.OrdinalIgnoreCase))
                        break;
                    // && binds tighter than ||. A FAILED status fails at once, and so does an HTTP
                    // code of 400 or more; any other status keeps polling. A body that is not JSON
                    // throws above and ends as Failed.
                    if (string.Equals(status, "FAILED", StringComparison.OrdinalIgnoreCase) ||
                        (int)response.StatusCode >= 400 && response.StatusCode != HttpStatusCode.Accepted)
                        return AiResult.Failed("fal.ai: " + AiHttp.Shorten(json, 160), watch.Elapsed);
                }
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }

            using var fetch = new HttpRequestMessage(HttpMethod.Get, responseUrl);
            fetch.Headers.Add("Authorization", "Key " + _apiKey);
            using var result = await AiHttp.Client.SendAsync(fetch, ct).ConfigureAwait(false);
            var body = await result.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A failed fetch is sorted by keyword. A body matching LooksLikeRefusal, for example
            // one mentioning policy, becomes Refused; anything else becomes Failed.
            if (!result.IsSuccessStatusCode)
            {
                var detail = $"fal.ai ({(int)result.StatusCode}): {AiHttp.Shorten(body)}";
                return AiHttp.LooksLikeRefusal(body)
                    ? AiResult.Refused(detail, watch.Elapsed)
                    : AiResult.Failed(detail, watch.Elapsed);
            }
            var imageUrl = ParseImageUrl(body, out var nsfw);
            // The NSFW flag is checked before the address, so a flagged result is refused even
            // when an image came back with it.
            if (nsfw)
                return AiResult.Refused("fal.ai flagged the result as unsafe", watch.Elapsed);
            if (imageUrl is null)
                return AiResult.Failed("fal.ai returned no image: " + AiHttp.Shorten(body, 160), watch.Elapsed);
            byte[] bytes;
            // A data URI is decoded locally from everything after its first comma, so
            // data:image/png;base64,AAAA gives AAAA. Any other address is downloaded.
            if (imageUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                bytes = Convert.FromBase64String(imageUrl[(imageUrl.IndexOf(',') + 1)..]);
            else
                bytes = await AiHttp.DownloadAsync(imageUrl, ct).ConfigureAwait(false);
            return AiResult.Done(AiImagePrep.EnsureJpeg(bytes), watch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into Failed. This includes the shared
            // client's five-minute timeout, which surfaces as TaskCanceledException.
            throw;
        }
        catch (Exception exception)
        {
            return AiResult.Failed("fal.ai: " + exception.Message, watch.Elapsed);
        }
    }

    /// <summary>
    /// nsfw is true when any element of has_nsfw_concepts is JSON true. The address is the first
    /// non-empty url in images, else image.url, else null. Input that is not JSON throws.
    /// </summary>
    public static string? ParseImageUrl(string json, out bool nsfw)
    {
        nsfw = false;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.TryGetProperty("has_nsfw_concepts", out var flags) && flags.ValueKind == JsonValueKind.Array &&
            flags.EnumerateArray().Any(f => f.ValueKind == JsonValueKind.True))
            nsfw = true;
        if (root.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array)
            foreach (var image in images.EnumerateArray())
            {
                var url = AiHttp.StringAt(image, "url");
                if (url is { Length: > 0 })
                    return url;
            }
        return AiHttp.StringAt(root, "image", "url");
    }
}
