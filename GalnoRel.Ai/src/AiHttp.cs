using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GalnoRel.Ai;

/// <summary>
/// Plumbing helpers every provider shares. The HttpClient is shared because
/// handlers and TLS state are not free.
/// </summary>
internal static class AiHttp
{
    /// <summary>
    /// Applies to each single request, including every poll and download. Expiry throws
    /// TaskCanceledException, an OperationCanceledException, which the providers rethrow instead of
    /// turning into a failed result.
    /// </summary>
    public static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Null entries are left out of request bodies instead of being sent as JSON null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>A JPEG as the data URI the image services expect.</summary>
    public static string DataUri(byte[] jpeg)
    {
        return "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);
    }

    /// <summary>Downloads bytes, throwing on a non-success status.</summary>
    public static async Task<byte[]> DownloadAsync(string url, CancellationToken ct)
    {
        using var response = await Client.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A provider's error body, trimmed for a notification.
    /// </summary>
    public static string Shorten(string text, int max = 240)
    {
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Example: a 300-character body becomes its first 240 characters plus "...", 243 in all.
        return text.Length <= max ? text : text[..max] + "...";
    }

    /// <summary>
    /// Digs a string out of a JSON body, or null. These services nest their
    /// text differently, and demanding an exact shape fails on the first
    /// provider version change.
    /// </summary>
    public static string? StringAt(JsonElement root, params string[] path)
    {
        var current = root;
        foreach (var key in path)
        {
            // A missing key or a non-object part-way along the path gives null instead of
            // throwing.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(key, out current))
            {
                return null;
            }
        }
        if (current.ValueKind == JsonValueKind.String)
        {
            return current.GetString();
        }
        // Numbers, booleans, arrays and objects come back as their raw JSON text; only JSON null
        // stays null.
        return current.ValueKind == JsonValueKind.Null ? null : current.ToString();
    }

    /// <summary>
    /// Crude, but the only signal these services give: a moderation block is
    /// not a failure, and a customer must not see it as one.
    /// </summary>
    public static bool LooksLikeRefusal(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        var lower = text.ToLowerInvariant();
        // Plain substring tests, so any of these words anywhere in the text counts, e.g. "policy"
        // inside a longer error message.
        return lower.Contains("moderat") || lower.Contains("safety") || lower.Contains("nsfw")
            || lower.Contains("policy") || lower.Contains("prohibited") || lower.Contains("blocked")
            || lower.Contains("not allowed") || lower.Contains("declin") || lower.Contains("refus")
            || lower.Contains("minor") || lower.Contains("child");
    }
}
