namespace GalnoRel.Core.Models;

/// <summary>
/// How a field is answered, which is what tells a form box apart from a password box.
/// </summary>
public enum AiFieldKind
{
    /// <summary>A box the visitor can read.</summary>
    Text,

    /// <summary>A box whose contents hide as they are typed, such as an API key.</summary>
    Secret,

    /// <summary>A choice from <see cref="AiField.Options"/>.</summary>
    Choice,

    /// <summary>
    /// One of the service's own models, answered as a choice from <see cref="AiService.Models"/>.
    /// </summary>
    Model,
}

/// <summary>
/// A question a <see cref="AiService"/>'s box asks, so the booth can ask it in its own editor and
/// say what the answer is for beneath it.
/// </summary>
public sealed record AiField(
    string Key,
    string Label,
    string Info,
    bool Required = true,
    string Default = "",
    AiFieldKind Kind = AiFieldKind.Text,
    IReadOnlyList<string>? Options = null);
