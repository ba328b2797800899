namespace GalnoRel.Core.Abstractions;

/// <summary>
/// Refused is kept apart from Failed, so a declined request isn't reported as an error.
/// </summary>
public enum AiOutcome { Done, Refused, Failed }

/// <summary>Transforms a session photo through an AI service.</summary>
public interface IAiPhotoTransformer
{
    /// <summary>Which service this is — its display name.</summary>
    string Service { get; }

    Task<AiResult> TransformAsync(byte[] jpeg, AiRequest request, CancellationToken ct = default);
}
