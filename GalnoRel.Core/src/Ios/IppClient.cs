using System.Net.Http.Headers;

namespace GalnoRel.Core.Ios;

/// <summary>A printer's state as seen over IPP, shaped the way the rest of the booth reads it —
/// names of problems, media, and formats — so the panels need no second flavour of data.</summary>
public sealed record IppPrinterInfo(
    string Name,
    string Model,
    int State,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Media,
    string MediaDefault,
    IReadOnlyList<string> MediaReady,
    IReadOnlyList<string> Formats)
{
    /// <summary>
    /// IPP printer-state values: 3 is idle, 4 is processing, 5 is stopped. Any other value reads
    /// "Unknown", including the 0 that From stores when the state is missing or not an integer.
    /// </summary>
    public string StateText => State switch { 3 => "Ready", 4 => "Printing", 5 => "Stopped", _ => "Unknown" };

    /// <summary>
    /// Missing name or model become empty strings. Only a trailing -error, -warning or -report is
    /// stripped, so "media-jam-error" becomes "Paper jam". Unmapped keywords pass through stripped.
    /// Distinct keeps "media-empty" and "media-needed" as one "Out of paper".
    /// </summary>
    public static IppPrinterInfo From(IppResponse r) => new(
        r.First("printer-name") ?? "",
        r.First("printer-make-and-model") ?? "",
        r.Attributes.TryGetValue("printer-state", out var s) && s.Count > 0 && s[0] is int i ? i : 0,
        // Reasons arrive as "media-empty-warning" and worse; the phone wants the plain word.
        r.All("printer-state-reasons").Select(reason => System.Text.RegularExpressions.Regex.Replace(reason, "-(error|warning|report)$", ""))
            .Select(reason => reason switch
            {
                "media-empty" or "media-needed" => "Out of paper",
                "media-low" => "Paper low",
                "media-jam" => "Paper jam",
                "marker-supply-empty" => "Ribbon empty",
                "marker-supply-low" => "Ribbon low",
                "door-open" or "cover-open" => "Cover open",
                "offline" or "connecting-to-device" => "Printer not connected",
                "none" or "" => null,
                _ => reason,
            })
            .OfType<string>().Distinct().ToList(),
        r.All("media-supported"),
        r.First("media-default"),
        r.All("media-ready"),
        r.All("document-format-supported"));
}

/// <summary>An IPP refusal or an unreachable printer, already worded for the phone.</summary>
public sealed class IppException : Exception
{
    public IppException(string message) : base(message) { }
}

/// <summary>
/// Talks to a printer over IPP — <see href="https://tools.ietf.org/html/rfc8011">the same little
/// HTTP protocol</see> every other AirPrint speaker uses. The printer is on its own Wi-Fi, so
/// this client is too: there is no internet involved.
/// </summary>
public sealed class IppClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Shared by concurrent calls. Interlocked.Increment gives each request its own id, starting at
    /// 1.
    /// </summary>
    private int _requestId;

    /// <summary>
    /// A caller-supplied HttpClient keeps its own timeout.
    /// </summary>
    public IppClient(HttpClient? http = null) =>
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>What the printer reports about itself.</summary>
    public async Task<IppPrinterInfo> GetInfoAsync(string printerUri, CancellationToken ct = default)
    {
        var r = await SendAsync(printerUri, Ipp.GetPrinterAttributesRequest(
            printerUri, Interlocked.Increment(ref _requestId)), ct);
        return IppPrinterInfo.From(r);
    }

    /// <summary>
    /// Hands a document to the printer and returns the job id. <paramref name="format"/> is what
    /// the bytes are — JPEG by default.
    /// </summary>
    public async Task<int> PrintAsync(
        string printerUri, byte[] document, string? media, int copies, string jobName,
        CancellationToken ct = default, string format = "image/jpeg")
    {
        var r = await SendAsync(printerUri, Ipp.PrintJobRequest(
            printerUri, Interlocked.Increment(ref _requestId), jobName, format, media, copies, document), ct);
        // 0 means the reply carried no integer job-id.
        return r.Attributes.TryGetValue("job-id", out var v) && v.Count > 0 && v[0] is int id ? id : 0;
    }

    /// <summary>A job's state and the printer's reasons for it.</summary>
    public async Task<(int State, IReadOnlyList<string> Reasons)> JobStateAsync(
        string printerUri, int jobId, CancellationToken ct = default)
    {
        var r = await SendAsync(printerUri, Ipp.GetJobAttributesRequest(
            printerUri, Interlocked.Increment(ref _requestId), jobId), ct);
        return (r.Attributes.TryGetValue("job-state", out var v) && v.Count > 0 && v[0] is int s ? s : 0,
                r.All("job-state-reasons"));
    }

    private async Task<IppResponse> SendAsync(string printerUri, byte[] body, CancellationToken ct)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");

        HttpResponseMessage response;
        // If the caller's token fired, the cancellation propagates as is. A TaskCanceledException
        // without it comes from the HttpClient timeout.
        try { response = await _http.PostAsync(Ipp.HttpUri(printerUri), content, ct); }
        catch (HttpRequestException e)
        { throw new IppException("The printer can't be reached. Is this device on the printer's Wi-Fi? (" + e.Message + ")"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new IppException("The printer didn't answer in time."); }

        // Disposes the response on every path, including the throws below.
        using (response)
        {
            // A non-2xx answer is reported before the body is parsed as IPP.
            if (!response.IsSuccessStatusCode)
                throw new IppException($"The printer answered HTTP {(int)response.StatusCode}.");
            var parsed = Ipp.Parse(await response.Content.ReadAsByteArrayAsync(ct));
            if (!parsed.Ok)
            {
                // "That paper size, out of paper" is worth saying; a bare status code is not.
                var message = parsed.First("status-message");
                // Status prints as four hex digits, so 1024 shows as 0x0400.
                throw new IppException((message is { Length: > 0 } ? $"The printer refused: {message}" : "The printer refused the job")
                                       + $" (IPP 0x{parsed.Status:X4}).");
            }
            return parsed;
        }
    }
}
