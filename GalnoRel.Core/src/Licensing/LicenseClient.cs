using System.Net.Http.Json;
using System.Text.Json;

namespace GalnoRel.Core.Licensing;

/// <summary>
/// Speaks to the GalnoRel licensing Worker over an HTTPS JSON surface.
/// Nothing here decides what a key is worth. It carries bytes to the server
/// and bytes back.
/// </summary>
/// <remarks>
/// A refusal keeps the server's one-sentence reason, because that sentence is
/// what the operator reads to the customer. Throwing it away and substituting a
/// generic line would make every expired license look like a network error.
/// </remarks>
public sealed class LicenseClient : ILicenseServer
{
    public const string DefaultServerUrl = "https://license-worker.example";

    private readonly HttpClient _http;

    public LicenseClient(string? baseUrl = null, HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient();
        // A supplied HttpClient that already has a BaseAddress keeps it, and baseUrl is then
        // ignored.
        _http.BaseAddress ??= new Uri(baseUrl ?? DefaultServerUrl);
        // Caps the wait so a check-in cannot hang. An infinite timeout or the default 100 seconds
        // becomes 10 seconds, while a supplied 12 seconds is kept.
        if (_http.Timeout == Timeout.InfiniteTimeSpan || _http.Timeout > TimeSpan.FromSeconds(15))
            _http.Timeout = TimeSpan.FromSeconds(10);
    }

    public Task<LicenseServerResult> ActivateAsync(string key, string machine, string appVersion, CancellationToken ct = default) =>
        PostAsync("/activate", new { key, machine, app = "galnorel", version = appVersion }, ct);

    public Task<LicenseServerResult> ValidateAsync(string key, string instanceId, string machine, string appVersion, CancellationToken ct = default) =>
        PostAsync("/validate", new { key, instanceId, machine, version = appVersion }, ct);

    public Task<LicenseServerResult> DeactivateAsync(string key, string instanceId, CancellationToken ct = default) =>
        PostAsync("/deactivate", new { key, instanceId }, ct);

    public Task<LicenseServerResult> ActivatePluginAsync(string key, string machine, string appVersion, CancellationToken ct = default) =>
        PostAsync("/plugin/activate", new { key, machine, app = "galnorel", version = appVersion }, ct);

    /// <summary>
    /// Not part of ILicenseServer, so it is reachable only through a LicenseClient reference.
    /// </summary>
    public Task<LicenseServerResult> PushTokenAsync(string pluginKey, string instanceId, string machine, CancellationToken ct = default) =>
        PostAsync("/push/token", new { key = pluginKey, instanceId, machine }, ct);

    public Task<LicenseServerResult> WatchAsync(string pluginKey, string instanceId, string machine,
        string? booth, string? name, int minutes, IEnumerable<object> targets,
        IEnumerable<long[]> open, bool off, CancellationToken ct = default) =>
        PostAsync("/push/watch", new
        {
            key = pluginKey, instanceId, machine, booth, name,
            minutes,
            targets,
            open,
            off
        }, ct);

    private async Task<LicenseServerResult> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, ct).ConfigureAwait(false);
            // The body is read before the status is checked, so an error response can supply its
            // own message. A body that is not JSON throws JsonException, which ends in the generic
            // unreachable message even when the server did answer.
            var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The server's "error" string is shown as is. Without one, a 503 for example reads
                // "The license server returned an error (503)."
                var message = json.ValueKind == JsonValueKind.Object
                              && json.TryGetProperty("error", out var e)
                              && e.ValueKind == JsonValueKind.String
                    ? e.GetString() ?? "That request was not accepted."
                    : $"The license server returned an error ({(int)response.StatusCode}).";
                // A 410 carrying seatFreed means the server already released this
                // seat; the flag is passed on so the caller can tell it apart.
                var freed = response.StatusCode == System.Net.HttpStatusCode.Gone
                            && json.ValueKind == JsonValueKind.Object
                            && json.TryGetProperty("seatFreed", out var sf) && sf.ValueKind == JsonValueKind.True;
                return LicenseServerResult.Fail(message) with { SeatFreed = freed };
            }
            // A success without a string "token" field becomes Ok(null), which callers treat as a
            // refusal.
            return LicenseServerResult.Ok(
                json.ValueKind == JsonValueKind.Object
                && json.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String
                    ? token.GetString()
                    : null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            // TaskCanceledException covers both the timeout and cancellation through ct, so
            // neither one throws to the caller. Exceptions of any other type still propagate.
            return LicenseServerResult.Fail("Could not reach the license server. Check the internet connection and try again.");
        }
    }
}
