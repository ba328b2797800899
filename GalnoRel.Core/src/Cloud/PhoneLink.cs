using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GalnoRel.Core.Models;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// The phone link's shared rules: which pushes a phone hears unless it chose, which of them
/// move money, which permission each command needs, and the url-safe base64 its keys travel in.
///
/// It is also the booth's half of the protocol a phone speaks to it, over a topic on the command
/// server:
/// <list type="bullet">
/// <item>Pairing. The owner saves a pairing id and a PIN; <see cref="DeriveKey"/> turns the PIN
/// into the key both sides know, and <see cref="PairTopic"/> the topic they meet on. The phone
/// says hello with a nonce, the booth shows a number (or the secret in its QR code stands for
/// it), and the phone joins with its public key and a proof that it knows the key, the nonce and
/// the number (<see cref="CheckJoin"/>). The booth answers with the welcome, sealed under the same
/// three (<see cref="SealWelcome"/>).</item>
/// <item>Commands. A phone seals each command under the command key from its welcome
/// (<see cref="OpenCommand"/>) and signs it with its own P-256 key (<see cref="Verify"/>).</item>
/// </list>
/// </summary>
public static class PhoneLink
{
    /// <summary>What a phone is pushed when it has not chosen: every group the booth pushes.</summary>
    public static readonly IReadOnlyList<string> DefaultAlerts =
        ["problems", "sales", "declines", "codes", "sessions", "changes", "summary"];

    /// <summary>The groups that tell of money, which a phone hears only if it may see the sales.</summary>
    public static readonly IReadOnlyList<string> MoneyGroups = ["sales", "declines", "codes", "summary"];

    /// <summary>
    /// The <see cref="PhonePerms"/> a command needs, or null for one no permission covers.
    /// </summary>
    public static string? PermFor(string command) => command switch
    {
        RemoteControl.ResetPaper => PhonePerms.Paper,
        RemoteControl.Pause or RemoteControl.Resume or RemoteControl.Restart
            or RemoteControl.Refresh or RemoteControl.UpdateRestart => PhonePerms.Run,
        RemoteProfiles.Switch or RemoteProfiles.Upload => PhonePerms.Run,
        RemoteControl.SetPrices or RemoteControl.SetDiscounts or RemoteControl.BypassPayment => PhonePerms.Money,
        RemoteControl.SwapOverlay => PhonePerms.Strips,
        GuestList.DeleteCommand => PhonePerms.Guests,
        _ => null,
    };

    /// <summary>Bytes from url-safe base64, padded or not.</summary>
    /// <exception cref="FormatException">The text is not url-safe base64.</exception>
    public static byte[] FromBase64Url(string text) => Base64Url.DecodeFromChars(text.Trim().TrimEnd('='));

    /// <summary>Bytes as url-safe base64 without padding.</summary>
    public static string ToBase64Url(byte[] bytes) => Base64Url.EncodeToString(bytes);

    // Pairing.

    /// <summary>How long one press of Pair a phone waits for a phone.</summary>
    public static readonly TimeSpan SyncFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Changing this changes every key derived from a PIN, so every phone would have to be told
    /// the new count too.
    /// </summary>
    private const int Iterations = 200_000;

    /// <summary>4 to 32 letters, digits or dashes: what a person can type on a phone.</summary>
    public static bool PairIdIsUsable(string? pairId)
        => pairId is { Length: >= 4 and <= 32 } && pairId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>At least four characters, spaces around it aside.</summary>
    public static bool PasswordIsUsable(string? password) => (password ?? "").Trim().Length >= 4;

    /// <summary>The key both sides derive from the PIN: PBKDF2-SHA256 of the trimmed PIN, salted with
    /// the lower-case pairing id, 32 bytes. Slow on purpose.</summary>
    public static byte[] DeriveKey(string password, string pairId)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password.Trim()),
            Encoding.UTF8.GetBytes("galnorel-pair|" + pairId), Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>Where a phone and the booth meet to pair: "vp-" and the lower-case base32 of the first
    /// 16 bytes of HMAC-SHA256(key, "galnorel-pair-topic|" + pair id). Nobody without the PIN can
    /// find it.</summary>
    public static string PairTopic(byte[] key, string pairId)
        => "vp-" + RemoteControl.Base32(Mac(key, "galnorel-pair-topic|" + pairId).AsSpan(0, 16));

    /// <summary>What the QR code on the booth holds: the pairing id, the secret that stands for the
    /// number, and the command server. The PIN is never in it.</summary>
    public static string PairLink(string pairId, string secret, string server)
        => "galnorel://pair?id=" + Uri.EscapeDataString(pairId) + "&secret=" + Uri.EscapeDataString(secret)
           + "&server=" + Uri.EscapeDataString(server);

    /// <summary>The six-digit number read from the booth's screen to the phone.</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    /// <summary>A new secret for one QR code: 128 bits in lower-case base32.</summary>
    public static string NewQrSecret() => RemoteControl.Base32(RandomNumberGenerator.GetBytes(16));

    /// <summary>A new id for a paired phone.</summary>
    public static string NewPhoneId() => "p-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();

    /// <summary>The id a phone granted by its key is given, the same every time for the same key.</summary>
    public static string PhoneIdFor(string publicKey)
        => "p-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("galnorel-phone|" + publicKey)).AsSpan(0, 5)).ToLowerInvariant();

    /// <summary>A new topic for commands: "vc-" and 128 random bits in lower-case base32.</summary>
    public static string NewTopic() => "vc-" + RemoteControl.Base32(RandomNumberGenerator.GetBytes(16));

    /// <summary>A new key commands are sealed under: 32 random bytes in standard base64, as
    /// <see cref="PhoneLinkSettings.CommandKeyBytes"/> reads it.</summary>
    public static string NewCommandKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>Camel-case names, nulls left out, names read in any case.</summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>One message off the pairing topic, or null when it is not one.</summary>
    public static PairMessage? ParsePair(string? body)
    {
        try { return JsonSerializer.Deserialize<PairMessage>(body ?? "", Wire) is { Type: not null } message ? message : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>A pairing message as the phone reads it.</summary>
    public static string PairJson(PairMessage message) => JsonSerializer.Serialize(message, Wire);

    /// <summary>
    /// Whether a join proves the phone knows the key, this hello's nonce and the number:
    /// its proof must be the url-safe base64 of HMAC-SHA256(key, "galnorel-join|" + pair id + "|" +
    /// nonce + "|" + number + "|" + the phone's public key). The phone's key is inside it, so nobody
    /// can swap their own key into somebody else's join.
    /// </summary>
    public static bool CheckJoin(byte[] key, string pairId, string nonce, string code, string phoneKey, string? proof)
    {
        if (string.IsNullOrEmpty(proof)) return false;
        byte[] given;
        try { given = FromBase64Url(proof); }
        catch (FormatException) { return false; }
        return CryptographicOperations.FixedTimeEquals(
            Mac(key, "galnorel-join|" + pairId + "|" + nonce + "|" + code + "|" + phoneKey), given);
    }

    /// <summary>
    /// The welcome as camel-case JSON, sealed with AES-256-GCM under HMAC-SHA256(key,
    /// "galnorel-welcome|" + nonce + "|" + the number that matched): a fresh 12-byte nonce, the
    /// ciphertext and the 16-byte tag, in url-safe base64. Only the phone that joined can open it.
    /// </summary>
    public static string SealWelcome(byte[] key, string nonce, string secret, PhoneWelcome welcome)
        => ToBase64Url(Seal(JsonSerializer.SerializeToUtf8Bytes(welcome, Wire),
            Mac(key, "galnorel-welcome|" + nonce + "|" + secret)));

    // Commands.

    /// <summary>The commands the phone link carries out itself rather than the booth.</summary>
    public static readonly IReadOnlyList<string> PhoneCommands = ["seal-key", "grant", "revoke", "phone-alerts"];

    /// <summary>Bytes sealed under the command key as <see cref="SealWelcome"/> seals: nonce,
    /// ciphertext, tag. Null when they are not, or were changed on the way.</summary>
    public static byte[]? OpenBytes(byte[] sealedBytes, byte[] key)
    {
        if (sealedBytes.Length < 28) return null;
        var plain = new byte[sealedBytes.Length - 28];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(12, plain.Length),
                sealedBytes.AsSpan(12 + plain.Length), plain);
            return plain;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>A message off the command topic, opened: url-safe base64 of sealed UTF-8 text.
    /// Null when it does not open with the key.</summary>
    public static string? OpenCommand(string body, byte[] key)
    {
        byte[] sealedBytes;
        try { sealedBytes = FromBase64Url(body); }
        catch (FormatException) { return null; }
        return OpenBytes(sealedBytes, key) is { } plain ? Encoding.UTF8.GetString(plain) : null;
    }

    /// <summary>
    /// Decodes and vets one opened command: { id, booth, cmd, at (ms), args, phone, sig }, for this
    /// booth, no older or newer than <see cref="RemoteControl.MaxAge"/>. Null if it is not ours.
    /// The signature is checked against the phone by <see cref="Verify"/>.
    /// </summary>
    public static PhoneCommand? ParseCommand(string plain, string boothId, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(plain) || plain.Length > 8000) return null;
        try
        {
            using var doc = JsonDocument.Parse(plain);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            string? id = Str(root, "id"), booth = Str(root, "booth"), cmd = Str(root, "cmd"),
                phone = Str(root, "phone"), sig = Str(root, "sig");
            // The signed text joins fields with '|', so none of these may hold one.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 64 || id.Contains('|')
                || !string.Equals(booth, boothId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(cmd) || cmd.Contains('|')
                || string.IsNullOrWhiteSpace(phone) || phone.Contains('|') || string.IsNullOrEmpty(sig))
                return null;
            if (!root.TryGetProperty("at", out var atEl) || !atEl.TryGetInt64(out long at)) return null;
            var sentUtc = DateTimeOffset.FromUnixTimeMilliseconds(at).UtcDateTime;
            if ((nowUtc - sentUtc).Duration() > RemoteControl.MaxAge) return null;
            return new PhoneCommand(new RemoteCommand(id, boothId, cmd, sentUtc, Str(root, "args")), phone, sig);
        }
        catch (Exception e) when (e is JsonException or ArgumentOutOfRangeException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Whether the phone signed this command: ECDSA P-256 with SHA-256, the signature as 64 bytes r
    /// then s in url-safe base64, over "galnorel-phone|" + phone id + "|" + id + "|" + booth + "|" +
    /// command + "|" + sent, ms + "|" + args (a missing args is written as "").
    /// </summary>
    public static bool Verify(PairedPhone phone, PhoneCommand command)
    {
        if (command.PhoneId != phone.Id) return false;
        try
        {
            using var key = SigningKey(phone.PublicKey);
            return key is not null && key.VerifyData(Signed(command), FromBase64Url(command.Signature), HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>What a grant asks for: { key, name, perms, viewKey, freePerMonth, promos }. Null
    /// unless it names a phone key that can sign and a name.</summary>
    public static GrantRequest? ParseGrant(string? args)
    {
        var grant = Read<GrantRequest>(args);
        if (grant is null || string.IsNullOrWhiteSpace(grant.Name)) return null;
        using var key = SigningKey(grant.Key);
        return key is null ? null : grant with { Name = grant.Name.Trim() };
    }

    /// <summary>The id a revoke names: { id }. Null when there is none.</summary>
    public static string? ParseRevoke(string? args)
        => Read<JsonElement>(args) is { ValueKind: JsonValueKind.Object } root && Str(root, "id") is { Length: > 0 } id ? id : null;

    /// <summary>What a phone asks to be pushed: { token, sandbox, alerts, remove, keeps, monitorKey }.
    /// Null when it cannot be read.</summary>
    public static AlertsRequest? ParseAlerts(string? args) => Read<AlertsRequest>(args);

    /// <summary>Whether the phone may send this command: the phone link's own commands, which
    /// check for themselves, one its permissions cover, or a free session it is given.</summary>
    public static bool Allows(PairedPhone phone, string command)
        => PhoneCommands.Contains(command) || (PermFor(command) is { } perm && phone.May(perm)) || CountsFree(phone, command);

    // Free sessions.

    /// <summary>The pool the monthly allowance is counted in; a period offer counts under its id.</summary>
    private const string MonthPool = "month";

    /// <summary>Whether this command spends one of the phone's free sessions: letting a guest
    /// through without paying, from a phone that may give free sessions but not handle money.</summary>
    public static bool CountsFree(PairedPhone phone, string command)
        => command == RemoteControl.BypassPayment && !phone.May(PhonePerms.Money) && phone.May(PhonePerms.Free);

    /// <summary>What the phone has left, with its month running on the given time zone's clock.</summary>
    public static FreeStatus FreeFor(PairedPhone phone, DateTime nowUtc, TimeZoneInfo zone)
    {
        var (monthStart, resetsUtc) = MonthOf(nowUtc, zone);
        var used = Used(phone);
        int perMonth = Math.Max(0, phone.FreePerMonth ?? 0);
        int monthLeft = Math.Max(0, perMonth - used.Count(u => u.Pool == MonthPool && u.Utc >= monthStart && u.Utc < resetsUtc));
        var promos = RunningPromos(phone, used, nowUtc);
        var (promo, promoLeft) = promos.FirstOrDefault(p => p.Left > 0);
        return new FreeStatus(monthLeft + promos.Sum(p => p.Left), perMonth, monthLeft,
            promo?.Name ?? "", promoLeft, promo?.ToUtc, resetsUtc);
    }

    /// <summary>The pool the next free session comes out of: the running offer that ends first,
    /// while it has some left, then the month. Null when nothing is left.</summary>
    public static string? FreePool(PairedPhone phone, DateTime nowUtc, TimeZoneInfo zone)
    {
        var used = Used(phone);
        if (RunningPromos(phone, used, nowUtc).FirstOrDefault(p => p.Left > 0).Promo is { } promo) return promo.Id;
        return FreeFor(phone, nowUtc, zone).MonthLeft > 0 ? MonthPool : null;
    }

    /// <summary>The month around the given instant on the zone's clock, as UTC edges: its first
    /// instant, and the first of the next month.</summary>
    private static (DateTime FromUtc, DateTime ToUtc) MonthOf(DateTime nowUtc, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone);
        var first = new DateTime(local.Year, local.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        return (TimeZoneInfo.ConvertTimeToUtc(first, zone), TimeZoneInfo.ConvertTimeToUtc(first.AddMonths(1), zone));
    }

    /// <summary>The free sessions used, as "UTC time|pool" entries read back; an unreadable one is skipped.</summary>
    private static List<(DateTime Utc, string Pool)> Used(PairedPhone phone)
        => (phone.FreeUsed ?? [])
            .Select(entry => (Cut: entry.IndexOf('|'), Entry: entry))
            .Where(e => e.Cut > 0 && DateTime.TryParse(e.Entry[..e.Cut], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            .Select(e => (DateTime.Parse(e.Entry[..e.Cut], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(), e.Entry[(e.Cut + 1)..]))
            .ToList();

    /// <summary>The offers running now with what is left of each, the one that ends first first.</summary>
    private static List<(FreePromo? Promo, int Left)> RunningPromos(PairedPhone phone, List<(DateTime Utc, string Pool)> used, DateTime nowUtc)
        => (phone.FreePromos ?? [])
            .Where(p => p.FromUtc <= nowUtc && nowUtc < p.ToUtc)
            .OrderBy(p => p.ToUtc)
            .Select(p => ((FreePromo?)p, Math.Max(0, p.Count - used.Count(u => u.Pool == p.Id && u.Utc >= p.FromUtc && u.Utc < p.ToUtc))))
            .ToList();

    // Pushes.

    /// <summary>The push's group for an alert kind, or null for a kind phones are not pushed.</summary>
    public static string? GroupOf(string alertKind) => AlertKinds.Find(alertKind)?.Group;

    /// <summary>The notification as Apple reads it: title and body, threaded by booth, with the booth
    /// and the group beside it for the app.</summary>
    public static string PushPayload(string title, string body, string boothId, string group)
        => new JsonObject
        {
            ["aps"] = new JsonObject
            {
                ["alert"] = new JsonObject { ["title"] = title, ["body"] = body },
                ["sound"] = "default",
                ["thread-id"] = boothId,
            },
            ["booth"] = boothId,
            ["group"] = group,
        }.ToJsonString();

    // The crypto both halves share.

    private static byte[] Mac(byte[] key, string text) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));

    /// <summary>AES-256-GCM with a fresh nonce: nonce, ciphertext, tag.</summary>
    private static byte[] Seal(byte[] plain, byte[] key)
    {
        var box = new byte[12 + plain.Length + 16];
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(box.AsSpan(0, 12), plain, box.AsSpan(12, plain.Length), box.AsSpan(12 + plain.Length));
        return box;
    }

    /// <summary>A phone's P-256 key from 64 url-base64 bytes, X then Y, as <see cref="GuestList.SealKeyFrom"/>
    /// reads a seal key; null when the text is not one.</summary>
    private static ECDsa? SigningKey(string? base64Url)
    {
        try
        {
            byte[] raw = FromBase64Url(base64Url ?? "");
            if (raw.Length != 64) return null;
            return ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = raw[..32], Y = raw[32..] } });
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    /// <summary>The text a phone signs for a command.</summary>
    private static byte[] Signed(PhoneCommand command)
    {
        var c = command.Command;
        long at = new DateTimeOffset(DateTime.SpecifyKind(c.SentUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        return Encoding.UTF8.GetBytes("galnorel-phone|" + command.PhoneId + "|" + c.Id + "|" + c.BoothId + "|" + c.Command
            + "|" + at.ToString(CultureInfo.InvariantCulture) + "|" + c.Args);
    }

    private static T? Read<T>(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Wire); }
        catch (JsonException) { return default; }
    }

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
