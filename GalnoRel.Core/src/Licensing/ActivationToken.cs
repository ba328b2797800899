using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Licensing;

/// <summary>
/// Fields missing from the signed JSON keep these defaults.
/// </summary>
public sealed class ActivationPayload
{
    [JsonPropertyName("licenseId")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("customerName")] public string CustomerName { get; set; } = "";
    [JsonPropertyName("customerEmail")] public string CustomerEmail { get; set; } = "";

    [JsonPropertyName("edition")] public string Edition { get; set; } = "Standard";
    [JsonPropertyName("seatCount")] public int SeatCount { get; set; } = 1;

    [JsonPropertyName("issuedUtc")] public DateTime IssuedUtc { get; set; }
    [JsonPropertyName("expiresUtc")] public DateTime? ExpiresUtc { get; set; }
    [JsonPropertyName("graceDays")] public int? GraceDays { get; set; }

    [JsonPropertyName("instanceId")] public string InstanceId { get; set; } = "";
    [JsonPropertyName("machineFingerprint")] public string MachineFingerprint { get; set; } = "";

    // The issuer can mark a token revoked. Tokens without a status read as active.
    [JsonPropertyName("status")] public string Status { get; set; } = "active";
    [JsonPropertyName("revokedReason")] public string? RevokedReason { get; set; }

    [JsonPropertyName("plugin")] public string? Plugin { get; set; }

    /// <summary>
    /// Any status other than "revoked", in any case, counts as not revoked.
    /// </summary>
    [JsonIgnore] public bool IsRevoked => string.Equals(Status, "revoked", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsPerpetual => ExpiresUtc is null;
}

public sealed class ActivationToken
{
    // Prefixed to the signed bytes of a plugin token, so a plugin token never verifies as a
    // main token and a main token never verifies as a plugin token.
    public const string PluginSignatureDomain = "galnorel-plugin-token\n";

    public string Raw { get; }
    public ActivationPayload Payload { get; }

    private ActivationToken(string raw, ActivationPayload payload)
    {
        Raw = raw;
        Payload = payload;
    }

    public static ActivationToken? Verify(string raw, RSA publicKey)
    {
        var token = VerifyCore(raw, publicKey, null);
        // A main-path check rejects any payload that names a plugin.
        return token?.Payload.Plugin is null ? token : null;
    }

    /// <summary>
    /// A token unlocking one GalnoRel.Plugin.* (<see cref="ActivationPayload.Plugin"/> names
    /// the id). Separately signed rather than another payload field: a field the app's copy
    /// doesn't recognise would be dropped by its deserialiser and verify as a main token,
    /// silently — which is the failure this exists to rule out.
    /// </summary>
    public static ActivationToken? VerifyPlugin(string raw, RSA publicKey)
    {
        var token = VerifyCore(raw, publicKey, PluginSignatureDomain);
        // A plugin token must name its plugin; null or empty gives null.
        return string.IsNullOrEmpty(token?.Payload.Plugin) ? null : token;
    }

    private static ActivationToken? VerifyCore(string raw, RSA publicKey, string? domain)
    {
        if (string.IsNullOrWhiteSpace(raw) || publicKey is null) return null;

        // Format: base64url body, '.', base64url signature, split at the first dot. A dot at
        // either end is rejected.
        var dot = raw.IndexOf('.');
        if (dot <= 0 || dot == raw.Length - 1) return null;

        try
        {
            byte[] body = Base64UrlDecode(raw[..dot]);
            byte[] signature = Base64UrlDecode(raw[(dot + 1)..]);
            // For plugin tokens the domain's UTF-8 bytes come before the body, so the signature
            // covers both.
            byte[] signed = domain is null
                ? body
                : [.. Encoding.UTF8.GetBytes(domain), .. body];

            // The signature is checked before the body is parsed, so JSON that fails verification
            // is never deserialised.
            if (!publicKey.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;

            var payload = JsonSerializer.Deserialize<ActivationPayload>(body);
            return payload is null ? null : new ActivationToken(raw, payload);
        }
        catch
        {
            // A decode, signature or parse failure all read as no token.
            return null;
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of 4: six characters get "==" added. A length one past a
        // multiple of 4 gets three and then fails decoding.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalnoRel", "activation.json");

    public static void Save(string raw, string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Stage and rename, so a failed write can't leave a truncated token where a
        // good one was.
        var staging = path + ".new";
        // FileMode.Create truncates any staging file left over from an earlier attempt.
        using (var stream = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(raw);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }

        // The rename replaces the old token in one step, with the new one already flushed to disk.
        File.Move(staging, path, overwrite: true);
    }

    public static string? ReadRaw(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            // Trim removes the trailing newline an editor may add, which would otherwise end up in
            // the signature part.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// False both when there was no file and when deleting it failed.
    /// </summary>
    public static bool Delete(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
