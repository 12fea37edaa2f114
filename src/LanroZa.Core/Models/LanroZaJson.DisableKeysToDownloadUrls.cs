/*
 * Supplies System.Text.Json metadata for DisableKeysResponse, DownloadUrl and DownloadUrlsPayload,
 * plus lazily cached accessors for DownloadUrl, DownloadUrlsPayload and DriveNode. Each Create_
 * method either takes a converter registered on the options at runtime or builds object metadata
 * from three parts: a property initializer, a constructor-parameter initializer and a serialize
 * handler that writes directly. All three types are read through a creator that takes an argument
 * array, because their properties are init-only and their setters throw. The constructor-parameter
 * positions must therefore match the argument indexes each creator reads. Writing goes straight to
 * a Utf8JsonWriter and leaves out null strings and lists.
 */
#pragma warning disable CS0162
#pragma warning disable SYSLIB1220

namespace LanroZa.Core.Models
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    public sealed partial class LanroZaJson : JsonSerializerContext
    {
        /// <summary>
        /// Builds the DisableKeysResponse contract for the given options and marks the result as
        /// produced by this context.
        /// </summary>
        private JsonTypeInfo<global::LanroZa.Core.Models.DisableKeysResponse> Create_DisableKeysResponse(JsonSerializerOptions options)
        {
            // If the options carry a converter for DisableKeysResponse added at runtime, that
            // converter wins and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.DisableKeysResponse>(options, out JsonTypeInfo<global::LanroZa.Core.Models.DisableKeysResponse> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless path. Reading builds the
                // object by passing the State value as args[0] to the constructor that takes one
                // string.
                JsonObjectInfoValues<global::LanroZa.Core.Models.DisableKeysResponse> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.DisableKeysResponse((string)args[0]),
                    PropertyMetadataInitializer = _ => DisableKeysResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = DisableKeysResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DisableKeysResponse).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string)}, null),
                    SerializeHandler = DisableKeysResponseSerializeHandler
                };

                // The property and parameter initializers are passed in as delegates rather than
                // run here, so their arrays are built only when the metadata asks for them.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.DisableKeysResponse>(options, objectInfo);
                // Null means the type takes its number handling from the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so converter-backed info is also recorded as resolved by this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the single State property, which is index 0 of the returned array.
        /// </summary>
        private static JsonPropertyInfo[] DisableKeysResponsePropInit(JsonSerializerOptions options)
        {
            var propertyInfo = new JsonPropertyInfo[1];

            // The setter throws because State is init-only. Values reach the object only through
            // the constructor argument, so this delegate must not be used when reading.
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DisableKeysResponse),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DisableKeysResponse)obj).State,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DisableKeysResponse).GetProperty("State", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            propertyInfo[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Not nullable on get or set. When the options respect nullable annotations, a null
            // State is reported as an error instead of passing through.
            propertyInfo[0].IsGetNullable = false;
            propertyInfo[0].IsSetNullable = false;

            return propertyInfo;
        }

        /// <summary>
        /// Writes without the general converter machinery. A null instance becomes the JSON literal
        /// null; otherwise the result is an object with at most one member.
        /// </summary>
        private void DisableKeysResponseSerializeHandler(Utf8JsonWriter writer, global::LanroZa.Core.Models.DisableKeysResponse? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? valueState = value.State;
            // A null State is left out entirely rather than written as null, so an instance with
            // no State serializes as an empty object.
            if (valueState != null)
            {
                // The key comes from the pre-encoded name in PropName_state, not from the
                // PropertyName string in the metadata above.
                writer.WriteString(PropName_state, valueState);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Binds the constructor's only parameter. Position 0 must match the args[0] cast in the
        /// creator, and Name pairs the JSON member with that argument.
        /// </summary>
        private static JsonParameterInfoValues[] DisableKeysResponseCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "State",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract for the given type.
        /// </summary>
        public JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrl> DownloadUrl
        {
            // The first access resolves the contract through Options.GetTypeInfo and stores it in
            // _DownloadUrl; later reads return the stored instance.
            get => _DownloadUrl ??= (JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrl>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.DownloadUrl));
        }

        /// <summary>
        /// Builds the DownloadUrl contract along the same two branches as the other Create_
        /// methods.
        /// </summary>
        private JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrl> Create_DownloadUrl(JsonSerializerOptions options)
        {
            // A converter registered at runtime for DownloadUrl again takes priority over the
            // metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.DownloadUrl>(options, out JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrl> jsonTypeInfo))
            {
                // DownloadUrl is created with its parameterless constructor plus an object
                // initializer. The four args, in the order Id, VersionId, Url, ExpiresAt, fill
                // init-only properties, which is why the attribute lookup asks for a constructor
                // with no parameters.
                JsonObjectInfoValues<global::LanroZa.Core.Models.DownloadUrl> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.DownloadUrl(){Id = (string)args[0],VersionId = (string)args[1],Url = (string)args[2],ExpiresAt = (System.DateTimeOffset)args[3]},
                    PropertyMetadataInitializer = _ => DownloadUrlPropInit(options),
                    ConstructorParameterMetadataInitializer = DownloadUrlCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DownloadUrl).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = DownloadUrlSerializeHandler
                };

                // Number handling is again left null, so it is inherited from the options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.DownloadUrl>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes four properties at fixed indexes 0 to 3, in the same order as the serialize
        /// handler and the constructor-parameter list.
        /// </summary>
        private static JsonPropertyInfo[] DownloadUrlPropInit(JsonSerializerOptions options)
        {
            var propertyInfo = new JsonPropertyInfo[4];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DownloadUrl),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DownloadUrl)obj).Id,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DownloadUrl).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            propertyInfo[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Required, so reading JSON that lacks Id fails instead of leaving the property unset.
            // VersionId and Url below get the same flag.
            propertyInfo[0].IsRequired = true;
            propertyInfo[0].IsGetNullable = false;
            propertyInfo[0].IsSetNullable = false;

            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DownloadUrl),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DownloadUrl)obj).VersionId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DownloadUrl).GetProperty("VersionId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            // VersionId, index 1, is required and non-nullable just like Id.
            propertyInfo[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            propertyInfo[1].IsRequired = true;
            propertyInfo[1].IsGetNullable = false;
            propertyInfo[1].IsSetNullable = false;

            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DownloadUrl),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DownloadUrl)obj).Url,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Url",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DownloadUrl).GetProperty("Url", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<global::System.Type>(), null)
            };
            // Url, index 2, follows the same required and non-nullable rules.
            propertyInfo[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            propertyInfo[2].IsRequired = true;
            propertyInfo[2].IsGetNullable = false;
            propertyInfo[2].IsSetNullable = false;

            JsonPropertyInfoValues<global::System.DateTimeOffset> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DownloadUrl),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DownloadUrl)obj).ExpiresAt,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DownloadUrl).GetProperty("ExpiresAt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), System.Array.Empty<global::System.Type>(), null)
            };
            // ExpiresAt gets neither the required flag nor nullability flags. As a DateTimeOffset
            // it cannot hold null.
            propertyInfo[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return propertyInfo;
        }

        /// <summary>
        /// Writes DownloadUrl as a single object. Each of the three strings is skipped when null,
        /// so a partly filled instance produces fewer members.
        /// </summary>
        private void DownloadUrlSerializeHandler(Utf8JsonWriter writer, global::LanroZa.Core.Models.DownloadUrl? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Each string is read into a local once, then checked and written from that local.
            string? valueId = value.Id;
            if (valueId != null)
            {
                writer.WriteString(PropName_id, valueId);
            }
            string? valueVersionId = value.VersionId;
            if (valueVersionId != null)
            {
                writer.WriteString(PropName_versionId, valueVersionId);
            }
            string? valueUrl = value.Url;
            if (valueUrl != null)
            {
                writer.WriteString(PropName_url, valueUrl);
            }

            // Written with no null check because DateTimeOffset is a value type; Utf8JsonWriter
            // formats it as ISO 8601 text.
            writer.WriteString(PropName_expiresAt, value.ExpiresAt);
            writer.WriteEndObject();
        }

        /// <summary>
        /// These entries are marked as member initializers. They are not real constructor
        /// parameters but slots for the init-only properties in the creator's object initializer,
        /// and each Position equals the args index the creator casts.
        /// </summary>
        private static JsonParameterInfoValues[] DownloadUrlCtorParamInit() => new JsonParameterInfoValues[]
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
                Name = "VersionId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Url",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ExpiresAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract for the given type.
        /// </summary>
        public JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrlsPayload> DownloadUrlsPayload
        {
            // Uses the same lazy cache as DownloadUrl, stored in _DownloadUrlsPayload after the
            // first resolution through the options.
            get => _DownloadUrlsPayload ??= (JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrlsPayload>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.DownloadUrlsPayload));
        }

        /// <summary>
        /// Builds the DownloadUrlsPayload contract, taking either the runtime converter branch or
        /// the object-metadata branch.
        /// </summary>
        private JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrlsPayload> Create_DownloadUrlsPayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LanroZa.Core.Models.DownloadUrlsPayload>(options, out JsonTypeInfo<global::LanroZa.Core.Models.DownloadUrlsPayload> jsonTypeInfo))
            {
                // args[0] is cast to IReadOnlyList<string> and passed to the one-parameter
                // constructor, so whatever collection the reader produces for Ids must be
                // assignable to that interface.
                JsonObjectInfoValues<global::LanroZa.Core.Models.DownloadUrlsPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LanroZa.Core.Models.DownloadUrlsPayload((global::System.Collections.Generic.IReadOnlyList<string>)args[0]),
                    PropertyMetadataInitializer = _ => DownloadUrlsPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = DownloadUrlsPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DownloadUrlsPayload).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, null),
                    SerializeHandler = DownloadUrlsPayloadSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::LanroZa.Core.Models.DownloadUrlsPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As in the other Create_ methods, this is set whichever branch produced the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the Ids list property as index 0.
        /// </summary>
        private static JsonPropertyInfo[] DownloadUrlsPayloadPropInit(JsonSerializerOptions options)
        {
            var propertyInfo = new JsonPropertyInfo[1];

            // The setter throws for the same init-only reason as above; Ids arrives only through
            // the constructor argument.
            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LanroZa.Core.Models.DownloadUrlsPayload),
                Converter = null,
                Getter = static obj => ((global::LanroZa.Core.Models.DownloadUrlsPayload)obj).Ids,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ids",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LanroZa.Core.Models.DownloadUrlsPayload).GetProperty("Ids", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), System.Array.Empty<global::System.Type>(), null)
            };
            propertyInfo[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Not nullable on get or set, so a null Ids list is rejected when the options respect
            // nullable annotations.
            propertyInfo[0].IsGetNullable = false;
            propertyInfo[0].IsSetNullable = false;

            return propertyInfo;
        }

        /// <summary>
        /// A null payload is written as null. Otherwise the object holds Ids only when the list is
        /// not null, and is empty when it is.
        /// </summary>
        private void DownloadUrlsPayloadSerializeHandler(Utf8JsonWriter writer, global::LanroZa.Core.Models.DownloadUrlsPayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::System.Collections.Generic.IReadOnlyList<string>? valueIds = value.Ids;
            if (valueIds != null)
            {
                // The property name must be written before the list handler runs so the array
                // lands as its value. Reversing these calls would emit an array with no key inside
                // an object.
                writer.WritePropertyName(PropName_ids);
                // Writing the elements is delegated to IReadOnlyListStringSerializeHandler rather
                // than done inline here.
                IReadOnlyListStringSerializeHandler(writer, valueIds);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Ties the JSON Ids member to constructor argument 0. HasDefaultValue is false, so no
        /// default is declared for this argument.
        /// </summary>
        private static JsonParameterInfoValues[] DownloadUrlsPayloadCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Ids",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract for the given type.
        /// </summary>
        public JsonTypeInfo<global::LanroZa.Core.Models.DriveNode> DriveNode
        {
            // Uses the same lazy cache for DriveNode: resolved once through Options.GetTypeInfo,
            // then kept in _DriveNode and returned on later reads.
            get => _DriveNode ??= (JsonTypeInfo<global::LanroZa.Core.Models.DriveNode>)Options.GetTypeInfo(typeof(global::LanroZa.Core.Models.DriveNode));
        }
    }
}
