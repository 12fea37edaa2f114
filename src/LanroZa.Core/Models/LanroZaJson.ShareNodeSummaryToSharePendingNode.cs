/*
 * Builds System.Text.Json source-generation metadata for two models so they can be serialized
 * without runtime reflection. For ShareNodeSummary it describes five properties (getters, names
 * and attribute lookups), supplies a hand-written writer that emits the same values straight to a
 * Utf8JsonWriter, and lists the same five members as creation-time parameters. Every property
 * setter throws, so reading JSON cannot assign these values after the object exists; the parameter
 * list is what describes how they are supplied. For SharePendingNode it exposes a cached
 * JsonTypeInfo that is built once through the options and then tied back to this context.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using LanroZa.Core.Models;

namespace LanroZa.Core.Models
{
    public sealed partial class LanroZaJson : JsonSerializerContext
    {
        private static JsonPropertyInfo[] ShareNodeSummaryPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below; each slot's index is
            // the order in which the serializer sees the property.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];

            // Each entry pairs a strongly typed getter with the CLR property name and a reflection
            // lookup used only when attributes on the property are requested.
            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ShareNodeSummary),
                Converter = null,
                Getter = static (object obj) => ((ShareNodeSummary)obj).Name,
                Setter = static (obj, value) =>
                {
                    // The property is init-only, so assigning it outside object creation is
                    // rejected with this exception instead of being silently ignored.
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ShareNodeSummary).GetProperty("Name",  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), [], null),
            };
            // CreatePropertyInfo binds the description to these options, so converters and naming
            // policy from the options apply to this property.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ShareNodeSummary),
                Converter = null,
                Getter = static (object obj) => ((ShareNodeSummary)obj).Encrypted,
                Setter = static (obj, value) =>
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Encrypted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ShareNodeSummary).GetProperty("Encrypted",  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), [], null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            // global::System.String? is the same type as string?, so this entry matches the
            // string-typed lookup in its AttributeProviderFactory.
            var info2 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ShareNodeSummary),
                Converter = null,
                Getter = static (object obj) => ((ShareNodeSummary)obj).EncryptedName,
                Setter = static (obj, value) =>
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EncryptedName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ShareNodeSummary).GetProperty("EncryptedName",  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), [], null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ShareNodeSummary),
                Converter = null,
                Getter = static (object obj) => ((ShareNodeSummary)obj).Size,
                Setter = static (obj, value) =>
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ShareNodeSummary).GetProperty("Size",  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), [], null),
            };
            // Size is a long, so the getter returns it boxed as object and the typed property info
            // reads it as a 64-bit JSON number.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<long>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ShareNodeSummary),
                Converter = null,
                Getter = static (object obj) => ((ShareNodeSummary)obj).Trashed,
                Setter = static (obj, value) =>
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Trashed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ShareNodeSummary).GetProperty("Trashed",  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), [], null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // The five entries stay in the same order as the parameter list in
            // ShareNodeSummaryCtorParamInit, Name through Trashed.
            return properties;
        }

        /// <summary>
        /// Writes the object directly with pre-encoded property names, bypassing the per-property
        /// metadata above.
        /// </summary>
        private void ShareNodeSummarySerializeHandler(Utf8JsonWriter writer, ShareNodeSummary? value)
        {
            // A null summary becomes the JSON literal null rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? nameValue = value.Name;
            // Null strings are left out entirely instead of being written as null. For example,
            // Name null, Encrypted true, EncryptedName "x", Size 10 and Trashed false produce an
            // object with only four properties, with no name entry.
            if (nameValue != null)
            {
                writer.WriteString(PropName_name, nameValue);
            }

            // Value-typed members are always written, even when they hold false or 0.
            writer.WriteBoolean(PropName_encrypted, value.Encrypted);
            string? encryptedNameValue = value.EncryptedName;
            if (encryptedNameValue != null)
            {
                writer.WriteString(PropName_encryptedName, encryptedNameValue);
            }

            writer.WriteNumber(PropName_size, value.Size);
            writer.WriteBoolean(PropName_trashed, value.Trashed);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Each entry is marked IsMemberInitializer, meaning the value is assigned as an
        /// object-initializer member during creation rather than passed to a declared constructor
        /// parameter; Position gives the slot in the argument array.
        /// </summary>
        private static JsonParameterInfoValues[] ShareNodeSummaryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // These names must match the property names above so JSON values bind to the right
                // slot.
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Encrypted",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "EncryptedName",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Size",
                ParameterType = typeof(long),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Trashed",
                ParameterType = typeof(bool),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };
        /// <summary>
        /// The first access asks the options for the type info and stores it in _SharePendingNode,
        /// so later reads return the cached instance; the cast assumes the options hand back the
        /// typed info for SharePendingNode.
        /// </summary>
        public JsonTypeInfo<SharePendingNode> SharePendingNode
        {
            get => _SharePendingNode ??= (JsonTypeInfo<SharePendingNode>)Options.GetTypeInfo(typeof(SharePendingNode));
        }

        private JsonTypeInfo<SharePendingNode> Create_SharePendingNode(JsonSerializerOptions options)
        {
            // If the options already carry a custom converter for SharePendingNode, that
            // converter's type info is used and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<SharePendingNode>(options, out JsonTypeInfo<SharePendingNode> jsonTypeInfo))
            {
                // ObjectCreator is null because instances are only made through the parameterized
                // creator, which reads args by index (0 for Id through 7 for WrappedKey) and
                // unboxes Type, an enum, and Encrypted, a bool. These indexes must line up with
                // the Position values that SharePendingNodeCtorParamInit reports.
                var objectInfo = new JsonObjectInfoValues<SharePendingNode>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new SharePendingNode() { Id = (string?)args[0], ParentId = (string?)args[1], Type = (DriveNodeType)args[2], Name = (string?)args[3], Encrypted = (bool)args[4], EncryptedName = (string?)args[5], VersionId = (string?)args[6], WrappedKey = (string?)args[7] },
                    PropertyMetadataInitializer = _ => SharePendingNodePropInit(options),
                    ConstructorParameterMetadataInitializer = SharePendingNodeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(SharePendingNode).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [], null),
                    SerializeHandler = SharePendingNodeSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SharePendingNode>(options, objectInfo);
                // Null here means no type-level number handling, so any number handling set on the
                // options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, including the custom-converter one, so the returned info records
            // this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
