/*
 * Records for requesting download URLs by ID and receiving expiring, version-specific URLs in
 * return.
 */
using System;
using System.Collections.Generic;

namespace LanroZa.Core.Models;

public sealed record DownloadUrl
{
    public required string Id { get; init; }
    public required string VersionId { get; init; }
    public required string Url { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
}

public sealed record DownloadUrlsPayload(
    IReadOnlyList<string> Ids);
