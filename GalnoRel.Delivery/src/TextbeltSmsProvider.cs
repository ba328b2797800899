using GalnoRel.Core.Abstractions;

namespace GalnoRel.Delivery;

/// <summary>
/// SMS by Textbelt - one HTTP post with a key, no SIM or modem to run. The text carries the
/// photo link; a link that only works here becomes a plain note to ask the attendant.
/// </summary>
public sealed class TextbeltSmsProvider : IDeliveryProvider
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _key;
    private readonly PhotoLinks _links;
    private readonly string? _message;

    public string Channel => "Sms";

    /// <summary>The service's address; tests point it at a stand-in.</summary>
    internal string BaseUrl { get; init; } = "https://textbelt.com";

    public TextbeltSmsProvider(string key, PhotoLinks links, GalnoRel.Core.Models.MessagingSettings? messaging = null)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Textbelt needs a key.", nameof(key));
        // The key is trimmed, so stray whitespace from a pasted value is not sent.
        _key = key.Trim();
        _links = links ?? throw new ArgumentNullException(nameof(links));
        _message = messaging?.SmsMessage;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient)) throw new ArgumentException("SMS delivery needs a phone number.", nameof(recipient));
        ArgumentNullException.ThrowIfNull(imageData);

        PhotoLink link = await _links.ForAsync(imageData, ct);

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["phone"] = recipient,
            ["message"] = BuildMessage(link, _message),
            ["key"] = _key,
        });
        using var response = await Http.PostAsync(BaseUrl + "/text", content, ct);
        // Textbelt can answer HTTP 200 and still not send, so the JSON "success" flag decides.
        string body = await response.Content.ReadAsStringAsync(ct);
        response.EnsureSuccessStatusCode();

        using var doc = System.Text.Json.JsonDocument.Parse(body);
        // Only a JSON true counts. A missing or false flag falls through to the error.
        if (doc.RootElement.TryGetProperty("success", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True)
            return;

        // If "error" is absent, the text is "unknown error"; if it is null, the text is empty.
        string error = doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() ?? "" : "unknown error";
        throw new InvalidOperationException("Textbelt did not send the text: " + error);
    }


    /// <summary>What goes in the text. ASCII throughout: GSM-7 would escape any other character to
    /// two septets and push the message into a second 160-character segment.</summary>
    internal static string BuildMessage(PhotoLink link, string? template = null)
    {
        // Same fallback as the Twilio provider: with no outside link, a fixed note is sent and the
        // template is ignored.
        if (link.ViewUrl is null)
            return "Thanks for using GalnoRel. Your photos are saved on the booth - ask an attendant if you would like a copy.";
        // Textbelt sends no media, so every reachable link goes as text, whether it is a gallery
        // page or a photo.
        return DeliveryText.Sms(template, link.ViewUrl) +
            (link.OnVenueWifiOnly ? "  (open this while you are on the venue's wifi)" : "");
    }
}
