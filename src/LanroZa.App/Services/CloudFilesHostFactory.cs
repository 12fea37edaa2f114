using LanroZa.CloudFiles;
using LanroZa.Core.Sync;
using LanroZa.Core.Uploads;
using LanroZa.Desktop;

namespace LanroZa.App.Services;

using System.IO;

/// <summary>
/// Builds the Windows Cloud Files host for the engine.
/// </summary>
internal sealed class CloudFilesHostFactory : ICloudFilesHostFactory
{
    public async Task<ICloudFilesHost> StartAsync(
        CloudFilesOptions options, CloudFilesServices services,
        CancellationToken cancellationToken = default)
    {
        var folder = new DriveFolder(new DriveFolderServices
        {
            Api = services.Api, Store = services.Store, Keys = services.KeyRing,
            Fetcher = services.Fetcher, Nodes = services.NodeOperations,
            WakeUploader = services.WakeUploader, PullChanges = services.PullChanges,
            Log = static message => Log.Info("folder: " + message),
        }, Options(options));

        // The host is built before the folder starts so its handlers for hydration progress and
        // failed changes are attached before any can be raised.
        var host = new CloudFilesHost(folder);
        await folder.StartAsync(options.AccountId, cancellationToken);
        return host;
    }

    /// <summary>Unregisters the sync root and deletes its contents on the
    /// thread pool.</summary>
    public Task RemoveAsync(CloudFilesOptions options, CancellationToken cancellationToken = default) =>
        Task.Run(() => SyncRoot.Unregister(
            SyncRoot.IdFor(options.SyncRootIdPrefix, options.AccountId), options.RootPath, deleteContents: true),
            cancellationToken);

    static DriveFolderOptions Options(CloudFilesOptions options)
    {
        var folderOptions = new DriveFolderOptions
        {
            RootPath = options.RootPath,
            SnapshotDirectory = options.SnapshotsDirectory,
            SyncRootIdPrefix = options.SyncRootIdPrefix,
            DisplayName = options.DisplayName,
        };
        // The icon resource is a path plus an icon index: "app.exe" becomes "app.exe,0", the first
        // icon in the file.
        return options.IconPath is { } icon ? folderOptions with { IconResource = icon + ",0" } : folderOptions;
    }
}

/// <summary>
/// Exposes a drive folder to the engine as its sync sink and its local content,
/// and reports finished and failed hydrations and failed local changes as activity.
/// </summary>
internal sealed class CloudFilesHost : ICloudFilesHost, IAsyncDisposable
{
    readonly DriveFolder _folder;

    public string RootPath => _folder.Root;
    public ISyncSink SyncSink => _folder;
    public ILocalContent LocalContent => _folder;
    public event Action<HostActivity>? Activity;

    public CloudFilesHost(DriveFolder folder)
    {
        _folder = folder;
        _folder.HydrationProgress += (path, done, total) =>
        {
            // Only completion is reported: 40 of 100 is silent, 100 of 100 raises Downloaded, and a
            // total of 0 never reports.
            if (total > 0 && done >= total)
                Activity?.Invoke(new(HostActivityKind.Downloaded, Path.GetFileName(path), done, total, null));
        };
        // A read the provider could not serve is reported at once; RetryFailures fetches it again.
        _folder.Fetched += fetch =>
        {
            if (fetch.Outcome.StartsWith("failed", StringComparison.Ordinal))
                Activity?.Invoke(new(HostActivityKind.DownloadFailed, Path.GetFileName(fetch.Path), 0, 0, fetch.Outcome));
        };
        _folder.LocalChangeFailed += failure =>
            Activity?.Invoke(new(HostActivityKind.LocalChangeFailed, Path.GetFileName(failure.Path), 0, 0, failure.Message));
    }

    /// <summary>
    /// The sync root itself resolves to "root", which is mapped to null so callers treat it like a
    /// path with no node.
    /// </summary>
    public string? NodeIdForPath(string fullPath) =>
        _folder.ResolvePath(fullPath) is { } id && id != "root" ? id : null;

    public string? PathForNode(string nodeId) => _folder.LocalPathOf(nodeId);
    public Task PinAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default) =>
        _folder.PinAsync(paths, cancellationToken);

    public Task FreeUpAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default) =>
        _folder.FreeUpAsync(paths, cancellationToken);

    public void RetryFailures() => _folder.RetryFailures();

    /// <remarks>
    ///   The library's own type stops at this boundary; the
    ///   rest of the application sees only the portable record.
    /// </remarks>
    public async Task<ShareTarget?> ShareTargetAsync(string fullPath, CancellationToken cancellationToken = default) =>
        await _folder.ShareTargetAsync(fullPath, cancellationToken) is { } target
            ? new ShareTarget(target.NodeId is { } nodeId && nodeId != "root" ? nodeId : null,
                target.UploadRowId, fullPath)
            : null;

    public Task RemoveAsync(CancellationToken cancellationToken = default) =>
        _folder.UnregisterAsync(deleteContents: true);

    public ValueTask DisposeAsync() => _folder.DisposeAsync();
}
