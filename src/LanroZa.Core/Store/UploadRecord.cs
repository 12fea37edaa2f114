/*
 * Holds one uploads-table row as an immutable record, where ResetSession yields a copy with every
 * upload-session field cleared while the file's identity, target, retry bookkeeping and timestamps
 * are kept.
 */
using LanroZa.Core.Models;

namespace LanroZa.Core.Store;


/// <summary>One row of the uploads table.</summary>
public sealed record UploadRecord
{
    public long Id { get; init; }
    public required string LocalKey { get; init; }
    public string? NodeId { get; init; }
    public required string ParentId { get; init; }
    public required string Name { get; init; }
    public long Size { get; init; }
    public string? MimeType { get; init; }
    public string? BaseVersionId { get; init; }
    public UploadStatus Status { get; init; }
    public bool Dirty { get; init; }
    public LocalContentStamp? QueuedContent { get; init; }
    public string? UploadId { get; init; }
    public string? VersionId { get; init; }
    public string? ReplacesUploadId { get; init; }
    public FileEncryption? Enc { get; init; }
    public string? SnapshotName { get; init; }
    public UploadMode? Mode { get; init; }
    public long? PartSize { get; init; }
    public int? PartCount { get; init; }
    public DateTimeOffset? SessionExpiresAt { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so a row with no finished parts can be read
    /// directly.
    /// </summary>
    public IReadOnlyList<CompletedPart> CompletedParts { get; init; } = [];
    public int Attempts { get; init; }
    public string? LastError { get; init; }
    public DateTimeOffset? NextAttemptAt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Returns a new record through a with-expression and leaves this one unchanged; Status,
    /// Attempts, LastError, NextAttemptAt and UpdatedAt are copied as they are, so a caller that
    /// needs them changed must set them itself.
    /// </summary>
    public UploadRecord ResetSession() => this with
    {
        UploadId = null,
        VersionId = null,
        Enc = null,
        SnapshotName = null,
        Mode = null,
        PartSize = null,
        PartCount = null,
        SessionExpiresAt = null,
        CompletedParts = [],
    };
}
