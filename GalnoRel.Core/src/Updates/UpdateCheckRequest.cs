namespace GalnoRel.Core.Updates;

/// <summary>
/// What a check sends, as camel-case JSON: this build's version, the channel, the machine's
/// fingerprint and the licence key. Nothing the user typed about themselves.
/// </summary>
public sealed class UpdateCheckRequest
{
    public string Version { get; set; } = "";

    /// <summary>"stable" or "beta".</summary>
    public string Channel { get; set; } = "stable";

    public string Machine { get; set; } = "";

    public string Key { get; set; } = "";
}
