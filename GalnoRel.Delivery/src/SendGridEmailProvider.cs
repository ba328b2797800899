/*
 * Sends one customer email through SendGrid's HTTPS mail API and mirrors the Brevo provider step
 * for step. SendAsync validates the recipient and photo, then builds one of two JSON payloads. If
 * a PhotoLinks is configured and HostsOnline is true, it awaits the hosted link and sends
 * plain-text and HTML parts. Otherwise it attaches the photo in base64 with its file name and MIME
 * type. The request carries a bearer token, and a non-success status throws
 * InvalidOperationException with the code and a shortened body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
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
/// Emails the photo through SendGrid's v3 mail API (free tier: 100 emails a day). Needs an API key from
/// https://app.sendgrid.com/settings/api_keys (Mail Send permission) and a sender email address that SendGrid
/// accepts (a verified Single Sender or an authenticated domain). Sends over HTTPS, so it works on networks that
/// block outbound SMTP.
/// </summary>
public sealed class SendGridEmailProvider : IDeliveryProvider
{
    /// <summary>
    /// Static and shared across instances; the 60-second timeout applies to each request on top of
    /// the caller's cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly string _apiKey;
    private readonly string _fromEmail;
    private readonly string? _fromName;
    private readonly PhotoLinks? _links;
    /// <summary>
    /// Null when no branding is saved; DeliveryText then uses its built-in subject and message.
    /// </summary>
    private readonly MessagingSettings? _messaging;

    public string Channel => "Email";

    /// <summary>The service's address; tests point it at a stand-in.</summary>
    internal string BaseUrl { get; init; } = "https://api.sendgrid.com";

    public SendGridEmailProvider(string apiKey, string fromEmail, string? fromName = null, PhotoLinks? links = null, MessagingSettings? messaging = null)
    {
        // Blank key or sender is rejected when the provider is built, so a bad configuration never
        // reaches SendAsync.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(fromEmail))
        {
            throw new ArgumentException("SendGrid needs an API key and a from address.");
        }

        _apiKey = apiKey.Trim();
        _fromEmail = fromEmail.Trim();
        // Blank names become null, and the shared serializer options drop nulls, so "from" then
        // holds only the email.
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
        // Both builders below receive the value returned by Recipients.SingleEmail rather than the
        // text the customer typed.
        recipient = Recipients.SingleEmail(recipient);

        // Only send the email once the page is really uploaded and reachable; otherwise attach the photo as a fallback.
        var payload = _links is { HostsOnline: true }
            ? BuildLinkPayload(recipient, await _links.ForAsync(imageData, ct))
            : BuildAttachedPayload(recipient, imageData);

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v3/mail/send");
        // SendGrid authenticates with the API key as a Bearer token in the Authorization header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure and trimmed by EmailPayloads.Shorten: a
            // 500-character body becomes 200 characters plus "...".
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"SendGrid refused the email ({(int)response.StatusCode}): {EmailPayloads.Shorten(detail)}");
        }
    }

    private string BuildAttachedPayload(string recipient, byte[] imageData)
    {
        // Runs before any base64 encoding, so if Recipients.EnsureAttachable throws, no request is
        // sent.
        Recipients.EnsureAttachable(imageData);
        return BuildPayload(recipient, imageData);
    }

    internal string BuildPayload(string recipient, byte[] imageData)
    {
        // Both values come from the photo's bytes: GIF maps to photos.gif with image/gif, MP4 to
        // video.mp4 with video/mp4, and everything else to photo.jpg with image/jpeg.
        var (fileName, mime) = EmailPayloads.AttachmentFor(imageData);
        var request = new SendGridRequest(
            Personalizations: new[] { new SendGridTarget(new[] { new SendGridTo(recipient) }) },
            From: new SendGridFrom(_fromEmail, _fromName),
            Subject: DeliveryText.EmailSubject(_messaging),
            Content: new[] { new SendGridContent("text/plain", StyledText.Plain(DeliveryText.EmailMessage(_messaging))) },
            Attachments: new[] { new SendGridAttachment(Convert.ToBase64String(imageData), fileName, mime, "attachment") });
        // Attachments is set and every field is non-null except possibly from.name, so only that
        // key can be dropped here.
        return JsonSerializer.Serialize(request, EmailPayloads.Json);
    }

    internal string BuildLinkPayload(string recipient, PhotoLink link)
    {
        // Falls back to the media URL, then to an empty string, so the bodies never get a null
        // URL.
        var viewUrl = link.ViewUrl ?? link.MediaUrl ?? "";
        var message = DeliveryText.EmailMessage(_messaging);
        // No attachments here: the customer gets the photo only through the link, and the null
        // Attachments key is omitted.
        var request = new SendGridRequest(
            Personalizations: new[] { new SendGridTarget(new[] { new SendGridTo(recipient) }) },
            From: new SendGridFrom(_fromEmail, _fromName),
            Subject: DeliveryText.EmailSubject(_messaging),
            Content: new object[] { new SendGridContent("text/plain", EmailPayloads.PlainLinkBody(viewUrl, message)), new SendGridContent("text/html", EmailPayloads.HtmlLinkBody(viewUrl, link.MediaUrl, message)) });
        // The content array lists text/plain before text/html; both parts carry the same message
        // and URL.
        return JsonSerializer.Serialize(request, EmailPayloads.Json);
    }

    /// <summary>
    /// Content is declared as object[] so the serializer writes each element by its runtime type,
    /// giving every part its type and value fields.
    /// </summary>
    private sealed record SendGridRequest(
        [property: JsonPropertyName("personalizations")] SendGridTarget[] Personalizations,
        [property: JsonPropertyName("from")] SendGridFrom From,
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("content")] object[] Content,
        [property: JsonPropertyName("attachments")] SendGridAttachment[]? Attachments = null);

    /// <summary>
    /// Personalizations wrap the recipient list; each request built here holds exactly one target
    /// with one address.
    /// </summary>
    private sealed record SendGridTarget([property: JsonPropertyName("to")] SendGridTo[] To);

    private sealed record SendGridTo([property: JsonPropertyName("email")] string Email);

    private sealed record SendGridFrom(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("name")] string? Name);

    private sealed record SendGridContent(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("value")] string Value);

    /// <summary>
    /// Unlike Brevo, each attachment carries its MIME type and an explicit "attachment"
    /// disposition.
    /// </summary>
    private sealed record SendGridAttachment(
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("filename")] string Filename,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("disposition")] string Disposition);
}
