using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// Google's Gemini API, the Nano Banana image models. One <c>generateContent</c> call carries the
/// prompt and the photos as inline data and answers with the picture inline too; nothing to poll.
/// A blocked prompt or a safety finish reason is a refusal.
/// </summary>
public sealed class GeminiImageProvider : IAiPhotoTransformer
{
    private const string Root = "https://generativelanguage.googleapis.com/v1beta/models/";

    /// <summary>The finish reasons that mean the content rules stopped the picture.</summary>
    private static readonly string[] RefusalFinishes =
    [
        "SAFETY", "PROHIBITED_CONTENT", "BLOCKLIST", "SPII", "RECITATION",
        "IMAGE_SAFETY", "IMAGE_PROHIBITED_CONTENT", "IMAGE_RECITATION",
    ];

    private readonly string _apiKey;
    private readonly string _defaultModel;
    private readonly string _root = Root;

    public string Service => "Gemini";

    public GeminiImageProvider(string apiKey, string? defaultModel)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("Google Gemini needs an API key.");
        }
        _apiKey = apiKey.Trim();
        _defaultModel = string.IsNullOrWhiteSpace(defaultModel) ? "gemini-3.1-flash-image" : defaultModel.Trim();
    }

    /// <summary>Sends to <paramref name="root"/> instead of Google; the tests' stand-in.</summary>
    internal GeminiImageProvider(string apiKey, string? defaultModel, string root) : this(apiKey, defaultModel)
    {
        _root = root;
    }

    /// <summary>
    /// Slashes are trimmed, so "gemini-3.1-flash-image" gives
    /// ".../v1beta/models/gemini-3.1-flash-image:generateContent".
    /// </summary>
    public static string Endpoint(string model, string root = Root) => root + model.Trim('/') + ":generateContent";

    public static string BuildBody(string prompt, byte[] jpeg,
        IReadOnlyList<byte[]>? references = null)
    {
        // The prompt, then the photo, then the operator's references: the model edits the first
        // picture and takes the rest as references.
        var parts = new List<object> { new { text = prompt } };
        foreach (var image in new[] { jpeg }.Concat(references ?? Array.Empty<byte[]>()))
        {
            parts.Add(new { inline_data = new { mime_type = "image/jpeg", data = Convert.ToBase64String(image) } });
        }
        var body = new
        {
            contents = new[] { new { parts } },
            // Text is allowed beside the image, so a model that declines can say why.
            generationConfig = new { responseModalities = new[] { "TEXT", "IMAGE" } },
        };
        return JsonSerializer.Serialize(body, AiHttp.Json);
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
            using var submit = new HttpRequestMessage(HttpMethod.Post, Endpoint(model, _root));
            submit.Headers.Add("x-goog-api-key", _apiKey);
            submit.Content = new StringContent(BuildBody(request.Prompt,
                AiImagePrep.PrepareForSend(jpeg), AiImagePrep.References(request)), Encoding.UTF8, "application/json");

            using var response = await AiHttp.Client.SendAsync(submit, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A content block comes back as 200 with the reason inside; an error status is a
                // failure (a bad key, no quota, an unknown model).
                return AiResult.Failed($"Google Gemini ({(int)response.StatusCode}): {AiHttp.Shorten(body)}",
                    watch.Elapsed);
            }

            var (image, blocked, text) = ParseResponse(body);
            if (image is not null)
            {
                // The picture may come back as PNG.
                return AiResult.Done(AiImagePrep.EnsureJpeg(Convert.FromBase64String(image)), watch.Elapsed);
            }
            if (blocked is not null || AiHttp.LooksLikeRefusal(text))
            {
                return AiResult.Refused("Google Gemini: " + (blocked ?? AiHttp.Shorten(text, 160)), watch.Elapsed);
            }
            return AiResult.Failed("Google Gemini returned no image: "
                + AiHttp.Shorten(text.Length > 0 ? text : body, 160), watch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return AiResult.Failed("Google Gemini: " + ex.Message, watch.Elapsed);
        }
    }

    /// <summary>
    /// The first inline picture's base64, the block or refusing finish reason when there is one,
    /// and whatever text the model wrote.
    /// </summary>
    public static (string? ImageBase64, string? Blocked, string Text) ParseResponse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // A blocked prompt comes back with no candidates at all.
        var blocked = AiHttp.StringAt(root, "promptFeedback", "blockReason");
        string? image = null;
        var text = new StringBuilder();

        if (root.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array)
        {
            foreach (var candidate in candidates.EnumerateArray())
            {
                var finish = AiHttp.StringAt(candidate, "finishReason");
                if (finish is not null && RefusalFinishes.Contains(finish))
                {
                    blocked ??= finish;
                }
                if (candidate.ValueKind != JsonValueKind.Object
                    || !candidate.TryGetProperty("content", out var content)
                    || content.ValueKind != JsonValueKind.Object
                    || !content.TryGetProperty("parts", out var parts)
                    || parts.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (var part in parts.EnumerateArray())
                {
                    // The answer names it inlineData; the snake_case form is read too.
                    image ??= AiHttp.StringAt(part, "inlineData", "data") ?? AiHttp.StringAt(part, "inline_data", "data");
                    text.Append(AiHttp.StringAt(part, "text"));
                }
            }
        }

        // A picture that did come back wins over a finish reason.
        return (image, image is null ? blocked : null, text.ToString().Trim());
    }
}
