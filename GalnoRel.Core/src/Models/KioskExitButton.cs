namespace GalnoRel.Core.Models;

/// <summary>
/// The exit button an attendant leaves kiosk mode with: on every screen while the password is
/// required to leave, top-left unless a screen moved it. Hidden, its spot still asks for the password.
/// </summary>
public static class KioskExitButton
{
    /// <summary>The smallest the button may be, as a fraction of the screen.</summary>
    private const double MinSize = 0.03;

    /// <summary>Where the button sits on a screen that never moved it.</summary>
    public static LayoutRegion DefaultRegion => new() { X = 0.01, Y = 0.01, Width = 0.06, Height = 0.08 };

    /// <summary>Whether the booth has an exit button: the password is in use and required to leave.</summary>
    public static bool IsInUse(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.Security.PasswordActive && profile.Security.RequirePasswordToExit;
    }

    /// <summary>Whether guests see the button on <paramref name="screen"/>.</summary>
    public static bool ShowsOn(Profile profile, Screen screen)
        => IsInUse(profile) && profile.Security.ShowExitButton && !screen.HideExitButton;

    /// <summary>The profile's screens that show the button.</summary>
    public static IReadOnlyList<Screen> ScreensShowingIt(Profile profile)
        => profile.Screens.Where(s => ShowsOn(profile, s)).ToList();

    /// <summary>Where the button sits on <paramref name="screen"/>.</summary>
    public static LayoutRegion RegionFor(Screen screen)
        => screen.ExitButtonRegion is { } region ? Constrain(region) : DefaultRegion;

    /// <summary>A copy of <paramref name="region"/> no smaller than the least size and wholly on the screen.</summary>
    public static LayoutRegion Constrain(LayoutRegion region)
    {
        var width = Math.Clamp(region.Width, MinSize, 1);
        var height = Math.Clamp(region.Height, MinSize, 1);
        return new LayoutRegion
        {
            X = Math.Clamp(region.X, 0, 1 - width),
            Y = Math.Clamp(region.Y, 0, 1 - height),
            Width = width,
            Height = height,
        };
    }
}
