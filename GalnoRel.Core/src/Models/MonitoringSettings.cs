namespace GalnoRel.Core.Models;

/// <summary>
/// How the booth watches its own hardware, what it does when a device faults, and the alerts it
/// sends the operator's phone.
/// </summary>
public sealed class MonitoringSettings
{
    /// <summary>The ntfy topic fault alerts are posted to. Empty sends none.</summary>
    public string? AlertTopic { get; set; }

    /// <summary>Each kind of alert, by its id.</summary>
    public Dictionary<string, AlertRule> Alerts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long the same alert is held back after it was sent.</summary>
    public int AlertRepeatMinutes { get; set; } = 30;

    /// <summary>How often the printer and camera are checked. 0 turns checking off.</summary>
    public int HealthCheckIntervalSeconds { get; set; } = 60;

    /// <summary>How long a passing fault message stays on screen.</summary>
    public int FaultMessageDurationSeconds { get; set; } = 8;

    /// <summary>Whether Windows is asked if the printer is ready before each job.</summary>
    public bool PreflightPrinterBeforePrinting { get; set; } = true;

    /// <summary>Whether the camera is reopened on its own when it stops sending frames.</summary>
    public bool AutoReconnectCamera { get; set; } = true;

    /// <summary>Whether a device fault takes the booth out of service.</summary>
    public bool TakeOutOfServiceOnFault { get; set; }

    /// <summary>Shown full screen while the booth is out of service.</summary>
    public string OutOfServiceMessage { get; set; } = "Sorry, the booth is out of service right now.";
}
