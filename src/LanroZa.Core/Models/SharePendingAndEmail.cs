namespace LanroZa.Core.Models;

/// <summary>
/// A node carried by a pending share, straight off the wire. Encryption fields are
/// null for plaintext nodes.
/// </summary>
public sealed record SharePendingNode
{
    /// <summary>
    /// Encrypted defaults to false when the wire omits it, and the three nullable fields below are
    /// then expected to be null.
    /// </summary>
    public required string Id { get; init; }
    public required string ParentId { get; init; }
    public required DriveNodeType Type { get; init; }
    public string? Name { get; init; }
    public bool Encrypted { get; init; }
    public string? EncryptedName { get; init; }
    public string? VersionId { get; init; }
    public string? WrappedKey { get; init; }
}

/// <summary>
/// One pending share with its generation, stale flag and nodes.
/// </summary>
public sealed record SharePendingShare
{
    public required string Id { get; init; }
    public int Generation { get; init; }
    public bool PayloadStale { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a share whose nodes field is absent reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<SharePendingNode> Nodes { get; set; } = [];
}

/// <summary>GET /v1/shares/pending</summary>
public sealed record SharePendingResponse(IReadOnlyList<SharePendingShare> Shares);

/// <summary>POST /v1/shares/{id}/share-email</summary>
public sealed record ShareEmailPayload
{
    public required IReadOnlyList<string> Recipients { get; init; }
    public required string Link { get; init; }
    public required string Name { get; init; }
    public string? Message { get; init; }
}

/// <summary>POST /v1/shares/{id}/share-email → 200</summary>
public sealed record ShareEmailResponse(int Sent, int RemainingToday);
