namespace LanroZa.CloudFiles;

/// <summary>
/// What a local file offered to the cloud is attached for: a node, and the
/// upload row when there is one.
/// </summary>
public sealed record LocalShareTarget(string? NodeId, long? UploadRowId);
