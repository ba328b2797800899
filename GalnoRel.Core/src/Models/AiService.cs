namespace GalnoRel.Core.Models;

/// <summary>
/// An AI service the booth can send edits to, with the questions it asks and the models it offers.
/// </summary>
/// <param name="Site">
/// The address of the service's own website, or empty when it has none.
/// </param>
public sealed record AiService(
    string Id,
    string Name,
    string Cost,
    string Setup,
    string Caution,
    IReadOnlyList<AiField> Fields,
    IReadOnlyList<AiModel> Models,
    string Site = "")
{
    /// <summary>
    /// The questions the service cannot go on without, which is what <see cref="AiServices.Missing"/>
    /// reports. A model has a default, so it is never among them.
    /// </summary>
    public IEnumerable<AiField> RequiredFields => Fields.Where(f => f.Required);

    /// <summary>
    /// The model named under <see cref="AiServices.ModelKey"/>, or the service's first one when it
    /// is not among its models.
    /// </summary>
    public AiModel ModelFor(AiSettings settings)
    {
        // Unlike the static ModelFor, an answer the service does not list is replaced by its first
        // model.
        var id = settings.Get(AiServices.ModelKey);
        // The second FirstOrDefault gives null when the service has no models at all.
        return Models.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? Models.FirstOrDefault();
    }
}

/// <summary>
/// The picture-editing services the booth can edit pictures with. <see cref="AiSettings.Service"/> is the
/// one edits are sent to, and <see cref="AiSettings.Settings"/> is filled in with what it asks for.
///
/// Each one's price is what it has published for editing a picture at photo-booth size, at the time
/// this was written, bought over its own API, billed to the account the key belongs to.
/// </summary>
public static class AiServices
{
    /// <summary>
    /// The name the services use for the API key.
    /// </summary>
    public const string ApiKeyKey = "ApiKey";

    /// <summary>
    /// The name the services use for the model they are to run, stored under in
    /// <see cref="AiSettings.Settings"/>. <see cref="ModelFor"/> reads it.
    /// </summary>
    public const string ModelKey = "Model";

    /// <summary>
    /// Default is All[0], so the first entry here is what an unnamed or unknown service resolves
    /// to. Ids are matched ignoring case, so they must differ by more than case. Each Model default
    /// is also that service's first model, so a blank answer and a freshly chosen service land on
    /// the same model. Each model's Cost must lead with its cheaper figure, because ParseCents
    /// reads only the first.
    /// </summary>
    public static readonly IReadOnlyList<AiService> All =
    [
        new(
            Id: "Gemini",
            Name: "Google Gemini (Nano Banana)",
            Cost: "About 4½¢ to 7¢ a photo on Nano Banana 2; 3½¢ on the Lite model. Billed to your Google account, no minimum.",
            Setup: "Go to aistudio.google.com, press Get API key, turn on billing for the project, and paste the key here.",
            Caution: "",
            Fields:
            [
                new("ApiKey", "API key",
                    "Google AI Studio, then Get API key. It is stored unencrypted on this PC, and an exported profile leaves it behind unless you check the box that includes it.",
                    Kind: AiFieldKind.Secret),
                new("Model", "Model",
                    "Nano Banana 2 for most events. Lite is cheaper. Pro costs three times as much.",
                    Required: false, Default: "gemini-3.1-flash-image", Kind: AiFieldKind.Model),
            ],
            Models:
            [
                new("gemini-3.1-flash-image", "Nano Banana 2", "About 4½¢ to 7¢ a photo"),
                new("gemini-3.1-flash-lite-image", "Nano Banana 2 Lite", "About 3½¢ a photo"),
                new("gemini-3-pro-image", "Nano Banana Pro", "About 13½¢ a photo"),
                new("gemini-2.5-flash-image", "Nano Banana (original)", "About 4¢ a photo"),
            ],
            Site: "https://aistudio.google.com"),

        new(
            Id: "OpenAI",
            Name: "OpenAI (GPT Image)",
            Cost: "About 4¢ to 5¢ a photo at medium quality, half a cent at low, around 20¢ at high. A few dollars of credit goes a long way.",
            Setup: "Sign in at platform.openai.com, add $5 of credit, create an API key and paste it here. It is the slowest of the services, so expect a processing screen to stay up for a while.",
            Caution: "OpenAI declines to edit realistic photos of children. Test with a real photo of a child before using it at an event where children may be photographed.",
            Fields:
            [
                new("ApiKey", "API key",
                    "platform.openai.com, then API keys, then Create. It is shown once, so paste it here straight away.",
                    Kind: AiFieldKind.Secret),
                new("Model", "Model", "GPT Image 2 is the current one.",
                    Required: false, Default: "gpt-image-2", Kind: AiFieldKind.Model),
                new("Quality", "Quality", "Medium for most events. Low is fast and cheap. High costs four times as much.",
                    Required: false, Default: "medium", Kind: AiFieldKind.Choice, Options: ["low", "medium", "high"]),
            ],
            Models:
            [
                new("gpt-image-2", "GPT Image 2", "About 4¢ to 5¢ a photo at medium"),
                new("gpt-image-1.5", "GPT Image 1.5", "About 4¢ a photo at medium"),
                new("gpt-image-1-mini", "GPT Image 1 mini", "About 1¢ to 5¢ a photo"),
            ],
            Site: "https://openai.com/api/"),

        new(
            Id: "Fal",
            Name: "fal.ai (many models, one key)",
            Cost: "Roughly the model maker's own price, 3¢ to 8¢ a photo depending on the model. Pay as you go.",
            Setup: "Sign up at fal.ai, add credit, create a key and paste it here. Then pick a model: fal runs Google's, Black Forest Labs', ByteDance's and OpenAI's editing models behind one key.",
            Caution: "Which photos a model accepts is the model maker's rule. A GPT Image model here declines children the same way OpenAI does.",
            Fields:
            [
                new("ApiKey", "API key", "fal.ai, then Keys, then Add key.", Kind: AiFieldKind.Secret),
                new("Model", "Model",
                    "Pick one, or type any fal editing endpoint: the part of its page address after fal.ai/models/, such as fal-ai/flux-pro/kontext.",
                    Required: false, Default: "fal-ai/nano-banana/edit", Kind: AiFieldKind.Model),
            ],
            Models:
            [
                new("fal-ai/nano-banana/edit", "Nano Banana (Google)", "About 4¢ a photo"),
                new("fal-ai/nano-banana-2/edit", "Nano Banana 2 (Google)", "About 5¢ to 8¢ a photo"),
                new("fal-ai/flux-pro/kontext", "FLUX.1 Kontext Pro (Black Forest Labs)", "About 4¢ a photo"),
                new("fal-ai/flux-2-pro/edit", "FLUX.2 Pro (Black Forest Labs)", "About 3¢ to 5¢ a photo"),
                new("fal-ai/gpt-image-2/edit", "GPT Image 2 (OpenAI)", "About 4¢ to 5¢ a photo"),
            ],
            Site: "https://fal.ai"),

        new(
            Id: "Replicate",
            Name: "Replicate",
            Cost: "Most models are billed by the second of compute, and an edit works out around 4¢ to 6¢. Pay as you go.",
            Setup: "Sign up at replicate.com, add credit, and copy your API token. Name a model as owner/name from its page, and set the input name it takes the photo under. It is on the model's page under Input.",
            Caution: "A model nobody has run for a while starts cold, which can add half a minute to the first photo of the evening.",
            Fields:
            [
                new("ApiKey", "API token", "replicate.com, then Account, then API tokens.", Kind: AiFieldKind.Secret),
                new("Model", "Model", "owner/name, as on the model's page.",
                    Required: false, Default: "black-forest-labs/flux-kontext-pro", Kind: AiFieldKind.Model),
                new("ImageInput", "Image input name",
                    "The name this model takes the photo under. It is input_image for the FLUX Kontext models, image_input for Google's Nano Banana, and input_images for FLUX.2. The model's own page lists it under Input.",
                    Required: false, Default: "input_image"),
            ],
            Models:
            [
                new("black-forest-labs/flux-kontext-pro", "FLUX.1 Kontext Pro", "About 4¢ to 6¢ a photo"),
                new("black-forest-labs/flux-kontext-max", "FLUX.1 Kontext Max", "About 8¢ a photo"),
                new("google/nano-banana", "Nano Banana (Google)", "About 4¢ a photo"),
            ],
            Site: "https://replicate.com"),

        new(
            Id: "Bfl",
            Name: "Black Forest Labs (FLUX direct)",
            Cost: "From 3¢ a photo on FLUX.2 Pro, 4¢ on Kontext Pro, 8¢ on Kontext Max. Credits bought up front.",
            Setup: "Sign up at bfl.ai, buy credits, create a key and paste it here. The same FLUX models fal and Replicate run.",
            Caution: "",
            Fields:
            [
                new("ApiKey", "API key", "bfl.ai, then API keys.", Kind: AiFieldKind.Secret),
                new("Model", "Model", "Kontext Pro for most events.",
                    Required: false, Default: "flux-kontext-pro", Kind: AiFieldKind.Model),
            ],
            Models:
            [
                new("flux-kontext-pro", "FLUX.1 Kontext Pro", "About 4¢ a photo"),
                new("flux-kontext-max", "FLUX.1 Kontext Max", "About 8¢ a photo"),
                new("flux-2-pro", "FLUX.2 Pro", "From 3¢ a photo"),
            ],
            Site: "https://bfl.ai"),
    ];

    /// <summary>The service a booth built before there was a choice gets.</summary>
    public static AiService Default => All[0];

    /// <summary>
    /// A null or unknown id gives null rather than throwing, and the match ignores case.
    /// </summary>
    public static AiService? Find(string? id) =>
        id is null ? null : All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The service <paramref name="settings"/> names, falling back to the default.</summary>
    public static AiService Resolve(AiSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A service id that is missing or no longer listed falls back to the first service.
        return Find(settings.Service) ?? Default;
    }

    /// <summary>
    /// Make it the service edits are sent to, filling in any question it asks that nothing has
    /// answered yet with its own default, so choosing a service leaves a working set of answers
    /// rather than an empty one.
    /// </summary>
    public static void Choose(AiSettings settings, AiService service)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(service);
        // The service is set before its defaults are added, so it is named even when it asks
        // nothing with a default.
        var previous = settings.Service;
        settings.Service = service.Id;
        // Fields without a default, such as the API key, are left unanswered so Missing still
        // reports them. TryAdd keeps any answer already present, even one given while another
        // service was chosen, except a model the newly chosen service does not list.
        foreach (var field in service.Fields.Where(f => f.Default.Length > 0))
            if (field.Kind == AiFieldKind.Model
                && !string.Equals(previous, service.Id, StringComparison.OrdinalIgnoreCase)
                && !service.Models.Any(m => string.Equals(m.Id, settings.Get(field.Key), StringComparison.OrdinalIgnoreCase)))
                settings.Settings[field.Key] = field.Default;
            else
                settings.Settings.TryAdd(field.Key, field.Default);
    }

    /// <summary>The questions the service <paramref name="settings"/> names still needs answering for.</summary>
    public static IReadOnlyList<AiField> Missing(AiSettings settings) =>
        Resolve(settings).RequiredFields
            .Where(f => string.IsNullOrWhiteSpace(settings.Get(f.Key)))
            .ToList();

    /// <summary>
    /// The model edits are sent to: the filter's own choice if it has one (so a picture can be
    /// edited with a cheaper or better model than the rest of the show), else the settings',
    /// else the service's first.
    /// </summary>
    public static string ModelFor(AiSettings settings, AiFilter? filter)
    {
        var overridden = filter?.ModelOverride;
        // A null filter, or one with an empty override, defers to the settings.
        if (overridden is { Length: > 0 })
            return overridden;

        // The answer is used as it stands, not checked against the service's models, so a typed
        // fal endpoint is sent as typed.
        var chosen = settings.Get(ModelKey);
        // An empty answer falls through to the service's first model.
        if (chosen.Length > 0)
            return chosen;

        // A service with no models gives an empty id.
        return Resolve(settings).Models.FirstOrDefault()?.Id ?? "";
    }

    /// <summary>
    /// What an edit costs in US dollars, taken from the published price of the model it runs on.
    ///
    /// <paramref name="filter"/> is the filter the edit runs on, when there is one: a
    /// <see cref="AiFilter.ModelOverride"/> edits with a model that may cost more or less than the
    /// rest of the show, and the estimate is meant to be the edit's own rather than the settings'.
    ///
    /// Models the service does not list are costed at 5¢.
    /// </summary>
    public static decimal EstimatedCostPerPhoto(AiSettings settings, AiFilter? filter = null)
    {
        var id = ModelFor(settings, filter);
        // Matched ignoring case, as AiService.ModelFor does, so "Gemini-3-Pro-Image" is costed as
        // the listed model.
        var match = Resolve(settings).Models.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

        // A model the service does not list, such as a typed fal endpoint, is costed at the flat
        // 5¢.
        return match is not null
            ? ParseCents(match.Cost)
            : 0.05m;
    }

    /// <summary>
    /// The cents the first figure in <paramref name="cost"/> is quoted at, as dollars, so
    /// "about 4½¢ to 7¢" is taken to be its cheaper end and estimates the edit at about 4½¢.
    /// </summary>
    public static decimal ParseCents(string cost)
    {
        var whole = new System.Text.StringBuilder();
        var half = false;
        var any = false;

        foreach (var c in cost)
        {
            if (char.IsDigit(c))
            {
                // Consecutive digits are joined, so "13" reads as thirteen rather than one.
                whole.Append(c);
                any = true;
                continue;
            }

            // A ½ straight after the digits adds half a cent and ends the figure, so "About 13½¢"
            // reads as 13 and a half.
            if (c == '½' && any)
            {
                half = true;
                break;
            }

            // Once a digit has been read, any other character ends the figure, so only the first
            // number counts: "About 1¢ to 5¢" gives 1¢ and the 5 is never read. Characters before
            // the first digit, such as "About ", are skipped.
            if ((c == '¢' && any) || any)
                break;
        }

        // A string with no digit, an empty one included, is costed at 5¢, the same figure an
        // unlisted model gets.
        if (!any || !decimal.TryParse(whole.ToString(), out var cents))
            return 5m / 100m;

        // Cents to dollars: 4 with a half gives 4.5 / 100 = $0.045, and "From 3¢" gives $0.03.
        return (cents + (half ? 0.5m : 0m)) / 100m;
    }
}
