/*
 * Supplies System.Text.Json metadata and a fast-path writer for drive node types inside a
 * serializer context. DriveNodeSerializeHandler writes a node as one JSON object in a fixed
 * property order. It hands the type enum and the nullable trash time to cached type info, and the
 * encryption block to FileEncryptionSerializeHandler. DriveNodeCtorParamInit lists sixteen members
 * by position in the same order that the DriveNodeWithPath creator reads its args. The public
 * properties cache JsonTypeInfo fetched from Options, and the Create_ methods build that info
 * unless the options already carry a custom converter for the type.
 */
using LanroZa.Core.Models;
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace LanroZa.Core.Models
{
    public sealed partial class LanroZaJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// A null node becomes a bare JSON null rather than an object. Otherwise only id is skipped
        /// when null, so string members such as parentId, name or sha256 are still written, as JSON
        /// null, when they have no value.
        /// </summary>
        private void DriveNodeSerializeHandler(Utf8JsonWriter writer, Models.DriveNode? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? id = value.Id;
            if (id != null)
            {
                // If id is null the key is left out entirely, so readers must treat a missing id
                // the same as an absent one.
                writer.WriteString(PropName_id, id);
            }

            writer.WriteString(PropName_parentId, value.ParentId);
            writer.WritePropertyName(PropName_type);
            // The enum goes through the cached DriveNodeType metadata rather than a direct number
            // write, so whichever converter that metadata holds decides its wire form.
            JsonSerializer.Serialize(writer, value.Type, DriveNodeType);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteBoolean(PropName_encrypted, value.Encrypted);
            writer.WriteString(PropName_encryptedName, value.EncryptedName);
            // Size and seq are written as plain JSON numbers from their long values, e.g. a size
            // of 1048576 appears as 1048576 with no quoting.
            writer.WriteNumber(PropName_size, value.Size);
            writer.WriteString(PropName_mimeType, value.MimeType);
            writer.WriteString(PropName_versionId, value.VersionId);
            writer.WriteString(PropName_sha256, value.Sha256);
            // The property name is written before the call, so FileEncryptionSerializeHandler must
            // emit exactly one JSON value for it, null included, before seq can follow.
            writer.WritePropertyName(PropName_enc);
            FileEncryptionSerializeHandler(writer, value.Enc);
            writer.WriteNumber(PropName_seq, value.Seq);
            // WriteString with a DateTimeOffset produces an ISO 8601 string, and the offset is
            // kept.
            writer.WriteString(PropName_createdAt, value.CreatedAt);
            writer.WriteString(PropName_updatedAt, value.UpdatedAt);
            writer.WritePropertyName(PropName_trashedAt);
            // TrashedAt is nullable and goes through the NullableDateTimeOffset metadata, so an
            // untrashed node gets "trashedAt": null instead of a missing key.
            JsonSerializer.Serialize(writer, value.TrashedAt, NullableDateTimeOffset);
            writer.WriteBoolean(PropName_deleted, value.Deleted);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Every entry is flagged as a member initializer, so these are init-only members that the
        /// deserializer collects by Position and then assigns in an object initializer, not real
        /// constructor arguments. A Position must equal the args index used by the matching
        /// creator, or values land in the wrong member; for example, Size is 6 and is read as
        /// (long)args[6].
        /// </summary>
        private static JsonParameterInfoValues[] DriveNodeCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ParentId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Type",
                ParameterType = typeof(Models.DriveNodeType),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Encrypted",
                ParameterType = typeof(bool),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "EncryptedName",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Size",
                ParameterType = typeof(long),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "MimeType",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "VersionId",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Sha256",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Enc",
                ParameterType = typeof(Models.FileEncryption),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Seq",
                ParameterType = typeof(long),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "CreatedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 12,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "UpdatedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "TrashedAt",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Deleted",
                ParameterType = typeof(bool),
                Position = 15,
                IsNullable = false,
                IsMemberInitializer = true
            },
        };
        /// <summary>
        /// Fetched on first read through Options.GetTypeInfo and kept in _DriveNodeType, so later
        /// reads skip the options lookup.
        /// </summary>
        public JsonTypeInfo<Models.DriveNodeType> DriveNodeType
        {
            get => _DriveNodeType ?? (_DriveNodeType = (JsonTypeInfo<Models.DriveNodeType>)Options.GetTypeInfo(typeof(Models.DriveNodeType)));
        }

        private JsonTypeInfo<Models.DriveNodeType> Create_DriveNodeType(JsonSerializerOptions options)
        {
            // A converter registered on the options at runtime takes precedence. Only when none
            // exists is WireEnumConverter wrapped by ExpandConverter and turned into value
            // metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Models.DriveNodeType>(options, out JsonTypeInfo<Models.DriveNodeType> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(Models.DriveNodeType), new WireEnumConverter<Models.DriveNodeType>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Models.DriveNodeType>(options, converter);
            }

            // Both paths mark this context as the source of the metadata, including the
            // runtime-converter one.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached the same way as DriveNodeType, through the options and then the
        /// _DriveNodeWithPath field.
        /// </summary>
        public JsonTypeInfo<Models.DriveNodeWithPath> DriveNodeWithPath
        {
            get => _DriveNodeWithPath ?? (_DriveNodeWithPath = (JsonTypeInfo<Models.DriveNodeWithPath>)Options.GetTypeInfo(typeof(Models.DriveNodeWithPath)));
        }

        private JsonTypeInfo<Models.DriveNodeWithPath> Create_DriveNodeWithPath(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Models.DriveNodeWithPath>(options, out JsonTypeInfo<Models.DriveNodeWithPath> jsonTypeInfo))
            {
                // ObjectCreator is null, so deserialization always goes through the parameterized
                // creator. The reader first gathers all sixteen values into args by position and
                // then builds the object in one initializer, casting each slot. Casting a missing
                // value type such as args[6] depends on the deserializer filling defaults for
                // absent JSON properties.
                var objectInfo = new JsonObjectInfoValues<Models.DriveNodeWithPath>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new Models.DriveNodeWithPath()
                    {
                        Id = (string)args[0], ParentId = (string)args[1], Type = (Models.DriveNodeType)args[2], Name = (string)args[3], Encrypted = (bool)args[4], EncryptedName = (string)args[5], Size = (long)args[6], MimeType = (string)args[7], VersionId = (string)args[8], Sha256 = (string)args[9], Enc = (Models.FileEncryption)args[10], Seq = (long)args[11], CreatedAt = (global::System.DateTimeOffset)args[12], UpdatedAt = (global::System.DateTimeOffset)args[13], TrashedAt = (global::System.DateTimeOffset?)args[14], Deleted = (bool)args[15]
                    },
                    PropertyMetadataInitializer = _ => DriveNodeWithPathPropInit(options),
                    ConstructorParameterMetadataInitializer = DriveNodeWithPathCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(Models.DriveNodeWithPath).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = DriveNodeWithPathSerializeHandler
                };

                // The object info combines the property and parameter initializers with
                // DriveNodeWithPathSerializeHandler, so writing can skip per-property metadata.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Models.DriveNodeWithPath>(options, objectInfo);
                // Default number handling keeps reading strict: quoted numbers such as "42" for
                // size are not accepted unless other settings allow them.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
