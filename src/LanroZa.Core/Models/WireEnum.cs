using System.Collections.Frozen;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
/// Carries wire enums as bare strings. Names come from <see cref="JsonStringEnumMemberNameAttribute"/>
/// or the field name; both directions share one name map.
/// </summary>
public sealed class WireEnumConverter<TEnum> :
    JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    /// <summary>
    /// Every named constant's wire name → value, built once per closed generic, compared ordinally.
    /// </summary>
    private static readonly FrozenDictionary<string, TEnum> ByName;

    /// <summary>Value → wire name, for the writer.</summary>
    private static readonly FrozenDictionary<TEnum, string> ByValue;

    /// <summary><c>Unknown</c>'s value when the enum declares one, else null.</summary>
    private static readonly TEnum? Unknown;

    /// <summary>
    /// Runs once per closed generic type, so every converter instance of one enum shares these
    /// maps.
    /// </summary>
    static WireEnumConverter()
    {
        var byName = new Dictionary<string, TEnum>(StringComparer.Ordinal);
        var byValue = new Dictionary<TEnum, string>();
        foreach (var field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var value = (TEnum)field.GetValue(null)!;
            // Unknown is kept out of both maps. Writing it therefore throws, and reading a name
            // outside the map falls back to it.
            if (field.Name == "Unknown")
            {
                Unknown = value;
                continue;
            }

            var name = field.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name ?? field.Name;
            // If two constants share a wire name or a value, the later field overwrites the
            // earlier entry.
            byName[name] = value;
            byValue[value] = name;
        }
        ByName = byName.ToFrozenDictionary(StringComparer.Ordinal);
        ByValue = byValue.ToFrozenDictionary();
    }

    public static string? ToWire(TEnum value) => ByValue.GetValueOrDefault(value);

    /// <returns>The enum, or <c>Unknown</c>; null only when the name is outside the map
    /// and the enum declared no <c>Unknown</c> fallback.</returns>
    public static TEnum? FromWire(string? value) =>
        value is not null && ByName.TryGetValue(value, out var known) ? known : Unknown;

    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numeric tokens are rejected, so enums never travel as their integer values.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"Expected a string for {typeof(TEnum).Name}");
        }

        var value = FromWire(reader.GetString());
        // Reached only when the enum declares no Unknown, so unrecognised names fail loudly
        // instead of being swallowed.
        return value ?? throw new JsonException($"Unknown {typeof(TEnum).Name} value \"{reader.GetString()}\"");
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        var name = ToWire(value) ?? throw new JsonException($"{typeof(TEnum).Name}.{value} has no wire value");
        writer.WriteStringValue(name);
    }
}

/// <summary>
/// Reads an ISO 8601 date and writes it back as UTC with millisecond precision and a <c>Z</c> suffix.
/// </summary>
public sealed class IsoDateConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// The offset in the text is preserved here; only Write normalises to UTC.
    /// </summary>
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetDateTimeOffset();

    /// <summary>
    /// Converts to UTC and cuts off sub-millisecond digits. For example, 12:00:00.1234567+02:00 is
    /// written as 10:00:00.123Z.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
}
