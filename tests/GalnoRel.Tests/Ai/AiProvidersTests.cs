/*
 * Checks provider selection from AiSettings: Create returns null when no service is chosen, and
 * otherwise a provider whose Service matches the chosen service id. Switching service replaces the
 * model, and test mode returns a mock that answers or refuses without any key.
 */
using GalnoRel.Ai;
using GalnoRel.Core;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Tests.Ai;

public class AiProvidersTests
{
    [Fact]
    public void Create_GivesTheChosenServiceAndNullWhenNoneIsSetUp()
    {
        Assert.Null(AiProviders.Create(new AiSettings()));

        // Every listed service is given its own fresh settings and a dummy key, so each Create
        // call reflects only that one choice.
        foreach (var service in AiServices.All)
        {
            var settings = new AiSettings();
            AiServices.Choose(settings, service);
            settings.Settings[AiServices.ApiKeyKey] = "key-" + service.Id;
            Assert.Equal(service.Id, AiProviders.Create(settings, new TestingSettings())!.Service);
        }
    }

    [Fact]
    public void Choose_AnotherServiceSwapsTheLastOnesModelForItsOwnDefault()
    {
        var settings = new AiSettings();
        AiServices.Choose(settings, AiServices.Find("Gemini")!);

        AiServices.Choose(settings, AiServices.Find("OpenAI")!);

        // The earlier service's model must not linger after the switch; with no request model, the
        // new service's default is what is reported.
        Assert.Equal("gpt-image-2", AiServices.ModelFor(settings, null));
    }

    [Fact]
    public async Task TestMode_GivesTheMockEvenWithoutAKey_WhichAnswersOrRefuses()
    {
        var photo = TestPhotos.Jpeg();
        var testing = new TestingSettings { Enabled = true, MockAiDelayMs = 50 };

        // The settings are empty, so with no key only the enabled test mode can produce a provider
        // here.
        var mock = AiProviders.Create(new AiSettings(), testing)!;
        Assert.Equal("Mock", mock.Service);
        var done = await mock.TransformAsync(photo, new AiRequest("anything"));
        Assert.Equal(AiOutcome.Done, done.Outcome);
        // The mock echoes the photo unchanged.
        Assert.Equal(photo, done.Jpeg);
        // 40 ms rather than the configured 50 ms leaves slack for timer resolution.
        Assert.True(done.Elapsed >= TimeSpan.FromMilliseconds(40));

        testing.MockAiRefuses = true;
        // A new provider is created after the refusal flag is set.
        var refused = await AiProviders.Create(new AiSettings(), testing)!.TransformAsync(photo, new AiRequest("anything"));
        Assert.Equal(AiOutcome.Refused, refused.Outcome);
        Assert.Null(refused.Jpeg);
    }
}
