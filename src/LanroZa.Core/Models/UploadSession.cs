/*
 * Records describing an upload session: its mode, part layout and upload URLs, each URL tagged
 * with its part number.
 */
using System.Collections.Generic;

namespace LanroZa.Core.Models;

public sealed record UploadPartUrl(
    int PartNumber,
    string Url);

/// <summary>
/// An upload session.
/// </summary>
public sealed record UploadSession
{
    public required string UploadId { get; init; }
    public string? VersionId { get; init; }
    public required UploadMode Mode { get; init; }
    public long PartSize { get; init; }
    public int PartCount { get; init; }
    public long? StoredSize { get; init; }
    /// <summary>
    /// Unlike the other members, this can be reassigned after creation; it starts as an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<UploadPartUrl> Parts { get; set; } = [];
    public System.DateTimeOffset ExpiresAt { get; init; }
}
