using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery;

/// <summary>
/// Emails the photo to the customer over SMTP - a link to the hosted photo when one is available, otherwise a
/// plain-text message with the captured photo attached. The smtpHost/user/password/from come from the app's
/// messaging settings; the recipient is the address the customer entered at the keypad. Use an app password for
/// Gmail/Outlook.
/// </summary>
public sealed class EmailDeliveryProvider : IDeliveryProvider
{
    private readonly string _smtpHost;
    private readonly int _smtpPort;
    private readonly string _username;
    private readonly string _password;
    private readonly string _fromAddress;
    private readonly bool _useSsl;
    private readonly PhotoLinks? _links;
    private readonly MessagingSettings? _messaging;

    public string Channel => "Email";

    public EmailDeliveryProvider(string smtpHost, int smtpPort, string username, string password,
                                string fromAddress, bool useSsl = true, PhotoLinks? links = null, MessagingSettings? messaging = null)
    {
        // Host and from address are required; username and password may be blank.
        if (string.IsNullOrWhiteSpace(smtpHost) || string.IsNullOrWhiteSpace(fromAddress))
        {
            throw new ArgumentException("EmailDeliveryProvider needs SmtpHost and FromAddress settings.");
        }
        // Values are stored as given, without the trimming the HTTP providers apply.
        _smtpHost = smtpHost; _smtpPort = smtpPort; _username = username;
        _password = password; _fromAddress = fromAddress; _useSsl = useSsl; _links = links; _messaging = messaging;
    }

    public async Task SendAsync(string recipient, byte[] imageData, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipient))
        {
            throw new ArgumentException("Email delivery needs an email address.", nameof(recipient));
        }
        recipient = Recipients.SingleEmail(recipient);

        // Bound the whole send (upload + connect + write) so a dead link can't block the worker forever. We add the
        // timeout on top of the caller's token (kept as the outer token), so a user cancel still wins.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token also cancels when the caller's token does; either way the pending await
        // throws OperationCanceledException.
        timeout.CancelAfter(Recipients.SendTimeout);
        // Reassigning ct makes every later await, including the photo upload, observe the timeout.
        ct = timeout.Token;

        // Preferred: host the photo online and send a cheerful "View and download" link instead of an attachment,
        // which is much smaller, so it connects and delivers reliably (even large GIFs/videos). Without a hosted
        // page, fall back to attaching the photo.
        PhotoLink? link = _links is { HostsOnline: true } ? await _links.ForAsync(imageData, ct) : null;

        using var message = new MailMessage(_fromAddress, recipient);
        // Unlike the HTTP providers, a link with no ViewUrl falls back to the attachment instead
        // of using MediaUrl.
        string? linkUrl = link?.ViewUrl;
        if (linkUrl is not null)
        {
            message.Subject = DeliveryText.EmailSubject(_messaging);
            // This route sends only an HTML body, with no plain-text alternative.
            message.Body = EmailPayloads.HtmlLinkBody(linkUrl, link!.MediaUrl, DeliveryText.EmailMessage(_messaging));
            message.IsBodyHtml = true;
        }
        else
        {
            message.Subject = DeliveryText.EmailSubject(_messaging);
            message.Body = StyledText.Plain(DeliveryText.EmailMessage(_messaging));
            // Checked before any stream is built, so an unattachable image throws before an SMTP
            // connection is opened.
            Recipients.EnsureAttachable(imageData);
            var ms = new MemoryStream(imageData);
            var (fileName, mime) = EmailPayloads.AttachmentFor(imageData);
            // The attachment owns the stream, and disposing the message disposes it.
            message.Attachments.Add(new Attachment(ms, fileName, mime));
        }

        // A new client is made for each send and disposed afterwards, so no SMTP connection is
        // reused between customers.
        using var client = new SmtpClient(_smtpHost, _smtpPort)
        {
            EnableSsl = _useSsl,
            Credentials = new NetworkCredential(_username, _password)
        };
        // Honour cancellation on the actual send so a cancelled/timed-out delivery doesn't hang the worker.
        await client.SendMailAsync(message, ct);
    }
}
