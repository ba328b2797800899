/*
 * Carries a prompt with an optional model name and optional reference data as byte arrays.
 */
namespace GalnoRel.Core.Abstractions;

public sealed record AiRequest(
    string Prompt,
    string? Model = null,
    IReadOnlyList<byte[]>? References = null);
