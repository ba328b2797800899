namespace GalnoRel.Core.Licensing;

// A plugin license is the same proof as the product license and a different
// entitlement.
//
// The proof is identical: genuine (signature), bound to this machine (fingerprint),
// and still in force (the embedded expiry and status).
//
// The entitlement is narrower: the product license asks "may this machine run this
// product", a plugin license asks "is this plugin unlocked here". Both read the same
// verified payload; neither may answer for the other.
public sealed record PluginLicense(
    PluginInfo Plugin,
    ActivationPayload Payload,
    LicenseStatus Status,
    string Reason)
{
    /// <summary>
    /// Only Licensed unlocks; every other status keeps the plugin locked.
    /// </summary>
    public bool Unlocks => Status is LicenseStatus.Licensed;
}
