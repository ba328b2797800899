using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Models;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// One decoded command off the wire.
/// <br/>Record, so two arrivals of the same command compare equal.
/// </summary>
public sealed record RemoteCommand(
    string Id,
    string BoothId,
    string Command,
    DateTime SentUtc,
    string? Args = null,
    string? Signature = null,
    string? Device = null);

/// <summary>5 tries, then 30 minutes.</summary>
public sealed class SignedCommandGuard
{
    public const int Tries = 5;
    public static readonly TimeSpan LockFor = TimeSpan.FromMinutes(30);

    private DateTime _lockedUntilUtc = DateTime.MinValue;
    private int _failures;

    public bool LockedOut(DateTime nowUtc) => nowUtc < _lockedUntilUtc;

    public void Bad(DateTime nowUtc)
    {
        // The fifth failure starts the lockout and clears the count, so after 30 minutes there are
        // another five tries.
        if (++_failures < Tries) return;
        _failures = 0;
        _lockedUntilUtc = nowUtc + LockFor;
    }

    public void Good() => _failures = 0;
}

/// <summary>
/// Remote control of a booth, over ntfy. This class decides which commands are accepted (plain
/// ones and signed ones) and computes and checks signatures.
/// </summary>
public static class RemoteControl
{
    public const string ResetPaper = "reset-paper";
    public const string Pause = "pause";
    public const string Resume = "resume";
    public const string Restart = "restart";
    public const string Refresh = "refresh";
    public const string UpdateRestart = "update-restart";
    public const string SetPrices = "set-prices";
    public const string SwapOverlay = "swap-overlay";
    public const string SetDiscounts = "set-discounts";
    public const string BypassPayment = "bypass-payment";

    /// <summary>Plain commands. Anyone who knows the topic can send these.</summary>
    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "reset-paper", "pause", "resume", "restart", "refresh", "update-restart"
    };

    /// <summary>Signed commands. Each carries its arguments in "args" (a string), with the
    /// signature in "sig" (lowercase hex, 64 characters).</summary>
    public static readonly IReadOnlyList<string> SignedCommands = new[]
    {
        "set-prices", "swap-overlay", "set-discounts", "bypass-payment"
    };

    /// <summary>A posted command older than this is ignored.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(15);

    public const int MinSigningPinLength = 8;
    public const int MinPinLength = 4;
    public const string DefaultPin = "123456";

    /// <summary>How long the fleet page waits for a booth's status before marking it missing:
    /// longer than the slowest push cadence the monitor allows.</summary>
    public const int GoneMinutes = 15;

    /// <summary>A fresh random PIN of <see cref="MinSigningPinLength"/> digits, long enough to sign.</summary>
    public static string NewPin()
        => string.Concat(Enumerable.Range(0, MinSigningPinLength).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));

    /// <summary>A booth whose pin is shorter than this keeps its topic but will not sign or honor
    /// signed commands.</summary>
    public static bool CanSign(string? pin) => (pin ?? "").Trim().Length >= MinSigningPinLength;

    /// <summary>hex(HMAC-SHA256(HMAC-SHA256(pin, "galnorel-sign|" + monitor_key + "|" + boothId),
    /// "<Id>|<BoothId>|<Command>|<at, ms>|<Args>")). A missing Args is written as "".</summary>
    public static string Signature(string pin, string monitorKey, string boothId, RemoteCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // SpecifyKind reads SentUtc as UTC whatever its Kind, so an Unspecified or Local value is
        // not shifted by the machine's offset before being turned into the millisecond "at" that
        // both sides sign.
        long at = new DateTimeOffset(DateTime.SpecifyKind(command.SentUtc, DateTimeKind.Utc))
            .ToUnixTimeMilliseconds();
        string message = $"{command.Id}|{command.BoothId}|{command.Command}|{at.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{command.Args}";
        using var keyed = new HMACSHA256(Encoding.UTF8.GetBytes(pin.Trim()));
        // The "sign" label keeps the signing key apart from the topic material, which uses
        // "remote" with the same pin.
        byte[] key = keyed.ComputeHash(Encoding.UTF8.GetBytes("galnorel-sign|" + monitorKey + "|" + boothId));
        using var hasher = new HMACSHA256(key);
        byte[] mac = hasher.ComputeHash(Encoding.UTF8.GetBytes(message));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    public static bool Verify(string pin, string monitorKey, string boothId, RemoteCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Signatures of any other length are refused here, before FixedTimeEquals compares the
        // bytes.
        if (!CanSign(pin) || command.Signature is not { Length: 64 }) return false;
        string expect = Signature(pin, monitorKey, boothId, command);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expect), Encoding.ASCII.GetBytes(command.Signature.ToLowerInvariant()));
    }

    /// <summary>Whether the pin is long enough to derive a topic from.</summary>
    public static bool PinIsUsable(string? pin) => (pin ?? "").Trim().Length >= MinPinLength;

    /// <summary>Which server to poll for this booth, or null if remote control is not in play.
    /// Needs a USABLE pin among other things: an empty pin is not an opt-out.</summary>
    public static string? ServerFor(MonitorSettings monitor, string? monitorKey, bool licensed)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        if (!licensed || !PinIsUsable(monitor.RemoteControlPin) || string.IsNullOrEmpty(monitorKey))
            return null;
        // The trailing '/' is trimmed so that topic paths can be appended without giving a double
        // slash.
        return string.IsNullOrWhiteSpace(monitor.RemoteServer)
            ? "https://ntfy.sh"
            : monitor.RemoteServer.Trim().TrimEnd('/');
    }

    /// <summary>The ntfy topic: "vb-" + base32 of the first 16 bytes of
    /// HMAC-SHA256(pin, "galnorel-remote|" + monitor_key + "|" + boothId). 128 bits, lowercase
    /// base32 a-z2-7, no padding.</summary>
    public static string Topic(string pin, string monitorKey, string boothId)
    {
        if (!PinIsUsable(pin))
            throw new ArgumentException($"The control PIN needs at least {MinPinLength} characters.", nameof(pin));
        using var keyed = new HMACSHA256(Encoding.UTF8.GetBytes(pin.Trim()));
        byte[] prefix = keyed.ComputeHash(Encoding.UTF8.GetBytes(
            "galnorel-remote|" + monitorKey + "|" + boothId));
        // 16 bytes are 128 bits, giving 26 base32 characters (25 full ones plus 3 padded bits), so
        // the topic is 29 characters long.
        return "vb-" + Base32(prefix.AsSpan(0, 16));
    }

    /// <summary>Decodes and vets one posted command. Null if it is not ours.</summary>
    public static RemoteCommand? Parse(string? body, string boothId, DateTime nowUtc)
    {
        // Bodies over 4000 characters are rejected before any JSON parsing is done.
        if (string.IsNullOrWhiteSpace(body) || body.Length > 4000) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            string? id = Str(root, "id"), booth = Str(root, "booth"), cmd = Str(root, "cmd");
            // The signed message joins fields with '|', so an id holding '|' could shift fields
            // and make two different commands hash the same text.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 64 || id.Contains('|')
                || !string.Equals(booth, boothId, StringComparison.Ordinal)
                || cmd is null || (!Commands.Contains(cmd) && !SignedCommands.Contains(cmd)))
                return null;
            if (!root.TryGetProperty("at", out var atEl) || !atEl.TryGetInt64(out long at)) return null;
            // An "at" outside the DateTimeOffset range throws ArgumentOutOfRangeException, which
            // the catch below turns into null.
            var sentUtc = DateTimeOffset.FromUnixTimeMilliseconds(at).UtcDateTime;
            // Duration() makes this two-sided: a command stamped more than 15 minutes in the
            // future is dropped as well as one 15 minutes old.
            if ((nowUtc - sentUtc).Duration() > MaxAge) return null;

            if (SignedCommands.Contains(cmd))
            {
                string? args = Str(root, "args");
                string? sig = Str(root, "sig");
                // "args" must be a JSON string, and it may be empty.
                if (args is null || args.Length > 3500 || sig is null || sig.Length != 64) return null;
                return new RemoteCommand(id, boothId, cmd, sentUtc, args, sig);
            }
            return new RemoteCommand(id, boothId, cmd, sentUtc);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentOutOfRangeException or InvalidOperationException) { return null; }
    }

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    internal static string Base32(ReadOnlySpan<byte> bytes)
    {
        const string alphabet = "abcdefghijklmnopqrstuvwxyz234567";
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in bytes)
        {
            // High bits shifted out of the int are never read, because at most 12 unread bits
            // remain between bytes.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        // Leftover bits are padded with zeros on the right to make a final character.
        if (bits > 0) sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
