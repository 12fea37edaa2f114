#nullable enable
#pragma warning disable

namespace LanroZa.Core.Models;

using global::System;
using global::System.Buffers;
using global::System.Globalization;
using global::System.Runtime.CompilerServices;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;

public sealed partial class LanroZaJson : JsonSerializerContext, IJsonTypeInfoResolver
{

    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.EncryptedName>> Create_IReadOnlyListEncryptedName(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.EncryptedName>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.EncryptedName>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.EncryptedName>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListEncryptedNameSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.EncryptedName>, global::LanroZa.Core.Models.EncryptedName>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListEncryptedNameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.EncryptedName>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.EncryptedName element in value)
        {
            EncryptedNameSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>> IReadOnlyListPairingRequest => _IReadOnlyListPairingRequest ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>> Create_IReadOnlyListPairingRequest(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListPairingRequestSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>, global::LanroZa.Core.Models.PairingRequest>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListPairingRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.PairingRequest>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.PairingRequest element in value)
        {
            PairingRequestSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>> IReadOnlyListShare => _IReadOnlyListShare ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>> Create_IReadOnlyListShare(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShareSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>, global::LanroZa.Core.Models.Share>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListShareSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.Share>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.Share element in value)
        {
            ShareSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>> IReadOnlyListShareItemSeal => _IReadOnlyListShareItemSeal ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>> Create_IReadOnlyListShareItemSeal(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShareItemSealSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>, global::LanroZa.Core.Models.ShareItemSeal>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListShareItemSealSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareItemSeal>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.ShareItemSeal element in value)
        {
            ShareItemSealSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>> IReadOnlyListSharePendingNode => _IReadOnlyListSharePendingNode ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>> Create_IReadOnlyListSharePendingNode(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListSharePendingNodeSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>, global::LanroZa.Core.Models.SharePendingNode>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListSharePendingNodeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingNode>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.SharePendingNode element in value)
        {
            SharePendingNodeSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>> IReadOnlyListSharePendingShare => _IReadOnlyListSharePendingShare ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>> Create_IReadOnlyListSharePendingShare(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListSharePendingShareSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>, global::LanroZa.Core.Models.SharePendingShare>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListSharePendingShareSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.SharePendingShare>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.SharePendingShare element in value)
        {
            SharePendingShareSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>> IReadOnlyListShareRecipient => _IReadOnlyListShareRecipient ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>> Create_IReadOnlyListShareRecipient(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShareRecipientSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>, global::LanroZa.Core.Models.ShareRecipient>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListShareRecipientSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.ShareRecipient>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.ShareRecipient element in value)
        {
            ShareRecipientSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>> IReadOnlyListUploadPartUrl => _IReadOnlyListUploadPartUrl ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>> Create_IReadOnlyListUploadPartUrl(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListUploadPartUrlSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>, global::LanroZa.Core.Models.UploadPartUrl>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListUploadPartUrlSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::LanroZa.Core.Models.UploadPartUrl>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::LanroZa.Core.Models.UploadPartUrl element in value)
        {
            UploadPartUrlSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> IReadOnlyListInt32 => _IReadOnlyListInt32 ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<int>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> Create_IReadOnlyListInt32(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<int>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<int>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListInt32SerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<int>, int>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListInt32SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<int>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (int element in value)
        {
            writer.WriteNumberValue(element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString => _IReadOnlyListString ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));
    private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? typeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListStringSerializeHandler,
            };

            typeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
            typeInfo.NumberHandling = null;
        }

        typeInfo.OriginatingResolver = this;
        return typeInfo;
    }
    private void IReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (string element in value)
        {
            writer.WriteStringValue(element);
        }

        writer.WriteEndArray();
    }

    public JsonTypeInfo<global::System.Collections.Generic.List<global::LanroZa.Core.Models.CompletedPart>> ListCompletedPart => _ListCompletedPart ??= (JsonTypeInfo<global::System.Collections.Generic.List<global::LanroZa.Core.Models.CompletedPart>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::LanroZa.Core.Models.CompletedPart>));
}
