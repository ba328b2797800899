namespace GalnoRel.Core.Models;

/// <summary>Extra hardware the booth may be wired to. Kept in the profile; not acted on yet.</summary>
public sealed class HardwareSettings
{
    /// <summary>Pulses a trigger line for a studio flash at the moment of capture.</summary>
    public bool ExternalFlash { get; set; }

    /// <summary>A handheld remote starts the session instead of a touch on the screen.</summary>
    public bool ClickerMode { get; set; }

    /// <summary>Drops the screen and camera to low power between guests.</summary>
    public bool AutoStandby { get; set; }
}
