using System.Text.Json.Serialization;
using GalnoRel.Core.Security;

namespace GalnoRel.Core.Models;

/// <summary>
/// The admin password and what it guards: leaving kiosk mode, opening Studio, and the exit button
/// on the screens.
/// </summary>
public sealed class KioskSecuritySettings
{
    /// <summary>Whether this profile asks for the admin password at all.</summary>
    public bool UsePassword { get; set; }

    /// <summary>The password as <see cref="PasswordHasher"/> stores it. Empty for none.</summary>
    public string AdminPasswordHash { get; set; } = "";

    public bool RequirePasswordToExit { get; set; } = true;
    public bool RequirePasswordForStudio { get; set; } = true;

    /// <summary>Whether the red exit button shows on the screens; hidden, its spot still works.</summary>
    public bool ShowExitButton { get; set; } = true;

    [JsonIgnore]
    public bool HasPassword => !string.IsNullOrWhiteSpace(AdminPasswordHash);

    /// <summary>A password is set and in use.</summary>
    [JsonIgnore]
    public bool PasswordActive => UsePassword && HasPassword;

    /// <summary>Studio asks for the password before it opens.</summary>
    [JsonIgnore]
    public bool StudioLocked => PasswordActive && RequirePasswordForStudio;

    /// <summary>Whether <paramref name="password"/> is the admin password. With none set, nothing is.</summary>
    public bool VerifyPassword(string password)
        => HasPassword && PasswordHasher.Verify(password ?? "", AdminPasswordHash);
}
