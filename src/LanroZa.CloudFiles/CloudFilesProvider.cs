using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using LanroZa.Core.Content;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using static System.Runtime.InteropServices.Marshal;

namespace LanroZa.CloudFiles;

/// <summary>The provider side of the cloud files engine: FETCH_DATA downloads range by range, and
/// delete and rename notifications are held until the change queue decides.</summary>
/// <remarks>
/// FETCH_DATA serves the required range plus the optional range where it continues the required
/// one — the file is not hydrated whole before it can be opened.
/// </remarks>
public sealed partial class CloudFilesProvider : IDisposable
{
    /// <summary>The alignment of a fetch's start offset.</summary>
    const int ChunkAlignment = 4096;

    readonly string _root;
    readonly ContentFetcher _fetcher;
    readonly IPlaceholderChanges _changes;
    readonly Action<string> _log;
    /// <summary>
    /// Keyed by a per-provider counter rather than the transfer key, since one placeholder can have
    /// several fetches in flight; a cancel finds them by transfer key and overlapping range.
    /// </summary>
    readonly ConcurrentDictionary<long, Fetch> _fetches = new();
    long _nextFetch;

    /// <summary>
    /// Its pointer is the callback context that From turns back into this provider.
    /// </summary>
    GCHandle _self;
    CF_CONNECTION_KEY _connection;
    bool _connected;

    /// <summary>An in-flight FETCH_DATA: its transfer key, the byte range it serves and its
    /// cancellation.</summary>
    sealed record Fetch(long TransferKey, long Offset, long End, CancellationTokenSource Cancel);

    /// <summary>Creates the provider without connecting; handlers must be registered before
    /// <see cref="Connect"/>, since the engine calls back from then on.</summary>
    /// <param name="root">The sync root directory.</param>
    /// <param name="fetcher">Serves file content.</param>
    /// <param name="changes">Queued deletions and renames.</param>
    /// <param name="log">Where to send diagnostics.</param>
    public CloudFilesProvider(string root, ContentFetcher fetcher, IPlaceholderChanges changes,
        Action<string>? log = null)
    {
        _root = root;
        _fetcher = fetcher;
        _changes = changes;
        // A null log becomes a no-op so every caller can log without a check.
        _log = log ?? (_ => { });
    }

    /// <summary>A finished fetch: the byte range served, the first-byte and total fetch latency,
    /// the requesting process and the outcome.</summary>
    public event Action<FetchEvent>? Fetched;

    /// <summary>Raised with a placeholder's path when its remote file moved and the placeholder is
    /// now stale.</summary>
    public event Action<string>? Stale;

    /// <summary>Progress of a fetch in flight: the path, the bytes hydrated so far and the file
    /// size.</summary>
    public event Action<string, long, long>? Progress;

    /// <summary>Connects to the sync root and registers the callbacks. Process info is required, since own
    /// operations are told apart by process id, and full paths, since the callbacks work with them.</summary>
    public unsafe void Connect()
    {
        _self = GCHandle.Alloc(this);
        var table = stackalloc CF_CALLBACK_REGISTRATION[]
        {
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, Callback = &OnFetchData },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA, Callback = &OnCancelFetchData },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_VALIDATE_DATA, Callback = &OnValidateData },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE, Callback = &OnNotifyDelete },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION, Callback = &OnNotifyDeleteCompletion },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME, Callback = &OnNotifyRename },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION, Callback = &OnNotifyRenameCompletion },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE },
        };
        CF_CONNECTION_KEY key;
        HRESULT hr;
        fixed (char* root = _root)
            hr = PInvoke.CfConnectSyncRoot(new(root), table, (void*)GCHandle.ToIntPtr(_self), CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO
                | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH, &key);
        if (hr.Failed)
        {
            _self.Free();
            Placeholders.ThrowIfFailed(hr, $"CfConnectSyncRoot {_root}");
        }
        _connection = key;
        _connected = true;
    }

    /// <summary>Marks a sync as active or idle.</summary>
    /// <param name="syncing">Whether sync activity is in progress.</param>
    public void SetStatus(bool syncing)
    {
        // Without a connection the key is not valid, so the status is dropped.
        if (_connected)
            PInvoke.CfUpdateSyncProviderStatus(_connection, syncing
                ? CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_SYNC_INCREMENTAL
                : CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_IDLE);
    }

    /// <summary>Disconnects from the sync root and cancels in-flight fetches; safe to call
    /// repeatedly.</summary>
    public void Dispose()
    {
        if (!_connected)
            return;
        // Fetches are canceled before the disconnect, and the handle is freed last, since every
        // callback resolves the provider through it.
        foreach (var f in _fetches.Values)
            f.Cancel.Cancel();
        PInvoke.CfDisconnectSyncRoot(_connection);
        // Cleared before the handle is freed, so a repeated call returns at the check above
        // instead of freeing the handle twice.
        _connected = false;
        _self.Free();
    }

}
