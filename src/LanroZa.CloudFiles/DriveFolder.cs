using System.Collections.Concurrent;
using System.ComponentModel;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Content;
using LanroZa.Core.Models;
using LanroZa.Core.Store;
using LanroZa.Core.Sync;
using LanroZa.Core.Uploads;

namespace LanroZa.CloudFiles;

/// <summary>
/// One drive mirrored into a local folder as cloud file placeholders, with content fetched on demand.
/// </summary>
/// <remarks>
/// <para>
/// The files are real files at real paths under the chosen folder, so any program opens and edits them, and only
/// content that is actually read costs bandwidth and disk.
/// </para>
/// <para>
/// Server changes come in through the store, the provider fills content on demand, and the user's own edits go to
/// the server as uploads.
/// </para>
/// </remarks>
public sealed partial class DriveFolder : ISyncSink, ILocalContent, IPlaceholderChanges, IAsyncDisposable
{
    public string Root { get; }
    public DriveFolderStatus Status => _status;

    /// <summary>Completes once the tree has been reconciled for the first time.</summary>
    public Task WhenReconciled => _reconciled.Task;

    private readonly DriveFolderServices _services;
    private readonly DriveFolderOptions _options;
    private readonly DriveStore _store;
    private readonly Action<string> _log;
    /// <summary>
    /// Serializes every change to the local tree: the local loop, ApplyAsync, ReconcileAsync,
    /// UploadedAsync and ShareTargetAsync each hold it, so their moves and conversions never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _tree = new(1, 1);
    private DriveFolderStatus _status = new(DriveFolderState.Stopped);

    private CloudFilesProvider? _provider;
    private string? _syncRootId;

    /// <summary>
    /// AttributesToSkip = 0 also lists hidden and system entries, which a default
    /// EnumerationOptions skips, so the hidden ".lanroza-stale-" files are still found by the
    /// scans.
    /// </summary>
    private static readonly EnumerationOptions ListOptions = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
    };

    public DriveFolder(DriveFolderServices services, DriveFolderOptions? options = null)
    {
        _services = services;
        _options = options ?? new DriveFolderOptions();
        _store = services.Store; 
        _log = services.Log ?? (_ => { }); 
        // Root never ends in a separator; IsInside, Relative and Full all rely on that, e.g. Root
        // "C:\Drive" with "C:\Drive\a.txt" gives "a.txt".
        Root = Path.GetFullPath(_options.RootPath).TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>How content is fetched: 16 MiB segments, up to eight at a time.</summary>
    public static ContentFetcherOptions FetcherOptions { get; } =
        new() { SegmentSize = 16 * 1024 * 1024, MaxConcurrentSegments = 8 };

    public event Action<DriveFolderStatus>? StatusChanged;
    public event Action<LocalChangeFailure>? LocalChangeFailed;
    public event Action<string, long, long>? HydrationProgress;
    /// <summary>Every handed-out read, finished or not.</summary>
    public event Action<FetchEvent>? Fetched;
    private void OnProgress(string path, long done, long total) => HydrationProgress?.Invoke(path, done, total);
    private void OnFetched(FetchEvent e) => Fetched?.Invoke(e);

    private void OnStale(string path)
    {
        // A read returned bytes that don't add up to the file's size: the store's copy went out of date.
        // Queue the file like a local save, so the local pass decides what that file really is.
        QueueLocal(path);
        // The pull runs off the read's own thread, and a failed pull is only logged; the file
        // queued above is looked at either way.
        if (_services.PullChanges is { } pull)
            _ = Task.Run(async () =>
            {
                // Fetching the newer bytes only saves the next read if the store knows the file changed.
                try { await pull().ConfigureAwait(false); }
                catch (Exception e) { _log("pull after a stale read: " + e.Message); }
            });
    }

    #region Lifecycle

    /// <summary>
    /// Registers the sync root, connects to the Cloud Files API and starts watching for local changes.
    /// </summary>
    public async Task StartAsync(string userId, CancellationToken cancellationToken = default)
    {
        var options = new SyncRootOptions
        {
            Path = Root,
            UserId = userId,
            IdPrefix = _options.SyncRootIdPrefix,
            DisplayName = _options.DisplayName,
            Version = _options.Version,
        };

        if (_options.IconResource is { } icon) options = options with { IconResource = icon };

        _syncRootId = options.Id;
        await SyncRoot.RegisterAsync(options).ConfigureAwait(false);

        Directory.CreateDirectory(_options.SnapshotDirectory);

        // Handlers are attached before Connect, so callbacks that arrive as soon as it connects
        // are reported.
        _provider = new CloudFilesProvider(Root, _services.Fetcher, this, _log);
        _provider.Progress += OnProgress;
        _provider.Fetched += OnFetched;
        _provider.Stale += OnStale;
        _provider.Connect();

        // The watcher starts collecting paths at once, but its loop acts on nothing until the
        // first reconciliation completes.
        StartLocalWatcher();
        SetStatus(DriveFolderState.Idle);
        _log($"drive folder started at {Root} ({_syncRootId}), {Placeholders.PlatformVersion()}");
    }

    public async Task StopAsync()
    {
        // The watcher goes first, so no new paths are queued while the provider shuts down.
        await StopLocalWatcherAsync().ConfigureAwait(false);
        _provider?.Dispose();
        _provider = null;
        SetStatus(DriveFolderState.Stopped);
    }

    public async Task UnregisterAsync(bool deleteContents)
    {
        await StopAsync().ConfigureAwait(false);
        if (_syncRootId is not null) SyncRoot.Unregister(_syncRootId, Root, deleteContents);

        // Node ids and paths in the index would no longer match anything on disk.
        lock (_indexLock)
        {
            _byId.Clear();
            _byPath.Clear();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false); 

    #endregion

    #region Local index

    /// <summary>The stable identifier of a local file or folder, or <see langword="null"/> when it isn't ours.</summary>
    public string? ResolvePath(string fullPath)
    {
        var target = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar);
        // The root itself maps to the "root" id; paths compare case-insensitively, as Windows
        // paths do.
        if (string.Equals(target, Root, StringComparison.OrdinalIgnoreCase)) return "root";
        if (!IsInside(target)) return null;

        var state = Placeholders.TryInspect(target);
        if (state is null) return null;

        // An identity that doesn't decode to a node counts as not ours.
        return PlaceholderIdentity.ReadNode(state.Identity) is { } node ? node.Id : null;
    }

    /// <summary>Where a node lives on disk, or <see langword="null"/> when it doesn't.</summary>
    public string? LocalPathOf(string nodeId)
    {
        if (nodeId == "root") return Root;

        lock (_indexLock)
            return _byId.TryGetValue(nodeId, out var e) ? Full(e.Path) : null;
    }

    #endregion

    #region Pin

    /// <summary>
    /// Pins the selected files and folders and fetches their content.
    /// </summary>
    public async Task PinAsync(IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        foreach (var path in paths)
        {
            // Only a folder is pinned recursively; the store then records the pin for a real node,
            // never for "root".
            Placeholders.SetPinState(path, pinned: true, recurse: Directory.Exists(path));
            var id = ResolvePath(path);
            if (id is not null and not "root") _store.Pin(id);
            // Hydration blocks per file, so it runs on the thread pool; the token only stops a run
            // that hasn't started yet.
            await Task.Run(() => HydrateTree(path), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Frees up the local content of files; the cloud copy remains and is read again on demand just like before.</summary>
    public async Task FreeUpAsync(IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        foreach (var path in paths)
        {
            Placeholders.SetPinState(path, pinned: false, recurse: Directory.Exists(path));
            var id = ResolvePath(path);
            if (id is not null and not "root") _store.Unpin(id);
            await Task.Run(() => DehydrateTree(path), cancellationToken).ConfigureAwait(false);
        }
    }

    private void HydrateTree(string path)
    {
        IEnumerable<string> files = Directory.Exists(path)
            ? Walk(path).Where(e => !e.IsFolder).Select(e => e.Path)
            : [path];

        foreach (var file in files)
            try
            {
                var state = Placeholders.TryInspect(file);
                // Only files whose content isn't local are fetched; one file's failure is recorded,
                // so RetryFailures fetches it again, and the rest still go.
                if (state is not null && state.NeedsRecall) Placeholders.Hydrate(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
            {
                RecordFailure(file, "Downloading it", e, terminal: true);
            }
            catch (Exception e) { _log($"hydrate {file}: {e.Message}"); }
    }

    private void DehydrateTree(string path)
    {
        IEnumerable<string> files = Directory.Exists(path)
            ? Walk(path).Where(e => !e.IsFolder).Select(e => e.Path)
            : [path];

        foreach (var file in files)
            try
            {
                var attempt = 1;
                // Re-inspected on every pass: stops once nothing is on disk or the file isn't in
                // sync. In use, it is tried 10 times with 9 waits of 500 ms, about 4.5 s; the
                // tenth failure escapes the filter and is logged below.
                while (Placeholders.TryInspect(file) is { InSync: true, OnDiskDataSize: > 0 })
                {
                    try { Placeholders.Dehydrate(file); }
                    catch (Win32Exception e) when (e.NativeErrorCode == unchecked((int)0x80070187) && attempt < 10)
                    {
                        // 0x80070187, ERROR_CLOUD_FILE_IN_USE: something has the file open; transient, so wait
                        // and try again.
                        Thread.Sleep(500);
                    }

                    attempt++;
                }
            }
            catch (Exception e) { _log($"free up {file}: {e.Message}"); }
    }

    #endregion

    #region Status

    private void SetStatus(DriveFolderState state, string? message = null)
    {
        var status = new DriveFolderStatus(state, message);
        // Statuses are records, so an unchanged state and message raises no StatusChanged.
        if (status == _status) return;

        _status = status;
        // The provider is told it's busy only while syncing or reconciling.
        _provider?.SetStatus(state is DriveFolderState.Syncing or DriveFolderState.Reconciling);
        StatusChanged?.Invoke(status);
    }

    private void Failed(string path, string message)
    {
        _log($"local change of {path} failed: {message}");
        LocalChangeFailed?.Invoke(new LocalChangeFailure(path, message));
    }

    #endregion

    #region Paths

    /// <summary>
    /// A separator must follow Root, so "C:\Drive2\x" isn't inside "C:\Drive", and Root itself
    /// isn't inside.
    /// </summary>
    private bool IsInside(string full) =>
        full.Length > Root.Length && full.StartsWith(Root, StringComparison.OrdinalIgnoreCase) && full[Root.Length] == Path.DirectorySeparatorChar;

    private string Relative(string full)
    {
        var normalized = Path.GetFullPath(full).TrimEnd(Path.DirectorySeparatorChar);
        // Root gives "", and "C:\Drive\a\b.txt" gives "a\b.txt". Nothing here checks the path is
        // under Root.
        return normalized.Length > Root.Length ? normalized[(Root.Length + 1)..] : "";
    }

    private string Full(string relative) => relative.Length == 0 ? Root : Path.Combine(Root, relative);

    /// <summary>
    /// Join("", "x") is "x"; Join("a", "x") is "a\x".
    /// </summary>
    private static string Join(string relativeDir, string name) => relativeDir.Length == 0 ? name : relativeDir + Path.DirectorySeparatorChar + name;

    private static string ParentOf(string relative)
    {
        var separator = relative.LastIndexOf(Path.DirectorySeparatorChar);
        // ParentOf("a\b\c") is "a\b"; a top-level "c" gives "", the root.
        return separator >= 0 ? relative[..separator] : "";
    }

    /// <summary>Every file and folder below <paramref name="directory"/>, skipping folders that can't be listed.</summary>
    private static IEnumerable<(string Path, bool IsFolder)> Walk(string directory)
    {
        // Each folder's entries are yielded before anything below them is listed, so a parent
        // always comes before its children.
        var stack = new Stack<string>();
        stack.Push(directory);

        while (stack.TryPop(out var current))
        {
            List<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(current, "*", ListOptions).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed is skipped whole; nothing below it is yielded.
                continue;
            }

            foreach (var entry in entries)
            {
                var isFolder = Directory.Exists(entry);
                yield return (entry, isFolder);
                if (isFolder) stack.Push(entry);
            }
        }
    }

    #endregion

}
