/*
 * Submits a photo and its references to a queue-based image service, then polls a status address
 * about once a second until the job completes or fails. After that it fetches the result from a
 * separate response address. The result's NSFW flags are checked before its image URL, and the
 * image is taken from a data URI or downloaded, then converted to JPEG. Refusals are recognised
 * either from that flag or by keywords in an error body. Cancellation is rethrown, and every other
 * exception becomes Failed.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// fal.ai's queue. Submitting answers with status and response URLs; only the
/// response carries the picture, as a hosted URL. The NSFW flag is honoured
/// even when an image is present.
/// </summary>
public sealed class FalImageProvider : IAiPhotoTransformer
{
    private const string Root = "https://queue.fal.run/";

    private readonly string _apiKey;
    private readonly string _defaultModel;
    private readonly string _root = Root;

    public string Service => "Fal";

    public FalImageProvider(string apiKey, string? defaultModel)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("fal.ai needs an API key.");
        }
        _apiKey = apiKey.Trim();
        // Slashes are trimmed here and again in SubmitEndpoint, so "/fal-ai/x/" and "fal-ai/x"
        // reach the same address.
        _defaultModel = string.IsNullOrWhiteSpace(defaultModel)
            ? "fal-ai/nano-banana/edit"
            : defaultModel.Trim().Trim('/');
    }

    /// <summary>Submits to <paramref name="root"/> instead of fal.ai; the tests' stand-in.</summary>
    internal FalImageProvider(string apiKey, string? defaultModel, string root) : this(apiKey, defaultModel)
    {
        _root = root;
    }

    public static string SubmitEndpoint(string model, string root = Root) => root + model.Trim('/');

    public static string BuildBody(string prompt, byte[] jpeg,
        IReadOnlyList<byte[]>? references = null)
    {
        // The prepared photo first, then any operator references (logo,
        // background, props). These edit services read image_urls[0] as the
        // photo and use the rest as references.
        var dataUri = AiHttp.DataUri(jpeg);
        // The photo goes first, as the service expects, followed by each reference in the caller's
        // order, all as JPEG data URIs. With two references, urls has three entries, and image_url
        // repeats urls[0].
        var urls = new[] { dataUri }.Concat((references ?? Array.Empty<byte[]>()).Select(AiHttp.DataUri)).ToArray();
        // No naming policy is set, so the anonymous type's property names, such as image_url and
        // num_images, are serialized exactly as written.
        var body = new
        {
            prompt,
            image_url = dataUri,
            image_urls = urls,
            output_format = "jpeg",

            // One is all this uses.
            num_images = 1,
        };
        return JsonSerializer.Serialize(body, AiHttp.Json);
    }

    public async Task<AiResult> TransformAsync(byte[] jpeg, AiRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        ArgumentNullException.ThrowIfNull(request);
        var watch = System.Diagnostics.Stopwatch.StartNew();

        var model = string.IsNullOrWhiteSpace(request.Model) ? _defaultModel : request.Model!.Trim().Trim('/');

        try
        {
            using var submit = new HttpRequestMessage(HttpMethod.Post, SubmitEndpoint(model, _root));
            // The key is sent with a "Key " prefix, and the same header is repeated on the poll
            // and fetch requests.
            submit.Headers.Add("Authorization", "Key " + _apiKey);
            submit.Content = new StringContent(BuildBody(request.Prompt,
                AiImagePrep.PrepareForSend(jpeg), AiImagePrep.References(request)), Encoding.UTF8, "application/json");

            string statusUrl;
            string responseUrl;
            using (var response = await AiHttp.Client.SendAsync(submit, ct).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return AiResult.Failed($"fal.ai ({(int)response.StatusCode}): {AiHttp.Shorten(body)}", watch.Elapsed);
                }

                using var doc = JsonDocument.Parse(body);
                statusUrl = AiHttp.StringAt(doc.RootElement, "status_url") ?? "";
                responseUrl = AiHttp.StringAt(doc.RootElement, "response_url") ?? "";
                // Both addresses are required: the status address drives the polling loop, and the
                // response address is the only place the picture is returned.
                if (statusUrl.Length == 0 || responseUrl.Length == 0)
                {
                    return AiResult.Failed("fal.ai accepted the request but gave no status address: " + AiHttp.Shorten(body, 160),
                        watch.Elapsed);
                }
            }

            // Poll at a modest cadence. The edit models take seconds, and a
            // tight loop would spend the photographer's patience on HTTP.
            while (true)
            {
                // The first iteration has no delay, so polling starts immediately after submit.
                // This check makes cancellation take effect before each request.
                ct.ThrowIfCancellationRequested();
                using var poll = new HttpRequestMessage(HttpMethod.Get, statusUrl);
                poll.Headers.Add("Authorization", "Key " + _apiKey);
                using var response = await AiHttp.Client.SendAsync(poll, ct).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                // The body is parsed before the HTTP status is checked, so a non-JSON error body
                // throws. It then reaches the general catch and produces a Failed result carrying
                // the exception message.
                using (var doc = JsonDocument.Parse(body))
                {
                    var status = AiHttp.StringAt(doc.RootElement, "status") ?? "";
                    // The status is compared case-insensitively, so "completed" also ends the
                    // loop.
                    if (string.Equals(status, "COMPLETED", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                    // An HTTP error on the poll fails the job even when the body's status is not
                    // "FAILED".
                    if (string.Equals(status, "FAILED", StringComparison.OrdinalIgnoreCase)
                        || ((int)response.StatusCode >= 400 && response.StatusCode != HttpStatusCode.Accepted))
                    {
                        return AiResult.Failed("fal.ai: " + AiHttp.Shorten(body, 160), watch.Elapsed);
                    }
                }
                // Any other status, including a missing one, is treated as still running and
                // polled again after a second.
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }

            using var fetch = new HttpRequestMessage(HttpMethod.Get, responseUrl);
            fetch.Headers.Add("Authorization", "Key " + _apiKey);
            using var result = await AiHttp.Client.SendAsync(fetch, ct).ConfigureAwait(false);
            var text = await result.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!result.IsSuccessStatusCode)
            {
                var reason = $"fal.ai ({(int)result.StatusCode}): {AiHttp.Shorten(text)}";
                // An error from the result fetch counts as a refusal only if its text contains one
                // of AiHttp.LooksLikeRefusal's keywords.
                return AiHttp.LooksLikeRefusal(text) ? AiResult.Refused(reason, watch.Elapsed)
                    : AiResult.Failed(reason, watch.Elapsed);
            }

            var url = ParseImageUrl(text, out var nsfw);
            // The NSFW flag is checked before the URL, so a flagged result is refused even when it
            // carries an image.
            if (nsfw)
            {
                // Whatever the model produced under this flag is never shown.
                return AiResult.Refused("fal.ai flagged the result as unsafe", watch.Elapsed);
            }
            if (url is null)
            {
                return AiResult.Failed("fal.ai returned no image: " + AiHttp.Shorten(text, 160), watch.Elapsed);
            }

            byte[] bytes;
            if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Decodes everything after the first comma. For example,
                // "data:image/jpeg;base64,AAAA" decodes "AAAA". Invalid base64 throws and ends in
                // Failed.
                bytes = Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]);
            }
            else
            {
                bytes = await AiHttp.DownloadAsync(url, ct).ConfigureAwait(false);
            }
            // EnsureJpeg returns JPEG input unchanged and converts other formats onto a white
            // background.
            return AiResult.Done(AiImagePrep.EnsureJpeg(bytes), watch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // This must come before the general catch, so that cancellation, including
            // HttpClient's timeout, reaches the caller instead of becoming Failed.
            throw;
        }
        catch (Exception ex)
        {
            return AiResult.Failed("fal.ai: " + ex.Message, watch.Elapsed);
        }
    }

    /// <summary>The picture URL and the NSFW flag out of a completed response.</summary>
    public static string? ParseImageUrl(string json, out bool nsfw)
    {
        nsfw = false;
        using var doc = JsonDocument.Parse(json);

        // Only JSON true counts. For example, [false, true] sets the flag, while [false] or a
        // non-array value leaves it false.
        if (doc.RootElement.TryGetProperty("has_nsfw_concepts", out var concepts)
            && concepts.ValueKind == JsonValueKind.Array
            && concepts.EnumerateArray().Any(c => c.ValueKind == JsonValueKind.True))
        {
            nsfw = true;
        }

        if (doc.RootElement.TryGetProperty("images", out var images)
            && images.ValueKind == JsonValueKind.Array)
        {
            // The first entry with a non-empty url wins, and entries without one are skipped.
            foreach (var image in images.EnumerateArray())
            {
                var url = AiHttp.StringAt(image, "url");
                if (url is { Length: > 0 })
                {
                    return url;
                }
            }
        }

        // If no images array yields a URL, a single "image" object is tried. The result is null
        // when neither form is present.
        return AiHttp.StringAt(doc.RootElement, "image", "url");
    }
}
