using LanroZa.Core.Api;
using LanroZa.Core.Content;
using LanroZa.Core.Keys;
using LanroZa.Core.Store;
using LanroZa.Core.Sync;

namespace LanroZa.Desktop;

/// <summary>What the share sheet opens on: a node, an upload still on its way, and the local path.</summary>
public sealed record ShareTarget(string? NodeId, long? UploadRowId, string Path)
{
    /// <summary>One share window per key: the node, else the upload row, else the path.</summary>
    public string Key => NodeId ?? (UploadRowId is { } row ? "upload:" + row : Path);
}

/// <summary>One download or local-change report from the host.</summary>
public sealed record HostActivity(HostActivityKind Kind, string Name, long Done, long Total, string? Message);

/// <summary>Where and under which names the host registers the account's folder.</summary>
public sealed record CloudFilesOptions
{
    public required string AccountId { get; init; }
    public required string RootPath { get; init; }
    public required string SnapshotsDirectory { get; init; }
    public required string SyncRootIdPrefix { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>The file whose first icon the folder shows; null for the default.</summary>
    public string? IconPath { get; init; }
}

/// <summary>The session's services the host works with.</summary>
public sealed record CloudFilesServices
{
    public required ApiClient Api { get; init; }
    public required DriveStore Store { get; init; }
    public KeyRing? KeyRing { get; init; }
    public required ContentFetcher Fetcher { get; init; }
    public required NodeOperations NodeOperations { get; init; }
    /// <summary>Cuts the uploader's wait short after a local change.</summary>
    public Action? WakeUploader { get; init; }
    /// <summary>Pulls the server's changes now.</summary>
    public Func<Task>? PullChanges { get; init; }
}
