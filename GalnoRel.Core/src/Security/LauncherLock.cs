using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Security;

/// <summary>
/// An owner password on the launcher itself, stored as a hash in
/// launcher-lock.json. Each protected action has its own switch.
/// Deleting the file removes the lock. It locks the launcher, not the PC.
/// </summary>
public sealed class LauncherLock
{
  public static string FilePath { get; set; } = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "GalnoRel", "launcher-lock.json");

  private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

  /// <summary>
  /// PBKDF2-SHA256 together with its own iteration count, salt and key.
  /// Never the password itself.
  /// </summary>
  public string PasswordHash { get; set; } = "";

  public bool ProtectCreate { get; set; } = true;

  public bool ProtectManage { get; set; } = true;

  public bool ProtectStudio { get; set; } = true;

  /// <summary>
  /// Off by default: running the booth needs no password unless switched on.
  /// </summary>
  public bool ProtectRun { get; set; }

  [JsonIgnore]
  public bool IsSet => !string.IsNullOrWhiteSpace(PasswordHash);

  /// <summary>
  /// With no password nothing is protected, whatever the switches say. Actions not listed are never
  /// protected.
  /// </summary>
  public bool Protects(LauncherAction action) => IsSet && action switch
  {
    LauncherAction.CreateProfile => ProtectCreate,
    LauncherAction.ManageProfile => ProtectManage,
    LauncherAction.OpenStudio => ProtectStudio,
    LauncherAction.RunBooth => ProtectRun,
    _ => false
  };

  [JsonIgnore]
  public bool ProtectsAnything => IsSet && (ProtectCreate || ProtectManage || ProtectStudio || ProtectRun);

  /// <summary>
  /// Null is checked as empty. With no password set this is always false, so TryChange and
  /// TryRemove fail until one exists.
  /// </summary>
  public bool Verify(string? candidate) => IsSet && PasswordHasher.Verify(candidate ?? "", PasswordHash);

  public bool TrySetFirst(string password)
  {
    // Only for a lock with no password; replacing one goes through TryChange. An empty password is
    // refused.
    if (IsSet || string.IsNullOrEmpty(password)) return false;
    // Changes memory only; Save writes it to disk.
    PasswordHash = PasswordHasher.Hash(password);
    return true;
  }

  public bool TryChange(string oldPassword, string newPassword)
  {
    if (!Verify(oldPassword) || string.IsNullOrEmpty(newPassword)) return false;
    PasswordHash = PasswordHasher.Hash(newPassword);
    return true;
  }

  public bool TryRemove(string password)
  {
    if (!Verify(password)) return false;
    // Clearing the hash turns every protection off through IsSet, while the switches keep their
    // values.
    PasswordHash = "";
    return true;
  }

  /// <summary>Any defect reads as "not set": refusing to start the booth
  /// over a broken lock record would be worse than losing the setting.</summary>
  public static LauncherLock Load()
  {
    try
    {
      // A file holding JSON null also gives a fresh, unset lock.
      return File.Exists(FilePath)
        ? JsonSerializer.Deserialize<LauncherLock>(File.ReadAllText(FilePath), JsonOptions) ?? new()
        : new();
    }
    catch (Exception)
    {
      return new();
    }
  }

  public void Save()
  {
    // The folder may not exist yet on the first save.
    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    // Writing to a temporary file first means a failed write leaves the existing lock file
    // untouched.
    string tmp = FilePath + ".tmp";
    File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
    File.Move(tmp, FilePath, overwrite: true);
  }

  public static string RecoveryHint =>
    $"Forgotten it? Close GalnoRel and delete launcher-lock.json from {Path.GetDirectoryName(FilePath)}. That removes this lock and nothing else. Anyone who can reach that folder can do the same, which is why this protects the launcher, not the PC - lock Windows itself for that.";
}
