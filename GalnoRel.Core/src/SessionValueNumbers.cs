using System.Globalization;

namespace GalnoRel.Core;

/// <summary>
/// The one reading of the numbers a guest types.
/// </summary>
public static class SessionValueNumbers
{
    public static bool TryParse(string? text, out decimal number)
    {
        number = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        // One leading dollar sign is dropped, with any space after it, so " $ 12.50 " reads 12.50.
        if (s.StartsWith('$')) s = s[1..].TrimStart();
        // One culture, the invariant one. A comma or a space inside the number stops the
        // read rather than being quietly cleaned up.
        if (s.Contains(',', StringComparison.Ordinal)) return false;
        // No thousands separators, exponents or inner spaces are accepted: "1 000" fails.
        return decimal.TryParse(s, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out number);
    }

    /// <summary>A whole number: "2" reads, "2.5" does not.</summary>
    public static bool TryParseWhole(string? text, out int number)
    {
        number = 0;
        // "2.0" reads as 2 because the comparison ignores trailing zeros. The range check keeps
        // the cast from overflowing.
        if (!TryParse(text, out var amount) || amount != decimal.Truncate(amount)
            || amount < int.MinValue || amount > int.MaxValue) return false;
        number = (int)amount;
        return true;
    }

    /// <summary>
    /// Always two decimals in the invariant culture: 12.5 gives "12.50".
    /// </summary>
    public static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
}
