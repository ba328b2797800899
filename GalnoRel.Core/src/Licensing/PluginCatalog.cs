namespace GalnoRel.Core.Licensing;

// The set of plugins this build knows about. Shipped data, the same as the product
// public key: a key whose plugin is not here cannot unlock anything, and a plugin this
// build has no feature for has nothing it could unlock.
public static class PluginCatalog
{
    /// <summary>
    /// Must equal the id of its entry in All, or lookups through this constant find nothing.
    /// </summary>
    public const string SessionRecording = "session-recording";

    /// <summary>
    /// Case-insensitive; an unknown or null id returns null, and Judge then refuses the token.
    /// </summary>
    public static PluginInfo? Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    public static readonly IReadOnlyList<PluginInfo> All =
    [
        new("session-recording", "JalleDor Features",
            "Session recording, prices in your designs, and changing prices and the strip " +
            "from the monitor page. Its own tab under Booth."),
    ];
}
