namespace GalnoRel.Core.Licensing;

/// <summary>
/// Speaks to the GalnoRel license server. Everything here is a key and an
/// opaque token in, and an opaque token (or a refusal) out. The client never
/// tries to understand or change what the server signed.
/// </summary>
/// <remarks>
/// Activate a seat, check in, free the seat, and optionally activate plugins.
/// Failures never throw across this boundary. A storefront has to keep working
/// when the server is asleep or the customer is offline, so network problems come
/// back as a failed result and the caller makes the choice.
/// </remarks>
public interface ILicenseServer
{
    Task<LicenseServerResult> ActivateAsync(
        string key, string machine, string appVersion, CancellationToken ct = default);

    /// <summary>
    /// Validate and deactivate need the instance id from an earlier activation. Activate has none
    /// yet, and the id arrives inside the signed token.
    /// </summary>
    Task<LicenseServerResult> ValidateAsync(
        string key, string instanceId, string machine, string appVersion,
        CancellationToken ct = default);

    Task<LicenseServerResult> DeactivateAsync(
        string key, string instanceId, CancellationToken ct = default);

    /// <summary>
    /// A server that does not override this refuses plugin activation with a failed result instead
    /// of throwing, so callers can treat every server the same way.
    /// </summary>
    public Task<LicenseServerResult> ActivatePluginAsync(
        string key, string machine, string appVersion, CancellationToken ct = default) =>
        Task.FromResult(LicenseServerResult.Fail("This license server does not offer plugins."));
}
