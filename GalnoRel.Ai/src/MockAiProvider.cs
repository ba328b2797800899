using GalnoRel.Core.Abstractions;

namespace GalnoRel.Ai;

/// <summary>
/// The stand-in AI service Testing mode selects. It takes as long as the operator set, then
/// hands the photo back as the "new" one, or refuses it when the refusal path is being shown.
/// No key, no network.
/// </summary>
public sealed class MockAiProvider : IAiPhotoTransformer
{
    private readonly TimeSpan _delay;
    private readonly bool _refuses;

    /// <summary>The booth engine recognises the mock by this name and treats it as ready.</summary>
    public string Service => "Mock";

    public MockAiProvider(TimeSpan delay, bool refuses)
    {
        _delay = delay;
        _refuses = refuses;
    }

    public async Task<AiResult> TransformAsync(byte[] jpeg, AiRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        ArgumentNullException.ThrowIfNull(request);
        var watch = System.Diagnostics.Stopwatch.StartNew();

        // Cancellation during the wait propagates, the same as a real service's.
        await Task.Delay(_delay, ct).ConfigureAwait(false);

        return _refuses
            ? AiResult.Refused("The stand-in AI service refused the photo (Testing)", watch.Elapsed)
            : AiResult.Done(AiImagePrep.EnsureJpeg(jpeg), watch.Elapsed);
    }
}
