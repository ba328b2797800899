/*
 * Sends a photo or video by email through Brevo's HTTPS email API. SendAsync checks its arguments
 * and passes the address through Recipients.SingleEmail. When _links reports HostsOnline, it
 * awaits a PhotoLink and builds a link email with both HTML and text bodies; otherwise it builds a
 * plain-text email with the bytes attached as base64. The JSON is posted with the key in an
 * api-key header, and any non-success status becomes an InvalidOperationException carrying the
 * status code and a shortened response body.
 */
namespace GalnoRel.Delivery;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

/// <summary>
/// Brevo's transactional email API. A normal SMTP port is blacked out at most
/// venue wifi; this is plain HTTPS, which always gets out.
///
/// With online links the email carries the gallery address - an HTML button,
/// nothing to install on the recipient's side. Attachments stay as the
/// fallback for no online service.
/// </summary>
public sealed class BrevoEmailProvider : IDeliveryProvider
{
    /// <summary>
    /// One client is shared by every instance and every call; its 60-second Timeout bounds each
    /// whole request, including the upload of a base64 attachment.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly string _apiKey;
    private readonly string _fromEmail;
    /// <summary>
    /// Null when blank; because EmailPayloads.Json drops nulls, the sender object then carries only
    /// the email field.
    /// </summary>
    private readonly string? _fromName;
    /// <summary>
    /// When null, every send takes the attachment path.
    /// </summary>
    private readonly PhotoLinks? _links;
    private readonly MessagingSettings? _messaging;

    public BrevoEmailProvider(string apiKey, string fromEmail, string? fromName = null,
        PhotoLinks? links = null, MessagingSettings? messaging = null)
    {
        // Whitespace-only values count as missing here; fromName, links and messaging stay
        // optional.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(fromEmail))
            throw new ArgumentException("Brevo needs an API key and a from address.");
        // Trimmed so stray spaces from settings never reach the header or the JSON sender.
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

        // Comparing with true sends both a null _links and HostsOnline false down the attachment
        // path, and ForAsync is awaited only on the link path.
        string payload = _links?.HostsOnline == true
            ? BuildLinkPayload(recipient, await _links.ForAsync(imageData, ct))
            : BuildAttachedPayload(recipient, imageData);

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.brevo.com/v3/smtp/email");
        request.Headers.Add("api-key", _apiKey);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

        // Cancellation comes from ct or from the client's 60-second Timeout; there is no other
        // limit.
        using var response = await Http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure; a successful response is ignored entirely.
            string body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"Brevo refused the email ({(int)response.StatusCode}): {EmailPayloads.Shorten(body)}");
        }
    }

    /// <summary>The offline fallback: the media itself travels as an attachment.</summary>
    private string BuildAttachedPayload(string recipient, byte[] imageData)
    {
        // Only the attachment path runs this check; link emails carry no bytes at all.
        Recipients.EnsureAttachable(imageData);
        return BuildPayload(recipient, imageData);
    }

    internal string BuildPayload(string recipient, byte[] imageData)
    {
        // Only the filename is used, so GIF bytes go out named photos.gif; the MIME type is not
        // sent.
        string filename = EmailPayloads.AttachmentFor(imageData).filename;
        return JsonSerializer.Serialize(new
        {
            sender = new { email = _fromEmail, name = _fromName },
            to = new[] { new { email = recipient } },
            subject = DeliveryText.EmailSubject(_messaging),
            textContent = DeliveryText.EmailMessage(_messaging),
            attachment = new[] { new { content = Convert.ToBase64String(imageData), name = filename } },
        }, EmailPayloads.Json);
    }

    // The configured message shows above the button; the default is the
    // friendly line.

    internal string BuildLinkPayload(string recipient, PhotoLink link)
    {
        // ViewUrl wins, then MediaUrl, then an empty string, so a link with neither still
        // serializes.
        string url = link.ViewUrl ?? link.MediaUrl ?? "";
        // The same message heads both the HTML and the text body.
        string message = DeliveryText.EmailMessage(_messaging);
        return JsonSerializer.Serialize(new
        {
            sender = new { email = _fromEmail, name = _fromName },
            to = new[] { new { email = recipient } },
            subject = DeliveryText.EmailSubject(_messaging),
            htmlContent = EmailPayloads.HtmlLinkBody(url, link.MediaUrl, message),
            textContent = EmailPayloads.PlainLinkBody(url, message),
        }, EmailPayloads.Json);
    }
}
