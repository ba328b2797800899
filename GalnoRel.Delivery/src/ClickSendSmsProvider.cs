using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery;

/// <summary>
/// Sends the photo through ClickSend (https://www.clicksend.com/)'s v3 REST API. When the photo itself is public
/// and a sender ID is set, it goes out as an MMS; otherwise a plain-text SMS carries a link to a
/// “your photos are ready” page (see <see cref="PhotoLinks"/>).
/// You need a username + API key from https://dashboard.clicksend.com/ (Developers) and, to set your own
/// business/“from” name on the message, a sender ID registered with ClickSend - or leave the sender ID off and
/// messages go out under a ClickSend number.
/// </summary>
public sealed class ClickSendSmsProvider : IDeliveryProvider
{
    /// <summary>
    /// Shared across instances, with a shorter 30-second cap than the email providers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Keep the "+" in values like "name+tag@example.com"; the default encoder writes it as \u002B.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly string _username;
    private readonly string _apiKey;
    private readonly string? _from;
    private readonly PhotoLinks _links;
    private readonly string? _message;

    public string Channel => "Sms";

    /// <summary>The service's address; tests point it at a stand-in.</summary>
    internal string BaseUrl { get; init; } = "https://rest.clicksend.com";

    public ClickSendSmsProvider(string username, string apiKey, string? from, PhotoLinks links, GalnoRel.Core.Models.MessagingSettings? messaging = null)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("ClickSend needs a username and an API key.");
        }

        _username = username.Trim();
        _apiKey = apiKey.Trim();
        _from = string.IsNullOrWhiteSpace(from) ? null : from.Trim();
        // Unlike the email providers, links are required here, because every send goes through
        // PhotoLinks.ForAsync.
        _links = links ?? throw new ArgumentNullException(nameof(links));
        // Only the SMS wording is kept; this channel uses no email subject or message.
        _message = messaging?.SmsMessage;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
        {
            throw new ArgumentException("SMS delivery needs a phone number.", nameof(recipient));
        }
        ArgumentNullException.ThrowIfNull(imageData);

        // The link is fetched on every send, with no HostsOnline check; BuildRequest deals with a
        // missing ViewUrl.
        var link = await _links.ForAsync(imageData, ct);
        var (endpoint, payload) = BuildRequest(recipient, link);

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // Basic credentials are "username:apiKey" encoded as ASCII, so any non-ASCII character
        // becomes '?'.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.ASCII.GetBytes(_username + ":" + _apiKey)));
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request, ct);
        // The body is read before the status check because the error message and the success
        // checks both need it.
        var body = await response.Content.ReadAsStringAsync(ct);
        // ClickSend reports the messaging result in the JSON body's response_code; HTTP failures (auth, validation,
        // exhausted credit) are non-success.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"ClickSend refused the message ({(int)response.StatusCode}): {Shorten(body)}");
        }
        using (var doc = JsonDocument.Parse(body))
        {
            // A string response_code other than SUCCESS, in any letter case, fails the send; a
            // missing or non-string code is not treated as a failure.
            if (doc.RootElement.TryGetProperty("response_code", out var code) && code.ValueKind == JsonValueKind.String
                && code.GetString() is { } responseCode
                && !string.Equals(responseCode, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("ClickSend did not send the message: " + responseCode);
            }

            // Each message is checked as well, because a message can fail inside a successful
            // envelope.
            if (MessageFailure(doc.RootElement) is { } messageFailure)
            {
                throw new InvalidOperationException("ClickSend did not send the message: " + messageFailure);
            }
        }
    }

    /// <summary>SMS messages live under `data.messages`; a failed envelope can still be a top-level success.</summary>
    internal static string? MessageFailure(JsonElement root)
    {
        // Any unexpected shape returns null, which the caller treats as no failure.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("messages", out var messages) ||
            messages.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var message in messages.EnumerateArray())
        {
            // Returns the first non-empty status other than SUCCESS; messages with an empty,
            // missing or non-string status are skipped.
            if (message.ValueKind == JsonValueKind.Object &&
                message.TryGetProperty("status", out var status) &&
                status.ValueKind == JsonValueKind.String &&
                status.GetString() is { Length: > 0 } s &&
                !string.Equals(s, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
        }

        return null;
    }

    /// <summary>Choose the smallest working ClickSend request: MMS when the media itself is public, otherwise SMS link.</summary>
    internal (string Endpoint, string Payload) BuildRequest(string recipient, PhotoLink link)
    {
        // MMS requires ClickSend to fetch public media and a sender ID; gallery pages and everything else go out
        // as an SMS carrying the landing-page link.
        if (link.MediaUrl is not null && _from is not null && !link.IsGalleryPage)
        {
            // The subject is fixed; with a blank template MmsBody uses a short default that
            // carries no link.
            var mms = new ClickSendMmsRequest<ClickSendMmsMessage>(
                MediaFile: link.MediaUrl,
                Messages: new[] { new ClickSendMmsMessage(recipient, _from, "Your photos", MmsBody(_message, link)) });
            return (BaseUrl + "/v3/mms/send", JsonSerializer.Serialize(mms, Json));
        }

        // With a view page, the operator's text is used, plus a wifi hint when the page only opens
        // on the venue network. With no view page, the text says the photos stay on the booth and
        // carries no link.
        var body = link.ViewUrl is { } view
            ? DeliveryText.Sms(_message, view) + (link.OnVenueWifiOnly ? "  (open this while you are on the venue's wifi)" : "")
            : "Thanks for using GalnoRel. Your photos are saved on the booth - ask an attendant if you would like a copy.";

        // Without a sender ID From is null and is omitted from the JSON.
        var req = new ClickSendSmsRequest<ClickSendSmsMessage>(new[]
        {
            new ClickSendSmsMessage(recipient, _from, body)
        });
        return (BaseUrl + "/v3/sms/send", JsonSerializer.Serialize(req, Json));
    }

    /// <summary>
    /// Same 200-character cut as EmailPayloads.Shorten.
    /// </summary>
    private static string Shorten(string text) => text.Length > 200 ? text[..200] + "..." : text;

    /// <summary>MMS body kept short so it fits a text message; the link goes on the end.</summary>
    internal static string MmsBody(string? template, PhotoLink link) =>
        string.IsNullOrWhiteSpace(template)
            ? "Thanks for using GalnoRel. Here are your photos."
            : DeliveryText.Sms(template, link.ViewUrl ?? link.MediaUrl ?? "");

    /// <summary>
    /// Serializes to {"messages":[...]}; the MMS request adds media_file at the top level, shared
    /// by all its messages.
    /// </summary>
    private sealed record ClickSendSmsRequest<T>([property: JsonPropertyName("messages")] T[] Messages);
    private sealed record ClickSendSmsMessage(
        [property: JsonPropertyName("to")] string To,
        [property: JsonPropertyName("from")] string? From,
        [property: JsonPropertyName("body")] string Body);

    private sealed record ClickSendMmsRequest<T>(
        [property: JsonPropertyName("media_file")] string? MediaFile,
        [property: JsonPropertyName("messages")] T[] Messages);
    private sealed record ClickSendMmsMessage(
        [property: JsonPropertyName("to")] string To,
        [property: JsonPropertyName("from")] string? From,
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("body")] string Body);
}
