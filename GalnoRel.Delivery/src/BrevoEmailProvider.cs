/*
 * Sends one customer email through Brevo's HTTPS email API. SendAsync checks the recipient and the
 * photo, then picks a payload. When a PhotoLinks is configured and reports HostsOnline, it awaits
 * the hosted link and builds a message with plain and HTML bodies. Otherwise it embeds the photo
 * as a base64 attachment. The JSON is posted with the key in a header, and any non-success status
 * becomes an InvalidOperationException carrying the status code and a shortened response body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery;

/// <summary>
/// Emails the photo through Brevo's transactional email API (the modern successor to Sendinblue; free tier,
/// 300 emails a day). Needs an API key from https://app.brevo.com/settings/keys/api and a sender address that
/// Brevo accepts. Sends over HTTPS so it works on networks that block outbound SMTP.
/// </summary>
public sealed class BrevoEmailProvider : IDeliveryProvider
{
    /// <summary>
    /// One client is shared by every instance; the 60-second timeout caps each request, and the
    /// caller's token can still cancel sooner.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly string _apiKey;
    private readonly string _fromEmail;
    private readonly string? _fromName;
    private readonly PhotoLinks? _links;
    /// <summary>
    /// Null when no branding is saved; DeliveryText then supplies its default subject and message.
    /// </summary>
    private readonly MessagingSettings? _messaging;

    public string Channel => "Email";

    /// <summary>The service's address; tests point it at a stand-in.</summary>
    internal string BaseUrl { get; init; } = "https://api.brevo.com";

    public BrevoEmailProvider(string apiKey, string fromEmail, string? fromName = null, PhotoLinks? links = null, MessagingSettings? messaging = null)
    {
        // Rejects a blank key or sender up front, so a misconfigured provider fails when it is
        // constructed rather than on the first send.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(fromEmail))
        {
            throw new ArgumentException("Brevo needs an API key and a from address.");
        }

        _apiKey = apiKey.Trim();
        _fromEmail = fromEmail.Trim();
        // A blank name becomes null, so the serializer, which skips nulls, leaves the name out of
        // the sender object.
        _fromName = string.IsNullOrWhiteSpace(fromName) ? null : fromName.Trim();
        _links = links;
        _messaging = messaging;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
        {
            throw new ArgumentException("Email delivery needs an email address.", nameof(recipient));
        }
        ArgumentNullException.ThrowIfNull(imageData);
        // From here on, both payload builders get the value returned by Recipients.SingleEmail,
        // not the raw input.
        recipient = Recipients.SingleEmail(recipient);

        // Only send the email once the page is really uploaded and reachable; otherwise attach the photo as a fallback.
        var payload = _links is { HostsOnline: true }
            ? BuildLinkPayload(recipient, await _links.ForAsync(imageData, ct))
            : BuildAttachedPayload(recipient, imageData);

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v3/smtp/email");
        // Brevo takes the key in an api-key header rather than in an Authorization header.
        request.Headers.Add("api-key", _apiKey);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read only on failure and is cut by EmailPayloads.Shorten: a
            // 350-character body becomes its first 200 characters plus "...".
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"Brevo refused the email ({(int)response.StatusCode}): {EmailPayloads.Shorten(detail)}");
        }
    }

    private string BuildAttachedPayload(string recipient, byte[] imageData)
    {
        // Runs before the photo is base64-encoded, so anything Recipients.EnsureAttachable throws
        // stops the send before a request is built.
        Recipients.EnsureAttachable(imageData);
        return BuildPayload(recipient, imageData);
    }

    internal string BuildPayload(string recipient, byte[] imageData)
    {
        // Only the file name is used, because Brevo's attachment object has no MIME field. The
        // name follows the photo's bytes: GIF gives photos.gif, MP4 gives video.mp4, and anything
        // else gives photo.jpg.
        var (fileName, _) = EmailPayloads.AttachmentFor(imageData);
        var request = new BrevoRequest(
            Sender: new BrevoPerson(_fromEmail, _fromName),
            To: new[] { new BrevoPerson(recipient, null) },
            Subject: DeliveryText.EmailSubject(_messaging),
            TextContent: StyledText.Plain(DeliveryText.EmailMessage(_messaging)),
            Attachment: new[] { new BrevoAttachment(Convert.ToBase64String(imageData), fileName) });
        // HtmlContent stays null here, and the shared options skip nulls, so no htmlContent key is
        // written.
        return JsonSerializer.Serialize(request, EmailPayloads.Json);
    }

    internal string BuildLinkPayload(string recipient, PhotoLink link)
    {
        // Falls back to the media URL and then to an empty string, so both bodies always receive a
        // value even when the link carries neither URL.
        var viewUrl = link.ViewUrl ?? link.MediaUrl ?? "";
        var message = DeliveryText.EmailMessage(_messaging);
        // This payload has no attachment; the photo reaches the customer only through the link.
        var request = new BrevoRequest(
            Sender: new BrevoPerson(_fromEmail, _fromName),
            To: new[] { new BrevoPerson(recipient, null) },
            Subject: DeliveryText.EmailSubject(_messaging),
            TextContent: EmailPayloads.PlainLinkBody(viewUrl, message),
            HtmlContent: EmailPayloads.HtmlLinkBody(viewUrl, link.MediaUrl, message));
        return JsonSerializer.Serialize(request, EmailPayloads.Json);
    }

    /// <summary>
    /// Optional members default to null, so each builder sets only one of attachment or htmlContent
    /// and the other is omitted from the JSON.
    /// </summary>
    private sealed record BrevoRequest(
        [property: JsonPropertyName("sender")] BrevoPerson Sender,
        [property: JsonPropertyName("to")] BrevoPerson[] To,
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("textContent")] string TextContent,
        [property: JsonPropertyName("attachment")] BrevoAttachment[]? Attachment = null,
        [property: JsonPropertyName("htmlContent")] string? HtmlContent = null);

    private sealed record BrevoPerson(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("name")] string? Name);

    private sealed record BrevoAttachment(
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("name")] string Name);
}
