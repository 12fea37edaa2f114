/*
 * Records for shares of drive nodes or in-progress uploads, as carried in JSON. A Share holds its
 * node summary, wrapped keys or secrets, counters and recipients, and ShareList wraps several of
 * them. CreateSharePayload and UpdateSharePayload carry request data, and ShareItemSeal pairs a
 * node, and optionally a version, with a sealed value. Share's two computed flags are kept out of
 * serialization.
 */
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

public sealed record ShareNodeSummary
{
    public string  Name          { get; init; }
    public bool    Encrypted     { get; init; }
    public string? EncryptedName { get; init; }
    public long    Size          { get; init; }
    public bool    Trashed       { get; init; }
}

public sealed record Share
{
    public required string          Id              { get; init; }
    public          string?         NodeId          { get; init; }
    public          string?         UploadId        { get; init; }
    public required DriveNodeType   Kind            { get; init; }
    public required ShareStatus     Status          { get; init; }
    public required ShareNodeSummary Node           { get; init; }
    public          bool            PasswordProtected { get; init; }
    public          DateTimeOffset? ExpiresAt       { get; init; }
    public          int             Generation      { get; init; }
    public          string?         OwnerWrap       { get; init; }
    public          string?         KeyWrap         { get; init; }
    public          string?         OwnerSecret     { get; init; }
    public          string?         OwnerShareKey   { get; init; }
    public          int             Views           { get; init; }
    public          int             Downloads       { get; init; }
    public          DateTimeOffset? LastAccessedAt  { get; init; }

    /// <summary>
    /// Unlike the init-only members, Recipients has a setter, so it can be replaced after
    /// construction; it starts as an empty list.
    /// </summary>
    public IReadOnlyList<ShareRecipient> Recipients { get; set; } = [];

    public          DateTimeOffset   CreatedAt       { get; init; }
    public          DateTimeOffset   UpdatedAt       { get; init; }

    /// <summary>
    /// True only when Status is not Pending and OwnerWrap or OwnerSecret is present; a Pending
    /// share with OwnerWrap set still reports false.
    /// </summary>
    [JsonIgnore]
    public bool IsSealed => Status != ShareStatus.Pending &&
                            (OwnerWrap is not null || OwnerSecret is not null);

    /// <summary>
    /// Needs UploadId without NodeId; once NodeId is set this is false whatever UploadId holds.
    /// </summary>
    [JsonIgnore]
    public bool IsUploading => NodeId is null && UploadId is not null;
}

public sealed record ShareList(IReadOnlyList<Share> Items);

public sealed record CreateSharePayload
{
    public string?         NodeId    { get; init; }
    public string?         UploadId  { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

public sealed record UpdateSharePayload
{
    /// <summary>
    /// Never forces ExpiresAt to be written even when null, so clearing the expiry is sent as an
    /// explicit null instead of being dropped by an ignore-null setting.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public DateTimeOffset? ExpiresAt { get; init; }
}

public sealed record ShareItemSeal
{
    public required string NodeId        { get; init; }
    /// <summary>
    /// VersionId is likewise always written, null included.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string?         VersionId     { get; init; }
    public required string Sealed        { get; init; }
}
