using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
/// Tri-state for nullable JSON fields (Move target parenting): absent key =
/// unchanged, present null = clear (become a root item), present string=
/// re-parent. A plain nullable property can't tell the latter two apart.
/// </summary>
[JsonConverter(typeof(OptionalParentConverter))]
public readonly record struct OptionalParent(bool IsSet, string? Value);

internal sealed class OptionalParentConverter : JsonConverter<OptionalParent>
{
    /// <summary>
    /// The converter runs only when the key is present, so IsSet is always true here; an absent key
    /// keeps the default, IsSet false. A token that is neither string nor null makes GetString
    /// throw.
    /// </summary>
    public override OptionalParent Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(IsSet: true, reader.TokenType == JsonTokenType.Null ? null : reader.GetString());

    public override void Write(
        Utf8JsonWriter writer, OptionalParent value, JsonSerializerOptions options)
    {
        if (value.Value is null) writer.WriteNullValue();
        else                     writer.WriteStringValue(value.Value);
    }
}
