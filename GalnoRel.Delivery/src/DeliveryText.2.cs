namespace GalnoRel.Delivery;

using GalnoRel.Core.Models;

/// <summary>
/// Renders a <see cref="MessagingSettings"/> message template.
/// <c>{link}</c> stands for the share URL. A template with no
/// <c>{link}</c> still gets the URL on the end, so it can never lose it;
/// an empty or missing one falls back to the long-standing wording.
/// </summary>
public static class DeliveryText
{
    /// <summary>
    /// An empty or whitespace template falls back to the default wording; a non-empty one is
    /// trimmed before the placeholder check.
    /// </summary>
    public static string Sms(string template, string url)
    {
        string text = string.IsNullOrWhiteSpace(template)
            ? "Your photos are ready! View and download them here: {link}"
            : template.Trim();
        // Ordinal match on the exact token; every occurrence is replaced, and a template without
        // it gets the URL appended after a space.
        return text.Contains("{link}", StringComparison.Ordinal)
            ? text.Replace("{link}", url)
            : text + " " + url;
    }

    /// <summary>
    /// A null settings object or a blank subject both fall back to the gallery subject, also on the
    /// attachment path.
    /// </summary>
    public static string EmailSubject(MessagingSettings m) =>
        !string.IsNullOrWhiteSpace(m?.EmailSubject) ? m!.EmailSubject!.Trim() : EmailPayloads.LinkSubject;

    public static string EmailMessage(MessagingSettings m) =>
        !string.IsNullOrWhiteSpace(m?.EmailMessage)
            ? m!.EmailMessage!.Trim()
            : "Thanks for stopping by! Tap below to view and download your photos.";
}
