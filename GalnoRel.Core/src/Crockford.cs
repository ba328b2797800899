namespace GalnoRel.Core;

/// <summary>
/// Crockford's base32 alphabet: digits and upper-case letters without I, L, O and U, so a code
/// read aloud or copied by hand cannot mix up 1 and I, or 0 and O.
/// </summary>
public static class Crockford
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The character for the low five bits of <paramref name="value"/>. 256 is a multiple of 32,
    /// so a uniformly random byte gives a uniformly random character.
    /// </summary>
    public static char CharacterFor(byte value) => Alphabet[value & 31];

    /// <summary>
    /// The code as the booth stores it: upper case, hyphens and white space dropped, O read as 0
    /// and I or L as 1. Null when nothing is left or any other character remains, U included.
    /// </summary>
    public static string? Clean(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        var cleaned = new System.Text.StringBuilder(input.Length);
        foreach (char raw in input)
        {
            if (raw == '-' || char.IsWhiteSpace(raw)) continue;
            char c = char.ToUpperInvariant(raw) switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                var other => other,
            };
            if (Alphabet.IndexOf(c) < 0) return null;
            cleaned.Append(c);
        }
        return cleaned.Length == 0 ? null : cleaned.ToString();
    }
}
