using System;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;

namespace LanroZa.Core.Store;

/// <summary>
/// One row of the local metadata mirror, normalised from the API's <see cref="DriveNode"/>: a node without a
/// parent is stored with <see cref="RootId"/> as its parent. <see cref="ToNode"/> reverses that.
/// </summary>
public sealed record NodeRecord
{
    /// <summary>The reserved id of the drive root row.</summary>
    public const string RootId = "root";

    public required string Id { get; init; }

    /// <summary>
    /// From never leaves this null: a missing server parent becomes RootId, and ApiParentId turns
    /// it back into null.
    /// </summary>
    public string? ParentId { get; init; }

    /// <summary>
    /// Holds the node's DisplayName rather than its raw name, so for Unreadable rows it is not the
    /// server's name.
    /// </summary>
    public required string Name { get; init; }

    public required DriveNodeType Type { get; init; }

    public long Size { get; init; }

    public string? MimeType { get; init; }

    public string? VersionId { get; init; }

    public string? Sha256 { get; init; }

    public FileEncryption Enc { get; init; }

    public bool Encrypted { get; init; }

    /// <summary>
    /// True when the server node had no Name. Name then holds DisplayName only, and ToNode sends
    /// Name back as null so a display value is never passed off as the real name.
    /// </summary>
    public bool Unreadable { get; init; }

    public long Seq { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Local-only: From defaults it to Synced and ToNode never copies it back.
    /// </summary>
    public NodeLocalState LocalState { get; init; }

    /// <summary>Case-insensitive key for <see cref="Name"/> (see <see cref="Names.Fold"/>) - used for
    /// sibling-uniqueness and child lookups.</summary>
    public string NameKey => Key(Name);

    /// <summary>
    /// ToNode returns null for this row, so callers rebuilding nodes must handle a null result.
    /// </summary>
    public bool IsRoot => Id == RootId;

    public bool IsFolder => Type == DriveNodeType.Folder;

    /// <summary>The parent id to put on the wire: a parent of <see cref="RootId"/> goes as <c>null</c>
    /// (<i>no</i> <c>parentId</c> on requests), every other node's parent id goes as-is.</summary>
    public string? ApiParentId => ParentId == RootId ? null : ParentId;

    /// <summary>Case-insensitive key for a name.</summary>
    public static string Key(string name) => Names.Fold(name);

    /// <summary>Normalise a server node for storage (a missing parent id maps to <see cref="RootId"/>).</summary>
    public static NodeRecord From(DriveNode node, NodeLocalState localState = NodeLocalState.Synced) => new()
    {
        Id = node.Id,
        ParentId = node.ParentId ?? RootId,
        Name = node.DisplayName,
        Type = node.Type,
        Size = node.Size,
        MimeType = node.MimeType,
        VersionId = node.VersionId,
        Sha256 = node.Sha256,
        Enc = node.Enc,
        Encrypted = node.Encrypted,
        Unreadable = node.Name is null,
        Seq = node.Seq,
        CreatedAt = node.CreatedAt,
        UpdatedAt = node.UpdatedAt,
        LocalState = localState,
    };

    /// <summary>Rebuild the API-shaped node for callers (root rows become <c>null</c> again).</summary>
    public DriveNode? ToNode() => IsRoot ? null : new DriveNode
    {
        Id = Id,
        ParentId = ApiParentId,
        Type = Type,
        Name = Unreadable ? null : Name,
        Size = Size,
        MimeType = MimeType,
        VersionId = VersionId,
        Sha256 = Sha256,
        Enc = Enc,
        Encrypted = Encrypted,
        Seq = Seq,
        CreatedAt = CreatedAt,
        UpdatedAt = UpdatedAt,
    };
}

/// <summary>
/// A pin: an id the user wants available offline.
/// </summary>
public sealed record PinRecord(string NodeId, DateTimeOffset CreatedAt);

/// <summary>
/// The two stat fields (size + write time) that validate stored content on the fast hit path without
/// reading the bytes.
/// </summary>
public readonly record struct LocalContentStamp(long Length, DateTime WriteTimeUtc);
