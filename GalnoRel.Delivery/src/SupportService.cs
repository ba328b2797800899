using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GalnoRel.Core.Support;
using SupportModel = GalnoRel.Core.Support.SupportReport;

namespace GalnoRel.Delivery;

/// <summary>
/// Sends a support question to a web service by HTTPS POST. The mirror of
/// <see cref="SupportMailer"/>: the same report, the same result, the same failure cases,
/// but reaching support over port 443.
/// </summary>
public static class SupportService
{
    public const int TimeoutMilliseconds = 30_000;

    // The limit the service enforces, named in the message when it refuses a report.
    public const int DailyReportLimit = 10;

    /// <summary>
    /// One client is shared by all sends. When its Timeout expires, it throws an
    /// OperationCanceledException while ct is still uncanceled, and that case is handled below.
    /// Settable so that tests can route the HTTPS address to a stand-in.
    /// </summary>
    internal static HttpClient Http { get; set; } = new()
    {
        Timeout = TimeSpan.FromMilliseconds(TimeoutMilliseconds),
    };

    /// <summary>The body the service expects, exposed so the shape can be tested without a network.</summary>
    internal static Payload BodyFor(SupportModel report)
    {
        // "Reported at" always comes first, ahead of the report's own facts. The date is written
        // in words using the current culture.
        var diagnostics = new List<PayloadFact>
        {
            new() { Name = "Reported at", Value = report.WhenLocal.ToString("dddd, MMMM d, yyyy, h:mm tt") },
        };
        foreach (var f in report.Diagnostics) diagnostics.Add(new PayloadFact { Name = f.Name, Value = f.Value });
        // A null Message or ReplyTo is sent as "", so every field in the posted JSON is a string.
        return new Payload
        {
            Kind = SupportModel.NameOf(report.Kind),
            Message = (report.Message ?? "").Trim(),
            ReplyTo = (report.ReplyTo ?? "").Trim(),
            Diagnostics = diagnostics,
        };
    }

    public static async Task<SupportSendResult> SendAsync(
        SupportModel report, SupportSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.HasService)
            return SupportSendResult.Failed(
                "This copy of GalnoRel has no support address to send to, so the report cannot be sent from here.");

        try
        {
            // The URL is trimmed, so surrounding whitespace from settings does not break the
            // request.
            using var response = await Http.PostAsJsonAsync(settings.ServiceUrl.Trim(), BodyFor(report), ct)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return SupportSendResult.Ok;
            // A 429 is shown as the daily cap. The number comes from DailyReportLimit, not from
            // the response.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return SupportSendResult.Failed(
                    $"That is {DailyReportLimit} reports from this booth today, which is the limit. " +
                    "The report can be sent again tomorrow.");
            return SupportSendResult.Failed(
                $"Support could not take the report (error {(int)response.StatusCode}).");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return SupportSendResult.Failed("Sending was canceled before it finished.");
        }
        catch (OperationCanceledException)
        {
            return SupportSendResult.Failed(
                "Support did not answer in time. The internet connection here may be blocking it.");
        }
        catch (Exception e)
        {
            return SupportSendResult.Failed("The report could not be sent: " + e.Message);
        }
    }

    /// <summary>
    /// The shape posted to the service.
    /// </summary>
    internal sealed class Payload
    {
        /// <summary>
        /// The JSON names are fixed here, independent of serializer options. The "" defaults keep
        /// nulls out of the body.
        /// </summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("replyTo")] public string ReplyTo { get; set; } = "";
        [JsonPropertyName("diagnostics")] public List<PayloadFact> Diagnostics { get; set; } = new();
    }

    internal sealed class PayloadFact
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("value")] public string Value { get; set; } = "";
    }
}
