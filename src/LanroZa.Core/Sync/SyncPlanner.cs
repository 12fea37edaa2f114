using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Core.Sync;

/// <summary>
/// Turns one page of remote changes into an ordered list of <see cref="SyncOperation"/>s, resolved against
/// the current local tree.
///
/// <para>
/// Each node the page touches enters a small overlay (<see cref="_touched"/>) once, at its first appearance.
/// The overlay holds the node's stored state, its state after the page and where it currently stands while
/// the operations are being built. Removes, moves and creates are retried in passes until nothing is left;
/// when a pass makes no progress, a name clash is broken by moving its holder to a temporary name.
/// </para>
///
/// <para>
/// The planner is read-only. Everything it needs from the store is injected.
/// </para>
/// </summary>
internal sealed class SyncPlanner
{
    private readonly Func<string, NodeRecord?> _storeNode;
    private readonly Func<string, IReadOnlyList<NodeRecord>> _storeChildren;
    private readonly Dictionary<string, NodeRecord?> _nodeCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<NodeRecord>> _childrenCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Every node the page touches, keyed by id, in first-appearance order (dictionary order). Absent means
    /// the node is untouched and its stored row is its state.
    /// </summary>
    private readonly Dictionary<string, Entry> _touched = new(StringComparer.Ordinal);

    public SyncPlanner(Func<string, NodeRecord?> storeNode, Func<string, IReadOnlyList<NodeRecord>> storeChildren)
    {
        _storeNode = storeNode;
        _storeChildren = storeChildren;
    }

    public Result Plan(IReadOnlyList<DriveNode> page)
    {
        // The overlay: one entry per touched node. `Final` is its state after the page; `Present` says
        // whether the store holds it. The synthetic root is not part of the page's picture, so it is
        // skipped before it enters.
        foreach (var node in page)
        {
            // A node that appears more than once in the page keeps its place from its first record,
            // and a later record replaces its entry, so Final reflects the last appearance; the
            // stored state comes from the same cached row each time.
            if (node.Id == "root")
            {
                continue;
            }
            var stored = StoreNode(node.Id);
            // A gone node has no final state. A surviving node keeps its stored local state, and a
            // node new to the store starts as Synced.
            var final = node.IsGone ? null : NodeRecord.From(node, stored?.LocalState ?? NodeLocalState.Synced);
            _touched[node.Id] = new Entry
            {
                Id = node.Id,
                Type = stored?.Type ?? node.Type,
                ParentId = stored?.ParentId,
                Name = stored?.Name ?? "",
                Present = stored is not null,
                Final = final,
                Old = stored,
            };
        }

        var removes = new List<Entry>();
        var moves = new List<Entry>();
        var creates = new List<Entry>();
        var updates = new List<Entry>();
        // Taken before any operation runs, so it holds exactly the stored nodes the page ends with
        // gone.
        var removed = _touched.Values.Where(e => e.Present && e.Final is null).Select(e => e.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var entry in _touched.Values)
        {
            if (!entry.Present)
            {
                if (entry.Final is not null) // a node the store has never seen and the page leaves present
                {
                    creates.Add(entry);
                }
                continue;
            }

            if (entry.Final is null)
            {
                if (!AncestorsOf(entry.Id).Any(removed.Contains)) // an ancestor removal implies this one
                {
                    removes.Add(entry);
                }
                continue;
            }

            // a stored node: compare its stored state with its final state. A move and a content change
            // may both apply; each is decided on its own merits.
            var final = entry.Final;
            if (entry.Old is not { } old)
            {
                continue;
            }
            // Ordinal comparison, so a case-only rename counts as a move: "a.txt" to "A.txt" in
            // the same folder is moved.
            var moved = old.ParentId != final.ParentId || !string.Equals(old.Name, final.Name, StringComparison.Ordinal);
            if (moved)
            {
                moves.Add(entry);
            }
            // A moved node whose only changes are UpdatedAt or MimeType gets no update, because
            // its Move operation already carries the final node. A content change always gets an
            // update, moved or not.
            if (ContentChanged(old, final) || (!moved && (old.UpdatedAt != final.UpdatedAt || old.MimeType != final.MimeType)))
            {
                updates.Add(entry);
            }
        }

        // shallowest first, so a node moved out of a subtree that is itself about to move is handled by
        // the ancestor's move (the descendant follows it on disk), not by moving it twice on the way past
        moves.Sort((a, b) => FinalDepth(a.Id).CompareTo(FinalDepth(b.Id)));
        // shallowest first, so a folder is created before what goes into it
        creates.Sort((a, b) => FinalDepth(a.Id).CompareTo(FinalDepth(b.Id)));

        var operations = new List<SyncOperation>();
        // Counts temporary renames. The check below allows at most 64 per page (breaks 0 to 63),
        // and the 65th stalled pass ends the page as unfinished.
        var breaks = 0;
        while (removes.Count + moves.Count + creates.Count > 0)
        {
            // Non-short-circuit '|', so all three phases are attempted on every pass even after an
            // earlier one has progressed.
            var progressed = Drain(removes, TryRemove, operations)
                | Drain(moves, TryMove, operations)
                | Drain(creates, TryCreate, operations);
            if (!progressed && (breaks++ >= 64 || !BreakNameClash(moves.Concat(creates), operations)))
            {
                // nothing more can be done on this pass; the page is reported as unfinished
                return new Result(operations, false);
            }
        }

        // what the page re-versioned or otherwise changed in place, one update per node
        foreach (var entry in updates.Where(e => e.Present).OrderBy(e => PathOf(e.Id)?.ToString(), StringComparer.Ordinal))
        {
            var path = PathOf(entry.Id);
            // The operations planned so far are returned, and the page is reported as unfinished.
            if (path is null)
            {
                return new Result(operations, false);
            }
            operations.Add(new SyncOperation
            {
                Kind = SyncOperationKind.Update,
                NodeId = entry.Id,
                Type = entry.Final!.Type,
                Path = path,
                Node = entry.Final,
                ContentChanged = ContentChanged(entry.Old!, entry.Final),
            });
        }
        return new Result(operations, true);
    }

    /// <summary>
    /// Version, size and Enc count as content. UpdatedAt and MimeType do not.
    /// </summary>
    private static bool ContentChanged(NodeRecord old, NodeRecord final) =>
        old.VersionId != final.VersionId || old.Size != final.Size || old.Enc != final.Enc;

    /// <summary>
    /// One pass over a phase: attempt every pending entry, committing each success and dropping it; an
    /// entry that is not yet applicable stays pending for the next pass. Returns whether anything was committed.
    /// </summary>
    private static bool Drain(List<Entry> pending, Func<Entry, SyncOperation?> attempt, List<SyncOperation> operations)
    {
        var progressed = false;
        for (var i = 0; i < pending.Count; i++)
        {
            if (attempt(pending[i]) is { } operation)
            {
                operations.Add(operation);
                // The index steps back so the entry that slid into this slot is not skipped. Later
                // attempts in the same pass already see the overlay this commit changed.
                pending.RemoveAt(i);
                progressed = true;
                i--;
            }
        }
        return progressed;
    }

    private SyncOperation? TryRemove(Entry entry)
    {
        // a remove waits while a node that survives the page still stands beneath it
        if (_touched.Values.Any(t => t.Final is not null && t.Present
            && t.Id != entry.Id && AncestorsOf(t.Id).Contains(entry.Id))
            || PathOf(entry.Id) is not { } path)
        {
            return null;
        }

        // a removal stands for the node's whole subtree, so every touched entry inside it leaves the
        // overlay together with it
        foreach (var touched in _touched.Values.Where(t => t.Present
            && (t.Id == entry.Id || AncestorsOf(t.Id).Contains(entry.Id))).ToList())
        {
            // Marking the subtree not present makes Lookup, PathOf and NameHolder treat it as
            // gone, which frees its names for later moves and creates.
            touched.Present = false;
        }
        return new SyncOperation { Kind = SyncOperationKind.Remove, NodeId = entry.Id, Type = entry.Type, Path = path };
    }

    private SyncOperation? TryMove(Entry entry)
    {
        var final = entry.Final!;
        // The source path is taken before the overlay moves the entry. A node no longer present,
        // for instance one inside a removed folder, is never moved.
        if (!entry.Present || PathOf(entry.Id) is not { } source || !CanPlace(entry.Id, final.ParentId, final.Name))
        {
            // not placeable yet — defer, do not fail
            return null;
        }
        // Deferred rather than failed: the intended parent may itself move out from under this
        // node on a later pass.
        if (final.ParentId == entry.Id || AncestorsOf(final.ParentId).Contains(entry.Id))
        {
            return null; // a node may not be placed inside itself
        }
        // The overlay is updated before the second PathOf call, so Destination resolves to the new
        // place while Path keeps the old one.
        entry.ParentId = final.ParentId;
        entry.Name = final.Name;
        return new SyncOperation
        {
            Kind = SyncOperationKind.Move,
            NodeId = entry.Id,
            Type = entry.Type,
            Path = source,
            Destination = PathOf(entry.Id),
            Node = final,
        };
    }

    /// <summary>
    /// A node the page created. When its destination folder does not exist yet, or its name is still
    /// taken, it is deferred and retried on a later pass.
    /// </summary>
    private SyncOperation? TryCreate(Entry entry)
    {
        var final = entry.Final!;
        if (!CanPlace(entry.Id, final.ParentId, final.Name))
        {
            // its folder does not exist yet, or its name is still taken — defer, not a fatal miss
            return null;
        }
        entry.ParentId = final.ParentId;
        entry.Name = final.Name;
        // Once present, the node can be the parent that later creates in the same pass need, and
        // it holds its name against them.
        entry.Present = true;
        return new SyncOperation { Kind = SyncOperationKind.Create, NodeId = entry.Id, Type = final.Type, Path = PathOf(entry.Id), Node = final };
    }

    /// <summary>
    /// When nothing else this pass can run, some touched node is holding a name a blocked move or create
    /// needs: the first such holder that has a path is moved to a temporary name beside its current one,
    /// provided that name is free. Blocked moves are looked at before blocked creates.
    ///
    /// Returns whether a hold was released, which lets the passes continue.
    /// </summary>
    private bool BreakNameClash(IEnumerable<Entry> blocked, List<SyncOperation> operations)
    {
        foreach (var entry in blocked)
        {
            var final = entry.Final!;
            // When the target folder does not stand yet, the block is not a name clash, so this
            // entry is passed over.
            if (Lookup(final.ParentId) is not { } parent || !parent.IsFolder)
            {
                continue;
            }
            var holderId = NameHolder(final.ParentId, NodeRecord.Key(final.Name), entry.Id);
            // Only touched holders are renamed. An untouched store sibling that holds the name is
            // never moved.
            if (holderId is null || !_touched.TryGetValue(holderId, out var holder))
            {
                continue;
            }
            var holderPath = PathOf(holderId);
            if (holderPath is null)
            {
                continue;
            }
            // The holder's current name plus its id, e.g. name "a.txt" with id "x7" gives
            // "a.txt.lanroza-x7", in the holder's current folder.
            var temporaryName = holder.Name + ".lanroza-" + holder.Id;
            if (NameHolder(holder.ParentId, NodeRecord.Key(temporaryName), holder.Id) is null)
            {
                // The name is set before PathOf runs, so Destination carries the temporary name.
                holder.Name = temporaryName;
                operations.Add(new SyncOperation
                {
                    Kind = SyncOperationKind.Move,
                    NodeId = holder.Id,
                    Type = holder.Type,
                    Path = holderPath,
                    Destination = PathOf(holder.Id),
                    Node = holder.Final ?? holder.Old,
                    IsTemporary = true,
                });
                // Only one hold is released per call, so the normal passes get to retry before
                // another rename.
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether the page may place <paramref name="id"/> at (<paramref name="parentId"/>,<paramref name="name"/>): the folder exists with a path, and no other node holds that key.</summary>
    private bool CanPlace(string id, string parentId, string name)
    {
        return Lookup(parentId) is { IsFolder: true } && PathOf(parentId) is not null
            && NameHolder(parentId, NodeRecord.Key(name), id) is null;
    }

    /// <summary>
    /// The node holding the (case-normalized) <paramref name="name"/> in the folder <paramref name="parentId"/>,
    /// skipping itself. The overlay overrides the store: an untouched store sibling keeps its own stored name,
    /// a touched one holds wherever its entry says.
    /// </summary>
    private string? NameHolder(string parentId, string key, string exceptId)
    {
        foreach (var child in StoreChildren(parentId))
        {
            // Touched children are skipped here, because their overlay position is checked in the
            // loop below, not their stored one.
            if (!_touched.ContainsKey(child.Id) && child.Id != exceptId && child.NameKey == key)
            {
                return child.Id;
            }
        }
        foreach (var touched in _touched.Values)
        {
            if (touched.Present && touched.Id != exceptId && touched.ParentId == parentId && NodeRecord.Key(touched.Name) == key)
            {
                return touched.Id;
            }
        }
        return null;
    }

    /// <summary>
    /// A node as the overlay currently sees it: id, whether it is a folder, parent and name. Null for a
    /// touched node that is not present, or for anything the store has never heard of.
    /// </summary>
    private (string Id, bool IsFolder, string? ParentId, string Name)? Lookup(string id)
    {
        if (_touched.TryGetValue(id, out var entry))
        {
            // A touched entry hides its store row even when not present, so a removed node reads
            // as gone.
            return entry.Present ? (entry.Id, entry.Type == DriveNodeType.Folder, entry.ParentId, entry.Name) : null;
        }
        if (StoreNode(id) is not { } node)
        {
            return null;
        }
        return (node.Id, node.IsFolder, node.ParentId, node.Name);
    }

    /// <summary>Ancestors of a node, nearest first, as the overlay stands. Depth-guarded.</summary>
    private IEnumerable<string> AncestorsOf(string id)
    {
        var current = Lookup(id);
        var guard = 0;
        // The sequence is lazy and reads the overlay as it stands when enumerated. The guard
        // bounds the walk if parents form a cycle.
        while (current is { ParentId: { } parent } && guard < 4096)
        {
            yield return parent;
            current = Lookup(parent);
            guard++;
        }
    }

    /// <summary>The node's display path as the overlay stands, root-most first, or null when it is gone or cyclical.</summary>
    private NodePath? PathOf(string id)
    {
        var names = new List<string>();
        var current = Lookup(id);
        var guard = 0;
        // The root's own name is never included, e.g. "c" under "b" (named "B") under root gives
        // ["B", "c"].
        while (current is { Id: not "root" })
        {
            // A parentless non-root node, or a chain longer than the guard, has no path.
            if (current.Value.ParentId is not { } parent || guard > 4096)
            {
                return null;
            }
            names.Add(current.Value.Name);
            current = Lookup(parent);
            guard++;
        }
        if (current is null)
        {
            return null;
        }
        names.Reverse();
        return new NodePath(names);
    }

    /// <summary>Depth of a node's final place in the tree; the synthetic root is 0, an unknown id is a defensive 0.</summary>
    private int FinalDepth(string id)
    {
        var depth = 0;
        var current = id;
        while (current != "root" && depth < 4096)
        {
            string? parent;
            if (_touched.TryGetValue(current, out var touched))
            {
                // Prefers the final parent, so moves sort by where they land. A gone node falls
                // back to its current overlay parent.
                parent = touched.Final?.ParentId ?? touched.ParentId;
            }
            else
            {
                parent = StoreNode(current)?.ParentId;
            }
            if (parent is null)
            {
                break;
            }
            current = parent;
            // Counts edges to the root, so a direct child of the root has depth 1.
            depth++;
        }
        return depth;
    }

    /// <summary>
    /// The store row for <paramref name="id"/>, memoized for the life of the planner.
    /// </summary>
    private NodeRecord? StoreNode(string id)
    {
        if (!_nodeCache.TryGetValue(id, out var node))
        {
            // A null result is cached too, so a node the store lacks is asked for only once.
            node = _storeNode(id);
            _nodeCache[id] = node;
        }
        return node;
    }

    /// <summary>
    /// A store folder's children, memoized alongside <see cref="StoreNode"/>.
    /// </summary>
    private IReadOnlyList<NodeRecord> StoreChildren(string parentId)
    {
        if (!_childrenCache.TryGetValue(parentId, out var children))
        {
            children = _storeChildren(parentId);
            _childrenCache[parentId] = children;
        }
        return children;
    }

    /// <summary>
    /// One touched node: its state before the page (null = the store has never seen it), its state after
    /// (null = the page ends with it gone), and where it currently stands in the overlay while the
    /// operations are being built.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>The node's id.</summary>
        public required string Id { get; init; }

        /// <summary>The node's type; the stored one when the store knows the node, else the page's.</summary>
        public required DriveNodeType Type { get; init; }

        /// <summary>Where the node currently stands in the overlay.</summary>
        public string? ParentId { get; set; }

        /// <summary>The node's name alongside <see cref="ParentId"/>.</summary>
        public string Name { get; set; } = "";

        /// <summary>Whether the node currently stands in the overlay.</summary>
        public bool Present { get; set; }

        /// <summary>The node's state after the whole page, or null when the page ends with it gone.</summary>
        public NodeRecord? Final { get; init; }

        /// <summary>The node's state before the page, or null when the store had not seen it at all.</summary>
        public NodeRecord? Old { get; init; }
    }

    /// <summary>The operations to apply for one planned page.</summary>
    /// <param name="Operations">The operations, in the order they are to be applied.</param>
    /// <param name="Complete">
    /// True when nothing from the page had to be left out; false when some operations could not be
    /// planned, leaving the page unfinished on our side.
    /// </param>
    public sealed record Result(IReadOnlyList<SyncOperation> Operations, bool Complete);
}
