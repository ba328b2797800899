using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Models;

/// <summary>
/// Reads an enum by name, ignoring case, or by number, and reads a name or number this version
/// does not define as the fallback rather than failing the whole profile. Written back by name.
/// </summary>
public class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly T _fallback;

    public TolerantEnumConverter(T fallback) => _fallback = fallback;

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                // A numeric string would parse to any number, so only a defined member counts.
                var text = reader.GetString();
                return Enum.TryParse(text, ignoreCase: true, out T named) && Enum.IsDefined(named) ? named : _fallback;
            case JsonTokenType.Number:
                if (reader.TryGetInt32(out var number))
                {
                    var value = (T)Enum.ToObject(typeof(T), number);
                    if (Enum.IsDefined(value)) return value;
                }
                return _fallback;
            default:
                // An object or array is skipped whole, so the reader stays in step with the rest.
                reader.Skip();
                return _fallback;
        }
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
