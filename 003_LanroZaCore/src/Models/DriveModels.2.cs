using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

// ============================================================================
// Drive node
// ============================================================================

public enum DriveNodeType
{
    [EnumMember(Value = "folder")] Folder,
    [EnumMember(Value = "file")] File,
}

/// <summary>
/// Properties without a JsonPropertyName take camelCase names from LanroZaJson. For example,
/// TrashedAt is read as "trashedAt" and Sha256 as "sha256". Id and Name are required, so a node
/// missing either fails to deserialize.
/// </summary>
public sealed class DriveNode
{
    public required string Id { get; init; }
    public string? ParentId { get; init; }
    /// <summary>
    /// Not nullable, so a node with no type reads as Folder, the enum's zero member.
    /// </summary>
    public DriveNodeType Type { get; init; }

    public required string Name { get; init; }
    /// <summary>
    /// Three states: null means the field was absent, which is not the same as false.
    /// </summary>
    public bool? Encrypted { get; init; }
    public EncryptedName? EncryptedName { get; init; }

    /// <summary>
    /// Null when absent; a null size is not the same as 0.
    /// </summary>
    public long? Size { get; init; }
    public string? MimeType { get; init; }
    public string? VersionId { get; init; }
    public string? Sha256 { get; init; }
    public FileEncryption? Enc { get; init; }

    /// <summary>
    /// A missing seq reads as 0, and missing timestamps read as default(DateTimeOffset).
    /// </summary>
    public long Seq { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public DateTimeOffset? TrashedAt { get; init; }

    /// <summary>
    /// A missing value reads as false.
    /// </summary>
    public bool Deleted { get; init; }
}

/// <summary>
/// Uses the same camelCase naming as DriveNode. Path is required, so a reply without it fails to
/// deserialize.
/// </summary>
public sealed class DriveNodeWithPath
{
    public required string Id { get; init; }
    public string? ParentId { get; init; }
    public DriveNodeType Type { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
}

// ============================================================================
// Requests / responses
// ============================================================================

public sealed record NodeBody(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("parentId")] string? ParentId,
    [property: JsonPropertyName("encryptedName")] EncryptedName? EncryptedName);

/// <summary>
/// Size and Encrypted are value types, so they are always written, even as 0 or false. Only the
/// null fields are left out.
/// </summary>
public sealed record CreateUploadPayload(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parentId")] string? ParentId,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("mimeType")] string? MimeType,
    [property: JsonPropertyName("encrypted")] bool Encrypted,
    [property: JsonPropertyName("encryptedName")] EncryptedName? EncryptedName,
    [property: JsonPropertyName("enc")] FileEncryption? Enc);

public sealed record UploadSession(
    [property: JsonPropertyName("uploadId")] string UploadId,
    [property: JsonPropertyName("versionId")] string VersionId,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("partSize")] long PartSize,
    [property: JsonPropertyName("partCount")] int PartCount,
    [property: JsonPropertyName("providerUploadId")] string? ProviderUploadId);

public sealed record UploadPartsPayload(
    [property: JsonPropertyName("partNumbers")] int[] PartNumbers);

/// <summary>
/// JSON object keys are always strings, so a numeric key such as 3 has to be looked up as "3".
/// </summary>
public sealed record UploadPartsResponse(
    [property: JsonPropertyName("urls")] Dictionary<string, string> Urls);

/// <summary>
/// A null Parts list is left out of the body entirely rather than sent as null.
/// </summary>
public sealed record CompleteUploadPayload(
    [property: JsonPropertyName("parts")] List<CompletedPart>? Parts);

/// <summary>The storage provider's confirmation of a completed upload.</summary>
public sealed record CompleteUploadResponse(
    [property: JsonPropertyName("sizeBytes")] long SizeBytes);

/// <summary>
/// ExpiresAt travels with each URL, so a cached entry can be checked against the current time
/// before it is reused.
/// </summary>
public sealed record DownloadUrl(
    [property: JsonPropertyName("nodeId")] string NodeId,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

public sealed record DownloadUrlsPayload(
    [property: JsonPropertyName("ids")] string[] Ids);

// ---- Sync ------------------------------------------------------------------

public sealed record SyncChangesResponse
{
    /// Cursor to pass as `since` on the next call.
    [JsonPropertyName("serverCursor")]
    public required string ServerCursor { get; init; }

    /// <summary>
    /// Required: a reply without events fails to deserialize, while an empty array is accepted.
    /// </summary>
    [JsonPropertyName("events")]
    public required SyncChangeEvent[] Events { get; init; }

    /// <summary>
    /// A reply that leaves hasMore out reads as false.
    /// </summary>
    [JsonPropertyName("hasMore")]
    public bool HasMore { get; init; }
}

public sealed record SyncChangeEvent
{
    [JsonPropertyName("cursor")]
    public required string Cursor { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }   // "node" | "share" | "member" | "deviceKey"

    [JsonPropertyName("action")]
    public required string Action { get; init; } // "created" | "updated" | "deleted"

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>
    /// Nullable while Id is required, so Id is the one identifier every event is sure to carry.
    /// </summary>
    [JsonPropertyName("node")]
    public DriveNode? Node { get; init; }

    [JsonPropertyName("occurredAt")]
    public DateTimeOffset OccurredAt { get; init; }
}

// ---- Storage usage ---------------------------------------------------------

public sealed record StorageUsage
{
    /// <summary>
    /// All four counts are required, so a reply missing any of them fails to deserialize.
    /// </summary>
    [JsonPropertyName("usedBytes")]    public required long UsedBytes { get; init; }
    [JsonPropertyName("quotaBytes")]   public required long QuotaBytes { get; init; }
    [JsonPropertyName("fileCount")]    public required long FileCount { get; init; }
    [JsonPropertyName("folderCount")]  public required long FolderCount { get; init; }
}

/// A registered desktop or mobile device.
public sealed record Device
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("os")] public required string Os { get; init; }
    /// <summary>
    /// Missing timestamps read as default(DateTimeOffset) rather than null.
    /// </summary>
    [JsonPropertyName("firstSeenAt")] public DateTimeOffset FirstSeenAt { get; init; }
    [JsonPropertyName("lastSeenAt")] public DateTimeOffset LastSeenAt { get; init; }
}
