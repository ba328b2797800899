/*
 * Sends a photo or video by email through SendGrid's HTTPS Mail Send API, authenticating with a
 * Bearer token. SendAsync checks its arguments and passes the address through
 * Recipients.SingleEmail. When _links reports HostsOnline, it awaits a PhotoLink and builds a body
 * with text/plain and text/html parts. Otherwise it builds a text/plain body with the bytes
 * attached as base64, named and typed from their sniffed format. A non-success status becomes an
 * InvalidOperationException with the status code and a shortened body.
 */
namespace GalnoRel.Delivery;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

/// <summary>
/// SendGrid's Mail Send API - plain HTTPS, so it gets through venue wifi that
/// blocks SMTP outright. The alternative to <see cref="BrevoEmailProvider"/>.
///
/// With online links the email carries a gallery link - the body a button,
/// nothing attached. Otherwise it falls back to the media as an attachment.
/// </summary>
public sealed class SendGridEmailProvider : IDeliveryProvider
{
    /// <summary>
    /// Shared by all instances; its 60-second Timeout covers each whole request, attachment upload
    /// included.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly string _apiKey;
    private readonly string _fromEmail;
    /// <summary>
    /// Null when blank; EmailPayloads.Json then leaves name out, so from holds just the email.
    /// </summary>
    private readonly string? _fromName;
    private readonly PhotoLinks? _links;
    /// <summary>
    /// May be null; DeliveryText then uses its default subject and message.
    /// </summary>
    private readonly MessagingSettings? _messaging;

    public SendGridEmailProvider(string apiKey, string fromEmail, string? fromName = null,
        PhotoLinks? links = null, MessagingSettings? messaging = null)
    {
        // Whitespace-only values fail this check just as missing ones do.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(fromEmail))
            throw new ArgumentException("SendGrid needs an API key and a from address.");
        _apiKey = apiKey.Trim();
        _fromEmail = fromEmail.Trim();
        _fromName = string.IsNullOrWhiteSpace(fromName) ? null : fromName.Trim();
        _links = links;
        _messaging = messaging;
    }

    public string Channel => "Email";

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
            throw new ArgumentException("Email delivery needs an email address.", nameof(recipient));
        ArgumentNullException.ThrowIfNull(imageData);
        recipient = Recipients.SingleEmail(recipient);

        // A null _links or HostsOnline false both pick the attachment payload, and ForAsync runs
        // only on the link path.
        string payload = _links?.HostsOnline == true
            ? BuildLinkPayload(recipient, await _links.ForAsync(imageData, ct))
            : BuildAttachedPayload(recipient, imageData);

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.sendgrid.com/v3/mail/send");
        // The trimmed key goes into the Authorization header as a Bearer credential.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

        // Cancellation comes only from ct or the client's Timeout.
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The response body is read only to explain a failure; success needs nothing from it.
            string body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"SendGrid refused the email ({(int)response.StatusCode}): {EmailPayloads.Shorten(body)}");
        }
    }

    private string BuildAttachedPayload(string recipient, byte[] imageData)
    {
        // Checked before serializing, so a rejected payload never encodes the bytes.
        Recipients.EnsureAttachable(imageData);
        return BuildPayload(recipient, imageData);
    }

    internal string BuildPayload(string recipient, byte[] imageData)
    {
        // Both parts are used here: GIF bytes become photos.gif with image/gif in the attachment
        // entry.
        var (filename, mime) = EmailPayloads.AttachmentFor(imageData);
        return JsonSerializer.Serialize(new
        {
            personalizations = new[] { new { to = new[] { new { email = recipient } } } },
            from = new { email = _fromEmail, name = _fromName },
            subject = DeliveryText.EmailSubject(_messaging),
            content = new[] { new { type = "text/plain", value = DeliveryText.EmailMessage(_messaging) } },
            attachments = new[]
            {
                new
                {
                    // Base64 grows the payload by about a third, for example 3 MB of video becomes
                    // about 4 MB of JSON text.
                    content = Convert.ToBase64String(imageData),
                    filename,
                    type = mime,
                    disposition = "attachment",
                },
            },
        }, EmailPayloads.Json);
    }

    // The gallery email is the message + a View & download button. Its text
    // body is readable everywhere (preview panes, accessibility readers) and
    // the HTML one is what becomes the button.

    internal string BuildLinkPayload(string recipient, PhotoLink link)
    {
        // Prefers ViewUrl, then MediaUrl, then an empty string, so the body still builds when the
        // link has neither.
        string url = link.ViewUrl ?? link.MediaUrl ?? "";
        string message = DeliveryText.EmailMessage(_messaging);
        // text/plain is listed before text/html, and the recipient's preview image comes from
        // MediaUrl unless that is blank or an .mp4.
        return JsonSerializer.Serialize(new
        {
            personalizations = new[] { new { to = new[] { new { email = recipient } } } },
            from = new { email = _fromEmail, name = _fromName },
            subject = DeliveryText.EmailSubject(_messaging),
            content = new[]
            {
                new { type = "text/plain", value = EmailPayloads.PlainLinkBody(url, message) },
                new { type = "text/html", value = EmailPayloads.HtmlLinkBody(url, link.MediaUrl, message) },
            },
        }, EmailPayloads.Json);
    }
}
