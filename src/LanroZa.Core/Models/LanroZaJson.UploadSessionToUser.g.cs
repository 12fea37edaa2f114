#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Reflection;
using System.Text.Json.Nodes;
namespace LanroZa.Core.Models
{
    public sealed partial class LanroZaJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] UploadSessionPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[8];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).UploadId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UploadId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("UploadId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).VersionId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("VersionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<global::LanroZa.Core.Models.UploadMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).Mode,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::LanroZa.Core.Models.UploadMode), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;
            var info3 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).PartSize,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PartSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("PartSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).PartCount,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PartCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("PartCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).StoredSize,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StoredSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("StoredSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            var info6 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).Parts,
                Setter = static (obj, value) => ((global::LanroZa.Core.Models.UploadSession)obj).Parts = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("Parts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            var info7 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.UploadSession),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.UploadSession)obj).ExpiresAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.UploadSession).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            return properties;
        }

        private void UploadSessionSerializeHandler(Utf8JsonWriter writer, global::LanroZa.Core.Models.UploadSession? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            {
                var __value_UploadId = value.UploadId;
                if (__value_UploadId != null)
                {
                    writer.WriteString(PropName_uploadId, __value_UploadId);
                }
            }
            {
                var __value_VersionId = value.VersionId;
                if (__value_VersionId != null)
                {
                    writer.WriteString(PropName_versionId, __value_VersionId);
                }
            }
            writer.WritePropertyName(PropName_mode);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, this.UploadMode);
            writer.WriteNumber(PropName_partSize, value.PartSize);
            writer.WriteNumber(PropName_partCount, value.PartCount);
            {
                var __value_StoredSize = value.StoredSize;
                if (__value_StoredSize.HasValue)
                {
                    writer.WritePropertyName(PropName_storedSize);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_StoredSize, this.NullableInt64);
                }
            }
            {
                var __value_Parts = value.Parts;
                if (__value_Parts != null)
                {
                    writer.WritePropertyName(PropName_parts);
                    IReadOnlyListUploadPartUrlSerializeHandler(writer, __value_Parts);
                }
            }
            writer.WriteString(PropName_expiresAt, value.ExpiresAt);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] UploadSessionCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "UploadId",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "VersionId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Mode",
                ParameterType = typeof(global::LanroZa.Core.Models.UploadMode),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "PartSize",
                ParameterType = typeof(long),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "PartCount",
                ParameterType = typeof(int),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "StoredSize",
                ParameterType = typeof(long?),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ExpiresAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::LanroZa.Core.Models.User> User
        {
            get => _User ??= (JsonTypeInfo<global::LanroZa.Core.Models.User>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.User));
        }

        private JsonTypeInfo<global::LanroZa.Core.Models.User> Create_User(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.User>(options, out JsonTypeInfo<global::LanroZa.Core.Models.User> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::LanroZa.Core.Models.User>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.User() { Id = (string)args[0], Name = (string)args[1], Email = (string)args[2], CreatedAt = (global::System.DateTimeOffset)args[3] },
                    PropertyMetadataInitializer = _ => UserPropInit(options),
                    ConstructorParameterMetadataInitializer = UserCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.User).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = UserSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.User>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
