namespace GalnoRel.Core.Ios;

using GalnoRel.Core.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Talks to the Vertex account service, where an operator signs in, holds device licenses
/// and lists the booths and devices of the account.
/// </summary>
/// <remarks>
/// The password never leaves this machine: the service gets the key derived from it
/// (<see cref="VertexAccountKeys.AuthKey" />). Every call after sign-in carries the session
/// it returned. A refusal throws <see cref="IosServiceException" /> with the service's own
/// sentence, since that is what the operator reads.
/// </remarks>
public sealed class IosService
{
    public const string DefaultServiceUrl = "https://account-worker.example/";

    /// <summary>One client for every call; a slow server ends as a timeout, not a hung page.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Uri _base;

    public IosService() : this(new Uri(DefaultServiceUrl)) { }

    /// <summary>Points the client at another service, such as a test's stand-in.</summary>
    internal IosService(Uri baseAddress) => _base = baseAddress;

    /// <summary>Where an account is made and licenses are managed in a browser.</summary>
    public Uri AccountPage => new(_base, "account");

    /// <summary>Signs in and returns the session the other calls carry.</summary>
    public async Task<string> SignInAsync(string email, string password)
    {
        var reply = await SendAsync(HttpMethod.Post, "api/signin", null, new
        {
            email = VertexAccountKeys.Normalize(email),
            auth = Convert.ToBase64String(VertexAccountKeys.AuthKey(email, password)),
        });
        return reply.GetProperty("session").GetString() ?? "";
    }

    public async Task<IosAccountInfo> AccountAsync(string session) =>
        (await SendAsync(HttpMethod.Get, "api/account", session, null)).Deserialize<IosAccountInfo>(Json)
        ?? throw new IosServiceException("The Vertex server sent an empty account.");

    /// <summary>Adds a device license key to the account.</summary>
    public Task AttachAsync(string session, string key) =>
        SendAsync(HttpMethod.Post, "api/licenses", session, new { key });

    /// <summary>
    /// Tells the account which version of the booth is newest, where the devices download it
    /// and the key that opens it.
    /// </summary>
    public Task RegisterAsync(string session, Profile profile, byte[] packageKey, int version) =>
        SendAsync(HttpMethod.Post, "api/booths", session,
            new IosBooth(profile.Id, profile.Name, profile.Cloud.PublicBaseUrl, packageKey, version, DateTime.UtcNow));

    /// <summary>"auto" updates the device between guests; "ask" waits for the guest to agree.</summary>
    public Task SetPolicyAsync(string session, string deviceId, string policy) =>
        SendAsync(HttpMethod.Put, "api/devices/" + Uri.EscapeDataString(deviceId), session, new { policy });

    /// <summary>Signs the device out and frees its license.</summary>
    public Task RemoveDeviceAsync(string session, string deviceId) =>
        SendAsync(HttpMethod.Delete, "api/devices/" + Uri.EscapeDataString(deviceId), session, null);

    public Task SignOutAccountAsync(string session) =>
        SendAsync(HttpMethod.Post, "api/signout", session, null);

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, string? session, object? body)
    {
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);

        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonElement json = default;
        // A reply that is not JSON leaves json undefined; a success then reads as empty.
        try { if (text.Length > 0) json = JsonSerializer.Deserialize<JsonElement>(text); } catch (JsonException) { }

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            var said = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e)
                ? e.GetString() : null;
            // A refused session means signed out; refused sign-in details are just a wrong password.
            throw new IosServiceException(
                said ?? $"The Vertex server answered with error {status}.",
                status,
                signedOut: session is not null && response.StatusCode == HttpStatusCode.Unauthorized,
                needsCode: json.ValueKind == JsonValueKind.Object
                    && json.TryGetProperty("needsCode", out var code) && code.ValueKind == JsonValueKind.True);
        }

        return json;
    }
}

/// <summary>
/// One device paired to the account.
/// </summary>
/// <remarks>
/// <c>AppVersion</c> is the build running on it; <c>RunningVersion</c> is the version of
/// the profile it is showing.
/// </remarks>
public sealed record IosDeviceInfo(
    string DeviceId,
    string Name,
    string Model,
    string AppVersion,
    string Policy,
    string ProfileId,
    string ProfileName,
    int RunningVersion,
    DateTime PairedAt,
    DateTime LastSeenAt);

/// <summary>
/// A failed call to the device service, with the status it answered and whether the
/// caller has to sign in again or enter a code.
/// </summary>
public sealed class IosServiceException : Exception
{
    /// <summary>
    /// The defaults leave Status at 0 and both flags false.
    /// </summary>
    public IosServiceException(string message, int status = 0, bool signedOut = false, bool needsCode = false)
        : base(message)
    {
        Status = status;
        SignedOut = signedOut;
        NeedsCode = needsCode;
    }

    public int Status { get; }

    public bool SignedOut { get; }

    public bool NeedsCode { get; }
}
