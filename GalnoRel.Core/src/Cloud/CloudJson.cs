using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// One set of serializer settings for everything the cloud code writes and reads back, so
/// field names, enum strings, and omitted null properties agree everywhere.
/// </summary>
public static class CloudJson
{
    /// <summary>
    /// Written as indented text rather than on one line, so a person can read the files.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Names are matched case-insensitively and enums are read as strings only when these same
    /// Options are passed on the way back in, as the queue does.
    /// </summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
