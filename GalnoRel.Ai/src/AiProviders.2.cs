using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Ai;

/// <summary>Builds the right provider out of the saved settings, or a mock when testing wants one.</summary>
public static class AiProviders
{
    /// <summary>
    /// Null when nothing is configured, which callers read as AI being off. A bad key or an
    /// unknown model id never throws out of here, because a typo in settings should not be able
    /// to keep the booth from starting.
    /// </summary>
    public static IAiPhotoTransformer? Create(AiSettings settings, TestingSettings? testing = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The mock takes priority even when a real service is configured; a negative delay is
        // clamped to zero.
        if (testing is { Enabled: true, MockAi: true })
            return new MockAiProvider(
                TimeSpan.FromMilliseconds(Math.Max(0, testing.MockAiDelayMs)),
                testing.MockAiRefuses);
        if (!settings.HasConnection)
            return null;
        // Read before the switch, so each provider checks its own key and throws ArgumentException
        // when it is blank.
        var apiKey = settings.Get("ApiKey");
        var model = settings.Get("Model");
        try
        {
            // An unrecognised service id gives null, the same as AI being off.
            return AiServices.Resolve(settings).Id switch
            {
                "Gemini" => new GeminiImageProvider(apiKey, model),
                "OpenAI" => new OpenAiImageProvider(apiKey, model, settings.Get("Quality")),
                "Fal" => new FalImageProvider(apiKey, model),
                "Replicate" => new ReplicateImageProvider(apiKey, model, settings.Get("ImageInput")),
                "Bfl" => new BflImageProvider(apiKey, model),
                _ => null,
            };
        }
        catch (ArgumentException)
        {
            // A constructor rejecting a blank key ends up here, keeping startup free of
            // exceptions.
            return null;
        }
    }
}
