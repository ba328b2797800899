using System.Net;
using System.Net.Mail;
using GalnoRel.Core.Support;
using SupportModel = GalnoRel.Core.Support.SupportReport;

namespace GalnoRel.Delivery;

/// <summary>The result of a support send, for the settings screen to show.</summary>
public readonly record struct SupportSendResult(bool Sent, string? Problem)
{
    public static SupportSendResult Failed(string problem) => new(false, problem);
    /// <summary>
    /// Problem is "" rather than null on success, so callers should test Sent.
    /// </summary>
    public static SupportSendResult Ok { get; } = new(true, "");
}

/// <summary>
/// Sends a support question to a mailbox over SMTP with a network credential.
/// </summary>
/// <remarks>
/// This guards itself: a hard timeout on the client, and a linked token that cancels after the
/// same time. A caller that passes its own token gets the sooner of the two.
/// </remarks>
public static class SupportMailer
{
    public const int TimeoutMilliseconds = 30_000;

    public static async Task<SupportSendResult> SendAsync(
        SupportModel report, SupportSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(settings);
        // A missing mailbox is returned as a result rather than thrown, so the settings screen can
        // show it.
        if (!settings.HasMailbox)
            return SupportSendResult.Failed(
                "This copy of GalnoRel has not been given a support mailbox to send to, " +
                "so the report cannot be sent from here.");

        try
        {
            using var message = new MailMessage(settings.FromAddress, settings.ToAddress)
            {
                Subject = report.Subject,
                Body = report.ToPlainText(),
                IsBodyHtml = false,
            };
            if (!string.IsNullOrWhiteSpace(report.ReplyTo))
            {
                try
                {
                    // The address is trimmed before parsing; if parsing fails, the report is still
                    // sent.
                    message.ReplyToList.Add(new MailAddress(report.ReplyTo.Trim()));
                }
                catch (FormatException)
                {
                    // A bad reply address should not lose the report; it is still readable
                    // with no reply option.
                }
            }
            using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
            {
                EnableSsl = settings.UseSsl,
                Credentials = new NetworkCredential(settings.Username, settings.Password),
                Timeout = TimeoutMilliseconds,
            };
            // The linked token cancels on the caller's token or after 30 s, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeoutMilliseconds);
            await client.SendMailAsync(message, timeout.Token).ConfigureAwait(false);
            return SupportSendResult.Ok;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return SupportSendResult.Failed("The mail server did not answer in time.");
        }
        catch (OperationCanceledException)
        {
            return SupportSendResult.Failed("Sending was canceled before it finished.");
        }
        catch (SmtpFailedRecipientException e)
        {
            return SupportSendResult.Failed("The mail server would not accept the address: " + e.Message);
        }
        catch (SmtpException e)
        {
            return SupportSendResult.Failed("The mail server refused the message: " + e.Message);
        }
        catch (Exception e)
        {
            return SupportSendResult.Failed("The report could not be sent: " + e.Message);
        }
    }
}
