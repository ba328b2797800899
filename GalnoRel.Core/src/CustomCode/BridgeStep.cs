using GalnoRel.Core.Models;

namespace GalnoRel.Core.CustomCode;

/// <summary>
/// What the code on this laptop hands back for one steering: actions, a recipient,
/// a repost flag, a request for the host to do the work, or an error.
/// </summary>
public sealed record BridgeStep
{
    /// <summary>
    /// Defaults to an empty list, so a step built without actions still iterates.
    /// </summary>
    public IReadOnlyList<BoothAction> Actions { get; init; } = Array.Empty<BoothAction>();
    public string? Recipient { get; init; }
    public bool? Repost { get; init; }
    /// <summary>
    /// "Don't do the device's job — tell us what kind of thing to do instead."
    /// <c>hand:photo</c>/<c>hand:video</c>/<c>hand:print</c>/<c>hand:gif</c>.
    /// </summary>
    public string? HostCommand { get; init; }
    /// <summary>The code explaining itself — shown, never swallowed.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// Each factory sets exactly one part and leaves the others at their defaults.
    /// </summary>
    public static BridgeStep Run(params BoothAction[] actions) => new() { Actions = actions };
    public static BridgeStep Host(string command) => new() { HostCommand = command };
    public static BridgeStep Fail(string message) => new() { Error = message };
}
