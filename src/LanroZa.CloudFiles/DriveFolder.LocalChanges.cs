using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Models;
using LanroZa.Core.Store;
using LanroZa.Core.Uploads;

namespace LanroZa.CloudFiles;

/// <summary>
/// Local watcher, classifying an edit done by hand into a new file, a rename, a move, or a modification - and
/// converting the file once the server has accepted the change.
/// </summary>
public sealed partial class DriveFolder
{
    #region Failures

    /// <summary>Attempts after which a failed local change is reported to the user.</summary>
    public const int MaxAttempts = 5;

    /// <summary>The longest wait between two attempts at a failed local change.</summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Failed local changes, keyed by path, each waiting out its backoff.
    /// </summary>
    private readonly ConcurrentDictionary<string, Failure> _failures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lists every failure at or past MaxAttempts, terminal or not, so changes still retrying at
    /// the longest backoff show too.
    /// </summary>
    public IReadOnlyList<LocalChangeFailure> Failures =>
        [.. _failures.Where(f => f.Value.Attempts >= MaxAttempts).Select(f => new LocalChangeFailure(f.Key, $"{f.Value.What}: {f.Value.Reason}"))];

    /// <summary>Tries every failed local change again.</summary>
    public void RetryFailures()
    {
        foreach (var path in _failures.Keys.ToList())
        {
            // Removed first, so the loop's backoff check lets it through and its attempt count
            // starts again at 1.
            _failures.TryRemove(path, out _);
            QueueLocal(path);
        }
    }

    /// <summary>
    /// Performs one filesystem operation of ours. Returns false - and records the failure - when it fails.
    /// </summary>
    private bool Attempt(string path, string what, Action action, bool terminal = true)
    {
        try
        {
            action();
            // Success clears any earlier failure of this path, resetting its backoff.
            _failures.TryRemove(path, out _);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        {
            RecordFailure(path, what, e, terminal);
            return false;
        }
    }

    private void RecordFailure(string path, string what, Exception error, bool terminal)
    {
        var attempts = (_failures.TryGetValue(path, out var existing) ? existing.Attempts : 0) + 1;
        // The wait is 2^attempts seconds, capped at MaxBackoff: 2 s after the first failure, 32 s
        // after the fifth, and 300 s from the ninth on (512 capped).
        var wait = TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, Math.Pow(2, attempts)));
        _failures[path] = new Failure(what, error.Message, attempts, DateTimeOffset.UtcNow + wait, terminal);

        _log($"{what} {path} failed (attempt {attempts}): {error.Message}");
        // Reported once, at exactly the fifth failure; later failures only log.
        if (attempts == MaxAttempts) Failed(path, $"{what}: {error.Message}");
    }

    /// <summary>Pends every failure whose backoff has run out.</summary>
    private void RequeueDueFailures()
    {
        var now = DateTimeOffset.UtcNow;
        // A given-up failure is never requeued here. A due one is backdated by SettleDelay so the
        // next pass treats it as settled; an entry already pending is left as it is.
        foreach (var (path, failure) in _failures)
            if (failure is { GaveUp: false } && failure.NextAttempt <= now && !_pending.ContainsKey(path)) _pending[path] = now - _options.SettleDelay; 
    }

    /// <summary>The user acted on it themselves: A failure that was given up on is theirs to retry now.</summary>
    private void UserTouched(string path)
    {
        // Only a given-up failure is cleared; one still in backoff keeps its count.
        if (_failures.TryGetValue(path, out var f) && f.GaveUp) _failures.TryRemove(path, out _);
    }

    /// <summary>
    /// ERROR_USER_MAPPED_FILE: a process has the file mapped into memory, so its content can't be replaced.
    /// </summary>
    private const int ErrorUserMappedFile = unchecked((int)0x800704C8);

    private sealed record Failure(string What, string Reason, int Attempts, DateTimeOffset NextAttempt, bool Terminal)
    {
        /// <summary>
        /// Only terminal failures can be given up; a non-terminal one keeps retrying at the capped
        /// backoff indefinitely.
        /// </summary>
        public bool GaveUp => Terminal && Attempts >= MaxAttempts;
    }

    #endregion

    #region Local changes

    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _localLoop;
    private Task? _localTask;

    /// <summary>Local paths waiting to settle, with when each was last touched.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pending = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where a queued upload's file went when it was renamed or moved, keyed by its old path.</summary>
    private readonly ConcurrentDictionary<string, string> _renamedKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files an application renamed to a temporary name while saving, with the node the save replaces.</summary>
    private readonly ConcurrentDictionary<string, PlaceholderNode> _saving = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What each file looked like when its upload snapshot was taken, or (-1, MinValue) when it changed meanwhile.</summary>
    private readonly ConcurrentDictionary<string, (long Size, DateTime LastWrite)> _snapshotted = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files whose finished upload is waiting to become a placeholder.</summary>
    private readonly ConcurrentDictionary<string, byte> _converting = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a file being renamed was in sync, keyed by its new path.</summary>
    private readonly ConcurrentDictionary<string, bool> _renamingInSync = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Conversions that haven't succeeded yet, tried again when the file is next looked at.</summary>
    private readonly ConcurrentDictionary<string, Conversion> _conversions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Nothing is trustworthy until the tree has been reconciled at least once, so we don't act before then.</summary>
    private readonly TaskCompletionSource _reconciled = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void StartLocalWatcher()
    {
        // A 64 KiB buffer holds more events before it overflows; an overflow raises Error, handled
        // below.
        _watcher = new FileSystemWatcher(Root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                           | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024,
        };

        _watcher.Created += (_, e) => UserChanged(e.FullPath);
        _watcher.Changed += (_, e) => UserChanged(e.FullPath);
        _watcher.Renamed += (_, e) =>
        {
            // Queued uploads follow the rename before the new path is queued, so their keys
            // already point at it.
            MovePendingUploads(e.OldFullPath, e.FullPath);
            UserChanged(e.FullPath);
        };
        // The rescan waits for reconciliation, then queues every path under the root.
        _watcher.Error += (_, _) => _ = Task.Run(async () =>
        {
            // Events may have been lost: look at everything again once the tree is reconciled.
            await _reconciled.Task.ConfigureAwait(false);
            foreach (var (path, _) in Walk(Root)) QueueLocal(path);
        });
        _watcher.EnableRaisingEvents = true;

        _localLoop = new CancellationTokenSource();
        _localTask = Task.Run(() => LocalLoopAsync(_localLoop.Token));
    }

    private async Task StopLocalWatcherAsync()
    {
        _watcher?.Dispose();
        _watcher = null;

        if (_localLoop is { } loop)
        {
            loop.Cancel();
            try
            {
                // Cancellation ends the loop with OperationCanceledException from its delay or
                // wait; that's the normal stop.
                await (_localTask ?? Task.CompletedTask).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            loop.Dispose();
            _localLoop = null;
        }
    }

    private void UserChanged(string fullPath)
    {
        UserTouched(fullPath);
        QueueLocal(fullPath);
    }

    private void QueueLocal(string fullPath)
    {
        // Each touch resets the path's settle timer. Root itself, paths outside it and ignored
        // names are never queued.
        if (IsInside(fullPath) && !IsIgnored(Path.GetFileName(fullPath))) _pending[fullPath] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Works out what a settled local path is and acts on it.
    /// </summary>
    private async Task ProcessLocalAsync(string path, CancellationToken cancellationToken)
    {
        // The path is gone: queued uploads at or under it would have nothing to send.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            DropPendingUploads(path);
            return;
        }

        // A conversion that failed earlier is retried before anything else is decided about the
        // file.
        if (_conversions.TryGetValue(path, out var conversion))
        {
            ConvertUploaded(path, conversion);
            return;
        }

        var state = Placeholders.TryInspect(path);
        if (state is not null && PlaceholderIdentity.ReadNode(state.Identity) is { } node)
        {
            // A folder with an identity needs nothing done here.
            if (state.IsDirectory) return;

            var knownAt = LocalPathOf(node.Id);
            var record = _store.Node(node.Id);

            // A placeholder whose identity survived but whose node doesn't, or one the user copied.
            if (record is null || (knownAt is not null && !string.Equals(knownAt, path, StringComparison.OrdinalIgnoreCase)))
            {
                // True means it's now a regular file, handled below like any file placed here.
                if (!Disown(path, state)) return;
            }
            else
            {
                // Not in sync and measurably different from what was last synced: the user edited it.
                if (!state.InSync && IsEdited(path, state, record))
                {
                    // The base version comes from the placeholder's identity, the version this
                    // edit started from; a node with no parent belongs to the root.
                    Enqueue(path, content => _store.EnqueueUpload(path, record.ParentId ?? "root", record.Name,
                        record.Id, node.VersionId, content: content));
                    return;
                }

                // The server moved on and this file is what we last saw: Fetch the new bytes.
                if (node.VersionId != record.VersionId)
                {
                    // RefreshContent checks for local edits again before replacing anything.
                    RefreshContent(record, Relative(path));
                    return;
                }

                // Still current: mark it in sync and apply its pin state.
                if (!state.InSync) Attempt(path, "Marking it in sync", () => Placeholders.SetInSync(path, true));
                ApplyPinState(path, state);
                return;
            }
        }

        // No identity: This is a file someone placed here - dragged in, copied, moved, or saved by the program.
        var parentId = await EnsureParentAsync(path, cancellationToken).ConfigureAwait(false);
        if (parentId is null) return; // Its folder couldn't be made a placeholder, the file resubmits once that happens.

        var name = Path.GetFileName(path);

        if (Directory.Exists(path))
        {
            await CreateFolderAsync(path, parentId, name, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Its finished upload is being turned into a placeholder right now: look again once that's done.
        if (_converting.ContainsKey(path)) { QueueLocal(path); return; }

        // A save that replaced a known file is an edit of that file's node.
        if (ReplacedNode(path) is { } replaced && _store.Node(replaced.Id) is { IsFolder: false } original)
        {
            Enqueue(path, content => _store.EnqueueUpload(path, original.ParentId ?? "root", original.Name,
                original.Id, replaced.VersionId, content: content));
            return;
        }

        {
            var existing = _store.Child(parentId, name);
            // A file named like a store child that has no local copy becomes a new version of that
            // node, not a second node with the same name.
            if (existing is { IsFolder: false } && LocalPathOf(existing.Id) is null)
                Enqueue(path, content => _store.EnqueueUpload(path, parentId, existing.Name, existing.Id, existing.VersionId,
                    content: content));
            else
                Enqueue(path, content => _store.EnqueueUpload(path, parentId, name, mimeType: MimeTypes.ForName(name),
                    content: content));
        }
    }

    /// <summary>
    /// Queues one upload of an edited file, stamped with its size and last write, and wakes the uploader.
    /// </summary>
    private void Enqueue(string path, Func<LocalContentStamp, UploadRecord> enqueue)
    {
        // The stamp is the file's size and last write at queue time.
        var info = new FileInfo(path);
        enqueue(new LocalContentStamp(info.Length, info.LastWriteTimeUtc));
        _services.WakeUploader?.Invoke();
    }

    /// <summary>
    /// Whether a file looks edited, measured against its placeholder identity or, lacking a version there, the store.
    /// </summary>
    internal static bool IsEdited(string path, PlaceholderState state, NodeRecord record)
    {
        // Content the provider hasn't fetched is the server's copy exactly.
        if (state.NeedsRecall) return false;

        var info = new FileInfo(path);
        var identity = PlaceholderIdentity.ReadNode(state.Identity);
        // The identity's size is used only when the identity carries a version; otherwise the
        // store's.
        var size = identity?.VersionId is not null ? identity.Value.Size : record.Size;
        var updated = identity?.UpdatedAt ?? record.UpdatedAt;

        // Same size: edited only when the last write is more than 2 s from the update time, e.g.
        // 10:00:00 against 10:00:01.5 isn't an edit, against 10:00:03 is.
        if (info.Length == size) return (info.LastWriteTimeUtc - updated.UtcDateTime).Duration() > TimeSpan.FromSeconds(2);

        // A different size is an edit.
        return true;
    }

    /// <summary>Gives back an entry that isn't really ours any more; true when it's now a regular file to look at.</summary>
    private bool Disown(string path, PlaceholderState state)
    {
        // A file placeholder whose content isn't here holds nothing of the user's: it is removed, and there is
        // nothing left to look at.
        if (!state.IsDirectory && state.NeedsRecall)
        {
            // False either way: once deleted there is nothing to look at, and a failed delete
            // comes back after its backoff.
            Attempt(path, "Removing a stale placeholder", () => File.Delete(path));
            return false;
        }

        if (Attempt(path, "Turning a stale placeholder into a regular file", () => Placeholders.Revert(path)))
        {
            // Queued again as well as handled now, so it's looked at once more after the revert.
            QueueLocal(path);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The node a save is replacing: The one it recorded when it renamed the file away, or - for programs that save by
    /// renaming their copy over it - the known node that used to have this path.
    /// </summary>
    private PlaceholderNode? ReplacedNode(string path)
    {
        // A recorded save is used once only.
        if (_saving.TryRemove(path, out var recorded)) return recorded;

        lock (_indexLock)
            return _byPath.TryGetValue(Relative(path), out var id) && _byId[id] is { IsFolder: false } e
                ? new PlaceholderNode(id, e.VersionId, 0, null)
                : null;
    }

    private void ApplyPinState(string path, PlaceholderState state)
    {
        // Pinned without content: fetched. Unpinned with content: freed. Both run in the
        // background.
        if (state.Pinned && state.NeedsRecall)
            _ = Task.Run(() => HydrateTree(path));
        else if (state.Unpinned && state.OnDiskDataSize > 0)
            _ = Task.Run(() => DehydrateTree(path));
    }

    /// <summary>
    /// The node of the folder containing the path, creating that folder (and its parents) in LanroZa when it
    /// isn't a placeholder yet.
    /// </summary>
    private async Task<string?> EnsureParentAsync(string path, CancellationToken cancellationToken)
    {
        var parent = Path.GetDirectoryName(path);
        // A top-level entry's parent is the root.
        if (string.Equals(parent, Root, StringComparison.OrdinalIgnoreCase)) return "root";

        var state = Placeholders.TryInspect(parent);
        // A parent placeholder whose identity doesn't decode gives null, and the file waits.
        if (state is not null) return PlaceholderIdentity.ReadNode(state.Identity)?.Id;
        if (!Directory.Exists(parent) || IsIgnored(Path.GetFileName(parent))) return null;

        // Missing ancestors are created from the top down, each before its children.
        var grandparentId = await EnsureParentAsync(parent, cancellationToken).ConfigureAwait(false);
        if (grandparentId is null) return null;

        return await CreateFolderAsync(parent, grandparentId, Path.GetFileName(parent), cancellationToken).ConfigureAwait(false);
    }

    private async Task<string?> CreateFolderAsync(string path, string parentId, string name, CancellationToken cancellationToken)
    {
        NodeRecord node;
        try
        {
            node = await _services.Nodes.CreateFolderAsync(parentId, name, cancellationToken).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Code == DriveErrorCode.NameConflict)
        {
            // The server already has a folder by that name: keep the user's under a free name and create that instead.
            var suggested = LocalLayout.FreeName(name, candidate => Directory.Exists(Path.Combine(Path.GetDirectoryName(path)!, candidate)) || File.Exists(Path.Combine(Path.GetDirectoryName(path)!, candidate))
                                                                   || _store.Child(parentId, candidate) is not null);
            // The free name is taken neither on disk beside the folder nor among the server's
            // children.
            var resuggested = Path.Combine(Path.GetDirectoryName(path)!, suggested);

            // Queued uploads inside the folder follow it to the new name.
            Directory.Move(path, resuggested);
            MovePendingUploads(path, resuggested);
            Failed(path, $"A folder named \"{name}\" already exists in LanroZa; kept yours as \"{suggested}\".");

            // Retried under the new name; another conflict moves it again.
            return await CreateFolderAsync(resuggested, parentId, suggested, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (ApiErrors.IsConnectivity(e) || ApiErrors.IsRetryableRefusal(e))
        {
            // Offline or refused for now: the folder waits out a backoff like any failed change, and tries again.
            RecordFailure(path, "Creating the folder in LanroZa", e, terminal: false);
            return null;
        }
        catch (ApiException e)
        {
            Failed(path, e.Message);
            return null;
        }

        Placeholders.Convert(path, PlaceholderIdentity.For(node), false, true);

        _failures.TryRemove(path, out _);
        // A folder's index entry carries no version.
        Index(node.Id, new IndexEntry(Relative(path), null, true));

        // Whatever is already inside, from a drag or a copy, is looked at next.
        foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", ListOptions)) QueueLocal(entry);

        return node.Id;
    }

    /// <summary>Drops every queued upload at or under a path that no longer exists.</summary>
    private void DropPendingUploads(string path)
    {
        // Uploads are matched by the key their file is known by now, after any renames, and the
        // rename mappings that lead there go with them.
        foreach (var upload in _store.Uploads().Where(u => IsSameOrBelow(CurrentKey(u.LocalKey), path)))
        {
            ForgetRenamesTo(CurrentKey(upload.LocalKey));
            _store.DeleteUpload(upload.Id);
        }
    }

    /// <summary>Moves every queued upload at or under a renamed path along with it.</summary>
    private void MovePendingUploads(string from, string to)
    {
        foreach (var upload in _store.Uploads().Where(u => IsSameOrBelow(u.LocalKey, from)))
        {
            // The prefix is swapped: from "C:\D\a" to "C:\D\b" turns "C:\D\a\x.txt" into
            // "C:\D\b\x.txt". The old-to-new mapping lets UploadedAsync find the file.
            var key = to + upload.LocalKey[from.Length..];
            _renamedKeys[upload.LocalKey] = key;
            // What the file looked like at its snapshot moves with it, so UploadedAsync finds it.
            if (_snapshotted.TryRemove(upload.LocalKey, out var stamp)) _snapshotted[key] = stamp;
            // An upload of an existing node keeps its server name; only a new file takes the new
            // name.
            _store.ModifyUpload(upload.Id, u => u.NodeId is not null
                ? u with { LocalKey = key }
                : u with { LocalKey = key, Name = Path.GetFileName(key) });
        }
    }

    internal static bool IsIgnored(string name) =>
        // Office lock files, our own moving and set-aside files, temporary files and Explorer's folder metadata
        // never travel.
        name.StartsWith("~$", StringComparison.Ordinal)
        || name.StartsWith(".~lock.", StringComparison.Ordinal)
        || name.StartsWith(LocalLayout.ParkPrefix, StringComparison.Ordinal)
        || name.StartsWith(LocalLayout.StalePrefix, StringComparison.Ordinal)
        || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
        || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase);

    private async Task LocalLoopAsync(CancellationToken cancellationToken)
    {
        // Nothing is processed before the first reconciliation.
        await _reconciled.Task.WaitAsync(cancellationToken).ConfigureAwait(false);

        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);

            RequeueDueFailures();
            DeleteSetAside();

            var due = DateTimeOffset.UtcNow - _options.SettleDelay;
            // Shortest path first, so a folder is processed before what's inside it.
            var ready = _pending.Where(p => p.Value <= due).Select(p => p.Key).OrderBy(p => p.Length).ToList();
            if (ready.Count == 0) continue;

            await _tree.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                SetStatus(DriveFolderState.Syncing);
                foreach (var path in ready)
                {
                    // Only what hasn't been touched again since we decided to act on it.
                    if (!_pending.TryGetValue(path, out var seen) || seen > due) continue;
                    // Removing the exact pair fails if a newer touch replaced the time meanwhile,
                    // so that later change stays pending.
                    if (!_pending.TryRemove(new KeyValuePair<string, DateTimeOffset>(path, seen))) continue;

                    // A change that keeps failing waits out its backoff; RequeueDueFailures brings it back once it has.
                    if (_failures.TryGetValue(path, out var f) && f.NextAttempt > DateTimeOffset.UtcNow) continue;

                    try
                    {
                        await ProcessLocalAsync(path, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // One path's failure doesn't stop the rest of the batch.
                        _log($"local change {path}: {e.Message}");
                    }
                }
            }
            finally
            {
                // Back to idle after every batch, even a failed one.
                SetStatus(DriveFolderState.Idle);
                _tree.Release();
            }
        }
    }

    #endregion

    #region Placeholder changes

    /// <summary>A placeholder is being deleted: its node goes to the LanroZa trash first.</summary>
    public async Task<bool> DeletingAsync(string path, PlaceholderNode node, bool isFolder)
    {
        // Nothing on the server to trash, or the temporary name of a save in progress.
        if (_store.Node(node.Id) is null
            || (IsIgnored(Path.GetFileName(path)) && _saving.Values.Any(n => n.Id == node.Id)))
            return true;

        // Bounds how long the local delete waits for the server.
        using var timeout = new CancellationTokenSource(_options.ServerCallTimeout);
        try
        {
            await _services.Nodes.TrashAsync(node.Id, timeout.Token).ConfigureAwait(false);
            DropPendingUploads(path);
            return true;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or OperationCanceledException)
        {
            Failed(path, "Couldn't move it to the LanroZa trash: " + e.Message);
            // False refuses the local delete, so the placeholder stays.
            return false;
        }
    }

    /// <summary>A placeholder is being renamed or moved: the server follows before the local rename completes.</summary>
    public async Task<bool> RenamingAsync(string path, string? targetPath, PlaceholderNode node, bool isFolder)
    {
        // A rename with no target is handled as a delete.
        if (targetPath is null) return await DeletingAsync(path, node, isFolder).ConfigureAwait(false);

        // Renamed to a temporary name: a program saving by replacing the file. The node is remembered for the save.
        if (!isFolder && IsIgnored(Path.GetFileName(targetPath)))
        {
            // Keyed by the old path: when the save's file lands back there, ReplacedNode makes it
            // an edit of this node.
            _saving[path] = node;
            return true;
        }

        var record = _store.Node(node.Id);
        // Nothing on the server to follow; the local rename goes ahead.
        if (record is null) return true;

        using var timeout = new CancellationTokenSource(_options.ServerCallTimeout);
        try
        {
            var parentId = await EnsureParentAsync(targetPath, timeout.Token).ConfigureAwait(false);
            if (parentId is null)
            {
                Failed(path, "The destination folder isn't in LanroZa yet.");
                return false;
            }

            var name = Path.GetFileName(targetPath);
            // Compared with the local form of the server name, ordinally, so a case-only rename is
            // still sent.
            var newName = string.Equals(name, WindowsNames.ToLocal(record.Name), StringComparison.Ordinal) ? null : name;
            var newParentId = parentId == (record.ParentId ?? "root") ? null : parentId;
            // Recorded before the rename clears the in-sync state, and even when nothing is sent;
            // Renamed restores it.
            _renamingInSync[targetPath] = Placeholders.TryInspect(path) is { InSync: true };

            if (newName is null && newParentId is null) return true;

            await _services.Nodes.MoveAsync(node.Id, newName, newParentId, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (ApiException e) when (e.Code == DriveErrorCode.NameConflict)
        {
            Failed(path, $"\"{Path.GetFileName(targetPath)}\" already exists there in LanroZa.");
            return false;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or OperationCanceledException)
        {
            Failed(path, e.Message);
            return false;
        }
    }

    public void Renamed(string path, string targetPath)
    {
        if (IsInside(path)) Reindex(Relative(path), Relative(targetPath));

        // A rename clears the in-sync state; a file that had it gets it back.
        if (_renamingInSync.TryRemove(targetPath, out var wasInSync) && wasInSync)
        {
            try
            {
                // A failure here is only logged; the file then stays out of sync.
                Placeholders.SetInSync(targetPath, true);
            }
            catch (Exception e)
            {
                _log($"in-sync after rename {targetPath}: {e.Message}");
            }
        }
    }

    public void Deleted(string path)
    {
        if (IsInside(path)) Unindex(Relative(path));
    }

    #endregion

    #region Snapshots

    /// <summary>
    /// Copies a queued file aside for uploading, remembering whether it changed while being copied.
    /// </summary>
    public ValueTask<LocalSnapshot?> CreateSnapshotAsync(UploadRecord upload, CancellationToken cancellationToken)
    {
        var path = CurrentKey(upload.LocalKey);
        // The file is gone: there is nothing to send.
        if (!File.Exists(path)) return ValueTask.FromResult<LocalSnapshot?>(null);

        // Content that isn't here would have to be fetched from the server it's about to be sent to.
        if (Placeholders.TryInspect(path) is { NeedsRecall: true })
        {
            _log($"not uploading {path}: it isn't fully on this PC");
            QueueLocal(path);
            return ValueTask.FromResult<LocalSnapshot?>(null);
        }

        // A fresh random name; CreateNew fails rather than overwrite an existing snapshot.
        var name = Guid.NewGuid().ToString("N");
        var snapshot = Path.Combine(_options.SnapshotDirectory, name);
        var before = new FileInfo(path);
        before.Refresh();

        // Shared for writing and deleting, so the copy never blocks the program that has the file
        // open.
        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var target = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write))
            source.CopyTo(target);

        var after = new FileInfo(path);
        // Changed during the copy: (-1, MinValue) matches no real file, so the conversion treats
        // it as touched.
        _snapshotted[path] = after.Length == before.Length && after.LastWriteTimeUtc == before.LastWriteTimeUtc
            ? (after.Length, after.LastWriteTimeUtc)
            : (-1, DateTime.MinValue);

        // The snapshot's own length, which may differ from the file's length now.
        return ValueTask.FromResult<LocalSnapshot?>(new LocalSnapshot(name, new FileInfo(snapshot).Length));
    }

    public Stream OpenSnapshot(string name) =>
        new FileStream(Path.Combine(_options.SnapshotDirectory, name), FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.Asynchronous);

    public bool SnapshotExists(string name) => File.Exists(Path.Combine(_options.SnapshotDirectory, name));

    public void DeleteSnapshot(string name) => File.Delete(Path.Combine(_options.SnapshotDirectory, name));

    public IReadOnlyCollection<string> ListSnapshots()
    {
        if (!Directory.Exists(_options.SnapshotDirectory)) return [];

        return [.. Directory.EnumerateFiles(_options.SnapshotDirectory).Select(p => Path.GetFileName(p))];
    }

    #endregion

    #region Uploads

    /// <summary>The server accepted an upload: its file becomes a placeholder of the uploaded node.</summary>
    public async ValueTask UploadedAsync(UploadRecord upload, NodeRecord node, bool conflict, CancellationToken cancellationToken)
    {
        var path = CurrentKey(upload.LocalKey);
        var claimed = path;
        // Marked before waiting, so the local pass and ReconcileFolder leave the file to this
        // conversion.
        _converting[path] = 0;

        try
        {
            await _tree.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The finally below isn't reached on a cancelled wait, so the mark is removed here.
            _converting.TryRemove(path, out _);
            throw;
        }

        try
        {
            // A rename may have moved the file while we waited for the tree.
            path = CurrentKey(upload.LocalKey);
            // Every rename mapping that leads to the file is consumed; the file's current key is
            // already in hand.
            ForgetRenamesTo(path);

            (long Size, DateTime LastWrite)? seen = _snapshotted.TryRemove(path, out var stamp) ? stamp : null;
            var conversion = new Conversion(node, conflict, conflict ? upload.NodeId : null, seen,
                _store.UploadForLocalKey(path) is not null);
            ConvertUploaded(path, conversion);
        }
        finally
        {
            _converting.TryRemove(claimed, out _);
            _converting.TryRemove(path, out _);
            _tree.Release();
        }
    }

    /// <summary>
    /// Turns a file whose upload the server accepted into a placeholder. A failed attempt is kept and tried again
    /// when the file is next looked at.
    /// </summary>
    private void ConvertUploaded(string path, Conversion conversion)
    {
        // Recorded first, so a failed attempt is found when ProcessLocalAsync next looks at the
        // file.
        _conversions[path] = conversion;

        if (Attempt(path, "Making it a LanroZa placeholder", () => ApplyConversion(path, conversion)))
            _conversions.TryRemove(path, out _);
    }

    /// <summary>
    /// Converts the uploaded file and moves it to where the store says its node lives.
    /// </summary>
    private void ApplyConversion(string path, Conversion c)
    {
        var node = c.Node;
        // A node without a parent, or whose parent folder isn't placed locally, has nowhere to go
        // yet.
        var folderRelative = node.ParentId is { } parentId ? LocalFolderPath(parentId) : null;
        if (!File.Exists(path) || folderRelative is null || _store.Node(node.Id) is null)
        {
            // Gone, or nowhere to put it yet: the folder's own reconciliation takes it from here.
            if (folderRelative is not null)
                ReconcileFolder(node.ParentId!, folderRelative, recurse: false);
            return;
        }
        var info = new FileInfo(path);

        // Unchanged since its snapshot: the server has exactly these bytes.
        var untouched = !c.Requeued && (c.Seen is not { } seen || (info.Length == seen.Size && info.LastWriteTimeUtc == seen.LastWrite));
        var identity = PlaceholderIdentity.For(node);

        var state = Placeholders.TryInspect(path);
        // Only a regular file is converted; an existing placeholder just gets the new identity
        // below.
        if (state is null) Placeholders.Convert(path, identity, dehydrate: false, markInSync: untouched);

        if (untouched)
        {
            // The file holds the uploaded bytes: describe it with the server's metadata.
            Placeholders.Update(
                path,
                identity,
                isFolder: false,
                size: node.Size,
                created: node.CreatedAt,
                modified: node.UpdatedAt,
                dehydrate: false);
        }
        else if (state is not null) Placeholders.UpdateIdentity(path, identity);

        // Where the folder's layout puts this node.
        var children = LocalLayout.Children(_store.Children(node.ParentId));
        var displayedName = children.First(child => child.Node.Id == node.Id).LocalName;

        var folder = Full(folderRelative);
        var destination = Path.Combine(folder, displayedName);

        // The old path is unindexed before the move, and the node is indexed at its destination
        // below.
        Unindex(Relative(path));

        // Ordinal, so a difference only in case is still moved.
        if (!string.Equals(path, destination, StringComparison.Ordinal))
        {
            MoveLocal(Relative(path), Relative(destination));
            MovePendingUploads(path, destination);
        }

        Index(node.Id, new IndexEntry(Relative(destination), node.VersionId, IsFolder: false));

        // The server kept this upload as a conflicting copy: a pending upload from this path now belongs to the copy,
        // and the original's folder is brought up to date.
        if (c.Conflict && c.OriginalId is { } originalId)
        {
            // Found at the destination because MovePendingUploads has just rekeyed it.
            var row = _store.UploadForLocalKey(destination);
            if (row is not null)
                _store.ModifyUpload(row.Id, u => u with { NodeId = node.Id, BaseVersionId = node.VersionId, Name = node.Name });

            if (_store.Node(originalId) is { ParentId: { } parent } && LocalFolderPath(parent) is { } origin)
                ReconcileFolder(parent, origin, false);

            _log($"conflict: kept the local edit of {path} as {destination}");
        }

        // Written to since its snapshot: look at it again, so the later edit is uploaded too.
        if (!untouched && !c.Requeued) QueueLocal(destination);
    }

    /// <summary>The key the file is known by now - See <c>_renamedKeys</c>.</summary>
    private string CurrentKey(string localKey)
    {
        var key = localKey;
        // Follows a chain of renames, a to b to c, for at most 8 hops.
        for (var i = 0; i < 8 && _renamedKeys.TryGetValue(key, out var moved); i++) key = moved;

        return key;
    }

    /// <summary>Drops every rename mapping whose chain ends at <paramref name="key"/>.</summary>
    private void ForgetRenamesTo(string key)
    {
        // Collected before removing, so a removed hop doesn't break the chain of a key not yet looked at.
        foreach (var old in _renamedKeys.Keys.Where(k => string.Equals(CurrentKey(k), key, StringComparison.OrdinalIgnoreCase)).ToList())
            _renamedKeys.TryRemove(old, out _);
    }

    private sealed record Conversion(NodeRecord Node, bool Conflict, string? OriginalId, (long Size, DateTime LastWrite)? Seen, bool Requeued);

    #endregion

    #region Sharing

    /// <summary>
    /// The node - or the upload waiting on one - behind a local path, or <see langword="null"/> when the path
    /// isn't something LanroZa holds.
    /// </summary>
    /// <remarks>
    /// A file that hasn't been looked at yet is processed here first, the same as the watcher would have done,
    /// before the path is looked up again.
    /// </remarks>
    public async Task<LocalShareTarget?> ShareTargetAsync(string fullPath, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar);
        // The root itself and ignored names are never shared.
        if (!IsInside(full) || string.Equals(full, Root, StringComparison.OrdinalIgnoreCase) || IsIgnored(Path.GetFileName(full)))
            return null;

        var found = FindShareTarget(full);
        // Once stopped, no local processing is done here.
        if (found is not null || _provider is null) return found;

        // A file still being copied in can't be shared yet.
        if (File.Exists(full) && IsBeingWritten(full)) throw new IOException(
            $"\u201c{Path.GetFileName(full)}\u201d is still being copied. Try again when it's done.");

        await _tree.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Looked up again while holding the tree, since the loop may have processed it
            // meanwhile.
            var now = FindShareTarget(full);
            if (now is not null) return now;

            // Processed directly here, so the loop needn't process it again.
            _pending.TryRemove(full, out _);
            await ProcessLocalAsync(full, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _tree.Release();
        }

        return FindShareTarget(full);
    }

    /// <summary>
    /// The placeholder's node, or the pending upload without a node yet, behind <paramref name="full"/>; or
    /// <see langword="null"/> when there is neither.
    /// </summary>
    private LocalShareTarget? FindShareTarget(string full)
    {
        var placeholderId = ResolvePath(full);
        if (placeholderId is not null and not "root") return new LocalShareTarget(placeholderId, null);

        var upload = _store.UploadForLocalKey(full);
        return upload is { NodeId: null } ? new LocalShareTarget(null, upload.Id) : null;
    }

    /// <summary>A file a program is still writing can't be shared yet.</summary>
    private static bool IsBeingWritten(string path)
    {
        try
        {
            // Read sharing fails while another handle writes, giving IOException; access denied
            // counts as not being written.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return false; }
    }

    #endregion
}
