using System;
using System.Security.Cryptography;
using System.Text;

namespace GalnoRel.Core;

/// <summary>
/// One run of the booth: its id, its short session code, the profile it runs under, and when
/// it started (UTC).
/// </summary>
public sealed record BoothSession(Guid Id, string Code, string ProfileId, DateTime StartedUtc);

/// <summary>
/// Generates and normalizes booth session codes.
///
/// Short on purpose:
/// easy to read aloud, easy to type, and still unique enough for event booth sessions.
///
/// Alphabet:
/// uses Crockford Base32-style characters.
///
/// Normalization:
/// cleaned by <see cref="Crockford"/>, then checked for length.
/// </summary>
public static class SessionCode
{
    public const int DefaultLength = 8;
    public static string Generate(int length = DefaultLength)
    {
        // Zero or negative lengths are rejected before any bytes are drawn.
        if (length <= 0)
            throw new ArgumentOutOfRangeException(nameof(length), "A session code needs at least one character.");

        Span<char> chars = new char[length];
        // One fresh random byte per character, drawn from the cryptographic generator.
        Span<byte> bytes = RandomNumberGenerator.GetBytes(length);

        for (int i = 0; i < length; i++)
            chars[i] = Crockford.CharacterFor(bytes[i]);

        return new string(chars);
    }

    public static string? Normalize(string? input, int length = DefaultLength)
    {
        var normalized = Crockford.Clean(input);
        // A null from Clean and a cleaned code of the wrong length both give null. Length is
        // checked after cleaning, not on the raw input.
        return normalized?.Length == length ? normalized : null;
    }
}
