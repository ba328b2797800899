using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Where the booth puts what guests make, so people who did not come through
/// the door can see it.
///
/// Cloudflare R2 is the provider. <see cref="Sanitized"/> leaves the secret
/// key out of anything that crosses the wire.
/// </summary>
public sealed class CloudSettings
{
    public bool Enabled { get; set; }

    /// <summary>Only R2 for now. A field rather than a hard-coded string, so the key a provider would need is already where it goes.</summary>
    public string Provider { get; set; } = "R2";

    /// <summary>The part of a bucket's S3 endpoint before .r2.cloudflarestorage.com. Found on the bucket's settings page.</summary>
    public string AccountId { get; set; } = "";

    public string Bucket { get; set; } = "";

    /// <summary>An R2 API token's access key ID. From R2 > Manage API tokens, with Object Read & Write on this one bucket.</summary>
    public string AccessKeyId { get; set; } = "";

    public string SecretAccessKey { get; set; } = "";

    /// <summary>
    /// Where a guest's QR code points, with no slash on the end. Empty means no address is known, and the booth prints no code rather than a broken one.
    /// A custom domain on the bucket serves the photos better than <c>r2.dev</c>.
    /// </summary>
    public string PublicBaseUrl { get; set; } = "";

    /// <summary>The page's address for each photo, with <c>{key}</c> where the photo's own name goes. Empty means the built-in <c>gallery.html</c>.</summary>
    public string LinkPattern { get; set; } = "";

    /// <summary>
    /// The code the booth's viewer links are unlocked with, in place of the
    /// provider secret. Empty falls back to a key derived from the provider
    /// secret, which is still never the secret itself.
    /// </summary>
    public string MonitorLinkKey { get; set; } = "";

    public bool UploadStrip { get; set; } = true;
    public bool UploadPhotos { get; set; } = true;
    public bool UploadAnimation { get; set; } = true;
    public bool UploadAnswers { get; set; }

    /// <summary>
    /// Writes contacts.json for the viewer's Contacts download, with email
    /// and phone in the clear. Opt-in, because the viewer URL may be shared
    /// with staff; turning this on is the owner's decision.
    /// </summary>
    public bool UploadContacts { get; set; }

    /// <summary>Whether guests' contact details are masked in what is uploaded.</summary>
    public bool MaskContacts { get; set; } = true;

    public CloudUploadTiming Timing { get; set; } = CloudUploadTiming.WhenIdle;

    /// <summary>
    /// Whether the booth also sends its status beside the pictures, such as
    /// <c>live.json</c>, so the viewer can show what the booth is doing.
    /// </summary>
    public bool UploadStatus { get; set; } = true;

    public bool EventGallery { get; set; }

    public int RetentionDays { get; set; } = 90;

    /// <summary>
    /// Computed and kept out of JSON, so it is never saved or read back.
    /// </summary>
    [JsonIgnore]
    public bool HasConnection =>
        !string.IsNullOrWhiteSpace(AccountId)
        && !string.IsNullOrWhiteSpace(Bucket)
        && !string.IsNullOrWhiteSpace(AccessKeyId)
        && !string.IsNullOrWhiteSpace(SecretAccessKey);

    /// <summary>
    /// Enabled alone is not enough. All four connection fields must also be non-blank.
    /// </summary>
    [JsonIgnore]
    public bool IsConnected => Enabled && HasConnection;

    /// <summary>
    /// Whether a guest's phone can be given a link at all. Without an address that
    /// a browser opens, the booth still uploads and the monitor still works, but the
    /// QR code has to be left off rather than pointed at nothing.
    /// </summary>
    [JsonIgnore]
    public bool CanShareLinks => IsConnected && !string.IsNullOrWhiteSpace(PublicBaseUrl);

    /// <summary>
    /// The value typed into the viewer's unlock box. It is not the secret key.
    /// </summary>
    [JsonIgnore]
    public string MonitorKey
    {
        get
        {
            // A configured code with fewer than 20 usable characters normalizes to empty and is
            // passed over for the derived key.
            var configured = NormalizeMonitorKey(MonitorLinkKey);
            if (configured.Length > 0) return configured;
            // With no secret and no usable code there is no key, and the result is empty.
            if (string.IsNullOrWhiteSpace(SecretAccessKey)) return "";

            // Deterministic across boots, and derived from the secret without
            // revealing it.

            using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretAccessKey.Trim()));
            // Account and bucket are trimmed and lower-cased, so case or spacing makes no
            // difference. A different secret, account or bucket gives a different key.
            var raw = mac.ComputeHash(Encoding.UTF8.GetBytes(
                "galnorel-monitor-link|" + AccountId.Trim().ToLowerInvariant() + "|" + Bucket.Trim().ToLowerInvariant()));
            // The first 16 of the 32 HMAC bytes are 128 bits, which make 26 base32 characters.
            // That is above the 20-character minimum.
            return Base32(raw.AsSpan(0, 16));
        }
    }

    /// <summary>Reads for private-link matching: trim, lower, and a-z 0-9 only. Empty when unusably short for manual entry.</summary>
    public static string NormalizeMonitorKey(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        // Anything outside a-z and 0-9 is dropped, so "Abc-123" becomes "abc123".
        var n = new string(code.Trim().ToLowerInvariant().Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9')).ToArray());
        // The minimum length is checked before the result is cut to 64 characters.
        return n.Length < MinMonitorKeyLength ? "" : n[..Math.Min(n.Length, 64)];
    }

    /// <summary>The shortest code accepted as a monitor key.</summary>
    public const int MinMonitorKeyLength = 20;

    /// <summary>
    /// A strong value in S3-safe text for the <c>?key=</c> query the viewer
    /// reads. The page matches it against the normalized stored key.
    /// </summary>
    public static string NewMonitorKey() => Base32(RandomNumberGenerator.GetBytes(16));

    /// <summary>Lower case RFC 4648 base32 without padding, URL-safe in both query strings and path segments.</summary>
    private static string Base32(ReadOnlySpan<byte> bytes)
    {
        const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";
        var sb = new StringBuilder();
        var buffer = 0;
        var bitsLeft = 0;
        foreach (var b in bytes)
        {
            // Only the low bitsLeft bits are ever read, so bits shifted out of the int on long
            // input do not matter.
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            while (bitsLeft >= 5)
            {
                // Takes the five highest unread bits.
                sb.Append(Alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                bitsLeft -= 5;
            }
        }
        // The leftover 1 to 4 bits are zero-filled on the right to make a final character. No '='
        // padding is added.
        if (bitsLeft > 0) sb.Append(Alphabet[(buffer << (5 - bitsLeft)) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// Not saved, but built from AccountId each time it is read.
    /// </summary>
    [JsonIgnore]
    public string Endpoint => $"https://{AccountId.Trim()}.r2.cloudflarestorage.com";

    /// <summary>A copy with the secrets cleared, for the configuration the admin API is shown.</summary>
    public CloudSettings Sanitized()
    {
        // Cloned first, so clearing the secrets leaves the live settings untouched.
        var copy = Clone();
        copy.SecretAccessKey = "";
        copy.MonitorLinkKey = "";
        return copy;
    }

    /// <summary>
    /// Every property must be listed here. One left out comes back at its default in both Clone and
    /// Sanitized.
    /// </summary>
    public CloudSettings Clone() => new()
    {
        Enabled = Enabled, Provider = Provider, AccountId = AccountId, Bucket = Bucket,
        AccessKeyId = AccessKeyId, SecretAccessKey = SecretAccessKey, PublicBaseUrl = PublicBaseUrl,
        LinkPattern = LinkPattern, MonitorLinkKey = MonitorLinkKey, UploadStrip = UploadStrip, UploadPhotos = UploadPhotos,
        UploadAnimation = UploadAnimation, UploadAnswers = UploadAnswers, UploadContacts = UploadContacts, MaskContacts = MaskContacts,
        UploadStatus = UploadStatus, EventGallery = EventGallery,
        Timing = Timing, RetentionDays = RetentionDays
    };
}
