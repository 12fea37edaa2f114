using System.ComponentModel;
using System.Diagnostics;
using LanroZa.Core;
using LanroZa.Core.Models;
using LanroZa.Core.Store;
using LanroZa.Core.Sync;

namespace LanroZa.CloudFiles;

/// <summary>
/// How server changes and the local tree are made to agree.
/// </summary>
/// <remarks>
/// <para>
/// The folder's placeholders are an image of the store: everything here reads the store and works toward it.
/// </para>
/// <para>
/// A remote delete removes what is ours and keeps what holds the user's own changes, which is then uploaded again.
/// </para>
/// </remarks>
public sealed partial class DriveFolder
{
    #region Applying server changes

    /// <summary>
    /// Applies a set of server changes by reconciling every folder they touched, then removing what the store no
    /// longer has.
    /// </summary>
    /// <param name="changes">
    /// The server-side changes since the last sync, already in the store.
    /// </param>
    public async ValueTask ApplyAsync(SyncChangeSet changes, CancellationToken cancellationToken)
    {
        await _tree.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            SetStatus(DriveFolderState.Syncing);

            // Every folder a change arrives in or leaves from.
            var folders = new HashSet<string>(StringComparer.Ordinal);
            var removed = new List<string>();

            foreach (var op in changes.Operations)
            {
                if (op.Node?.ParentId is { } destination) folders.Add(destination);
                // The folder the node leaves, taken from where the index had it.
                lock (_indexLock)
                    if (_byId.TryGetValue(op.NodeId, out var known) && FolderIdAt(ParentOf(known.Path)) is { } origin)
                        folders.Add(origin);

                if (op.Kind == SyncOperationKind.Remove) removed.Add(op.NodeId);
            }

            // Shallowest folder first, so a folder is in place before anything inside it.
            foreach (var folderId in folders.Select(id => (Id: id, Path: _store.PathOf(id)))
                         .Where(f => f.Path is not null)
                         .OrderBy(f => f.Path!.Count)
                         .Select(f => f.Id))
            {
                var path = LocalFolderPath(folderId);
                // A folder that isn't placed locally is skipped.
                if (path is not null) ReconcileFolder(folderId, path, recurse: false);
            }

            // Removals come last, after whatever moved out of a removed folder has arrived where it belongs.
            foreach (var nodeId in removed.Where(id => _store.Node(id) is null)) RemoveNode(nodeId);
        }
        finally
        {
            SetStatus(DriveFolderState.Idle);
            _tree.Release();
        }
    }
    #endregion

    #region Initial reconciliation

    /// <summary>
    /// Brings the whole local tree in line with the store, then queues the local changes found on the way.
    /// </summary>
    public async ValueTask ReconcileAsync(CancellationToken cancellationToken)
    {
        await _tree.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            SetStatus(DriveFolderState.Reconciling);
            var sw = Stopwatch.StartNew();

            // What's on disk first: the index, and the local changes to look at afterwards.
            var pending = ScanDisk();

            // Top-down through a queue that each folder's subfolders feed into, so parents come before children,
            // until the queue drains.
            var queue = new Queue<(string FolderId, string RelativePath)>();
            queue.Enqueue(("root", ""));
            var reconciled = 0;

            while (queue.TryDequeue(out var folder))
            {
                cancellationToken.ThrowIfCancellationRequested();
                reconciled++;
                foreach (var child in ReconcileFolder(folder.FolderId, folder.RelativePath, recurse: true))
                    queue.Enqueue(child);
            }

            List<string> orphans;
            lock (_indexLock)
                orphans = _byId.Keys.Where(id => _store.Node(id) is null).ToList();

            foreach (var id in orphans) RemoveNode(id);

            _log($"reconciled {reconciled} folders, {_byId.Count} placeholders, {pending.Count} local changes in {sw.ElapsedMilliseconds} ms");

            // Queued only now; the loop acts on them once the result below is set.
            foreach (var path in pending) QueueLocal(path);

            // Local changes are only acted on once the tree has been reconciled.
            _reconciled.TrySetResult();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            SetStatus(DriveFolderState.Error, e.Message);
            throw;
        }
        finally
        {
            // An error status stays until something changes it.
            if (_status.State != DriveFolderState.Error) SetStatus(DriveFolderState.Idle);
            _tree.Release();
        }
    }

    /// <summary>
    /// Rebuilds the index from the placeholders on disk. Where several claim the same node, the one with the node's
    /// name wins, then the one in sync; the rest are given back. Returns the paths to look at as local changes.
    /// </summary>
    private List<string> ScanDisk()
    {
        List<string> pending = [];

        // Rebuilt from scratch from what's on disk.
        lock (_indexLock) { _byId.Clear(); _byPath.Clear(); }

        var claims = new List<(string Path, bool IsFolder, PlaceholderState State, PlaceholderNode Node)>();
        foreach (var (path, isFolder) in Walk(Root))
        {
            // Set aside by an earlier run: still ours to delete.
            if (Path.GetFileName(path).StartsWith(LocalLayout.StalePrefix, StringComparison.Ordinal))
            {
                // Set aside files are neither indexed nor queued.
                lock (_setAside) _setAside.Add(path);
                continue;
            }

            var state = Placeholders.TryInspect(path);
            if (state is not null && PlaceholderIdentity.ReadNode(state.Identity) is { } node)
                claims.Add((path, isFolder, state, node));
            else if (!IsIgnored(Path.GetFileName(path))) pending.Add(path);
        }

        foreach (var claim in claims.GroupBy(c => c.Node.Id))
        {
            var entry = _store.Node(claim.Key);
            var ordered = claim
                .OrderByDescending(c => entry is not null && string.Equals(Path.GetFileName(c.Path), WindowsNames.ToLocal(entry.Name), StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(c => c.State.InSync).ToList(); // Equal-rank copies, keep whichever one is still marked in sync.
            var (path, isFolder, state, node) = ordered[0];

            Index(node.Id, new IndexEntry(Relative(path), node.VersionId, isFolder));
            // The winning file is also looked at when it isn't in sync.
            if (!isFolder && state.InSync is false)
                pending.Add(path);

            foreach (var (otherPath, _, otherState, _) in ordered.Skip(1))
            {
                // The other copies are given back; those that become regular files are looked at as local changes.
                if (Disown(otherPath, otherState))
                    pending.Add(otherPath);
            }
        }

        return pending;
    }

    #endregion

    #region Index

    private readonly Lock _indexLock = new();
    private readonly Dictionary<string, IndexEntry> _byId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _setAside = new(StringComparer.OrdinalIgnoreCase);

    private sealed record IndexEntry(string Path, string? VersionId, bool IsFolder);

    private void Index(string id, IndexEntry entry)
    {
        lock (_indexLock)
        {
            // One path per node: the node's old path is dropped.
            if (_byId.Remove(id, out var existing)) _byPath.Remove(existing.Path);

            _byId[id] = entry;
            _byPath[entry.Path] = id;
        }
    }

    private void Unindex(string relativePath)
    {
        lock (_indexLock)
            foreach (var path in _byPath.Keys.Where(p => IsSameOrBelow(p, relativePath)).ToList())
            {
                // Everything below a removed folder goes with it.
                _byId.Remove(_byPath[path]);
                _byPath.Remove(path);
            }
    }

    /// <summary>Moves the index entries at and under a renamed or moved path.</summary>
    private void Reindex(string from, string to)
    {
        lock (_indexLock)
            foreach (var path in _byPath.Keys.Where(p => IsSameOrBelow(p, from)).ToList())
            {
                var id = _byPath[path];
                _byPath.Remove(path);

                // Prefix swap: from "a" to "b" turns "a\x\y" into "b\x\y".
                var renamed = to + path[from.Length..];
                _byId[id] = _byId[id] with { Path = renamed };
                _byPath[renamed] = id;
            }
    }
    /// <summary>
    /// "a\b" is below "a", but "ab" isn't.
    /// </summary>
    private static bool IsSameOrBelow(string path, string ancestor) =>
        string.Equals(path, ancestor, StringComparison.OrdinalIgnoreCase)
        || (path.Length > ancestor.Length && path.StartsWith(ancestor, StringComparison.OrdinalIgnoreCase) && path[ancestor.Length] == Path.DirectorySeparatorChar);

    /// <summary>
    /// The node a folder had here last sync, so its contents can be matched to the store before anything is changed
    /// on the disk.
    /// </summary>
    private string? FolderIdAt(string relativePath)
    {
        if (relativePath.Length == 0) return "root";

        lock (_indexLock)
            return _byPath.TryGetValue(relativePath, out var id) ? id : null;
    }
    private string? LocalFolderPath(string folderId)
    {
        if (folderId == "root") return "";

        lock (_indexLock)
            return _byId.TryGetValue(folderId, out var e) && e.IsFolder ? e.Path : null;
    }

    /// <summary>Makes one folder's direct contents agree with the store, returning the server folders inside it.</summary>
    private List<(string FolderId, string RelativePath)> ReconcileFolder(string folderId, string relativeDir, bool recurse)
    {
        var expected = LocalLayout.Children(_store.Children(folderId));

        // The absolute path of the folder, used both for the listing and for matching each file against its node.
        List<LocalEntry> local = [];
        var directory = Full(relativeDir);

        foreach (var path in Directory.Exists(directory) ? Directory.EnumerateFileSystemEntries(directory, "*", ListOptions).ToList() : [])
        {
            // Set aside by us: never part of the folder's contents.
            var name = Path.GetFileName(path);
            if (name.StartsWith(LocalLayout.StalePrefix, StringComparison.Ordinal)) continue;

            string? knownId;
            lock (_indexLock)
            {
                knownId = _byPath.TryGetValue(Join(relativeDir, name), out var seen) ? seen : null;
            }

            if (knownId is null && Placeholders.TryInspect(path) is { } state)
            {
                // A placeholder of a node the store has and the index doesn't place yet is indexed here;
                // any other unknown placeholder is given back.
                if (PlaceholderIdentity.ReadNode(state.Identity) is { } recorded
                    && _store.Node(recorded.Id) is not null
                    && LocalPathOf(recorded.Id) is null)
                {
                    Index(recorded.Id, new IndexEntry(Join(relativeDir, name), recorded.VersionId, state.IsDirectory));
                    knownId = recorded.Id;
                }
                else if (!Disown(path, state)) { continue; }
            }

            // Unknown regular entries stay in the list so the plan can match or move them.
            local.Add(new LocalEntry(name, knownId, Directory.Exists(path)));
        }

        var queued = new List<(string FolderId, string RelativePath)>();

        // A local entry counts as the node's when kinds agree and it's a folder, or a file of the
        // same size within 2 s with no queued upload, or one being converted or uploaded as this
        // node, or the same size as a node created in the last ten minutes with no queued upload.
        foreach (var step in LocalLayout.PlanFolder(expected, local, id =>
                     {
                         lock (_indexLock) return _byId.TryGetValue(id, out var e) ? e.Path : null;
                     }, (entry, node) =>
                     entry.IsFolder == node.IsFolder && (node.IsFolder
                         || (new FileInfo(Path.Combine(directory, entry.Name)) is { Exists: true } info
                             && info.Length == node.Size
                             && (info.LastWriteTimeUtc - node.UpdatedAt.UtcDateTime).Duration() <= TimeSpan.FromSeconds(2)
                             && _store.UploadForLocalKey(Path.Combine(directory, entry.Name)) is null) // Edited locally, not ours to clobber.
                         || (_converting.ContainsKey(Path.Combine(directory, entry.Name))
                             || _conversions.ContainsKey(Path.Combine(directory, entry.Name))
                             || _store.UploadForLocalKey(Path.Combine(directory, entry.Name)) is { NodeId: { } upload } && upload == node.Id) // Being saved from here already.
                         // Created in the last ten minutes and the same size: most likely this very file, uploaded from here.
                         || (node.CreatedAt > DateTimeOffset.UtcNow.AddMinutes(-10)
                             && new FileInfo(Path.Combine(directory, entry.Name)) is { Exists: true } recent && recent.Length == node.Size
                             && _store.UploadForLocalKey(Path.Combine(directory, entry.Name)) is null))))
        {
            var destination = Join(relativeDir, step.To);
            try
            {
                switch (step.Kind)
                {
                    case FolderStepKind.Keep:
                        // RefreshContent does nothing when the version is already current.
                        if (!step.Node!.IsFolder) RefreshContent(step.Node, destination);
                        break;

                    case FolderStepKind.Rename:
                    case FolderStepKind.Park:
                        MoveLocal(Join(relativeDir, step.From!), destination);
                        break;

                    case FolderStepKind.MoveIn:
                        MoveLocal(step.From!, destination);
                        break;

                    case FolderStepKind.RenameLocal:
                        // A regular file being moved: its queued uploads follow it.
                        MoveLocal(Join(relativeDir, step.From!), destination, placeholder: false);
                        break;

                    case FolderStepKind.Create:
                        CreatePlaceholder(step.Node!, relativeDir, step.To);
                        break;

                    case FolderStepKind.Adopt:
                        // Its finished upload is being turned into a placeholder right now: that conversion places it.
                        if (!_converting.ContainsKey(Full(destination)) && !_conversions.ContainsKey(Full(destination)))
                            Adopt(step.Node!, destination);
                        break;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
            {
                _log($"{step.Kind} {destination}: {e.Message}");
                // A failed step other than Keep isn't descended into.
                if (step.Kind != FolderStepKind.Keep) continue;
            }

            // Parked folders aren't descended into.
            if (recurse && step.Node is { IsFolder: true } && step.Kind != FolderStepKind.Park)
                queued.Add((step.Node.Id, destination));
        }

        return queued;
    }

    /// <summary>
    /// Makes an existing file or folder that matches a node a placeholder of that node.
    /// </summary>
    /// <remarks>
    /// A file with an upload queued keeps its own bytes and stays out of sync until that upload is done.
    /// </remarks>
    private void Adopt(NodeRecord node, string relativePath)
    {
        var path = Full(relativePath);
        var identity = PlaceholderIdentity.For(node);
        // A queued upload keeps the file out of sync, and its metadata untouched, until the upload
        // is done.
        var queued = !node.IsFolder && _store.UploadForLocalKey(path) is not null;

        // A file something else has open fails here and is tried again later.
        if (!Attempt(path, "Making it a LanroZa placeholder", () =>
        {
            if (Placeholders.TryInspect(path) is null)
                Placeholders.Convert(path, identity, false, markInSync: !queued);
            else Placeholders.UpdateIdentity(path, identity);

            if (!node.IsFolder && !queued)
                Placeholders.Update(path, identity, false, node.Size, node.CreatedAt, node.UpdatedAt, false);
        })) return;

        Index(node.Id, new IndexEntry(relativePath, node.VersionId, node.IsFolder));
    }

    /// <summary>Moves a file out of the user's way under a hidden name, to be deleted as soon as it can be.</summary>
    private void SetAside(string path)
    {
        // The hidden name uses the first 12 hex digits of a new GUID.
        var destination = Path.Combine(Path.GetDirectoryName(path)!, LocalLayout.StalePrefix + Guid.NewGuid().ToString("N")[..12]);
        File.Move(path, destination);
        Unindex(Relative(path));
        File.SetAttributes(destination, File.GetAttributes(destination) | FileAttributes.Hidden);
        lock (_setAside) _setAside.Add(destination);
        DeleteSetAside();
    }

    /// <summary>Deletes what was set aside; what is still in use stays for a later pass.</summary>
    private void DeleteSetAside()
    {
        lock (_setAside)
            _setAside.RemoveWhere(path =>
            {
                try { File.Delete(path); return true; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
            });
    }

    private void CreatePlaceholder(NodeRecord node, string relativeDir, string name)
    {
        Placeholders.Create(
            Full(relativeDir),
            [new PlaceholderItem(name, node.IsFolder, node.Size, node.CreatedAt, node.UpdatedAt, PlaceholderIdentity.For(node))]);

        Index(node.Id, new IndexEntry(Join(relativeDir, name), node.VersionId, node.IsFolder));
    }

    private void MoveLocal(string from, string to, bool placeholder = true)
    {
        var source = Full(from);
        var destination = Full(to);

        // Read before the move clears the in-sync state.
        var wasInSync = placeholder && Placeholders.TryInspect(source) is { InSync: true };

        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);

        // A move clears the in-sync state; a placeholder that had it gets it back.
        if (placeholder)
        {
            Reindex(from, to);
            if (wasInSync) Placeholders.SetInSync(destination, true);
        }
        else MovePendingUploads(source, destination);
    }

    /// <summary>
    /// A server-side edit of a file this PC has: its placeholder is updated to the new version, unless the local
    /// copy has edits of its own, which are uploaded instead.
    /// </summary>
    private void RefreshContent(NodeRecord node, string relativePath)
    {
        var path = Full(relativePath);

        // No identity, or already this version: nothing to replace.
        if (Placeholders.TryInspect(path) is not { } state
            || PlaceholderIdentity.ReadNode(state.Identity) is not { } recorded
            || recorded.VersionId == node.VersionId) return;

        // The server moved on and this file has edits of its own: They're uploaded rather than overwritten.
        if (!state.InSync && IsEdited(path, state, node))
        {
            QueueLocal(path);
            return;
        }

        // A file mapped into memory can't have its content replaced: it is set aside, and a fresh placeholder takes its place.
        var swapped = false;
        if (!Attempt(path, "Replacing it with the server's newer version", () =>
        {
            try
            {
                Placeholders.Update(path, PlaceholderIdentity.For(node), false, node.Size, node.CreatedAt, node.UpdatedAt, dehydrate: true);
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorUserMappedFile)
            {
                SetAside(path);
                CreatePlaceholder(node, ParentOf(relativePath), Path.GetFileName(relativePath));
                swapped = true;
            }
        }, terminal: false) || swapped) return;

        lock (_indexLock)
            if (_byId.TryGetValue(node.Id, out var entry))
                _byId[node.Id] = entry with { VersionId = node.VersionId };

        // A pinned file fetches the new content again.
        if (state.Pinned) _ = Task.Run(() => HydrateTree(path));
    }

    private void RemoveNode(string id)
    {
        IndexEntry? entry;
        lock (_indexLock) _byId.TryGetValue(id, out entry);

        if (entry is null) return;

        var path = Full(entry.Path);
        // Removed from disk before the index forgets where it was.
        var keepLocalChanges = RemoveLocal(path);
        Unindex(entry.Path);

        if (keepLocalChanges)
        {
            // Something of the user's was under the removed node: it stays as a regular file and is uploaded again.
            _log($"kept local changes in {path}");
            QueueLocal(path);
        }
    }

    /// <summary>
    /// Removes what's there, and returns whether anything of the user's was under it and was kept.
    /// </summary>
    /// <remarks>
    /// A folder goes only when everything inside it went; otherwise it stays as a regular folder.
    /// </remarks>
    private bool RemoveLocal(string path)
    {
        var state = Placeholders.TryInspect(path);

        if (Directory.Exists(path))
        {
            var conflicted = false;
            // Listed up front so deletions don't disturb the enumeration; one kept child keeps the
            // folder.
            foreach (var child in Directory.EnumerateFileSystemEntries(path, "*", ListOptions).ToList())
                conflicted |= RemoveLocal(child);

            if (!conflicted)
            {
                Directory.Delete(path);
                return false;
            }

            // A placeholder folder holding kept files becomes a regular folder.
            if (state is not null) Placeholders.Revert(path); // What the user put here is theirs now.
            return true;
        }

        if (!File.Exists(path)) return false;

        // A placeholder in sync, or one whose content was never fetched, holds nothing of the user's and is deleted;
        // anything else becomes a regular file the user keeps.
        if (state is not null && (state.InSync || state.NeedsRecall))
        {
            File.Delete(path);
            return false;
        }

        if (state is not null) Placeholders.Revert(path);
        return true;
    }
    #endregion
}
