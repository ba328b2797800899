/*
 * Routes a support report to the web service sender or the email sender, according to the route in
 * the settings; any other route returns a failed result rather than throwing.
 */
using GalnoRel.Core.Support;

namespace GalnoRel.Delivery;

public static class SupportSender
{
    public static Task<SupportSendResult> SendAsync(SupportReport report, SupportSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(settings);

        // Both senders report their own failures as results, so a returned task carries an outcome
        // rather than throwing.
        return settings.Route switch
        {
            SupportRoute.Service => SupportService.SendAsync(report, settings, ct),
            SupportRoute.Email => SupportMailer.SendAsync(report, settings, ct),
            _ => Task.FromResult(SupportSendResult.Failed(
                $"This copy of {Brand.Name} has not been given anywhere to send reports, so the report cannot be sent from here.")),
        };
    }
}
