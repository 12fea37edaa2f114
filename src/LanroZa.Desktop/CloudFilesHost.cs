using LanroZa.Core.Models;
using LanroZa.Core.Sync;
using LanroZa.Core.Uploads;

namespace LanroZa.Desktop;

/// <summary>
/// Starts and removes the OS cloud-files integration for a root.
/// </summary>
public interface ICloudFilesHostFactory
{
    /// <summary>
    /// Options are shared with RemoveAsync, which takes no services, so removal can run without a
    /// started host.
    /// </summary>
    Task<ICloudFilesHost> StartAsync(
        CloudFilesOptions options, CloudFilesServices services,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(CloudFilesOptions options, CancellationToken cancellationToken = default);
}

/// <summary>One live host: translates between paths and node ids, pins and frees up files,
/// and reports back through its <see cref="Activity"/> event.</summary>
public interface ICloudFilesHost : IAsyncDisposable
{
    string RootPath { get; }
    ISyncSink SyncSink { get; }
    ILocalContent LocalContent { get; }
    /// <summary>
    /// Both lookups may return null, so callers must handle a path with no node id and a node id
    /// with no path.
    /// </summary>
    string? NodeIdForPath(string fullPath);
    string? PathForNode(string nodeId);

    /// <summary>The share target for a file under the root.</summary>
    Task<ShareTarget?> ShareTargetAsync(string fullPath, CancellationToken cancellationToken = default);

    Task PinAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default);
    Task FreeUpAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default);

    /// <summary>Retries the failed downloads.</summary>
    void RetryFailures();

    /// <summary>Raised for each download or local-change report from the host.</summary>
    event Action<HostActivity> Activity;

    Task RemoveAsync(CancellationToken cancellationToken = default);
}
