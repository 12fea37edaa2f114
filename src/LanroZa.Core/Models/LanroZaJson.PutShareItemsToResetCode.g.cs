using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace LanroZa.Core.Models;

public sealed partial class LanroZaJson : JsonSerializerContext, IJsonTypeInfoResolver
{
    private static JsonParameterInfoValues[] PutShareItemsPayloadCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "Generation",
            ParameterType = typeof(int),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
         new JsonParameterInfoValues
        {
            Name = "Items",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    public JsonTypeInfo<global::LanroZa.Core.Models.PutShareItemsResponse> PutShareItemsResponse
    {
        get => _PutShareItemsResponse ??= (JsonTypeInfo<global::LanroZa.Core.Models.PutShareItemsResponse>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.PutShareItemsResponse));
    }
    private JsonTypeInfo<global::LanroZa.Core.Models.PutShareItemsResponse> Create_PutShareItemsResponse(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.PutShareItemsResponse>(options, out JsonTypeInfo<global::LanroZa.Core.Models.PutShareItemsResponse>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::LanroZa.Core.Models.PutShareItemsResponse> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.PutShareItemsResponse((global::System.Collections.Generic.IReadOnlyList<string>)args[0]),
                PropertyMetadataInitializer = _ => PutShareItemsResponsePropInit(options),
                ConstructorParameterMetadataInitializer = PutShareItemsResponseCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.PutShareItemsResponse).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, modifiers: null),
                SerializeHandler = PutShareItemsResponseSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.PutShareItemsResponse>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] PutShareItemsResponsePropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

        JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.PutShareItemsResponse),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.PutShareItemsResponse)obj).Rejected,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Rejected",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.PutShareItemsResponse).GetProperty("Rejected", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        return properties;
    }
    private void PutShareItemsResponseSerializeHandler(Utf8JsonWriter writer, global::LanroZa.Core.Models.PutShareItemsResponse? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        {
            global::System.Collections.Generic.IReadOnlyList<string>? typedValue = value.Rejected;
            if (typedValue != null)
            {
                writer.WritePropertyName(PropName_rejected);
                IReadOnlyListStringSerializeHandler(writer, typedValue);
            }
        }

        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] PutShareItemsResponseCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "Rejected",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    public JsonTypeInfo<global::LanroZa.Core.Models.PutSharePayloadPayload> PutSharePayloadPayload
    {
        get => _PutSharePayloadPayload ??= (JsonTypeInfo<global::LanroZa.Core.Models.PutSharePayloadPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.PutSharePayloadPayload));
    }
    private JsonTypeInfo<global::LanroZa.Core.Models.PutSharePayloadPayload> Create_PutSharePayloadPayload(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.PutSharePayloadPayload>(options, out JsonTypeInfo<global::LanroZa.Core.Models.PutSharePayloadPayload>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::LanroZa.Core.Models.PutSharePayloadPayload> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.PutSharePayloadPayload{ Generation = (int)args[0], Payload = (string)args[1], VersionId = (string?)args[2] },
                PropertyMetadataInitializer = _ => PutSharePayloadPayloadPropInit(options),
                ConstructorParameterMetadataInitializer = PutSharePayloadPayloadCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.PutSharePayloadPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = PutSharePayloadPayloadSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.PutSharePayloadPayload>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] PutSharePayloadPayloadPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

        JsonPropertyInfoValues<int> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.PutSharePayloadPayload),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.PutSharePayloadPayload)obj).Generation,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Generation",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.PutSharePayloadPayload).GetProperty("Generation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        JsonPropertyInfoValues<string> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.PutSharePayloadPayload),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.PutSharePayloadPayload)obj).Payload,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Payload",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.PutSharePayloadPayload).GetProperty("Payload", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        properties[1].IsRequired = true;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        JsonPropertyInfoValues<string?> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.PutSharePayloadPayload),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.PutSharePayloadPayload)obj).VersionId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = JsonIgnoreCondition.Never,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "VersionId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.PutSharePayloadPayload).GetProperty("VersionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        return properties;
    }
    private void PutSharePayloadPayloadSerializeHandler(Utf8JsonWriter writer, global::LanroZa.Core.Models.PutSharePayloadPayload? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        {
            int typedValue = value.Generation;
            writer.WriteNumber(PropName_generation, typedValue);
        }

        {
            string? typedValue = value.Payload;
            if (typedValue != null)
            {
                writer.WriteString(PropName_payload, typedValue);
            }
        }

        {
            string? typedValue = value.VersionId;
            writer.WriteString(PropName_versionId, typedValue);
        }

        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] PutSharePayloadPayloadCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "Generation",
            ParameterType = typeof(int),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
         new JsonParameterInfoValues
        {
            Name = "Payload",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
         new JsonParameterInfoValues
        {
            Name = "VersionId",
            ParameterType = typeof(string),
            Position = 2,
            IsNullable = true,
            IsMemberInitializer = true,
        },
    };

    public JsonTypeInfo<global::LanroZa.Core.Models.RefreshTokenPayload> RefreshTokenPayload
    {
        get => _RefreshTokenPayload ??= (JsonTypeInfo<global::LanroZa.Core.Models.RefreshTokenPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.RefreshTokenPayload));
    }
    private JsonTypeInfo<global::LanroZa.Core.Models.RefreshTokenPayload> Create_RefreshTokenPayload(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.RefreshTokenPayload>(options, out JsonTypeInfo<global::LanroZa.Core.Models.RefreshTokenPayload>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::LanroZa.Core.Models.RefreshTokenPayload> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.RefreshTokenPayload((string)args[0]),
                PropertyMetadataInitializer = _ => RefreshTokenPayloadPropInit(options),
                ConstructorParameterMetadataInitializer = RefreshTokenPayloadCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.RefreshTokenPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(string)}, modifiers: null),
                SerializeHandler = RefreshTokenPayloadSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.RefreshTokenPayload>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] RefreshTokenPayloadPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

        JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.RefreshTokenPayload),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.RefreshTokenPayload)obj).RefreshToken,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RefreshToken",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.RefreshTokenPayload).GetProperty("RefreshToken", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        return properties;
    }
    private void RefreshTokenPayloadSerializeHandler(Utf8JsonWriter writer, global::LanroZa.Core.Models.RefreshTokenPayload? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        {
            string? typedValue = value.RefreshToken;
            if (typedValue != null)
            {
                writer.WriteString(PropName_refreshToken, typedValue);
            }
        }

        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] RefreshTokenPayloadCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "RefreshToken",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    public JsonTypeInfo<global::LanroZa.Core.Models.ResetCodeResponse> ResetCodeResponse
    {
        get => _ResetCodeResponse ??= (JsonTypeInfo<global::LanroZa.Core.Models.ResetCodeResponse>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.ResetCodeResponse));
    }
    private JsonTypeInfo<global::LanroZa.Core.Models.ResetCodeResponse> Create_ResetCodeResponse(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.ResetCodeResponse>(options, out JsonTypeInfo<global::LanroZa.Core.Models.ResetCodeResponse>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::LanroZa.Core.Models.ResetCodeResponse> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.ResetCodeResponse((global::System.DateTimeOffset)args[0]),
                PropertyMetadataInitializer = _ => ResetCodeResponsePropInit(options),
                ConstructorParameterMetadataInitializer = ResetCodeResponseCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ResetCodeResponse).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::System.DateTimeOffset)}, modifiers: null),
                SerializeHandler = ResetCodeResponseSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.ResetCodeResponse>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
