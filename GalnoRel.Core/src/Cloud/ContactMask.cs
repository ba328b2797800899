/*
 * Masks a recipient for display: emails keep their first character and domain, values with four or
 * more digits show only their last four, and anything else keeps its last two characters.
 */
namespace GalnoRel.Core.Cloud;

/// <summary>
/// It is not a secret mask, it is just to not show people customer emails and phone numbers.
/// </summary>
public static class ContactMask
{
    public static string Apply(string? recipient)
    {
        if (string.IsNullOrWhiteSpace(recipient))
        {
            return "";
        }

        var value = recipient.Trim();
        if (value.Contains('@'))
        {
            return MaskEmail(value);
        }

        // Digits are gathered from anywhere in the value, so "+1 (555) 123-4567" shows as
        // "•••-•••-4567".
        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length >= 4)
        {
            return "•••-•••-" + digits[^4..];
        }

        return value.Length <= 2 ? new string('•', value.Length) : new string('•', value.Length - 2) + value[^2..];
    }

    private static string MaskEmail(string email)
    {
        var at = email.IndexOf('@');
        if (at <= 0)
        {
            return "•••";
        }

        var local = email[..at];
        var domain = email[at..];
        var head = local.Length <= 1 ? local : local[..1];
        return head + new string('*', Math.Max(3, local.Length - 1)) + domain;
    }
}
