using System.Collections.Generic;

namespace LanroZa.Core.Models;

/// <summary>
/// The ETag of an uploaded part.
/// </summary>
public sealed record CompletedPart(int PartNumber, string Etag);

/// <summary>
/// Completes a multipart upload.
/// </summary>
public sealed record CompleteUploadPayload
{
    /// <summary>
    /// Each entry pairs a part number with the ETag received for that part.
    /// </summary>
    public IReadOnlyList<CompletedPart> Parts { get; init; }
    /// <summary>
    /// Null when no whole-file hash is sent.
    /// </summary>
    public string? Sha256 { get; init; }
}

/// <summary>
/// The answer to completing an upload.
/// </summary>
public sealed record CompleteUploadResponse
{
    public required DriveNode Node { get; init; }
    public bool Conflict { get; init; }
}
