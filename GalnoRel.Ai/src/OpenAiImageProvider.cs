using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// OpenAI's image edits (the GPT Image models). A multipart POST carries the prompt and the photos
/// as <c>image[]</c> files and answers with the picture as <c>data[0].b64_json</c>, so there is
/// nothing to poll. Its safety system says no with an error whose code is <c>moderation_blocked</c>.
/// </summary>
public sealed class OpenAiImageProvider : IAiPhotoTransformer
{
    private const string Root = "https://api.openai.com/v1/";

    private readonly string _apiKey;
    private readonly string _defaultModel;
    private readonly string _quality;
    private readonly string _root = Root;

    public string Service => "OpenAI";

    public OpenAiImageProvider(string apiKey, string? defaultModel, string? quality)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("OpenAI needs an API key.");
        }
        _apiKey = apiKey.Trim();
        _defaultModel = string.IsNullOrWhiteSpace(defaultModel) ? "gpt-image-2" : defaultModel.Trim();
        // low, medium or high; medium is the catalogue's default.
        _quality = string.IsNullOrWhiteSpace(quality) ? "medium" : quality.Trim().ToLowerInvariant();
    }

    /// <summary>Sends to <paramref name="root"/> instead of OpenAI; the tests' stand-in.</summary>
    internal OpenAiImageProvider(string apiKey, string? defaultModel, string? quality, string root)
        : this(apiKey, defaultModel, quality)
    {
        _root = root;
    }

    public static string Endpoint(string root = Root) => root + "images/edits";

    public static MultipartFormDataContent BuildForm(string model, string prompt, string quality, byte[] jpeg,
        IReadOnlyList<byte[]>? references = null)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(model), "model" },
            { new StringContent(prompt), "prompt" },
            { new StringContent(quality), "quality" },
            { new StringContent("jpeg"), "output_format" },
        };
        // The photo is the first image and the one edited; the operator's references follow it.
        var images = new[] { jpeg }.Concat(references ?? Array.Empty<byte[]>()).ToList();
        for (var i = 0; i < images.Count; i++)
        {
            var file = new ByteArrayContent(images[i]);
            file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            form.Add(file, "image[]", i == 0 ? "photo.jpg" : $"reference{i}.jpg");
        }
        return form;
    }

    public async Task<AiResult> TransformAsync(byte[] jpeg, AiRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        ArgumentNullException.ThrowIfNull(request);
        var watch = System.Diagnostics.Stopwatch.StartNew();

        var model = string.IsNullOrWhiteSpace(request.Model) ? _defaultModel : request.Model!.Trim();

        try
        {
            using var submit = new HttpRequestMessage(HttpMethod.Post, Endpoint(_root));
            submit.Headers.Add("Authorization", "Bearer " + _apiKey);
            submit.Content = BuildForm(model, request.Prompt, _quality,
                AiImagePrep.PrepareForSend(jpeg), AiImagePrep.References(request));

            using var response = await AiHttp.Client.SendAsync(submit, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var reason = $"OpenAI ({(int)response.StatusCode}): {AiHttp.Shorten(body)}";
                return IsRefusal(body) ? AiResult.Refused(reason, watch.Elapsed)
                    : AiResult.Failed(reason, watch.Elapsed);
            }

            byte[] bytes;
            using (var doc = JsonDocument.Parse(body))
            {
                var first = doc.RootElement.TryGetProperty("data", out var data)
                    && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0
                    ? data[0] : default;
                var b64 = first.ValueKind == JsonValueKind.Object ? AiHttp.StringAt(first, "b64_json") : null;
                // The GPT Image models always answer in base64; a URL is read too.
                var url = first.ValueKind == JsonValueKind.Object ? AiHttp.StringAt(first, "url") : null;
                if (b64 is { Length: > 0 })
                {
                    bytes = Convert.FromBase64String(b64);
                }
                else if (url is { Length: > 0 })
                {
                    bytes = await AiHttp.DownloadAsync(url, ct).ConfigureAwait(false);
                }
                else
                {
                    return AiResult.Failed("OpenAI returned no image: " + AiHttp.Shorten(body, 160), watch.Elapsed);
                }
            }
            return AiResult.Done(AiImagePrep.EnsureJpeg(bytes), watch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return AiResult.Failed("OpenAI: " + ex.Message, watch.Elapsed);
        }
    }

    /// <summary>
    /// Whether an error body is the safety system declining, by its code or, failing that, by
    /// the words of its message.
    /// </summary>
    public static bool IsRefusal(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var code = AiHttp.StringAt(doc.RootElement, "error", "code");
            return code is "moderation_blocked" or "content_policy_violation"
                || AiHttp.LooksLikeRefusal(AiHttp.StringAt(doc.RootElement, "error", "message") ?? "");
        }
        catch (JsonException)
        {
            // Not the usual error shape, e.g. a proxy's page.
            return false;
        }
    }
}
