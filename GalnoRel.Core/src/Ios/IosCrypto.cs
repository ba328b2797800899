using System.Security.Cryptography;

namespace GalnoRel.Core.Ios;

/// <summary>
/// The package cipher from PACKAGE.md 2.5, in AES-256-CBC then HMAC-SHA256 form. It has to
/// match the Android CryptoUtil's format or a handed-over package will not decrypt.
/// </summary>
public static class IosCrypto
{
    /// <summary>
    /// TagSize also sets the package key length: 32 bytes.
    /// </summary>
    private const int IvSize = 16, TagSize = 32;
    private static readonly byte[] Magic = "VXP2"u8.ToArray();

    /// <summary>A fresh package key, handed to the iPad and written into the .vpk (PACKAGE.md 2.5).</summary>
    public static byte[] NewPackageKey() => RandomNumberGenerator.GetBytes(TagSize);

    /// <summary>
    /// Encrypts to a VXP2 blob. Padding is PKCS#7 rather than the family's usual PKCS#5, since
    /// PKCS#5 is only defined for 8-byte blocks and AES has 16-byte ones.
    /// </summary>
    public static byte[] Seal(byte[] key, byte[] plain)
    {
        // Separate keys are derived for encryption and for the MAC. Each is a 32-byte HMAC output,
        // which fits AES-256.
        var (encKey, macKey) = Split(key);
        // A fresh IV on every seal means the same plaintext never seals to the same bytes.
        var iv = RandomNumberGenerator.GetBytes(IvSize);

        byte[] cipher;
        using (var aes = Aes.Create())
        {
            aes.Key = encKey;
            cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
        }

        // Layout is magic, IV, ciphertext, then tag. A 10-byte plaintext pads to 16, giving 4 + 16
        // + 16 + 32 = 68 bytes.
        var output = new byte[Magic.Length + IvSize + cipher.Length + TagSize];
        Magic.CopyTo(output, 0);
        iv.CopyTo(output, Magic.Length);
        cipher.CopyTo(output, Magic.Length + IvSize);

        // The tag covers everything before it, so a swapped magic or IV fails the same way.
        HMACSHA256.HashData(macKey, output.AsSpan(0, output.Length - TagSize), output.AsSpan(output.Length - TagSize));
        return output;
    }

    /// <exception cref="CryptographicException">
    /// The blob is not a version 2 blob, the tag does not match (wrong key, or the file was changed),
    /// or the padding is bad. They are not worth telling apart to whoever is holding the package.
    /// </exception>
    public static byte[] Open(byte[] key, byte[] sealedBytes)
    {
        // PKCS#7 always adds at least one block, even for empty input. Anything under 68 bytes
        // cannot be a sealed package.
        if (sealedBytes.Length < Magic.Length + IvSize + IvSize + TagSize
            || !sealedBytes.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("That is not a Vertex Photo Booth package.");

        var (encKey, macKey) = Split(key);
        var body = sealedBytes.AsSpan(0, sealedBytes.Length - TagSize);
        // The tag is checked before any decryption. The fixed-time compare keeps the time taken
        // independent of how much of the tag matches.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, body),
                                                     sealedBytes.AsSpan(sealedBytes.Length - TagSize)))
            throw new CryptographicException("Wrong key, or the file was changed.");

        using var aes = Aes.Create();
        aes.Key = encKey;
        return aes.DecryptCbc(
            body.Slice(Magic.Length + IvSize, body.Length - Magic.Length - IvSize), // ciphertext
            body.Slice(Magic.Length, IvSize),                                       // iv
            PaddingMode.PKCS7);
    }

    /// <summary>
    /// These labels fix the derived keys. Changing either one stops existing packages and the
    /// Android side from opening.
    /// </summary>
    private static (byte[] enc, byte[] mac) Split(byte[] key) => (
        HMACSHA256.HashData(key, "vertex-photo-booth|enc"u8),
        HMACSHA256.HashData(key, "vertex-photo-booth|mac"u8));

    /// <summary>Lower-case hex SHA-256, the form the package manifest carries for its members.</summary>
    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
