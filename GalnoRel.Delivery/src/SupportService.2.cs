using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GalnoRel.Core.Support;

namespace GalnoRel.Delivery;

/// <summary>
/// Sends a support report to the support web service configured in <see cref="SupportSettings"/>, which
/// takes it from there without this machine holding any credentials of its own.
/// </summary>
/// <remarks>
/// One POST, JSON in and JSON out. The service does the rest. It never throws for a failure to deliver -
/// see <see cref="SupportSendResult"/>.
/// </remarks>
public static class SupportService
{
    public const int TimeoutMilliseconds = 30_000;

    internal static Payload BodyFor(SupportReport report)
    {
        var facts = new List<PayloadFact>
        {
            new() { Name = "Reported at", Value = report.WhenLocal.ToString("dddd d MMMM yyyy, HH:mm") },
        };

        foreach (var fact in report.Diagnostics)
        {
            facts.Add(new PayloadFact { Name = fact.Name, Value = fact.Value });
        }

        return new Payload
        {
            Kind = SupportReport.NameOf(report.Kind),
            Message = (report.Message ?? "").Trim(),
            ReplyTo = (report.ReplyTo ?? "").Trim(),
            Diagnostics = facts,
        };
    }

    public static async Task<SupportSendResult> SendAsync(SupportReport report, SupportSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(settings);

        if (!settings.HasService)
        {
            return SupportSendResult.Failed(
                $"This copy of {Brand.Name} has no support address to send to, so the report cannot be sent from here.");
        }

        try
        {
            // Trimmed because a URL pasted into settings with a trailing space or newline would
            // otherwise fail to parse.
            using var response = await Http.PostAsJsonAsync(settings.ServiceUrl.Trim(), BodyFor(report), ct)
                                           .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return SupportSendResult.Ok;
            }

            // Not a network failure and not a bug - but worth being explicit about, because "try again
            // tomorrow" is exactly what the message needs to say.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return SupportSendResult.Failed(
                    $"That is {DailyReportLimit} reports from this booth today, which is the limit. " +
                    "The report can be sent again tomorrow.");
            }

            return SupportSendResult.Failed($"Support could not take the report (error {(int)response.StatusCode}).");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return SupportSendResult.Failed("Sending was canceled before it finished.");
        }
        catch (OperationCanceledException)
        {
            return SupportSendResult.Failed("Support did not answer in time. The internet connection here may be blocking it.");
        }
        catch (Exception exception)
        {
            return SupportSendResult.Failed($"The report could not be sent: {exception.Message}");
        }
    }

    public const int DailyReportLimit = 10;

    /// <summary>
    /// Declared below the methods, but as a static field it is initialised before the first send
    /// uses it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMilliseconds(TimeoutMilliseconds) };

    internal sealed class Payload
    {
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("replyTo")] public string ReplyTo { get; set; } = "";
        [JsonPropertyName("diagnostics")] public List<PayloadFact> Diagnostics { get; set; } = [];
    }

    internal sealed class PayloadFact
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("value")] public string Value { get; set; } = "";
    }
}
