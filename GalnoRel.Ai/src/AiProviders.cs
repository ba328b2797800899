using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Ai;

/// <summary>
/// Turns the saved settings into a transformer. Returning null is how "no
/// provider is set up" is said.
/// </summary>
public static class AiProviders
{
    public static IAiPhotoTransformer? Create(AiSettings settings, TestingSettings? testing = null)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Test mode wins over an empty key, so a no-key rehearsal still runs
        // the stage it exists to test.
        if (testing is not null && testing.Enabled && testing.MockAi)
        {
            // A negative configured delay is clamped to zero.
            return new MockAiProvider(TimeSpan.FromMilliseconds(Math.Max(0, testing.MockAiDelayMs)),
                testing.MockAiRefuses);
        }

        // Null here is the "no provider is set up" answer.
        if (!settings.HasConnection)
        {
            return null;
        }

        // The key may be blank. The provider constructors then throw ArgumentException, which is
        // caught below and also gives null.
        var key = settings.Get("ApiKey");
        var model = settings.Get("Model");

        try
        {
            // A service id outside this list also gives null.
            return AiServices.Resolve(settings).Id switch
            {
                "Gemini" => new GeminiImageProvider(key, model),
                "OpenAI" => new OpenAiImageProvider(key, model, settings.Get("Quality")),
                "Fal" => new FalImageProvider(key, model),
                "Replicate" => new ReplicateImageProvider(key, model, settings.Get("ImageInput")),
                "Bfl" => new BflImageProvider(key, model),
                _ => null,
            };
        }
        catch (ArgumentException)
        {
            // A key that will not even be accepted by the constructor.
            return null;
        }
    }
}
