/*
 * Supplies System.Text.Json metadata for four model types: property descriptions, constructor
 * parameter lists, object factories and direct write routines. For each type with a public
 * property, that property caches the JsonTypeInfo after the first lookup through
 * Options.GetTypeInfo. The matching Create_ method builds that info: it defers to a custom
 * converter registered in the options if there is one, and otherwise wires together a
 * constructor-based factory, a property initializer that runs on demand, and a serialize handler.
 * Reading JSON fills objects only through constructor arguments or initializers, because every
 * property setter described here throws. The directive turns off obsolete-member warnings for the
 * rest of the file.
 */
#pragma warning disable CS0618

namespace LanroZa.Core.Models;

public sealed partial class LanroZaJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Describes the single ExpiresAt property of ResetCodeResponse as a DateTimeOffset. The getter
    /// casts the untyped object before reading, so it must only receive ResetCodeResponse
    /// instances. The setter always throws because the property is init-only; its value arrives
    /// through the constructor parameter described by ResetCodeResponseCtorParamInit instead.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ResetCodeResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.ResetCodeResponse),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.ResetCodeResponse)obj).ExpiresAt,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExpiresAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ResetCodeResponse).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
        };
        // CreatePropertyInfo combines these values with the options, so settings such as the
        // naming policy and converters come from the options passed in, not from this method.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info0);
        return properties;
    }

    /// <summary>
    /// Writes a ResetCodeResponse straight to the writer without going through per-property
    /// metadata. A null instance becomes the JSON literal null instead of an object.
    /// </summary>
    private void ResetCodeResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.ResetCodeResponse? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // ExpiresAt is a non-nullable struct, so it is always written. Utf8JsonWriter formats a
        // DateTimeOffset as an ISO 8601 string with its offset. The property name comes from the
        // PropName_expiresAt field rather than from the "ExpiresAt" text in the metadata.
        writer.WriteString(PropName_expiresAt, value.ExpiresAt);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Position 0 means the JSON value matched to ExpiresAt is handed to the constructor as the
    /// first argument. HasDefaultValue false marks it as having no fallback value of its own.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ResetCodeResponseCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "ExpiresAt",
            ParameterType = typeof(global::System.DateTimeOffset),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// The ??= caches the resolved info in _RespondPairingPayload, so only the first read pays for
    /// the lookup. Two threads reading at once may both resolve it, and the last assignment wins.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RespondPairingPayload> RespondPairingPayload => _RespondPairingPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RespondPairingPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.RespondPairingPayload));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RespondPairingPayload> Create_RespondPairingPayload(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options carry a converter for RespondPairingPayload, the info built from that
        // converter is used and the object metadata below is skipped entirely. OriginatingResolver
        // is set in both cases.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.RespondPairingPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RespondPairingPayload> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.RespondPairingPayload>
            {
                // There is no parameterless factory. Every instance is built by the one-string
                // constructor, with args[0] holding the ApproverPublicKey value, or null if the
                // JSON lacks it.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.RespondPairingPayload((string)args[0]),
                PropertyMetadataInitializer = _ => RespondPairingPayloadPropInit(options),
                ConstructorParameterMetadataInitializer = RespondPairingPayloadCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.RespondPairingPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), }, null),
                SerializeHandler = RespondPairingPayloadSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.RespondPairingPayload>(options, objectInfo);
            // A null NumberHandling leaves number handling to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Records this context as the source of the metadata, which ties the returned info back to
        // this resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RespondPairingPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.RespondPairingPayload),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.RespondPairingPayload)obj).ApproverPublicKey,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ApproverPublicKey",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.RespondPairingPayload).GetProperty("ApproverPublicKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Marking both directions as non-nullable matters only when the options enable respecting
        // nullable annotations. In that case a null ApproverPublicKey is rejected instead of being
        // passed through.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        return properties;
    }

    private void RespondPairingPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.RespondPairingPayload? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The value is read once into a local, so the null check and the write both see the same
        // string.
        var valueApproverPublicKey = value.ApproverPublicKey;
        // A null key is left out instead of being written as null. For example, ApproverPublicKey
        // "abc" produces one property holding "abc", while null produces {}.
        if (valueApproverPublicKey != null)
        {
            writer.WriteString(PropName_approverPublicKey, valueApproverPublicKey);
        }
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RespondPairingPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // This name is the one the deserializer matches against incoming JSON property names
            // to fill constructor slot 0.
            Name = "ApproverPublicKey",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// This works like the RespondPairingPayload accessor, caching in _RevealPairingPayload after
    /// the first lookup.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RevealPairingPayload> RevealPairingPayload => _RevealPairingPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RevealPairingPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.RevealPairingPayload));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RevealPairingPayload> Create_RevealPairingPayload(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for RevealPairingPayload registered in the options takes precedence over the
        // object metadata built here.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.RevealPairingPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.RevealPairingPayload> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.RevealPairingPayload>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.RevealPairingPayload((string)args[0]),
                PropertyMetadataInitializer = _ => RevealPairingPayloadPropInit(options),
                ConstructorParameterMetadataInitializer = RevealPairingPayloadCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.RevealPairingPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), }, null),
                SerializeHandler = RevealPairingPayloadSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.RevealPairingPayload>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes Nonce as a string that can only be set through the constructor. The setter lambda
    /// always throws.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RevealPairingPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::LanroZa.Core.Models.RevealPairingPayload),
            Converter = null,
            Getter = static (obj) => ((global::LanroZa.Core.Models.RevealPairingPayload)obj).Nonce,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Nonce",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.RevealPairingPayload).GetProperty("Nonce", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // These flags mark Nonce as non-nullable for reading and writing. They only take effect
        // when the options respect nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        return properties;
    }

    private void RevealPairingPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.RevealPairingPayload? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // When Nonce is null, the property is left out, so the result is an empty object rather
        // than a null-valued Nonce.
        var valueNonce = value.Nonce;
        if (valueNonce != null)
        {
            writer.WriteString(PropName_nonce, valueNonce);
        }
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RevealPairingPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // The deserializer fills constructor slot 0 from the JSON property matched to Nonce.
            Name = "Nonce",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// This caches the SealSharePayload info in _SealSharePayload after the first GetTypeInfo call.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SealSharePayload> SealSharePayload => _SealSharePayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SealSharePayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.SealSharePayload));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SealSharePayload> Create_SealSharePayload(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for SealSharePayload found in the options replaces the object metadata built
        // below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.SealSharePayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SealSharePayload> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.SealSharePayload>
            {
                // Builds the object with an object initializer instead of constructor arguments,
                // which is how init-only properties get their values. The ten slots run in this
                // order: OwnerWrap, KeyWrap, OwnerSecret, OwnerShareKey, Generation, Payload,
                // VersionId, AccessHash, PasswordProtected, Items. They must line up with the
                // positions declared in SealSharePayloadCtorParamInit. Slots 4 and 8 are unboxed
                // as int and bool, so they must hold values of exactly those types.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.SealSharePayload{ OwnerWrap = (string?)args[0], KeyWrap = (string?)args[1], OwnerSecret = (string?)args[2], OwnerShareKey = (string?)args[3], Generation = (int)args[4], Payload = (string?)args[5], VersionId = (string?)args[6], AccessHash = (string?)args[7], PasswordProtected = (bool)args[8], Items = (global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>?)args[9] },
                PropertyMetadataInitializer = _ => SealSharePayloadPropInit(options),
                ConstructorParameterMetadataInitializer = SealSharePayloadCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.SealSharePayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = SealSharePayloadSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.SealSharePayload>(options, objectInfo);
            // The metadata inherits number handling from the options rather than setting its own,
            // which covers the int Generation property.
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
