using System.Security.Cryptography;
using System.Text;

namespace GalnoRel.Core.Licensing;

// The fingerprint is built from three components, each hashed on its own: the
// motherboard UUID, the Windows MachineGuid, and the serial of the system volume.
//
// The motherboard is a hard gate, and at least one of the other two must agree as
// well. A full Windows reinstall changes MachineGuid and the volume serial, and then
// the machine no longer matches; the remedy is on the license server.

// Pure: no hardware is read here.
public static class MachineFingerprint
{
    private const char Separator = '.';
    /// <summary>
    /// Eight characters like a hash, but dashes are never hex, so it never equals a real component.
    /// </summary>
    private const string Missing = "--------";

    // One short hash per component, joined in a stable order: motherboard,
    // machine GUID, volume serial. Positional, so components line up by position
    // rather than by name.
    public static string Compute(MachineIdentity identity) =>
        string.Join(Separator,
            HashComponent(identity.MotherboardUuid),
            HashComponent(identity.MachineGuid),
            HashComponent(identity.VolumeSerial));

    // How many of the components a machine pair agrees on, for a mismatch screen to
    // show as "two of three parts match". Does NOT decide acceptance - Matches does.
    public static int MatchScore(string? a, string? b)
    {
        // A blank side scores zero; the score counts only positions both sides carry.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;

        var left = a.Split(Separator);
        var right = b.Split(Separator);

        int score = 0;
        for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            if (IsMissing(left[i]) || IsMissing(right[i])) continue;
            if (string.Equals(left[i], right[i], StringComparison.OrdinalIgnoreCase)) score++;
        }
        return score;
    }

    public static bool Matches(string? licensed, string? current)
    {
        // No fingerprint on the key at all: accepted, because there is nothing that
        // could have been transferred. Nothing readable here is refused.
        if (string.IsNullOrWhiteSpace(licensed)) return true;
        // A licensed fingerprint with no current one to compare against is refused.
        if (string.IsNullOrWhiteSpace(current)) return false;

        var expected = licensed.Split(Separator);
        var actual = current.Split(Separator);

        // Fewer than three components on either side cannot be compared and is refused.
        if (expected.Length < 3 || actual.Length < 3) return false;

        // The motherboard is a hard gate: a different board is a different PC, and a
        // board that cannot be read on either side is refused as well.
        if (IsMissing(expected[0]) || IsMissing(actual[0])) return false;
        if (!string.Equals(expected[0], actual[0], StringComparison.OrdinalIgnoreCase)) return false;

        int corroborated = 0;
        // Only positions 1 and 2 corroborate; anything past the third component is ignored.
        for (int i = 1; i < 3; i++)
        {
            // A missing part counts as neither agreement nor disagreement. Example:
            // "aaaaaaaa.bbbbbbbb.--------" against "aaaaaaaa.cccccccc.dddddddd" passes the board
            // but corroborates nothing, so it is refused.
            if (IsMissing(expected[i]) || IsMissing(actual[i])) continue;
            if (string.Equals(expected[i], actual[i], StringComparison.OrdinalIgnoreCase))
                corroborated++;
        }

        // Motherboard gate, then corroboration by either of the other two: one shared
        // value alone is not enough, since MachineGuid is shared by every clone of one
        // image.
        return corroborated >= 1;
    }

    private static bool IsMissing(string? component) =>
        string.IsNullOrEmpty(component) || component == Missing;

    private static string HashComponent(string? value)
    {
        // Blank or whitespace input becomes the Missing marker, which both Matches and MatchScore
        // skip.
        if (string.IsNullOrWhiteSpace(value)) return Missing;

        // Versioned, and uppercased before hashing, so the same value keeps the same
        // fingerprint across letter case. The version is what lets the derivation
        // change without stranding licenses already in the field. Truncated to four
        // bytes and hex.
        var bytes = SHA256.HashData(
            Encoding.UTF8.GetBytes("GalnoRel/1:" + value.Trim().ToUpperInvariant()));
        // Four bytes give eight lowercase hex characters per component, which can never contain
        // the separator.
        return Convert.ToHexString(bytes, 0, 4).ToLowerInvariant();
    }
}
