#pragma warning disable CS0219, CS1591, CS3014, CS8600, CS8601, CS8602, CS8604, CS8618, CS8620, CS8631, CS8765, CS9264, CS9264, SA1015, SA1118, SA1129, SA1202, SA1204, SA1313

#nullable disable annotations // Nullable value types can be annotated

namespace LanroZa.Core.Models
{
    public sealed partial class LanroZaJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        private void ShareSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.Share? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string valueId = ((global::LanroZa.Core.Models.Share)value).Id;
            if (valueId != null)
            {
                writer.WriteString(PropName_id, valueId);
            }
            }
#pragma warning restore CS8073

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string valueNodeId = ((global::LanroZa.Core.Models.Share)value).NodeId;
            if (valueNodeId != null)
            {
                writer.WriteString(PropName_nodeId, valueNodeId);
            }
            }
#pragma warning restore CS8073

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string valueUploadId = ((global::LanroZa.Core.Models.Share)value).UploadId;
            if (valueUploadId != null)
            {
                writer.WriteString(PropName_uploadId, valueUploadId);
            }
            }
#pragma warning restore CS8073

            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::LanroZa.Core.Models.Share)value).Kind, DriveNodeType);

            writer.WritePropertyName(PropName_status);
            global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::LanroZa.Core.Models.Share)value).Status, ShareStatus);

            global::LanroZa.Core.Models.ShareNodeSummary valueNode = ((global::LanroZa.Core.Models.Share)value).Node;
            if (valueNode is not null)
            {
                writer.WritePropertyName(PropName_node);
                ShareNodeSummarySerializeHandler(writer, valueNode);
            }

            writer.WriteBoolean(PropName_passwordProtected, ((global::LanroZa.Core.Models.Share)value).PasswordProtected);

            global::System.DateTimeOffset? valueExpiresAt = ((global::LanroZa.Core.Models.Share)value).ExpiresAt;
            if (valueExpiresAt.HasValue)
            {
                writer.WritePropertyName(PropName_expiresAt);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueExpiresAt, NullableDateTimeOffset);
            }

            writer.WriteNumber(PropName_generation, ((global::LanroZa.Core.Models.Share)value).Generation);

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string? valueOwnerWrap = ((global::LanroZa.Core.Models.Share)value).OwnerWrap;
            if (valueOwnerWrap != null)
            {
                writer.WriteString(PropName_ownerWrap, valueOwnerWrap);
            }
            }
#pragma warning restore CS8073

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string? valueKeyWrap = ((global::LanroZa.Core.Models.Share)value).KeyWrap;
            if (valueKeyWrap != null)
            {
                writer.WriteString(PropName_keyWrap, valueKeyWrap);
            }
            }
#pragma warning restore CS8073

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string? valueOwnerSecret = ((global::LanroZa.Core.Models.Share)value).OwnerSecret;
            if (valueOwnerSecret != null)
            {
                writer.WriteString(PropName_ownerSecret, valueOwnerSecret);
            }
            }
#pragma warning restore CS8073

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string? valueOwnerShareKey = ((global::LanroZa.Core.Models.Share)value).OwnerShareKey;
            if (valueOwnerShareKey != null)
            {
                writer.WriteString(PropName_ownerShareKey, valueOwnerShareKey);
            }
            }
#pragma warning restore CS8073

            writer.WriteNumber(PropName_views, ((global::LanroZa.Core.Models.Share)value).Views);

            writer.WriteNumber(PropName_downloads, ((global::LanroZa.Core.Models.Share)value).Downloads);

            global::System.DateTimeOffset? valueLastAccessedAt = ((global::LanroZa.Core.Models.Share)value).LastAccessedAt;
            if (valueLastAccessedAt.HasValue)
            {
                writer.WritePropertyName(PropName_lastAccessedAt);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueLastAccessedAt, NullableDateTimeOffset);
            }

            global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>? valueRecipients = ((global::LanroZa.Core.Models.Share)value).Recipients;
            if (valueRecipients is not null)
            {
                writer.WritePropertyName(PropName_recipients);
                IReadOnlyListShareRecipientSerializeHandler(writer, valueRecipients);
            }

            writer.WriteString(PropName_createdAt, ((global::LanroZa.Core.Models.Share)value).CreatedAt);

            writer.WriteString(PropName_updatedAt, ((global::LanroZa.Core.Models.Share)value).UpdatedAt);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ShareCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "NodeId",
                    ParameterType = typeof(string),
                    Position = 1,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "UploadId",
                    ParameterType = typeof(string),
                    Position = 2,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Kind",
                    ParameterType = typeof(global::LanroZa.Core.Models.DriveNodeType),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Status",
                    ParameterType = typeof(global::LanroZa.Core.Models.ShareStatus),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Node",
                    ParameterType = typeof(global::LanroZa.Core.Models.ShareNodeSummary),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "PasswordProtected",
                    ParameterType = typeof(bool),
                    Position = 6,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "ExpiresAt",
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 7,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Generation",
                    ParameterType = typeof(int),
                    Position = 8,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "OwnerWrap",
                    ParameterType = typeof(string),
                    Position = 9,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "KeyWrap",
                    ParameterType = typeof(string),
                    Position = 10,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "OwnerSecret",
                    ParameterType = typeof(string),
                    Position = 11,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "OwnerShareKey",
                    ParameterType = typeof(string),
                    Position = 12,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Views",
                    ParameterType = typeof(int),
                    Position = 13,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Downloads",
                    ParameterType = typeof(int),
                    Position = 14,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "LastAccessedAt",
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 15,
                    IsNullable = true,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "CreatedAt",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 16,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "UpdatedAt",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 17,
                    IsNullable = false,
                    IsMemberInitializer = true
                }
            };
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailPayload> ShareEmailPayload
        {
            get => _ShareEmailPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.ShareEmailPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailPayload> Create_ShareEmailPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.ShareEmailPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailPayload> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.ShareEmailPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.ShareEmailPayload
                    {
                        Recipients = ((global::System.Collections.Generic.IReadOnlyList<string>)args[0]),
                        Link = ((string)args[1]),
                        Name = ((string)args[2]),
                        Message = ((string?)args[3])
                    },
                    PropertyMetadataInitializer = _ => ShareEmailPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = ShareEmailPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::LanroZa.Core.Models.ShareEmailPayload).GetConstructor(
                        global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                        binder: null,
                        global::System.Array.Empty<global::System.Type>(),
                        modifiers: null),
                    SerializeHandler = ShareEmailPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.ShareEmailPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShareEmailPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.ShareEmailPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.ShareEmailPayload)obj).Recipients,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Recipients",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareEmailPayload).GetProperty("Recipients", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.ShareEmailPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.ShareEmailPayload)obj).Link,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Link",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareEmailPayload).GetProperty("Link", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.ShareEmailPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.ShareEmailPayload)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareEmailPayload).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.ShareEmailPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.ShareEmailPayload)obj).Message,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareEmailPayload).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void ShareEmailPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.ShareEmailPayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::System.Collections.Generic.IReadOnlyList<string> valueRecipients = ((global::LanroZa.Core.Models.ShareEmailPayload)value).Recipients;
            if (valueRecipients is not null)
            {
                writer.WritePropertyName(PropName_recipients);
                IReadOnlyListStringSerializeHandler(writer, valueRecipients);
            }

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string valueLink = ((global::LanroZa.Core.Models.ShareEmailPayload)value).Link;
            if (valueLink != null)
            {
                writer.WriteString(PropName_link, valueLink);
            }
            }
#pragma warning restore CS8073

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string valueName = ((global::LanroZa.Core.Models.ShareEmailPayload)value).Name;
            if (valueName != null)
            {
                writer.WriteString(PropName_name, valueName);
            }
            }
#pragma warning restore CS8073

#pragma warning disable CS8073 // The result of the expression is always 'true' since a value of type 'string' is never equal to 'null' of type 'string?'
            {                string? valueMessage = ((global::LanroZa.Core.Models.ShareEmailPayload)value).Message;
            if (valueMessage != null)
            {
                writer.WriteString(PropName_message, valueMessage);
            }
            }
#pragma warning restore CS8073

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ShareEmailPayloadCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Recipients",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Link",
                    ParameterType = typeof(string),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Message",
                    ParameterType = typeof(string),
                    Position = 3,
                    IsNullable = true,
                    IsMemberInitializer = true
                }
            };
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailResponse> ShareEmailResponse
        {
            get => _ShareEmailResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailResponse>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.ShareEmailResponse));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailResponse> Create_ShareEmailResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.ShareEmailResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.ShareEmailResponse> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.ShareEmailResponse> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.ShareEmailResponse(
                        ((int)args[0]),
                        ((int)args[1])),
                    PropertyMetadataInitializer = _ => ShareEmailResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = ShareEmailResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::LanroZa.Core.Models.ShareEmailResponse).GetConstructor(
                        global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                        binder: null,
                        new[] { typeof(int), typeof(int) },
                        modifiers: null),
                    SerializeHandler = ShareEmailResponseSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.ShareEmailResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShareEmailResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.ShareEmailResponse),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.ShareEmailResponse)obj).Sent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareEmailResponse).GetProperty("Sent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.ShareEmailResponse),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.ShareEmailResponse)obj).RemainingToday,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemainingToday",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.ShareEmailResponse).GetProperty("RemainingToday", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void ShareEmailResponseSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.ShareEmailResponse? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_sent, ((global::LanroZa.Core.Models.ShareEmailResponse)value).Sent);

            writer.WriteNumber(PropName_remainingToday, ((global::LanroZa.Core.Models.ShareEmailResponse)value).RemainingToday);

            writer.WriteEndObject();
        }
    }
}
