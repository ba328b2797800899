/*
 * Sends a photo or video by SMTP through System.Net.Mail. SendAsync passes the address through
 * Recipients.SingleEmail and links the caller's token to one that fires after
 * Recipients.SendTimeout. When _links hosts online, it fetches a PhotoLink under that token. A
 * link with a ViewUrl gets an HTML body with a button. Otherwise the bytes are attached, with a
 * filename and MIME type chosen from their sniffed format. A fresh SmtpClient is built for each
 * send.
 */
using System.Net;
using System.Net.Mail;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery;

/// <summary>
/// Email delivery over SMTP (System.Net.Mail). Sends the gallery link when
/// online links are available, otherwise the photo, or the video, as an
/// attachment with a friendly line as the body.
/// </summary>
public sealed class EmailDeliveryProvider : IDeliveryProvider
{
    private readonly string _smtpHost;
    private readonly int _smtpPort;
    private readonly string _username;
    private readonly string _password;
    private readonly string _fromAddress;
    private readonly bool _useSsl;
    /// <summary>
    /// When null, every send goes out as an attachment.
    /// </summary>
    private readonly PhotoLinks? _links;
    private readonly MessagingSettings? _messaging;

    public EmailDeliveryProvider(string smtpHost, int smtpPort, string username, string password,
        string fromAddress, bool useSsl = true, PhotoLinks? links = null,
        MessagingSettings? messaging = null)
    {
        // Only the host and the from address are required; the credentials are stored untrimmed,
        // exactly as given.
        if (string.IsNullOrWhiteSpace(smtpHost) || string.IsNullOrWhiteSpace(fromAddress))
            throw new ArgumentException("EmailDeliveryProvider needs SmtpHost and FromAddress settings.");

        _smtpHost = smtpHost;
        _smtpPort = smtpPort;
        _username = username;
        _password = password;
        _fromAddress = fromAddress;
        _useSsl = useSsl;
        _links = links;
        _messaging = messaging;
    }

    public string Channel => "Email";

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
            throw new ArgumentException("Email delivery needs an email address.", nameof(recipient));
        recipient = Recipients.SingleEmail(recipient);

        // Never let a venue's dead wifi hold the operator hostage.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Both the caller's cancellation and this deadline now cancel the one linked token.
        timeout.CancelAfter(Recipients.SendTimeout);
        // Reassigned so the link fetch and the SMTP send both run under the deadline.
        ct = timeout.Token;

        // Online-hosted builds send the gallery address instead of the media
        // (an HTML View & download button).
        PhotoLink? link = _links?.HostsOnline == true
            ? await _links.ForAsync(imageData, ct)
            : null;

        using var message = new MailMessage(_fromAddress, recipient);
        MemoryStream? stream = null;
        // A link without a ViewUrl falls through to the attachment branch, just as a null link
        // does.
        if (link?.ViewUrl is { } viewUrl)
        {
            message.Subject = DeliveryText.EmailSubject(_messaging);
            message.Body = EmailPayloads.HtmlLinkBody(viewUrl, link.MediaUrl,
                DeliveryText.EmailMessage(_messaging));
            message.IsBodyHtml = true;
        }
        else
        {
            message.Subject = DeliveryText.EmailSubject(_messaging);
            message.Body = DeliveryText.EmailMessage(_messaging);
            // Runs only when bytes are about to be attached.
            Recipients.EnsureAttachable(imageData);
            stream = new MemoryStream(imageData);
            // For example, video bytes give video.mp4 with video/mp4, and unrecognised bytes give
            // photo.jpg with image/jpeg.
            var (filename, mime) = EmailPayloads.AttachmentFor(imageData);
            message.Attachments.Add(new Attachment(stream, filename, mime));
        }

        // Built per send and disposed when SendAsync ends, together with the message.
        using var client = new SmtpClient(_smtpHost, _smtpPort)
        {
            EnableSsl = _useSsl,
            Credentials = new NetworkCredential(_username, _password)
        };

        // The linked token cancels the send when the deadline passes.
        await client.SendMailAsync(message, ct);
    }
}
