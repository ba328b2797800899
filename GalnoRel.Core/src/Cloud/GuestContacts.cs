namespace GalnoRel.Core.Cloud;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>One guest's contact (email or phone), stored beside the print for follow-up.</summary>
public sealed record GuestContact(string Code, DateTime WhenUtc, string Contact, string Via, string Profile);

public static class ContactsVault
{
/// <summary>
/// Changing this changes every derived key and object name, so existing vaults can no longer be
/// found or opened.
/// </summary>
public const int Iterations = 600_000;

/// <summary>Wrap key + object name from the booth PIN. The 64-byte PBKDF2 output splits into independent halves: 32 as the wrap KEY, 16 (as lowercase hex) as the object name.</summary>
public static (byte[] Key, string Name) Derive(string pin, string monitorKey, string boothId)
    {
        // The salt carries monitorKey and boothId, so one PIN gives different keys per booth;
        // trimming makes surrounding whitespace irrelevant.
        var full = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(pin.Trim(), System.Text.Encoding.UTF8.GetBytes("galnorel-contacts|" + monitorKey + "|" + boothId), Iterations, HashAlgorithmName.SHA256, 64);
        // Bytes 0–31 are the key, bytes 32–47 give a 32-character hex name; bytes 48–63 are
        // unused.
        return (full[..32], "contacts-" + Convert.ToHexString(full, 32, 16).ToLowerInvariant() + ".json");
    }

/// <summary>Seal the contacts under an explicit key: AES-GCM with a fresh 12-byte nonce, wrapped as { v, iter, nonce, data }.</summary>
public static string Seal(IReadOnlyList<GuestContact> contacts, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        ArgumentNullException.ThrowIfNull(key);
        var json = JsonSerializer.SerializeToUtf8Bytes(new { Contacts = contacts });
        var nonce = RandomNumberGenerator.GetBytes(12);
        // The 16-byte tag follows the ciphertext in one buffer: a 100-byte body becomes 116 bytes.
        var cipher = new byte[json.Length + 16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, json, cipher.AsSpan(0, json.Length), cipher.AsSpan(json.Length));
        return JsonSerializer.Serialize(new { v = 1, iter = Iterations, nonce = Convert.ToBase64String(nonce), data = Convert.ToBase64String(cipher) });
    }

    /// <summary>Decrypt a sealed set; null on a wrong PIN or a mangled object.</summary>
    public static IReadOnlyList<GuestContact>? Open(string sealedJson, byte[] key)
    {
        try
        {
            using var doc = JsonDocument.Parse(sealedJson);
            var nonce = Convert.FromBase64String(doc.RootElement.GetProperty("nonce").GetString()!);
            var cipher = Convert.FromBase64String(doc.RootElement.GetProperty("data").GetString()!);
            // Shorter data cannot hold the tag and would give a negative plaintext length.
            if (nonce.Length != 12 || cipher.Length < 16) return null;
            var json = new byte[cipher.Length - 16];
            using (var aes = new AesGcm(key, 16)) aes.Decrypt(nonce, cipher.AsSpan(0, json.Length), cipher.AsSpan(json.Length), json);
            using var body = JsonDocument.Parse(json);
            return JsonSerializer.Deserialize<List<GuestContact>>(body.RootElement.GetProperty("Contacts"));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException or ArgumentException) { return null; }
    }
}

/// <summary>State of the contacts vault: whether it is published, why not, how many contacts, and the KDF iterations.</summary>
public sealed record ContactsInfo(bool Published, string? Why, int Count, int Iter = ContactsVault.Iterations);
