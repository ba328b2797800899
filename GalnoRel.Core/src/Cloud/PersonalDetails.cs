using System.Text.RegularExpressions;

namespace GalnoRel.Core.Cloud;

/// <summary>Strips the phone numbers and contact addresses guests type into free text fields before
/// that text is passed on.</summary>
public static partial class PersonalDetails
{
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    [GeneratedRegex(@"(?<![\w])\+?\d[\d\s().\-]{5,}\d(?![\w])")]
    private static partial Regex Phone();

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}")]
    private static partial Regex IsoDate();

    /// <summary>Replaces anything that reads as a phone number (seven or more digits, with the spaces,
    /// brackets, dots and dashes a person writes one in) or a contact address with <c>[phone]</c> /
    /// <c>[email]</c>. Dates written as year-month-day are left alone. Returns the input unchanged
    /// when it holds neither; null in, null out.</summary>
    public static string? Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Addresses go first so the digits inside one are not taken for a phone number and are not
        // cut up by the phone pattern.
        var deEmail = Email().Replace(text, "[email]");
        // The pattern alone matches as few as two digits, so runs with fewer than seven digits are
        // put back as written. A year-month-day date has eight digits and would otherwise read as
        // a phone number.
        return Phone().Replace(deEmail, m => m.Value.Count(char.IsAsciiDigit) >= 7 && !IsoDate().IsMatch(m.Value) ? "[phone]" : m.Value);
    }
}
