using GalnoRel.Core.Support;

namespace GalnoRel.Delivery;

/// <summary>Chooses the route for one report. An application that holds settings calls this
/// rather than a sender directly, so that the build it ships decides where reports go.</summary>
public static class SupportSender
{
    /// <summary>Sends by the route the settings name:
    /// <see cref="SupportRoute.Smtp"/> over SMTP (<see cref="SupportMailer"/>), or
    /// <see cref="SupportRoute.Service"/> by HTTPS POST (<see cref="SupportService"/>).
    /// </summary>
    public static Task<SupportSendResult> SendAsync(
        SupportReport report, SupportSettings settings, CancellationToken ct = default)
    {
        // Null arguments throw here, before any route is chosen.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(settings);
        // Any Route other than Smtp or Service ends in a failure result instead of an exception.
        return settings.Route switch
        {
            SupportRoute.Smtp => SupportMailer.SendAsync(report, settings, ct),
            SupportRoute.Service => SupportService.SendAsync(report, settings, ct),
            _ => Task.FromResult(SupportSendResult.Failed(
                "This copy of GalnoRel has not been given anywhere to send reports, so the report cannot be sent from here.")),
        };
    }
}
