#nullable enable
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable IL2026 // Suppress trim analysis warnings for unsafe relaxed type initializations.
#pragma warning disable IL3050 // Suppress AOT analysis warnings for unsafe relaxed type initializations.

namespace LanroZa.Core.Models
{
    public sealed partial class LanroZaJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SharePendingSharePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::LanroZa.Core.Models.SharePendingShare),
                    Converter = null,
                    Getter = static obj => ((global::LanroZa.Core.Models.SharePendingShare)obj).Id,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Id",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.SharePendingShare).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)};
                properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info);
                properties[0].IsRequired = true;
                properties[0].IsGetNullable = false;
                properties[0].IsSetNullable = false;
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::LanroZa.Core.Models.SharePendingShare),
                    Converter = null,
                    Getter = static obj => ((global::LanroZa.Core.Models.SharePendingShare)obj).Generation,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Generation",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.SharePendingShare).GetProperty("Generation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)};
                properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::LanroZa.Core.Models.SharePendingShare),
                    Converter = null,
                    Getter = static obj => ((global::LanroZa.Core.Models.SharePendingShare)obj).PayloadStale,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "PayloadStale",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.SharePendingShare).GetProperty("PayloadStale", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)};
                properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::LanroZa.Core.Models.SharePendingShare),
                    Converter = null,
                    Getter = static obj => ((global::LanroZa.Core.Models.SharePendingShare)obj).Nodes,
                    Setter = static (obj, value) => ((global::LanroZa.Core.Models.SharePendingShare)obj).Nodes = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Nodes",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.SharePendingShare).GetProperty("Nodes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>), global::System.Array.Empty<global::System.Type>(), null)};
                properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>>(options, info);
                properties[3].IsGetNullable = false;
                properties[3].IsSetNullable = false;
            }

            return properties;
        }
        private void SharePendingShareSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.SharePendingShare? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? __value_Id = value.Id;
            if (__value_Id != null)
            {
                writer.WriteString(PropName_id, __value_Id);
            }

            writer.WriteNumber(PropName_generation, value.Generation);
            writer.WriteBoolean(PropName_payloadStale, value.PayloadStale);
            global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode> __value_Nodes = value.Nodes;
            if (__value_Nodes != null)
            {
                writer.WritePropertyName(PropName_nodes);
                IReadOnlyListSharePendingNodeSerializeHandler(writer, __value_Nodes);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SharePendingShareCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
        new()
        {
            Name = "Id",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Generation",
            ParameterType = typeof(int),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "PayloadStale",
            ParameterType = typeof(bool),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareRecipient> ShareRecipient
        {
            get => _ShareRecipient ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareRecipient>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.ShareRecipient));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareRecipient> Create_ShareRecipient(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.ShareRecipient>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareRecipient> jsonTypeInfo))
            {
                const global::System.Reflection.BindingFlags ctorBindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.ShareRecipient> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.ShareRecipient((string)args[0], (global::System.DateTimeOffset)args[1]),
                    PropertyMetadataInitializer = _ => ShareRecipientPropInit(options),
                    ConstructorParameterMetadataInitializer = ShareRecipientCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareRecipient).GetConstructor(ctorBindingFlags, binder: null, new global::System.Type[] { typeof(string), typeof(global::System.DateTimeOffset), }, modifiers: null),
                    SerializeHandler = ShareRecipientSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.ShareRecipient>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShareRecipientPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::LanroZa.Core.Models.ShareRecipient),
                    Converter = null,
                    Getter = static obj => ((global::LanroZa.Core.Models.ShareRecipient)obj).Email,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Email",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareRecipient).GetProperty("Email", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)};
                properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info);
                properties[0].IsGetNullable = false;
                properties[0].IsSetNullable = false;
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::LanroZa.Core.Models.ShareRecipient),
                    Converter = null,
                    Getter = static obj => ((global::LanroZa.Core.Models.ShareRecipient)obj).SentAt,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "SentAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareRecipient).GetProperty("SentAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)};
                properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info);
            }

            return properties;
        }
        private void ShareRecipientSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.ShareRecipient? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? __value_Email = value.Email;
            if (__value_Email != null)
            {
                writer.WriteString(PropName_email, __value_Email);
            }

            writer.WriteString(PropName_sentAt, value.SentAt);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ShareRecipientCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
        new()
        {
            Name = "Email",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "SentAt",
            ParameterType = typeof(global::System.DateTimeOffset),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareStatus> ShareStatus
        {
            get => _ShareStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareStatus>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.ShareStatus));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareStatus> Create_ShareStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.ShareStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareStatus> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::LanroZa.Core.Models.ShareStatus), new global::LanroZa.Core.Models.WireEnumConverter<global::LanroZa.Core.Models.ShareStatus>(), options, useDefaultCheck: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::LanroZa.Core.Models.ShareStatus>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SignOutPayload> SignOutPayload
        {
            get => _SignOutPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SignOutPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.SignOutPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SignOutPayload> Create_SignOutPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.SignOutPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.SignOutPayload> jsonTypeInfo))
            {
                const global::System.Reflection.BindingFlags ctorBindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.SignOutPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.SignOutPayload((string)args[0]),
                    PropertyMetadataInitializer = _ => SignOutPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = SignOutPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.SignOutPayload).GetConstructor(ctorBindingFlags, binder: null, new global::System.Type[] { typeof(string), }, modifiers: null),
                    SerializeHandler = SignOutPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.SignOutPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SignOutPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info = new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::LanroZa.Core.Models.SignOutPayload),
                    Converter = null,
                    Getter = static obj => ((global::LanroZa.Core.Models.SignOutPayload)obj).RefreshToken,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "RefreshToken",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.SignOutPayload).GetProperty("RefreshToken", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)};
                properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info);
                properties[0].IsGetNullable = false;
                properties[0].IsSetNullable = false;
            }

            return properties;
        }

        private void SignOutPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.SignOutPayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? __value_RefreshToken = value.RefreshToken;
            if (__value_RefreshToken != null)
            {
                writer.WriteString(PropName_refreshToken, __value_RefreshToken);
            }

            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SignOutPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
        new()
        {
            Name = "RefreshToken",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.StorageUsage> StorageUsage
        {
            get => _StorageUsage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.StorageUsage>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.StorageUsage));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.StorageUsage> Create_StorageUsage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.StorageUsage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.StorageUsage> jsonTypeInfo))
            {
                const global::System.Reflection.BindingFlags ctorBindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.StorageUsage> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.StorageUsage() { Used = (long)args[0], Limit = (long)args[1], OverLimit = (bool)args[2] },
                    PropertyMetadataInitializer = _ => StorageUsagePropInit(options),
                    ConstructorParameterMetadataInitializer = StorageUsageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.StorageUsage).GetConstructor(ctorBindingFlags, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = StorageUsageSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.StorageUsage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
