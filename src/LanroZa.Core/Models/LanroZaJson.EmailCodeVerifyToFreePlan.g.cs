namespace LanroZa.Core.Models
{
    public sealed partial class LanroZaJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EmailCodeVerifyPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.EmailCodeVerifyPayload)obj).Email,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload).GetProperty("Email", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.EmailCodeVerifyPayload)obj).Code,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.EmailCodeVerifyPayload)obj).DeviceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.EmailCodeVerifyPayload).GetProperty("DeviceId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            return properties;
        }

        private void EmailCodeVerifyPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.EmailCodeVerifyPayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? valueEmail = value.Email;
            if (valueEmail != null)
            {
                writer.WriteString(PropName_email, valueEmail);
            }

            string? valueCode = value.Code;
            if (valueCode != null)
            {
                writer.WriteString(PropName_code, valueCode);
            }

            string? valueDeviceId = value.DeviceId;
            if (valueDeviceId != null)
            {
                writer.WriteString(PropName_deviceId, valueDeviceId);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EmailCodeVerifyPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Email",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Code",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DeviceId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };


        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::LanroZa.Core.Crypto.EncryptedName"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Crypto.EncryptedName> EncryptedName
        {
            get => _EncryptedName ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Crypto.EncryptedName>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Crypto.EncryptedName));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Crypto.EncryptedName> Create_EncryptedName(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Crypto.EncryptedName>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Crypto.EncryptedName> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Crypto.EncryptedName>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Crypto.EncryptedName((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => EncryptedNamePropInit(options),
                    ConstructorParameterMetadataInitializer = EncryptedNameCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Crypto.EncryptedName).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(string), typeof(string)}, modifiers: null),
                    SerializeHandler = EncryptedNameSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Crypto.EncryptedName>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EncryptedNamePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Crypto.EncryptedName),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Crypto.EncryptedName)obj).Ciphertext,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ciphertext",
                JsonPropertyName = "encryptedName",
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Crypto.EncryptedName).GetProperty("Ciphertext", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Crypto.EncryptedName),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Crypto.EncryptedName)obj).NameHmac,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NameHmac",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Crypto.EncryptedName).GetProperty("NameHmac", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }

        private void EncryptedNameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Crypto.EncryptedName? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? valueCiphertext = value.Ciphertext;
            if (valueCiphertext != null)
            {
                writer.WriteString(PropName_encryptedName, valueCiphertext);
            }

            string? valueNameHmac = value.NameHmac;
            if (valueNameHmac != null)
            {
                writer.WriteString(PropName_nameHmac, valueNameHmac);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EncryptedNameCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Ciphertext",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "NameHmac",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::LanroZa.Core.Models.FileEncryption"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FileEncryption> FileEncryption
        {
            get => _FileEncryption ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FileEncryption>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.FileEncryption));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FileEncryption> Create_FileEncryption(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.FileEncryption>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FileEncryption> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.FileEncryption>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.FileEncryption(){ WrappedKey = (string)args[0] },
                    PropertyMetadataInitializer = _ => FileEncryptionPropInit(options),
                    ConstructorParameterMetadataInitializer = FileEncryptionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.FileEncryption).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = FileEncryptionSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.FileEncryption>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FileEncryptionPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.FileEncryption),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.FileEncryption)obj).V,
                Setter = static (obj, value) => ((global::LanroZa.Core.Models.FileEncryption)obj).V = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "V",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.FileEncryption).GetProperty("V", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.FileEncryption),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.FileEncryption)obj).WrappedKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WrappedKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.FileEncryption).GetProperty("WrappedKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.FileEncryption),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.FileEncryption)obj).KeyVersion,
                Setter = static (obj, value) => ((global::LanroZa.Core.Models.FileEncryption)obj).KeyVersion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.FileEncryption).GetProperty("KeyVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            return properties;
        }

        private void FileEncryptionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LanroZa.Core.Models.FileEncryption? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_v, value.V);
            string? valueWrappedKey = value.WrappedKey;
            if (valueWrappedKey != null)
            {
                writer.WriteString(PropName_wrappedKey, valueWrappedKey);
            }

            writer.WriteNumber(PropName_keyVersion, value.KeyVersion);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] FileEncryptionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "WrappedKey",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::LanroZa.Core.Models.FreePlan"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FreePlan> FreePlan
        {
            get => _FreePlan ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FreePlan>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.FreePlan));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FreePlan> Create_FreePlan(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.FreePlan>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LanroZa.Core.Models.FreePlan> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LanroZa.Core.Models.FreePlan>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.FreePlan((long)args[0]),
                    PropertyMetadataInitializer = _ => FreePlanPropInit(options),
                    ConstructorParameterMetadataInitializer = FreePlanCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.FreePlan).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(long)}, modifiers: null),
                    SerializeHandler = FreePlanSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.FreePlan>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
