/*
 * Applies hand-built pages of changes to a temporary DriveStore and checks the resulting tree,
 * cursor and planned operations. Each test gets a fresh store, and Dispose disposes it afterwards.
 */
using LanroZa.Core.Models;
using LanroZa.Core.Store;
using LanroZa.Core.Sync;
using Xunit;

namespace LanroZa.Tests.Core;

/// <summary>The local mirror applying /api/sync/changes pages the way SyncEngine hands them over.</summary>
public sealed class DriveStoreTests : IDisposable
{
    private readonly DriveStore _store = DriveStore.Temporary();

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// A fixed timestamp lets UpdatedAt be compared exactly after an update.
    /// </summary>
    private static readonly DateTimeOffset Then = new(2025, 3, 1, 9, 30, 0, TimeSpan.Zero);

    private static DriveNode Folder(string id, string name, string? parent = null) =>
        new() { Id = id, Type = DriveNodeType.Folder, Name = name, ParentId = parent, CreatedAt = Then, UpdatedAt = Then };

    private static DriveNode File(string id, string name, string? parent = null) =>
        new() { Id = id, Type = DriveNodeType.File, Name = name, ParentId = parent, Size = 12, VersionId = "v-" + id, CreatedAt = Then, UpdatedAt = Then };

    [Fact]
    public void APageOfChangesLandsWithItsCursor()
    {
        Assert.Equal(0, _store.SyncCursor());
        // A child before its parent: the page order is the server's, not the tree's.
        var first = _store.ApplySyncPage(
            [File("f1", "notes.txt", "d1"), Folder("d1", "Docs"), File("f2", "old.txt"), File("f3", "b.txt", "d1")],
            cursor: 5, plan: true);

        Assert.NotNull(first);
        Assert.Equal(5, _store.SyncCursor());
        // Children come back sorted by name, not in page order: b.txt was applied after notes.txt.
        Assert.Equal(["Docs", "old.txt"], _store.Children(NodeRecord.RootId).Select(n => n.Name));
        Assert.Equal(["b.txt", "notes.txt"], _store.Children("d1").Select(n => n.Name));
        Assert.Equal(["Docs", "notes.txt"], _store.PathOf("f1"));
        // Path lookup ignores case: docs/NOTES.txt still finds f1.
        Assert.Equal("f1", _store.NodeAtPath(["docs", "NOTES.txt"])?.Id);

        // Local state survives a server update of the same node.
        _store.SetLocalState("f1", NodeLocalState.Modified);

        // f2 is renamed and then trashed in the same page: its last record is its state after the page.
        var second = _store.ApplySyncPage(
            [
                File("f1", "renamed.txt", "d1") with { Seq = 2 },
                File("f2", "new.txt"),
                File("f2", "old.txt") with { TrashedAt = Then.AddDays(1) },
                File("f3", "b.txt", "d1") with { Deleted = true },
            ],
            cursor: 9, plan: true);

        Assert.Equal(9, _store.SyncCursor());
        // f2's rename and trash within one page collapse into a single Remove, because only its
        // last record counts.
        Assert.Equal([SyncOperationKind.Remove], second!.Operations.Where(o => o.NodeId == "f2").Select(o => o.Kind));
        Assert.Equal(["Docs"], _store.Children(NodeRecord.RootId).Select(n => n.Name));
        // Trashed and deleted nodes both leave the store.
        Assert.Null(_store.Node("f2"));
        Assert.Null(_store.Node("f3"));
        var renamed = _store.Node("f1");
        Assert.Equal(["Docs", "renamed.txt"], _store.PathOf("f1"));
        Assert.Equal(NodeLocalState.Modified, renamed.LocalState);
        Assert.Equal(Then, renamed.UpdatedAt);
    }

    [Fact]
    public void AnUnreadableNodeIsKeptAndAGoneFolderTakesItsSubtree()
    {
        _store.ApplySyncPage(
            [
                Folder("d1", "Photos"),
                File("f1", "a.jpg", "d1"),
                File("e1", "ignored", "d1") with { Name = null, Encrypted = true, EncryptedName = "AQID" },
            ],
            cursor: 3, plan: false);

        var unreadable = _store.Node("e1");
        // A node with no name but an encrypted name is kept and marked unreadable. It gets a name
        // built from its id, while ToNode gives its name back as null.
        Assert.True(unreadable.Unreadable);
        Assert.Equal(DriveNode.UnreadableName("e1"), unreadable.Name);
        Assert.Null(unreadable.ToNode()!.Name);
        Assert.True(_store.HasEncryptedNodes());
        // The name built for an unreadable node is not matched by search.
        Assert.Empty(_store.Search("Unreadable"));

        _store.ApplySyncPage([Folder("d1", "Photos") with { TrashedAt = Then }], cursor: 4, plan: true);

        // Trashing d1 takes f1 and e1 with it, leaving the root empty.
        Assert.Empty(_store.Descendants(NodeRecord.RootId));

        // Two folders that name each other as parent: the walk down from either ends.
        _store.ApplySyncPage([Folder("c1", "Loop", "c2"), Folder("c2", "Back", "c1")], cursor: 5, plan: false);
        // From c1 the walk finds c2, then stops when c2 leads back to c1.
        Assert.Equal(["c2"], _store.Descendants("c1").Select(n => n.Id));
        // With e1 gone, no encrypted nodes remain.
        Assert.False(_store.HasEncryptedNodes());
        Assert.Equal(5, _store.SyncCursor());
    }
}
