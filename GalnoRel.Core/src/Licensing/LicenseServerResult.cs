namespace GalnoRel.Core.Licensing;

/// <summary>The answer from one server call. Never throws; a refusal is data.</summary>
/// <remarks>
/// Deliberately small: either there is a token to act on, or there is a sentence to
/// show. The token is opaque and signed; nothing on this side edits it.
/// </remarks>
public sealed record LicenseServerResult(bool Success, string? Token, string? ErrorMessage, bool SeatFreed = false)
{
    /// <summary>
    /// A success may carry no token, and LicenseService treats a null or empty token as a refusal.
    /// SeatFreed stays false unless a with-expression sets it.
    /// </summary>
    public static LicenseServerResult Ok(string? token = null) => new(true, token, null);
    public static LicenseServerResult Fail(string message) => new(false, null, message);
}
