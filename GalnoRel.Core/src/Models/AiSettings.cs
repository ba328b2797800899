using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// The AI service the booth sends its looks to, the answers it asks for (<see cref="Settings"/>),
/// and the limits on what the booth spends.
/// </summary>
public sealed class AiSettings
{
    /// <summary>Whether photos are sent to the service at all.</summary>
    public bool Enabled { get; set; }

    /// <summary>The <see cref="AiService"/> edits go to, by id. Blank or unknown means the first service.</summary>
    public string Service { get; set; } = "";

    /// <summary>What the service asks for, by <see cref="AiField.Key"/>: the API key, the model, and so on.</summary>
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>AI photos allowed in one event. 0 is no limit.</summary>
    public int EventCap { get; set; }

    /// <summary>AI photos allowed in one day, whatever the event limit says. 0 is no limit.</summary>
    public int DailyCap { get; set; }

    /// <summary>How long to wait for one photo before using the original.</summary>
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>Whether a failed photo is tried once more. A refused one never is.</summary>
    public bool RetryOnFailure { get; set; }

    /// <summary>Added to the end of a look's prompt when the look asks to keep faces.</summary>
    public string KeepFacesClause { get; set; } =
        "Keep every person's face, expression and identity exactly as in the original photo.";

    /// <summary>
    /// The answer given for <paramref name="key"/>, found without regard to case; "" when none is.
    /// </summary>
    public string Get(string key)
    {
        if (Settings.TryGetValue(key, out var value)) return value ?? "";
        // A dictionary read from JSON compares case, so the slow way finds "apikey" too.
        return Settings.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value ?? "";
    }

    /// <summary>Whether every question the chosen service cannot go on without is answered.</summary>
    [JsonIgnore]
    public bool HasConnection => AiServices.Missing(this).Count == 0;

    /// <summary>Whether any service's secret, such as an API key, is filled in.</summary>
    [JsonIgnore]
    public bool HasSecret => SecretKeys.Any(key => Get(key).Length > 0);

    /// <summary>On, and with everything the service needs.</summary>
    [JsonIgnore]
    public bool IsReady => Enabled && HasConnection;

    /// <summary>
    /// A copy without any service's secrets, for anything that leaves this studio. Everything else,
    /// the chosen model included, stays.
    /// </summary>
    public AiSettings Sanitized()
    {
        var copy = new AiSettings
        {
            Enabled = Enabled,
            Service = Service,
            Settings = new Dictionary<string, string>(Settings, StringComparer.OrdinalIgnoreCase),
            EventCap = EventCap,
            DailyCap = DailyCap,
            TimeoutSeconds = TimeoutSeconds,
            RetryOnFailure = RetryOnFailure,
            KeepFacesClause = KeepFacesClause,
        };
        foreach (var key in SecretKeys)
            copy.Settings.Remove(key);
        return copy;
    }

    /// <summary>The keys any listed service hides as they are typed.</summary>
    private static IEnumerable<string> SecretKeys => AiServices.All
        .SelectMany(s => s.Fields)
        .Where(f => f.Kind == AiFieldKind.Secret)
        .Select(f => f.Key)
        .Distinct(StringComparer.OrdinalIgnoreCase);
}
