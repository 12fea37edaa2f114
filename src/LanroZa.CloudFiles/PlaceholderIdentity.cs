using System.Text;
using System.Text.Json;
using LanroZa.Core.Content;
using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.CloudFiles;

/// <summary>
/// Wire shape for the CF placeholder identity blob: a JSON object with
/// named fields rather than fixed offsets, so fields can be added
/// compatibly. Both directions of the manifest ride this one format.
/// </summary>
public static class PlaceholderIdentity
{
    /// <summary>Identity for a node -- a versioned file gets the full
    /// file blob (see <see cref="ForFile"/>), folders and version-less
    /// files an id-only blob.</summary>
    public static byte[] For(NodeRecord node)
    {
        // A file with no version gets the same id-only blob as a folder.
        return !node.IsFolder && node.VersionId is not null
            ? ForFile(new RemoteFile(node.Id, node.VersionId, node.Size, node.Enc), node.UpdatedAt)
            : JsonSerializer.SerializeToUtf8Bytes(new Blob(node.Id), Options);
    }

    /// <summary>Identity for a file the engine described and the
    /// provider wrote (no node record) -- CF round-trips it on every
    /// callback.</summary>
    public static byte[] ForFile(RemoteFile file, DateTimeOffset? updatedAt = null)
        => JsonSerializer.SerializeToUtf8Bytes(
            new Blob(file.Id, file.VersionId, file.Size, file.Enc?.WrappedKey,
                file.Enc?.KeyVersion ?? 1, updatedAt?.ToUnixTimeMilliseconds()),
            Options);

    /// <summary>Recover a file from an identity blob -- null on a
    /// foreign/garbled or version-less one (the blob is an untrusted
    /// on-disk format).</summary>
    public static RemoteFile? ReadFile(ReadOnlySpan<byte> identity)
    {
        var blob = Parse(identity);
        // Without a version the blob cannot describe a downloadable file.
        if (blob?.V is null)
            return null;
        // Kv falls back to 1 when the key is absent, matching what ForFile writes for unencrypted
        // files.
        var enc = blob.Wk is null
            ? null
            : new FileEncryption { WrappedKey = blob.Wk, KeyVersion = blob.Kv };
        return new RemoteFile(blob.Id, blob.V, blob.S, enc);
    }

    /// <summary>Recover the node from an identity blob given by CF:
    /// {Id, Version, Size, UpdatedAt}. Null on a foreign/garbled
    /// blob -- never trust a callback identity blindly; it's an
    /// on-disk format, not an in-process reference.</summary>
    public static PlaceholderNode? ReadNode(ReadOnlySpan<byte> identity)
    {
        var blob = Parse(identity);
        // Unlike ReadFile, a version-less blob such as a folder's still yields a node. T is Unix
        // milliseconds, so 1000 reads back as one second past the epoch.
        return blob is null
            ? null
            : new PlaceholderNode(blob.Id, blob.V, blob.S,
                blob.T is { } t ? DateTimeOffset.FromUnixTimeMilliseconds(t) : null);
    }

    /// <summary>The blob as text, for logs.</summary>
    public static string Describe(ReadOnlySpan<byte> identity)
        => Encoding.UTF8.GetString(identity);

    /// <summary>Parse the wire blob, null on a foreign/garbled one
    /// (the blob is an untrusted on-disk format, not an in-process
    /// reference).</summary>
    private static Blob? Parse(ReadOnlySpan<byte> identity)
    {
        // Empty identity is answered directly instead of going through the parse-and-catch path.
        if (identity.IsEmpty)
            return null;
        try
        {
            var blob = JsonSerializer.Deserialize<Blob>(identity, Options);
            // A missing or empty id marks a foreign blob, so it is rejected even when the JSON
            // itself is well formed.
            return blob?.Id is { Length: > 0 } ? blob : null;
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to null; any other exception propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Web defaults write camelCase keys and read them case-insensitively. WhenWritingNull drops
    /// only null V, Wk and T, so a folder blob still carries "s":0 and "kv":1.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    // The keys are short to keep the per-placeholder blob small. Unknown keys
    // are ignored on decode, so fields can be added compatibly.
    private sealed record Blob(string Id, string? V = null, long S = 0, string? Wk = null,
        int Kv = 1, long? T = null);
}

/// <summary>What a provider tells the host about one cloud item --
/// the write direction of the manifest. Identity is an opaque blob
/// the provider mints and recognizes; the framework round-trips it
/// back on every callback.</summary>
/// <param name="Identity">Opaque; provider-owned.</param>
/// <param name="Created">Creation time as the cloud sees it.</param>
/// <param name="Modified">LastWriteTime as the cloud sees it.</param>
public sealed record PlaceholderItem(
    string Name,
    bool IsFolder,
    long Size,
    DateTimeOffset Created,
    DateTimeOffset Modified,
    byte[] Identity);

/// <summary>What an existing placeholder's own state reads back as:
/// its attributes, data sizes, pin and sync flags and its identity
/// blob.</summary>
public sealed record PlaceholderState(
    FileAttributes Attributes,
    long OnDiskDataSize,
    long ValidatedDataSize,
    long ModifiedDataSize,
    bool Pinned,
    bool Unpinned,
    bool InSync,
    byte[] Identity)
{
    public bool IsDirectory => Attributes.HasFlag(FileAttributes.Directory);

    /// <summary>RECALL_ON_DATA_ACCESS bit (not named in
    /// FileAttributes' typed enum).</summary>
    public bool NeedsRecall => (Attributes & (FileAttributes)Placeholders.FileAttributeRecallOnDataAccess) != 0;
}
