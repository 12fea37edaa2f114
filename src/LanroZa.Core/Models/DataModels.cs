/*
 * Defines the data records exchanged with a drive service: a node together with its ancestor path,
 * a generic item-list wrapper, the body used to name or move a node, and the payload that starts
 * an upload. Name fields are filled from a NodeName as either plain text or ciphertext plus HMAC,
 * through NodeBody.Create and CreateUploadPayload.WithName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

public sealed record DriveNodeWithPath
{
    public required string Id { get; init; }
    public string? ParentId { get; init; }
    public required DriveNodeType Type { get; init; }
    public string? Name { get; init; }
    public bool Encrypted { get; init; }
    public string? EncryptedName { get; init; }
    public long Size { get; init; }
    public string? MimeType { get; init; }
    public string? VersionId { get; init; }
    public string? Sha256 { get; init; }
    public FileEncryption? Enc { get; init; }
    public long Seq { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public DateTimeOffset? TrashedAt { get; init; }
    public bool Deleted { get; init; }
    /// <summary>
    /// Path is the only settable property, so it can be attached after the record is built; it
    /// defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<DrivePathComponent> Path { get; set; } = Array.Empty<DrivePathComponent>();

    /// <summary>
    /// Copies every field except Path, so the resulting node carries no ancestor information.
    /// </summary>
    public DriveNode ToNode() => new()
    {
        Id = Id, ParentId = ParentId, Type = Type, Name = Name, Encrypted = Encrypted,
        EncryptedName = EncryptedName, Size = Size, MimeType = MimeType, VersionId = VersionId,
        Sha256 = Sha256, Enc = Enc, Seq = Seq, CreatedAt = CreatedAt, UpdatedAt = UpdatedAt,
        TrashedAt = TrashedAt, Deleted = Deleted
    };
}

public sealed record ItemsResponse<T>(IReadOnlyList<T> Items);

public sealed record NodeBody
{
    public string? Name { get; init; }
    public string? EncryptedName { get; init; }
    public string? NameHmac { get; init; }
    /// <summary>
    /// The property is left out of the JSON while it holds its default value, so a body built by
    /// Create(name) sends no parent; Create(name, parentId) sets it explicitly.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public OptionalParent ParentId { get; init; }

    /// <summary>
    /// A null name, or one without an encrypted value, leaves the matching fields null.
    /// </summary>
    public static NodeBody Create(NodeName? name) => new()
    {
        Name = name?.PlainName, EncryptedName = name?.EncryptedValue?.Ciphertext,
        NameHmac = name?.EncryptedValue?.NameHmac
    };

    public static NodeBody Create(NodeName? name, string parentId) =>
        Create(name) with { ParentId = new OptionalParent(true, parentId) };
}

public sealed record CreateUploadPayload
{
    /// <summary>
    /// Always written, even when null, regardless of the serializer's ignore settings.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? ParentId { get; init; }
    public string? Name { get; init; }
    public long Size { get; init; }
    public string? MimeType { get; init; }
    public string? NodeId { get; init; }
    public string? BaseVersionId { get; init; }
    public UploadConflictStrategy? OnConflict { get; init; }
    public string? EncryptedName { get; init; }
    public string? NameHmac { get; init; }
    public FileEncryption? Enc { get; init; }
    public IReadOnlyList<EncryptedName>? AltNames { get; init; }
    public EncryptedName? ConflictName { get; init; }
    public string? Purpose { get; init; }
    public string? ReplacesUploadId { get; init; }

    /// <summary>
    /// Returns a copy with the three name fields replaced and all other fields unchanged.
    /// </summary>
    public CreateUploadPayload WithName(NodeName? name) => this with
    {
        Name = name?.PlainName,
        EncryptedName = name?.EncryptedValue?.Ciphertext,
        NameHmac = name?.EncryptedValue?.NameHmac
    };
}
