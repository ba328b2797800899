using System.Net.Mail;

namespace GalnoRel.Delivery;

/// <summary>
/// The outbox is JSON, so nothing else keeps someone from hand-editing it into
/// something that mailers parse as extra recipients or oversized payloads.
/// </summary>
internal static class Recipients
{
    /// <summary>
    /// The largest file sent as an email attachment; anything bigger has to go
    /// out as a link instead.
    /// </summary>
    public const int MaxAttachmentBytes = 18 * 1024 * 1024;

    public static string SingleEmail(string recipient)
    {
        string value = (recipient ?? "").Trim();
        // Separators and line breaks are refused up front so one field can never carry a second
        // recipient or an extra header.
        if (value.IndexOfAny(['\r', '\n', ',', ';']) >= 0)
            throw new ArgumentException("Please enter one email address.", nameof(recipient));
        try
        {
            // MailAddress also accepts display-name forms ("Name <a@b.c>"); only a
            // bare address that comes back unchanged is accepted.
            var address = new MailAddress(value);
            // Rejects any input that MailAddress would reshape, such as a display-name form, so
            // the stored value is exactly the address.
            if (!string.Equals(address.Address, value, StringComparison.OrdinalIgnoreCase))
                throw new FormatException();
            return address.Address;
        }
        catch (FormatException)
        {
            throw new ArgumentException("That email address doesn't look right - please check it.",
                nameof(recipient));
        }
    }

    public static void EnsureAttachable(byte[] data)
    {
        if (data.Length > MaxAttachmentBytes)
            throw new InvalidOperationException(
                $"The file is {data.Length / (1024 * 1024)} MB, too large to email as an attachment. " +
                "Host photos online (Cloud or Cloudinary) so emails carry a link, or use a shorter clip length.");
    }

    // A connection that never completes must not wedge the outbox drainer: it
    // sends one message at a time, so a stuck hello would silently stop all
    // mail delivery. Uploads scale with size (a video clip served from a slow
    // link can take a couple of minutes); SMTP gets a fixed, generous bound.
    public static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// 90 seconds plus one second per 32 KB: an 18 MB file gets 90 + 576 = 666 seconds.
    /// </summary>
    public static TimeSpan UploadTimeout(long bytes) =>
        TimeSpan.FromSeconds(90 + bytes / 32_768);
}
