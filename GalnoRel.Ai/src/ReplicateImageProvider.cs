using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// Replicate's predictions. Creating one for <c>owner/name</c> answers with the prediction
/// itself, finished already when the model was quick enough to meet <c>Prefer: wait</c>; otherwise
/// <c>urls.get</c> is polled until it has succeeded, failed or been canceled. The picture is the
/// <c>output</c> URL, or the first of a list. Each model takes the photo under its own input name.
/// </summary>
public sealed class ReplicateImageProvider : IAiPhotoTransformer
{
    private const string Root = "https://api.replicate.com/v1/";

    private readonly string _apiKey;
    private readonly string _defaultModel;
    private readonly string _imageInput;
    private readonly string _root = Root;

    public string Service => "Replicate";

    public ReplicateImageProvider(string apiKey, string? defaultModel, string? imageInput)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("Replicate needs an API token.");
        }
        _apiKey = apiKey.Trim();
        _defaultModel = string.IsNullOrWhiteSpace(defaultModel)
            ? "black-forest-labs/flux-kontext-pro"
            : defaultModel.Trim().Trim('/');
        _imageInput = string.IsNullOrWhiteSpace(imageInput) ? "input_image" : imageInput.Trim();
    }

    /// <summary>Sends to <paramref name="root"/> instead of Replicate; the tests' stand-in.</summary>
    internal ReplicateImageProvider(string apiKey, string? defaultModel, string? imageInput, string root)
        : this(apiKey, defaultModel, imageInput)
    {
        _root = root;
    }

    /// <summary>"owner/name" gives ".../v1/models/owner/name/predictions".</summary>
    public static string Endpoint(string model, string root = Root) =>
        root + "models/" + model.Trim('/') + "/predictions";

    public static string BuildBody(string prompt, string imageInput, byte[] jpeg,
        IReadOnlyList<byte[]>? references = null)
    {
        var uris = new[] { jpeg }.Concat(references ?? Array.Empty<byte[]>()).Select(AiHttp.DataUri).ToList();
        var input = new Dictionary<string, object?>
        {
            ["prompt"] = prompt,
            ["output_format"] = "jpg",
        };
        // A name ending in "image" (input_image) takes one photo, and the references ride along
        // as input_image_2 onwards, the way FLUX reads extra images. Any other name (image_input,
        // input_images) takes a list: the photo first, then the references.
        if (imageInput.EndsWith("image", StringComparison.OrdinalIgnoreCase))
        {
            input[imageInput] = uris[0];
            for (var i = 1; i < uris.Count; i++)
            {
                input[imageInput + "_" + (i + 1)] = uris[i];
            }
        }
        else
        {
            input[imageInput] = uris;
        }
        return JsonSerializer.Serialize(new { input }, AiHttp.Json);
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
            using var submit = new HttpRequestMessage(HttpMethod.Post, Endpoint(model, _root));
            submit.Headers.Add("Authorization", "Bearer " + _apiKey);
            // Holds the answer back until the prediction is done, up to a minute, saving the polls.
            submit.Headers.Add("Prefer", "wait");
            submit.Content = new StringContent(BuildBody(request.Prompt, _imageInput,
                AiImagePrep.PrepareForSend(jpeg), AiImagePrep.References(request)), Encoding.UTF8, "application/json");

            string body;
            using (var response = await AiHttp.Client.SendAsync(submit, ct).ConfigureAwait(false))
            {
                body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return AiResult.Failed($"Replicate ({(int)response.StatusCode}): {AiHttp.Shorten(body)}", watch.Elapsed);
                }
            }

            // No iteration cap, as with the other queues: a terminal status, an exception,
            // cancellation or the client timeout ends the loop.
            while (true)
            {
                var (status, output, error, getUrl) = ParsePrediction(body);
                switch (status)
                {
                    case "succeeded":
                        if (output is null)
                        {
                            return AiResult.Failed("Replicate returned no image: " + AiHttp.Shorten(body, 160), watch.Elapsed);
                        }
                        var bytes = output.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                            ? Convert.FromBase64String(output[(output.IndexOf(',') + 1)..])
                            : await AiHttp.DownloadAsync(output, ct).ConfigureAwait(false);
                        return AiResult.Done(AiImagePrep.EnsureJpeg(bytes), watch.Elapsed);

                    case "failed" or "canceled":
                        var reason = "Replicate: " + AiHttp.Shorten(error ?? status, 160);
                        // Its content filter fails the prediction with a "flagged as sensitive"
                        // error (E005).
                        return error is not null && (AiHttp.LooksLikeRefusal(error)
                                || error.Contains("sensitive", StringComparison.OrdinalIgnoreCase))
                            ? AiResult.Refused(reason, watch.Elapsed)
                            : AiResult.Failed(reason, watch.Elapsed);
                }

                if (getUrl is null)
                {
                    return AiResult.Failed("Replicate gave no address to poll: " + AiHttp.Shorten(body, 160), watch.Elapsed);
                }

                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                using var poll = new HttpRequestMessage(HttpMethod.Get, getUrl);
                poll.Headers.Add("Authorization", "Bearer " + _apiKey);
                using var polled = await AiHttp.Client.SendAsync(poll, ct).ConfigureAwait(false);
                body = await polled.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!polled.IsSuccessStatusCode)
                {
                    return AiResult.Failed($"Replicate ({(int)polled.StatusCode}): {AiHttp.Shorten(body)}", watch.Elapsed);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return AiResult.Failed("Replicate: " + ex.Message, watch.Elapsed);
        }
    }

    /// <summary>
    /// Status, the picture's URL (the output itself, or the first of a list), the error, and the
    /// address to poll, out of a prediction.
    /// </summary>
    public static (string Status, string? Output, string? Error, string? GetUrl) ParsePrediction(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? output = null;
        if (root.TryGetProperty("output", out var value))
        {
            output = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Array => value.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString())
                    .FirstOrDefault(),
                _ => null,
            };
        }
        return (AiHttp.StringAt(root, "status") ?? "", output is { Length: > 0 } ? output : null,
            AiHttp.StringAt(root, "error"), AiHttp.StringAt(root, "urls", "get"));
    }
}
