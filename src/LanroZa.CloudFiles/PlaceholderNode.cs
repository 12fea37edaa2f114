namespace LanroZa.CloudFiles;

/// <summary>
/// A node as the provider describes it: identity, version, the size when it is
/// in hand, and when the data changed.
/// </summary>
public readonly record struct PlaceholderNode(string Id, string? VersionId, long Size = 0, DateTimeOffset? UpdatedAt = null);
