/*
 * Sends a photo and any operator references to an image-edit service as one JSON submit, then
 * polls the returned address once a second until a terminal status arrives. On "Ready" it
 * downloads the finished image and converts it to JPEG. Moderation statuses become
 * AiResult.Refused, other errors become AiResult.Failed with the elapsed time, and cancellation is
 * rethrown. The HttpClient and JSON options come from AiHttp, and image shrinking comes from
 * AiImagePrep.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// The developer's API for Flux.1 Kontext. <c>submit</c> answers with a <c>polling_url</c>;
/// fetching <c>{"status":"Ready","result":{"sample":"..."}}</c> gives the
/// address of the finished image.
/// </summary>
public sealed class BflImageProvider : IAiPhotoTransformer
{
    private const string Root = "https://api.bfl.ai/v1/";

    private readonly string _apiKey;
    private readonly string _defaultModel;
    /// <summary>
    /// Starts as Root. The internal constructor first runs the public one through this(...) and
    /// then overwrites this field, so the key and model checks still apply.
    /// </summary>
    private readonly string _root = Root;

    public string Service => "Bfl";

    public BflImageProvider(string apiKey, string? defaultModel)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("Black Forest Labs needs an API key.");
        }
        _apiKey = apiKey.Trim();
        // A blank model falls back to "flux-kontext-pro". A given one is trimmed of whitespace
        // only; Endpoint strips the slashes later.
        _defaultModel = string.IsNullOrWhiteSpace(defaultModel) ? "flux-kontext-pro" : defaultModel.Trim();
    }

    /// <summary>Submits to <paramref name="root"/> instead of Black Forest Labs; the tests' stand-in.</summary>
    internal BflImageProvider(string apiKey, string? defaultModel, string root) : this(apiKey, defaultModel)
    {
        _root = root;
    }

    /// <summary>
    /// Root must end in '/', because the model is appended directly after it. For example, model
    /// "/flux-kontext-pro/" becomes Root + "flux-kontext-pro".
    /// </summary>
    public static string Endpoint(string model, string root = Root) => root + model.Trim('/');

    public static string BuildBody(string prompt, byte[] jpeg,
        IReadOnlyList<byte[]>? references = null)
    {
        // Every operator reference rides along too, as input_image_2 onwards:
        // the way this service reads a photo with extra reference images.
        var inputs = new[] { jpeg }.Concat(references ?? Array.Empty<byte[]>()).Select(Convert.ToBase64String).ToList();
        // The photo appears both as input_image and as element 0 of input_images.
        var body = new Dictionary<string, object?>
        {
            ["prompt"] = prompt,
            ["input_image"] = inputs[0],
            ["input_images"] = inputs,
            ["output_format"] = "jpeg",
            ["safety_tolerance"] = 2,
        };
        // With two references, inputs holds three entries, and this loop adds input_image_2 (i=1)
        // and input_image_3 (i=2).
        for (var i = 1; i < inputs.Count; i++)
        {
            body["input_image_" + (i + 1)] = inputs[i];
        }
        return JsonSerializer.Serialize(body, AiHttp.Json);
    }

    public async Task<AiResult> TransformAsync(byte[] jpeg, AiRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        ArgumentNullException.ThrowIfNull(request);
        var watch = System.Diagnostics.Stopwatch.StartNew();

        // A model on the request overrides the default for this call only.
        var model = string.IsNullOrWhiteSpace(request.Model) ? _defaultModel : request.Model!.Trim();

        try
        {
            using var submit = new HttpRequestMessage(HttpMethod.Post, Endpoint(model, _root));
            submit.Headers.Add("x-key", _apiKey);
            submit.Content = new StringContent(BuildBody(request.Prompt,
                AiImagePrep.PrepareForSend(jpeg), AiImagePrep.References(request)), Encoding.UTF8, "application/json");

            string pollingUrl;
            // This block disposes the submit response before polling starts, so only pollingUrl
            // survives it.
            using (var response = await AiHttp.Client.SendAsync(submit, ct).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return AiResult.Failed(
                        $"Black Forest Labs ({(int)response.StatusCode}): {AiHttp.Shorten(body)}",
                        watch.Elapsed);
                }
                // A success body that is not JSON makes Parse throw, and the general catch below
                // turns that into Failed.
                using var doc = JsonDocument.Parse(body);
                pollingUrl = AiHttp.StringAt(doc.RootElement, "polling_url") ?? "";
                if (pollingUrl.Length == 0)
                {
                    return AiResult.Failed("Black Forest Labs gave no polling address: " + AiHttp.Shorten(body, 160), watch.Elapsed);
                }
            }

            // The loop has no attempt limit. It ends only on a terminal status, an exception or
            // cancellation.
            while (true)
            {
                // The wait comes before every poll, so the first status check happens one second
                // after submit. Cancelling during the wait throws and is rethrown below.
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);

                using var poll = new HttpRequestMessage(HttpMethod.Get, pollingUrl);
                poll.Headers.Add("x-key", _apiKey);
                using var response = await AiHttp.Client.SendAsync(poll, ct).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The poll's HTTP status is not checked. A JSON error body without "status" lands
                // in the default branch, and a non-JSON body makes ParsePoll throw, which ends in
                // Failed.
                var (status, sample) = ParsePoll(body);

                switch (status)
                {
                    case "Ready":
                        if (sample is null)
                        {
                            return AiResult.Failed("Black Forest Labs said Ready with no image", watch.Elapsed);
                        }
                        // DownloadAsync throws on a non-success status, which ends in Failed.
                        var imageBytes = await AiHttp.DownloadAsync(sample, ct).ConfigureAwait(false);
                        return AiResult.Done(AiImagePrep.EnsureJpeg(imageBytes), watch.Elapsed);

                    case "Pending" or "Queued" or "Processing":
                        continue;

                    case "Content Moderated" or "Request Moderated":
                        // Not a failure to show: a customer must not read a
                        // moderation word.
                        return AiResult.Refused("Black Forest Labs: " + status, watch.Elapsed);

                    default:
                        return AiResult.Failed(
                            "Black Forest Labs: " + (status.Length > 0 ? status : AiHttp.Shorten(body, 160)),
                            watch.Elapsed);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // This must come before the general catch, or cancellation would be reported as
            // Failed. HttpClient's own timeout also surfaces as an OperationCanceledException, so
            // it is rethrown here as well.
            throw;
        }
        catch (Exception ex)
        {
            return AiResult.Failed("Black Forest Labs: " + ex.Message, watch.Elapsed);
        }
    }

    /// <summary>Pulls status and sample URL out of a poll response, tolerating a missing result.</summary>
    public static (string Status, string? SampleUrl) ParsePoll(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A missing status becomes "" rather than null, so the switch always has a string. The
        // sample is null when "result" is absent or is not an object.
        return (AiHttp.StringAt(doc.RootElement, "status") ?? "",
                AiHttp.StringAt(doc.RootElement, "result", "sample"));
    }
}
