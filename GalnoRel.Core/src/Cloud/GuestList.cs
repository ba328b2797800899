using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalnoRel.Core.Cloud;

/// <summary>Reads guests' contact details and opt-ins out of session answers, totals sessions by month, handles guest deletion requests,
/// and seals guest lists to a P-256 public key so that only the holder of its private key can open them.</summary>
public static partial class GuestList {
    /// <summary>The remote command that deletes guest data.</summary>
    public const string DeleteCommand = "delete-guests";

    /// <summary>The remote commands this class handles.</summary>
    public static readonly IReadOnlyList<string> Commands = [DeleteCommand];

    /// <summary>The storage key of the monthly totals file.</summary>
    public const string MonthsFile = "history/months.json";

    /// <summary>The activity event reported once guest data has been deleted.</summary>
    public const string DeletedEvent = "GuestDataDeleted";

    /// <summary>Something@something.tld; an address whose domain has no dot, such as <c>user@localhost</c>, does not match.</summary>
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();

    /// <summary>
    /// The value is trimmed before matching, so surrounding spaces still pass; a null value is
    /// never an email.
    /// </summary>
    public static bool IsEmail(string value) => value is not null && EmailPattern().IsMatch(value.Trim());

    /// <summary>Only digits and the punctuation a phone number is written with, holding 7 to 15 digits.</summary>
    public static bool IsPhone(string value)
    {
        // Any letter, '@' or other symbol rejects the whole value, so an email can never also pass
        // as a phone.
        if (string.IsNullOrWhiteSpace(value) || value.Any(c => !char.IsAsciiDigit(c) && c is not (' ' or '(' or ')' or '+' or '-' or '.')))
            { return false; }
        // Only digits count toward the length: "+1 (555) 123-4567" holds 11 digits and passes,
        // while "555-12" holds 5 and fails.
        var digits = value.Count(char.IsAsciiDigit);
        return digits is >= 7 and <= 15;
    }

    /// <summary>The string answers of a JSON object, trimmed, by question name (case-insensitive); anything else yields none.</summary>
    private static Dictionary<string, string> AnswersOf(string? json)
    {
        // Question names are case-insensitive, and a name repeated in the JSON keeps its last
        // value.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) { return result; }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // An array, number or other non-object root gives no answers rather than an error.
            if (doc.RootElement.ValueKind is not JsonValueKind.Object) { return result; }
            foreach (JsonProperty property in doc.RootElement.EnumerateObject())
            {
                // Number, boolean and null answers are skipped, so they never reach Read or Blank.
                if (property.Value.ValueKind is JsonValueKind.String) { result[property.Name] = property.Value.GetString()!.Trim(); }
            }
        }
        catch (JsonException) { /* malformed answers read as none */ }
        return result;
    }

    /// <summary>One session's guest: the email and phone found in its answers, each with its opt-in and the consent wording shown, or none (null) when the session left neither.
    /// An opt-in question's <c>.for</c> answer names the contact field it covers; when the same kind of contact appears under several opt-ins, an opted-in one replaces one that was not.</summary>
    public static GuestRow? Read(GuestSource source)
    {
        Dictionary<string, string> answers = AnswersOf(source.Answers);
        string email = "", phone = "";
        bool marketing = false, phoneMarketing = false;
        string? wording = null, phoneWording = null;

        // The ".for" suffix is matched case-sensitively, although lookups of the other keys ignore
        // case.
        foreach ((string name, string value) in answers.Where(a => a.Key.EndsWith(OptInSuffix, StringComparison.Ordinal)))
        {
            // For example, "consent.for" gives the question "consent", whose own answer holds the
            // opt-in.
            string question = name[..^OptInSuffix.Length];
            // The opt-in's value names the contact field it covers; a missing field gives an empty
            // contact, which matches neither kind.
            string contact = answers.GetValueOrDefault(value) ?? "";
            // Consent is only the exact, case-sensitive answer "Yes".
            bool optedIn = answers.GetValueOrDefault(question) == OptedIn;
            // Wording is kept only alongside consent, so a row never carries wording for a
            // declined opt-in.
            string? said = optedIn ? answers.GetValueOrDefault(question + WordingSuffix) : null;
            // The first email is kept unless a later opted-in one replaces a declined one; among
            // several opted-in emails the first wins.
            if (IsEmail(contact) && (email.Length == 0 || optedIn && !marketing)) { (email, marketing, wording) = (contact, optedIn, said); continue; }
            if (IsPhone(contact) && (phone.Length == 0 || optedIn && !phoneMarketing)) { (phone, phoneMarketing, phoneWording) = (contact, optedIn, said); }
        }
        // Contacts found here have no opt-in, so their marketing flags stay false and their
        // wording stays null.
        if (email.Length == 0 || phone.Length == 0)
        {
            // Otherwise take the first plain answer, or the delivery recipient, that looks like the kind of contact still missing.
            foreach (string value in answers.Where(a => !a.Key.Contains('.')).Select(a => a.Value).Append(source.DeliveryRecipient?.Trim() ?? ""))
            {
                // Each value fills at most one kind, and the first fitting value wins; the
                // delivery recipient comes last.
                if (email.Length == 0 && IsEmail(value)) { email = value; }
                else if (phone.Length == 0 && IsPhone(value)) { phone = value; }
            }
        }
        // A session with no usable contact yields no row at all.
        if (email.Length == 0 && phone.Length == 0) { return null; }

        return new GuestRow(source.Code, Utc(source.StartedUtc), source.Profile,
            answers.GetValueOrDefault("name") ?? "", email, phone, marketing, phoneMarketing, wording, phoneWording);
    }

    /// <summary>One journal session as a guest row, under the name its profile goes by in
    /// <paramref name="names"/> (the profile id when it has none there). The session kind is not
    /// part of a row. None (null) when the session left no contact.</summary>
    public static GuestRow? Row(string code, DateTime startedUtc, string? deliveryRecipient, string profileId,
        string? answers, string? kind, IReadOnlyDictionary<string, (bool Upload, bool Mask, string Name)> names)
    {
        string profile = names.TryGetValue(profileId, out var known) && !string.IsNullOrWhiteSpace(known.Name) ? known.Name : profileId;
        return Read(new GuestSource(code, startedUtc, profile, deliveryRecipient, answers));
    }

    /// <summary>The suffix of an opt-in's link to the contact field it covers.</summary>
    private const string OptInSuffix = ".for";

    /// <summary>The answer of an opt-in question that counts as consent.</summary>
    private const string OptedIn = "Yes";

    /// <summary>The suffix of the consent wording shown with an opt-in question.</summary>
    private const string WordingSuffix = ".wording";

    /// <summary>One booth's guest list as camel-case JSON.</summary>
    public static byte[] Plain(string boothId, DateTime updatedUtc, IReadOnlyList<GuestRow> guests) =>
        JsonSerializer.SerializeToUtf8Bytes(new { v = 1, booth = boothId, updatedUtc = Utc(updatedUtc), guests }, Camel);

    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// An Unspecified time is taken as local time. Fractions of a second are dropped.
    /// </summary>
    private static string Utc(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>The answers with every email, phone and name value blanked, or none (null) when there was nothing to blank.</summary>
    public static string? Blank(string? answersJson)
    {
        Dictionary<string, string> answers = AnswersOf(answersJson);
        // Only plain answers are blanked. Dotted keys such as ".for" links and wording keep their
        // values, and already empty values do not count as filled.
        List<string> filled = [.. answers.Where(a => !a.Key.Contains('.') && a.Value.Length > 0
            && (IsEmail(a.Value) || IsPhone(a.Value) || a.Key.Equals("name", StringComparison.OrdinalIgnoreCase))).Select(a => a.Key)];
        if (filled.Count == 0) { return null; }
        foreach (string key in filled) { answers[key] = ""; }
        // The result is rebuilt from the trimmed string answers only, so non-string answers in the
        // input are not carried over.
        return JsonSerializer.Serialize(answers);
    }

    /// <summary>The arguments of a <c>delete-guests</c> request: all of it, one month, or one session. None (null) when they name none of the three.</summary>
    public static DeleteGuestsRequest? ParseDelete(string? args)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(args ?? "");
            JsonElement root = doc.RootElement;
            // On a non-object root, TryGetProperty throws InvalidOperationException, which is
            // caught below.
            string? S(string n) => root.TryGetProperty(n, out JsonElement v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;
            // Scope names match exactly and case-sensitively. A month must be a valid "yyyy-MM",
            // so month 13 is refused.
            return S("scope") switch
            {
                "all" => new DeleteGuestsRequest("all", null, null),
                "month" when S("month") is { } month && DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                    => new DeleteGuestsRequest("month", month, null),
                "session" when SessionCode.Normalize(S("code"), 8) is { } code => new DeleteGuestsRequest("session", null, code),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>One month's edges on a time zone's clock, as UTC instants: its first instant and the first instant of the next month.</summary>
    public static (DateTime From, DateTime To) MonthUtc(string month, TimeZoneInfo zone)
    {
        // The parsed time has Unspecified kind, which ConvertTimeToUtc reads as the zone's clock.
        // A badly formed month throws FormatException.
        DateTime first = DateTime.ParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture);
        // The range is half-open: From is included and To is not.
        return (TimeZoneInfo.ConvertTimeToUtc(first, zone), TimeZoneInfo.ConvertTimeToUtc(first.AddMonths(1), zone));
    }

    /// <summary>Totals per month, oldest first, with the sessions' UTC start times grouped on the given time zone's clock.</summary>
    public static IReadOnlyList<MonthTotal> Months(IEnumerable<(DateTime StartedUtc, int Photos, decimal? Paid)> sessions, TimeZoneInfo zone) =>
        [.. sessions.GroupBy(s => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(s.StartedUtc, DateTimeKind.Utc), zone).ToString("yyyy-MM", CultureInfo.InvariantCulture))
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new MonthTotal(g.Key, g.Count(), g.Sum(s => s.Photos), Math.Round(g.Sum(s => s.Paid ?? 0), 2)))];

    /// <summary>The monthly totals as camel-case JSON.</summary>
    public static byte[] MonthsJson(IReadOnlyList<MonthTotal> months) =>
        JsonSerializer.SerializeToUtf8Bytes(new { v = 1, months }, Camel);

    /// <summary>The file name of a phone's guest list: the first eight bytes of a SHA-256 of the phone id and seal key, in lower-case hex.</summary>
    public static string FileName(string phoneId, string sealKey) => "guests-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("galnorel-guests|" + phoneId + "|" + sealKey)).AsSpan(0, 8)).ToLowerInvariant() + ".json";

    /// <summary>A P-256 public key from 64 url-base64 encoded bytes, X then Y; none (null) when the text is not such a key.</summary>
    public static ECDiffieHellman? SealKeyFrom(string? base64Url)
    {
        try
        {
            byte[] raw = PhoneLink.FromBase64Url(base64Url ?? "");
            // The point is raw X then Y, 32 bytes each, with no format prefix byte.
            if (raw.Length is not 64) { return null; }
            // A point that is not on the curve throws CryptographicException here and yields null.
            return ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = raw[..32], Y = raw[32..] } });
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or PlatformNotSupportedException) { return null; }
    }

    /// <summary>The <c>key</c> argument of a request, when it holds a valid seal key; otherwise none (null).</summary>
    public static string? ParseSealKey(string? args)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(args ?? "");
            string? key = doc.RootElement.TryGetProperty("key", out JsonElement v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;
            using ECDiffieHellman? check = SealKeyFrom(key);
            // The key text is returned as given, not re-encoded.
            return check is null ? null : key;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>The AES key for one booth: HKDF-SHA256 of the shared secret, without salt, with the booth id in the info.</summary>
    private static byte[] KeyFor(byte[] secret, string boothId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm: secret, outputLength: 32,
            salt: [], info: Encoding.UTF8.GetBytes("galnorel-guests|" + boothId));

    /// <summary>Seals plaintext to a P-256 public key: key agreement with an ephemeral key (made here unless one is given), AES-256-GCM under the derived key,
    /// and a JSON envelope holding the ephemeral public point, the nonce and the ciphertext with its tag.</summary>
    public static string Seal(byte[] plain, string sealKey, string boothId, ECDiffieHellman? ephemeral = null, byte[]? nonce = null)
    {
        using ECDiffieHellman recipient = SealKeyFrom(sealKey) ?? throw new ArgumentException("Not a P-256 key.", nameof(sealKey));
        // A key passed in by the caller stays the caller's to dispose. Only one made here is
        // disposed in the finally.
        bool keepEphemeral = ephemeral is not null;
        ephemeral ??= ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            nonce ??= RandomNumberGenerator.GetBytes(12);
            // The layout is ciphertext followed by the 16-byte tag, which is what Open splits on.
            byte[] box = new byte[plain.Length + 16];
            using AesGcm gcm = new(KeyFor(ephemeral.DeriveRawSecretAgreement(recipient.PublicKey), boothId), 16);
            gcm.Encrypt(nonce, plain, box.AsSpan(0, plain.Length), box.AsSpan(plain.Length));

            ECPoint point = ephemeral.ExportParameters(false).Q;
            // The ephemeral point is exported in the same 64-byte X-then-Y form that SealKeyFrom
            // reads.
            byte[] epk = new byte[point.X!.Length + point.Y!.Length];
            point.X.CopyTo(epk.AsSpan()); point.Y.CopyTo(epk.AsSpan(point.X.Length));
            // epk is url-base64, while nonce and data use standard base64.
            return JsonSerializer.Serialize(new { v = 1, epk = PhoneLink.ToBase64Url(epk),
                nonce = Convert.ToBase64String(nonce), data = Convert.ToBase64String(box) });
        }
        finally { if (!keepEphemeral) { ephemeral.Dispose(); } }
    }

    /// <summary>Opens an envelope made by <see cref="Seal"/> with the matching private key, or none (null) when it is malformed or its tag does not verify.</summary>
    public static byte[]? Open(string envelope, ECDiffieHellman phoneKey, string boothId)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(envelope);
            JsonElement e = doc.RootElement;
            using ECDiffieHellman? key = SealKeyFrom(e.GetProperty("epk").GetString());
            // An unreadable epk or any version other than 1 is refused before decryption.
            if (key is null || e.GetProperty("v").GetInt32() is not 1) { return null; }
            byte[] nonce = Convert.FromBase64String(e.GetProperty("nonce").GetString()!);
            byte[] box = Convert.FromBase64String(e.GetProperty("data").GetString()!);
            // Anything shorter than a tag cannot hold one and is refused.
            if (box.Length < 16) { return null; }

            byte[] plain = new byte[box.Length - 16];
            using AesGcm gcm = new(KeyFor(phoneKey.DeriveRawSecretAgreement(key.PublicKey), boothId), 16);
            // A wrong key, wrong booth id or altered byte fails the tag check with a
            // CryptographicException. A nonce of the wrong size throws ArgumentException.
            gcm.Decrypt(nonce, box.AsSpan(0, plain.Length), box.AsSpan(plain.Length), plain);
            return plain;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
