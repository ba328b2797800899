using System.Net.Mail;

namespace GalnoRel.Delivery;

/// <summary>The input rules, so that a mistake is refused here rather than quietly lost by a
/// service afterwards.</summary>
internal static class Recipients
{
    /// <summary>
    /// 18 MB is 18,874,368 bytes.
    /// </summary>
    public const int MaxAttachmentBytes = 18 * 1024 * 1024;

    public static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(90);

    /// <summary>One address, nothing more. SmtpClient.Send will not fail for a comma inside a To
    /// string - it quietly splits it - so a single-recipient provider must reject it outright.</summary>
    public static string SingleEmail(string recipient)
    {
        string r = (recipient ?? "").Trim();
        // Separators are refused before parsing, because SmtpClient would split them into extra
        // recipients.
        if (r.IndexOfAny([',', ';', '\r', '\n']) >= 0)
            throw new ArgumentException("Please enter one email address.", nameof(recipient));
        try
        {
            var m = new MailAddress(r);
            // MailAddress takes a display name ("<evil@x.com>" parses as that same address), so
            // only the bare form the provider then sends may get through.
            if (!string.Equals(m.Address, r, StringComparison.OrdinalIgnoreCase))
                throw new FormatException();
            return m.Address;
        }
        catch (FormatException)
        {
            throw new ArgumentException("That email address doesn't look right - please check it.", nameof(recipient));
        }
    }

    /// <summary>Email carries a link to the hosted photo; sending the photo itself is only sane
    /// for small files. Anything that would be refused deep inside SmtpClient is refused here.</summary>
    public static void EnsureAttachable(byte[] data)
    {
        if (data.Length > MaxAttachmentBytes)
            throw new InvalidOperationException(
                $"The file is {data.Length / (1024 * 1024)} MB, too large to email as an attachment. " +
                "Host photos online (Cloud or Cloudinary) so emails carry a link, or use a shorter clip length.");
    }

    /// <summary>Binary uploads scale with the file rather than being one-size-fits-all.</summary>
    public static TimeSpan UploadTimeout(long bytes) =>
        TimeSpan.FromSeconds(90 + bytes / (32 * 1024)); // +1 s per 32 KB
}
