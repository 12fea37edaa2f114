#nullable disable

namespace LanroZa.Core.Models
{
    public sealed partial class LanroZaJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void DriveNodeWithPathSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.DriveNodeWithPath value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var __value = value.Id;
                if (__value != null)
                {
                    writer.WriteString(PropName_id, __value);
                }
            }
            {
                var __value = value.ParentId;
                if (__value != null)
                {
                    writer.WriteString(PropName_parentId, __value);
                }
            }
            writer.WritePropertyName(PropName_type);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Type, this.DriveNodeType);
            {
                var __value = value.Name;
                if (__value != null)
                {
                    writer.WriteString(PropName_name, __value);
                }
            }
            writer.WriteBoolean(PropName_encrypted, value.Encrypted);
            {
                var __value = value.EncryptedName;
                if (__value != null)
                {
                    writer.WriteString(PropName_encryptedName, __value);
                }
            }
            writer.WriteNumber(PropName_size, value.Size);
            {
                var __value = value.MimeType;
                if (__value != null)
                {
                    writer.WriteString(PropName_mimeType, __value);
                }
            }
            {
                var __value = value.VersionId;
                if (__value != null)
                {
                    writer.WriteString(PropName_versionId, __value);
                }
            }
            {
                var __value = value.Sha256;
                if (__value != null)
                {
                    writer.WriteString(PropName_sha256, __value);
                }
            }
            {
                var __value = value.Enc;
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_enc);
                    this.FileEncryptionSerializeHandler(writer, __value);
                }
            }
            writer.WriteNumber(PropName_seq, value.Seq);
            writer.WriteString(PropName_createdAt, value.CreatedAt);
            writer.WriteString(PropName_updatedAt, value.UpdatedAt);
            {
                var __value = value.TrashedAt;
                if (__value.HasValue)
                {
                    writer.WritePropertyName(PropName_trashedAt);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value, this.NullableDateTimeOffset);
                }
            }
            writer.WriteBoolean(PropName_deleted, value.Deleted);
            {
                var __value = value.Path;
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_path);
                    this.IReadOnlyListDrivePathComponentSerializeHandler(writer, __value);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DriveNodeWithPathCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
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
                Name = "ParentId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Type",
                ParameterType = typeof(global::LanroZa.Core.Models.DriveNodeType),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Encrypted",
                ParameterType = typeof(bool),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "EncryptedName",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Size",
                ParameterType = typeof(long),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "MimeType",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "VersionId",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Sha256",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Enc",
                ParameterType = typeof(global::LanroZa.Core.Models.FileEncryption),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Seq",
                ParameterType = typeof(long),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CreatedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 12,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "UpdatedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "TrashedAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Deleted",
                ParameterType = typeof(bool),
                Position = 15,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.DrivePathComponent> DrivePathComponent
        {
            get => _DrivePathComponent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.DrivePathComponent>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.DrivePathComponent));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.DrivePathComponent> Create_DrivePathComponent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.DrivePathComponent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.DrivePathComponent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.DrivePathComponent>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.DrivePathComponent
                    {
                        Id = (string)args[0],
                        Name = (string)args[1],
                        EncryptedName = (string)args[2],
                    },
                    PropertyMetadataInitializer = _ => DrivePathComponentPropInit(options),
                    ConstructorParameterMetadataInitializer = DrivePathComponentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DrivePathComponent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DrivePathComponentSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.DrivePathComponent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DrivePathComponentPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DrivePathComponent),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DrivePathComponent)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DrivePathComponent).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DrivePathComponent),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DrivePathComponent)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DrivePathComponent).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DrivePathComponent),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DrivePathComponent)obj).EncryptedName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EncryptedName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DrivePathComponent).GetProperty("EncryptedName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        private void DrivePathComponentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.DrivePathComponent value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var __value = value.Id;
                if (__value != null)
                {
                    writer.WriteString(PropName_id, __value);
                }
            }
            {
                var __value = value.Name;
                if (__value != null)
                {
                    writer.WriteString(PropName_name, __value);
                }
            }
            {
                var __value = value.EncryptedName;
                if (__value != null)
                {
                    writer.WriteString(PropName_encryptedName, __value);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DrivePathComponentCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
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
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "EncryptedName",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeStartPayload> EmailCodeStartPayload
        {
            get => _EmailCodeStartPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeStartPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.EmailCodeStartPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeStartPayload> Create_EmailCodeStartPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.EmailCodeStartPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeStartPayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.EmailCodeStartPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.EmailCodeStartPayload((string)args[0]),
                    PropertyMetadataInitializer = _ => EmailCodeStartPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = EmailCodeStartPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.EmailCodeStartPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string) }, modifiers: null),
                    SerializeHandler = EmailCodeStartPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.EmailCodeStartPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EmailCodeStartPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.EmailCodeStartPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.EmailCodeStartPayload)obj).Email,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.EmailCodeStartPayload).GetProperty("Email", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }

        private void EmailCodeStartPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.EmailCodeStartPayload value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var __value = value.Email;
                if (__value != null)
                {
                    writer.WriteString(PropName_email, __value);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EmailCodeStartPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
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
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeVerifyPayload> EmailCodeVerifyPayload
        {
            get => _EmailCodeVerifyPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeVerifyPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeVerifyPayload> Create_EmailCodeVerifyPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.EmailCodeVerifyPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.EmailCodeVerifyPayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.EmailCodeVerifyPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.EmailCodeVerifyPayload
                    {
                        Email = (string)args[0],
                        Code = (string)args[1],
                        DeviceId = (string)args[2],
                    },
                    PropertyMetadataInitializer = _ => EmailCodeVerifyPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = EmailCodeVerifyPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = EmailCodeVerifyPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.EmailCodeVerifyPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
