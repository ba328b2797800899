using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Ai;

/// <summary>
/// The plumbing every provider shares: one HTTP client for the image downloads that come back from
/// the services, the jpeg-to-data-uri conversion, and reading strings out of JSON.
/// </summary>
internal static class AiHttp
{
    // Generation plus retries blows past the usual 100-second client timeout.
    public static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Null properties are left out of request bodies, so anonymous-object fields set to null never
    /// reach a service.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string DataUri(byte[] jpeg) =>
        "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);

    /// <summary>
    /// Any non-success status throws HttpRequestException, which the providers turn into a failed
    /// result.
    /// </summary>
    public static async Task<byte[]> DownloadAsync(string url, CancellationToken ct)
    {
        using var response = await Client.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Flattens a text onto one line and cuts it to at most <paramref name="max"/> characters,
    /// adding an ellipsis when it was longer. Used to keep service replies short in error messages.
    /// </summary>
    public static string Shorten(string text, int max = 240)
    {
        // CR and LF each become a space before trimming, so "a\r\nb" turns into "a  b" with two
        // spaces.
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // With the default max of 240, a 300-character reply comes back as its first 240
        // characters plus "...", 243 in all.
        return text.Length <= max ? text : text[..max] + "...";
    }

    /// <summary>Reads a string at a path of JSON properties, or null if it is not there.</summary>
    public static string? StringAt(JsonElement root, params string[] path)
    {
        var current = root;
        foreach (var segment in path)
        {
            // A missing property, or a path that runs through a non-object such as an array,
            // yields null instead of throwing.
            if (current.ValueKind != JsonValueKind.Object ||
                !current.TryGetProperty(segment, out current))
                return null;
        }
        // Numbers and booleans come back as their JSON text, so a numeric value still reads as a
        // string; JSON null reads as null.
        return current.ValueKind == JsonValueKind.String
            ? current.GetString()
            : current.ValueKind != JsonValueKind.Null ? current.ToString() : null;
    }

    /// <summary>
    /// Plain substring match on lowercased text, so "minor" also matches inside longer words and a
    /// harmless error message can count as a refusal.
    /// </summary>
    public static bool LooksLikeRefusal(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var lower = text.ToLowerInvariant();
        return lower.Contains("moderat") || lower.Contains("safety") || lower.Contains("nsfw")
            || lower.Contains("policy") || lower.Contains("prohibited") || lower.Contains("blocked")
            || lower.Contains("not allowed") || lower.Contains("declin") || lower.Contains("refus")
            || lower.Contains("minor") || lower.Contains("child");
    }
}
