namespace GalnoRel.Delivery;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

/// <summary>
/// SMS through ClickSend: username + API key, HTTP Basic auth, one HTTPS POST.
///
/// An SMS body has no image slot, so the photo travels as an MMS attachment
/// through the hosted link service. Gallery builds have no attachment upload,
/// so they text the gallery URL - the recipient lands on their photos.
/// </summary>
public sealed class ClickSendSmsProvider : IDeliveryProvider
{
    /// <summary>
    /// Shared client with a 30-second cap, half the email providers' limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _username;
    private readonly string _apiKey;
    private readonly string? _from;
    /// <summary>
    /// Required, unlike in the email providers: every text carries a link, so there is no offline
    /// mode.
    /// </summary>
    private readonly PhotoLinks _links;
    private readonly string? _message;

    public ClickSendSmsProvider(string username, string apiKey, string? from,
        PhotoLinks links, MessagingSettings? messaging = null)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("ClickSend needs a username and an API key.");
        _username = username.Trim();
        _apiKey = apiKey.Trim();
        _from = string.IsNullOrWhiteSpace(from) ? null : from.Trim();
        _links = links ?? throw new ArgumentNullException(nameof(links));
        // Only the SMS template is kept; a null settings object leaves it null and the default
        // wording applies.
        _message = messaging?.SmsMessage;
    }

    public string Channel => "Sms";

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
            throw new ArgumentException("SMS delivery needs a phone number.", nameof(recipient));
        ArgumentNullException.ThrowIfNull(imageData);

        // A link is always requested first, because even the MMS path needs a hosted media
        // address.
        var link = await _links.ForAsync(imageData, ct);
        var (url, body) = BuildRequest(recipient, link);

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(_username + ":" + _apiKey)));
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request, ct);
        // The body is read before the status check because a 2xx response can still report a
        // failure inside it.
        string responseText = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"ClickSend refused the message ({(int)response.StatusCode}): {Shorten(responseText)}");
        }

        // The HTTP call can succeed while the job fails. Catch both shapes.
        using var doc = JsonDocument.Parse(responseText);
        // Only a string response_code is checked; when the field is missing or not a string, this
        // check is skipped.
        if (doc.RootElement.TryGetProperty("response_code", out var rc)
            && rc.ValueKind == JsonValueKind.String
            && rc.GetString() is { } code
            && !string.Equals(code, "SUCCESS", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("ClickSend did not send the message: " + code);
        }

        // A job-level SUCCESS can still hide a failed message, so each message status is checked
        // too.
        if (MessageFailure(doc.RootElement) is { } messageStatus)
            throw new InvalidOperationException("ClickSend did not send the message: " + messageStatus);
    }

    /// <summary>
    /// ClickSend also flags per-message failures in the shape
    /// <c>{"response_code":"SUCCESS","data":{"messages":[{"status":"FAIL"}]}}</c> -
    /// the HTTP call and the envelope can both look fine while the one message
    /// failed.
    /// </summary>
    internal static string? MessageFailure(JsonElement root)
    {
        // Any unexpected shape counts as no failure found, so only a clear non-SUCCESS status
        // causes an exception.
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;
        if (!data.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array) return null;
        foreach (var message in messages.EnumerateArray())
        {
            // An empty or missing status is skipped; the first non-SUCCESS status is returned as
            // the reason.
            if (message.ValueKind == JsonValueKind.Object
                && message.TryGetProperty("status", out var status)
                && status.ValueKind == JsonValueKind.String
                && status.GetString() is { Length: > 0 } s
                && !string.Equals(s, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
        }
        return null;
    }

    /// <summary>
    /// The request the provider will send - split out so the bodies can be
    /// unit-tested without the network. Media with a sender goes as an MMS;
    /// everything else as an SMS with the gallery address.
    /// </summary>
    internal (string url, string body) BuildRequest(string recipient, PhotoLink link)
    {
        // MMS only when there is media, a sender number and a link that is not a gallery page;
        // anything else goes as SMS.
        if (link.MediaUrl is not null && _from is not null && !link.IsGalleryPage)
        {
            var mms = new
            {
                media_file = link.MediaUrl,
                messages = new[] { new { to = recipient, from = _from, subject = "Your photos", body = MmsBody(_message, link) } },
            };
            return ("https://rest.clicksend.com/v3/mms/send", JsonSerializer.Serialize(mms, Json));
        }

        // Added after the text so the warning survives whatever template wording comes before it.
        string who = link.OnVenueWifiOnly
            ? "  (open this while you are on the venue's wifi)" : "";
        // With no view address the guest gets a no-link notice instead of a broken URL.
        string text = link.ViewUrl is { } url
            ? DeliveryText.Sms(_message, url) + who
            : "Thanks for using GalnoRel. Your photos are saved on the booth - ask an attendant if you would like a copy.";
        // A null sender is omitted from the JSON, leaving the choice of number to ClickSend.
        var sms = new { messages = new[] { new { to = recipient, from = _from, body = text } } };
        return ("https://rest.clicksend.com/v3/sms/send", JsonSerializer.Serialize(sms, Json));
    }

    /// <summary>
    /// Cuts error bodies at 200 characters and adds an ellipsis; shorter bodies are kept whole.
    /// </summary>
    private static string Shorten(string text) => text.Length > 200 ? text[..200] + "..." : text;

    /// <summary>The MMS wrapper text: the configured message, the friendly line when none.</summary>
    internal static string MmsBody(string? template, PhotoLink link) =>
        !string.IsNullOrWhiteSpace(template) ? DeliveryText.Sms(template, link.ViewUrl ?? link.MediaUrl ?? "")
            : "Thanks for using GalnoRel. Here are your photos.";

    /// <summary>
    /// Nulls are left out so optional fields vanish, and relaxed escaping keeps '+' in phone
    /// numbers literal.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
