using System.Security.Cryptography;
using System.Text;

namespace GalnoRel.Core.Security;

/// <summary>
/// PBKDF2-SHA256, 100,000 rounds, a random salt per hash. The iteration
/// count is stored beside the hash rather than being only a constant.
/// </summary>
public static class PasswordHasher
{
  private const string Prefix = "pbkdf2-sha256";
  private const int DefaultIterations = 100_000;
  private const int MinIterations = 1_000;
  private const int MaxIterations = 1_000_000;
  private const int SaltBytes = 16;
  private const int HashBytes = 32;

  public static string Hash(string password)
  {
    byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
    byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, DefaultIterations, HashAlgorithmName.SHA256, HashBytes);
    // Format is prefix$iterations$salt$key, e.g. "pbkdf2-sha256$100000$" plus 24 base64 characters
    // for the 16-byte salt and 44 for the 32-byte key.
    return $"{Prefix}${DefaultIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
  }

  /// <summary>Malformed input - wrong segment count, a non-numeric or
  /// out-of-range iteration count, bad base64 - is a plain false, never a
  /// throw.</summary>
  public static bool Verify(string password, string storedHash)
  {
    if (string.IsNullOrWhiteSpace(storedHash)) return false;
    // Base64 never contains '$', so a valid hash splits into exactly four parts.
    string[] parts = storedHash.Split('$');
    if (parts.Length != 4 || parts[0] != Prefix) return false;
    // Counts outside 1,000 to 1,000,000 are refused, which bounds the work a stored record can
    // demand of one Verify.
    if (!int.TryParse(parts[1], out int iterations) || iterations < MinIterations || iterations > MaxIterations) return false;

    byte[] salt, hash;
    try
    {
      salt = Convert.FromBase64String(parts[2]);
      hash = Convert.FromBase64String(parts[3]);
    }
    catch (FormatException)
    {
      return false;
    }
    // The key length comes from the stored hash, not HashBytes, so only emptiness is refused here.
    if (salt.Length == 0 || hash.Length == 0) return false;

    // Constant-time: a guess must take exactly as long to refuse at
    // character one as at character nine.
    return CryptographicOperations.FixedTimeEquals(
      Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, hash.Length), hash);
  }

  /// <summary>
  /// Checks the prefix only, not that the rest parses; null gives false.
  /// </summary>
  public static bool IsHash(string value) => value?.StartsWith(Prefix + "$", StringComparison.Ordinal) == true;
}
