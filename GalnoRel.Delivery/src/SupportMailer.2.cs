using System.Net;
using System.Net.Mail;
using GalnoRel.Core.Support;

namespace GalnoRel.Delivery;

/// <summary>The outcome of sending a report.</summary>
/// <remarks>
/// <para>
/// Deliberately not an exception. A report merely failing to send is an expected outcome - the booth has
/// no internet, the mailbox will not take the message, the relay is down - and the person filing it still
/// needs to see the report in full, copy it out, and say where to put it. Throwing would both lose that
/// and hide the diagnostics inside an error they never see.
/// </para>
/// <para>
/// <see cref="SupportSendResult"/> is shared by the email and service routes, so it names the outcome of
/// sending rather than which route carried it.
/// </para>
/// </remarks>
public readonly record struct SupportSendResult(bool Sent, string Problem)
{
    public static SupportSendResult Failed(string problem) => new(false, problem);

    /// <summary>Sent with nothing to add, which is the only thing a successful send means.</summary>
    public static SupportSendResult Ok { get; } = new(true, "");
}

/// <summary>
/// Sends a support report as one plain email over SMTP to the product's support mailbox.
/// </summary>
/// <remarks>
/// <para>
/// Done in the booth rather than left to a mail app, because a locked-down kiosk often has no mail
/// account to open one with. The report would then exist only as text on screen.
/// </para>
/// <para>
/// The sender, recipient and SMTP server all come from <see cref="SupportSettings"/>.
/// </para>
/// <para>
/// It gives up after <see cref="TimeoutMilliseconds"/>, so a dead connection cannot hold the screen for
/// long.
/// </para>
/// </remarks>
public static class SupportMailer
{
    public const int TimeoutMilliseconds = 30_000;

    /// <summary>
    /// Never throws for a failure to deliver. It returns one - see <see cref="SupportSendResult"/> - and
    /// the caller shows that rather than catching.
    /// </summary>
    public static async Task<SupportSendResult> SendAsync(SupportReport report, SupportSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(settings);

        // Checked before any connection is attempted, so a booth with no mailbox answers at once
        // instead of after a timeout.
        if (!settings.HasMailbox)
        {
            return SupportSendResult.Failed(
                $"This copy of {Brand.Name} has not been given a support mailbox to send to, so the report cannot be sent from here.");
        }

        try
        {
            using var message = new MailMessage(settings.FromAddress, settings.ToAddress)
            {
                Subject = report.Subject,
                Body = report.ToPlainText(),
                IsBodyHtml = false,
            };

            // Reply To is who the report is ABOUT, not who sent it - support replies to the venue, not to
            // a booth's shared address. Ignored if it is not well-formed rather than failing the send.
            if (!string.IsNullOrWhiteSpace(report.ReplyTo))
            {
                // Trimmed first so surrounding spaces do not cause a parse failure; when it does
                // not parse the mail goes out with no Reply-To.
                try { message.ReplyToList.Add(new MailAddress(report.ReplyTo.Trim())); }
                catch (FormatException) { /* an address that will not parse is still worth sending */ }
            }

            using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
            {
                // EnableSsl means STARTTLS; SmtpClient does not support implicit TLS on port 465.
                EnableSsl = settings.UseSsl,
                Credentials = new NetworkCredential(settings.Username, settings.Password),
                // Without this a placeholder host or a dead route leaves the call for the platform's own
                // default, which is long enough to look like the booth has frozen.
                Timeout = TimeoutMilliseconds,
            };

            // Linked to the caller's token so that either the caller or the 30-second limit can
            // stop the send.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeoutMilliseconds);
            // ConfigureAwait(false) keeps the continuation off the UI context; the result is only
            // returned, not shown from here.
            await client.SendMailAsync(message, timeout.Token).ConfigureAwait(false);
            return SupportSendResult.Ok;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller did not cancel, so this is the timeout above - not them stopping it.
            return SupportSendResult.Failed("The mail server did not answer in time.");
        }
        catch (OperationCanceledException)
        {
            return SupportSendResult.Failed("Sending was canceled before it finished.");
        }
        catch (SmtpFailedRecipientException exception)
        {
            // Distinct from a refused login or an unreachable host - the server was found and answered,
            // and the address is wrong.
            return SupportSendResult.Failed($"The mail server would not accept the address: {exception.Message}");
        }
        catch (SmtpException exception)
        {
            return SupportSendResult.Failed($"The mail server refused the message: {exception.Message}");
        }
        catch (Exception exception)
        {
            // Everything else, including a malformed From or To in settings, still comes back as a
            // result rather than an exception.
            return SupportSendResult.Failed($"The report could not be sent: {exception.Message}");
        }
    }
}
