using System;
using GalnoRel.Core;
using GalnoRel.Core.Models;

namespace GalnoRel.Delivery;

/// <summary>Builds the outgoing email/SMS bodies from the operator's templates (plain text + small formatting).</summary>
public static class DeliveryText
{
    /// <summary>The SMS/MMS body: the saved message (plain text) with {link} filled in, or a sensible fallback. The link is always appended if the template forgot it.</summary>
    public static string Sms(string? template, string url)
    {
        // A blank or whitespace-only template gets the default text; otherwise styling is stripped
        // to plain text and trimmed before the {link} check.
        var body = string.IsNullOrWhiteSpace(template)
            ? "Your photos are ready! View and download them here: {link}"
            : StyledText.Plain(template).Trim();
        // The check is ordinal and case-sensitive, so "{Link}" counts as missing and the URL is
        // appended after one space.
        if (!body.Contains("{link}", StringComparison.Ordinal))
        {
            return body + " " + url;
        }

        // Every {link} is filled, so a template that names it twice carries the URL twice.
        return body.Replace("{link}", url);
    }

    /// <summary>The email subject, from the saved branding.</summary>
    public static string EmailSubject(MessagingSettings? m) =>
        !string.IsNullOrWhiteSpace(m?.EmailSubject) ? StyledText.Plain(m!.EmailSubject).Trim() : "Your photos are ready";

    /// <summary>The email message the customer reads above the Download button, from the saved branding.</summary>
    public static string EmailMessage(MessagingSettings? m) =>
        !string.IsNullOrWhiteSpace(m?.EmailMessage)
            ? m!.EmailMessage.Trim()
            : "Thanks for stopping by! Tap below to view and download your photos.";
}
