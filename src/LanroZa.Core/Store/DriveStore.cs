using System.Threading;
using LanroZa.Core.Models;
using LanroZa.Core.Sync;
using Microsoft.Data.Sqlite;

namespace LanroZa.Core.Store;

/// <summary>
/// The local SQLite store: the cached half of the drive (cursor, nodes, encrypted
/// names), the upload queue, and pins. Everything the UI reads is served from
/// here; the network never sits between the user and a directory listing.
/// </summary>
public sealed class DriveStore : IDisposable
{
    static readonly LanroZaJson Json = LanroZaJson.Default;
    readonly string _connectionString;
    readonly string _temporaryPath;

    /// <summary>
    /// A single permit. The store only creates and disposes it; its holders decide what it guards.
    /// </summary>
    public SemaphoreSlim ServerStateGate { get; } = new SemaphoreSlim(1, 1);

    public DriveStore(string path) : this(path, false) { }

    private DriveStore(string path, bool temporary)
    {
        _connectionString = new SqliteConnectionStringBuilder {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
        }.ToString();
        // Only a temporary store remembers its path, which is what makes Dispose delete the files.
        _temporaryPath = temporary ? path : null;

        // WAL mode is recorded in the database file itself. It is set once here, before the
        // migration's write transaction.
        using (var probe = Open())
            new Db(probe).Execute("PRAGMA journal_mode = WAL");
        Migrate();
    }

    /// <summary>
    /// A store that exists nowhere on disk once Dispose runs: nothing
    /// persists, and no state collides between launches.
    /// </summary>
    public static DriveStore Temporary() =>
        new DriveStore(
            Path.Combine(Path.GetTempPath(), $"lanroza-{Guid.NewGuid():N}.sqlite"), true);

    public void Dispose()
    {
        // The gate is disposed for persistent and temporary stores alike; only file removal is
        // limited to temporary ones.
        ServerStateGate.Dispose();
        if (_temporaryPath is null) return;
        // Pooling keeps connections, and with them the file, open after use. The pools are cleared
        // before deleting.
        SqliteConnection.ClearAllPools();
        // Under WAL the database also has -wal and -shm files beside it.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        try { File.Delete(_temporaryPath + suffix); }
        catch (IOException) { } // /tmp gets reaped; a stray file is fine, a throw mid-provider session isn't
    }

    SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // busy_timeout covers the separate validation connection the file
        // provider opens while its sync connection is mid-transaction; without
        // it that is "database is locked".
        command.CommandText = "PRAGMA busy_timeout = 10000; PRAGMA foreign_keys = ON;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// There is no transaction and no lock, and each Read opens its own connection. Two Reads may
    /// see different states.
    /// </summary>
    internal T Read<T>(Func<Db, T> read)
    {
        using var connection = Open();
        return read(new Db(connection));
    }

    /// <summary>
    /// Serialised within a process; WAL and busy_timeout cover writers in
    /// other processes.
    /// </summary>
    readonly Lock _writeLock = new();
    internal T Write<T>(Func<Db, T> write)
    {
        // The lock is held across the whole transaction, so writers in this process never wait on
        // each other inside SQLite.
        using var _ = _writeLock.EnterScope();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // The callback works through the Db it is handed. The internal static helpers take a Db
        // for this reason, so several steps share one transaction.
        var result = write(new Db(connection, transaction));
        // Commit runs only if the callback returns. On an exception the transaction is disposed
        // uncommitted and rolls back.
        transaction.Commit();
        return result;
    }

    internal void Write(Action<Db> write) => Write<object>(db => { write(db); return null; });

    /// <summary>
    /// Equals the count of migrations applied to an up-to-date file.
    /// </summary>
    public static int SchemaVersion => Migrations.Length;

    void Migrate() => Write(db =>
    {
        // Migrations and each user_version bump run inside one Write transaction, so a failing
        // step rolls back everything this run applied.
        var version = db.Scalar<long>("PRAGMA user_version");
        // A file migrated by a newer build is refused rather than read with the wrong schema.
        if (version > Migrations.Length)
            throw new InvalidOperationException($"drive.sqlite has schema {version}, newer than this build ({Migrations.Length})");
        // The loop resumes from the stored version. At version 2 it runs entries 2 and 3 and
        // leaves user_version at 4.
        for (var i = (int)version; i < Migrations.Length; i++)
        {
            Migrations[i](db);
            db.Execute($"PRAGMA user_version = {i + 1}");
        }
    });

    // Ordered, append-only. user_version protects one process from reading a
    // file a newer build has migrated.
    static readonly Action<Db>[] Migrations =
    [
        db => db.Execute("""
            CREATE TABLE nodes (
                id TEXT PRIMARY KEY,
                parentId TEXT,
                name TEXT NOT NULL,
                nameKey TEXT NOT NULL,
                type TEXT NOT NULL,
                size INTEGER NOT NULL DEFAULT 0,
                mimeType TEXT,
                versionId TEXT,
                sha256 TEXT,
                enc TEXT,
                encrypted INTEGER NOT NULL DEFAULT 0,
                unreadable INTEGER NOT NULL DEFAULT 0,
                seq INTEGER NOT NULL DEFAULT 0,
                createdAt INTEGER NOT NULL,
                updatedAt INTEGER NOT NULL,
                localState INTEGER NOT NULL DEFAULT 0
            );
            -- Not unique: a sync page can transiently hold two rows with the same name.
            CREATE INDEX nodes_on_parent_name ON nodes (parentId, nameKey);
            CREATE INDEX nodes_on_versionId ON nodes (versionId);
            INSERT INTO nodes (id, parentId, name, nameKey, type, createdAt, updatedAt) VALUES ('root', NULL, '', '', 'folder', 0, 0);

            CREATE TABLE sync_state (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                cursor INTEGER NOT NULL DEFAULT 0,
                userId TEXT,
                updatedAt INTEGER
            );
            INSERT INTO sync_state (id, cursor) VALUES (1, 0);

            CREATE TABLE pins (
                nodeId TEXT PRIMARY KEY,
                createdAt INTEGER NOT NULL
            );

            CREATE TABLE uploads (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                localKey TEXT NOT NULL,
                nodeId TEXT,
                parentId TEXT NOT NULL,
                name TEXT NOT NULL,
                size INTEGER NOT NULL DEFAULT 0,
                mimeType TEXT,
                baseVersionId TEXT,
                status INTEGER NOT NULL DEFAULT 0,
                dirty INTEGER NOT NULL DEFAULT 0,
                uploadId TEXT,
                enc TEXT,
                snapshotName TEXT,
                mode TEXT,
                partSize INTEGER,
                partCount INTEGER,
                sessionExpiresAt INTEGER,
                completedParts TEXT NOT NULL DEFAULT '[]',
                attempts INTEGER NOT NULL DEFAULT 0,
                lastError TEXT,
                nextAttemptAt INTEGER,
                createdAt INTEGER NOT NULL,
                updatedAt INTEGER NOT NULL
            );
            CREATE INDEX uploads_on_localKey ON uploads (localKey);
            CREATE INDEX uploads_on_status ON uploads (status, nextAttemptAt);
            """),
        db => db.Execute("ALTER TABLE uploads ADD COLUMN versionId TEXT"),
        db => db.Execute("ALTER TABLE uploads ADD COLUMN replacesUploadId TEXT"),
        db => db.Execute("ALTER TABLE uploads ADD COLUMN queuedLength INTEGER; ALTER TABLE uploads ADD COLUMN queuedWriteTicks INTEGER"),
    ];

    // ---------------------------------------------------------- sync state

    public long SyncCursor() => Read(db => db.Scalar<long>("SELECT cursor FROM sync_state WHERE id = 1"));

    /// <summary>
    /// Takes a Db so a caller can advance the cursor inside its own transaction, as ApplySyncPage
    /// does.
    /// </summary>
    internal static void SetSyncCursor(Db db, long cursor) =>
        db.Execute("UPDATE sync_state SET cursor = $cursor, updatedAt = $now WHERE id = 1",
            ("$cursor", cursor), ("$now", Db.Time(DateTimeOffset.UtcNow)));

    public void SetSyncCursor(long cursor) => Write(db => SetSyncCursor(db, cursor));

    public string UserId() => Read(db => db.Scalar<string>("SELECT userId FROM sync_state WHERE id = 1"));

    public void SetUserId(string userId) => Write(db => db.Execute("UPDATE sync_state SET userId = $userId WHERE id = 1", ("$userId", userId)));

    /// <summary>
    /// A cursor is only valid against the store that produced it: it pages
    /// /api/sync/changes with no other way to say which drive it is for, and
    /// across two drives the count of changes already seen carries no meaning.
    /// Keeps the root row (stable id) and drops everything else: nodes,
    /// uploads, pins, cursor and user.
    /// </summary>
    public void ResetServerState() => Write(db =>
    {
        // Root stays so path and child lookups still have a starting row.
        db.Execute("DELETE FROM nodes WHERE id != 'root'");
        db.Execute("DELETE FROM uploads");
        db.Execute("DELETE FROM pins");
        db.Execute("UPDATE sync_state SET cursor = 0, userId = NULL, updatedAt = NULL WHERE id = 1");
    });

    /// <summary>
    /// True while there is an encrypted or unreadable node in the store.
    /// </summary>
    public bool HasEncryptedNodes() =>
        Read(db => db.Scalar<long>("SELECT EXISTS (SELECT 1 FROM nodes WHERE encrypted = 1 OR unreadable = 1)")) != 0;

    /////////////////////////////////////////////////////////////////////////////// pins

    /// <summary>
    /// Mark a node as kept on this device. Pinning is stored locally and never
    /// synced: another device has its own idea of what is worth keeping.
    /// </summary>
    public void Pin(string nodeId) => Write(db => db.Execute(
        "INSERT INTO pins (nodeId, createdAt) VALUES ($id, $now) ON CONFLICT (nodeId) DO NOTHING",
        ("$id", nodeId), ("$now", Db.Time(DateTimeOffset.UtcNow))));

    public void Unpin(string nodeId) => Write(db => db.Execute("DELETE FROM pins WHERE nodeId = $id", ("$id", nodeId)));

    /// <summary>
    /// Pinned directly, not by inheritance; newest first.
    /// </summary>
    public IReadOnlyList<PinRecord> Pins() => Read(db => db.Query(
        "SELECT nodeId, createdAt FROM pins ORDER BY createdAt DESC",
        r => new PinRecord(r.GetString(0), DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(1)))));

    /// <summary>True when this node or any folder above it is pinned.</summary>
    public bool IsPinned(string nodeId) => Read(db => db.Scalar<long>("""
        WITH RECURSIVE ancestors(id) AS (
            SELECT $id UNION
            SELECT n.parentId FROM nodes n JOIN ancestors a ON n.id = a.id WHERE n.parentId IS NOT NULL
        )
        SELECT EXISTS (SELECT 1 FROM pins WHERE nodeId IN ancestors)
        """, ("$id", nodeId))) != 0;

    /// <summary>
    /// Files under any pin, itself included, that have a version.
    /// </summary>
    public IReadOnlyList<NodeRecord> PinnedFiles() => Read(db => db.Query("""
        WITH RECURSIVE pinned(id) AS (
            SELECT nodeId FROM pins UNION
            SELECT n.id FROM nodes n JOIN pinned p ON n.parentId = p.id
        )
        SELECT * FROM nodes WHERE id IN pinned AND type = 'file' AND versionId IS NOT NULL ORDER BY id
        """, ReadNode));

    /////////////////////////////////////////////////////////////////////////////// read

    internal static NodeRecord ReadNode(SqliteDataReader r) => new() {
        Id = r.GetString(r.GetOrdinal("id")),
        ParentId = Db.ReadString(r, "parentId"),
        Name = r.GetString(r.GetOrdinal("name")),
        Type = LanroZa.Core.Models.WireEnumConverter<DriveNodeType>.FromWire(r.GetString(r.GetOrdinal("type"))) ?? DriveNodeType.File,
        Size = r.GetInt64(r.GetOrdinal("size")),
        MimeType = Db.ReadString(r, "mimeType"),
        VersionId = Db.ReadString(r, "versionId"),
        Sha256 = Db.ReadString(r, "sha256"),
        Enc = Db.FromJson(Db.ReadString(r, "enc"), Json.FileEncryption),
        Encrypted = r.GetInt64(r.GetOrdinal("encrypted")) != 0,
        Unreadable = r.GetInt64(r.GetOrdinal("unreadable")) != 0,
        Seq = r.GetInt64(r.GetOrdinal("seq")),
        CreatedAt = Db.ReadTime(r, "createdAt"),
        UpdatedAt = Db.ReadTime(r, "updatedAt"),
        LocalState = (NodeLocalState)r.GetInt64(r.GetOrdinal("localState")),
    };

    public NodeRecord Root() => Node("root");

    public NodeRecord Node(string id) => Read(db => Node(db, id));

    internal static NodeRecord Node(Db db, string id) =>
        db.QueryOne("SELECT * FROM nodes WHERE id = $id", ReadNode, ("$id", id));

    public IReadOnlyList<NodeRecord> Children(string parentId) => Read(db => Children(db, parentId));

    /// <summary>
    /// Folders before files, then by name - the order every surface shows.
    /// </summary>
    const string FoldersFirst = "ORDER BY type = 'folder' DESC, nameKey ASC, id ASC";

    /// <summary>
    /// id breaks ties between equal names, so the order is stable between calls.
    /// </summary>
    internal static List<NodeRecord> Children(Db db, string parentId) => db.Query(
        "SELECT * FROM nodes WHERE parentId = $parent " + FoldersFirst,
        ReadNode, ("$parent", parentId));

    /// <summary>The node in a folder whose plaintext name (or hashed name) matches.</summary>
    public NodeRecord Child(string parentId, string name) => Read(db => Child(db, parentId, name));

    /// <summary>
    /// Lowest id when duplicates share a name. Pick the same way everywhere,
    /// every time.
    /// </summary>
    internal static NodeRecord Child(Db db, string parentId, string name) => db.QueryOne(
        "SELECT * FROM nodes WHERE parentId = $parent AND nameKey = $key ORDER BY id LIMIT 1",
        ReadNode, ("$parent", parentId), ("$key", NodeRecord.Key(name)));

    /// <summary>Resolve a name-only path (no leading "root") to a node, or null.</summary>
    public NodeRecord NodeAtPath(IEnumerable<string> components) => Read(db =>
    {
        var current = Node(db, "root");
        foreach (var component in components)
        {
            // Once a component is missing, or names a file mid-path, the result is null. An empty
            // component list returns root.
            if (current is null || !current.IsFolder) return null;
            current = Child(db, current.Id, component);
        }
        return current;
    });

    /// <summary>
    /// The name components from root to `id` (no leading "root"), or null when
    /// the chain cannot be resolved to root.
    /// Bounded: DB churn (self-parent, A<->B) would otherwise spin until OOM.
    /// </summary>
    public IReadOnlyList<string> PathOf(string id) => Read(db => PathOf(db, id));

    /// <summary>
    /// The greatest number of parent hops PathOf follows before giving up.
    /// </summary>
    const int MaxPathDepth = 4096;

    internal static List<string> PathOf(Db db, string id)
    {
        var path = new List<string>();
        var node = Node(db, id);
        var hops = 0;
        // Root itself resolves to an empty list.
        while (node is not null && !node.IsRoot)
        {
            path.Add(node.Name);
            // A missing parent on a non-root node, or more than MaxPathDepth hops, makes the whole
            // path null. This bound is what ends a self-parent or A<->B loop.
            if (node.ParentId is null || ++hops > MaxPathDepth) return null;
            node = Node(db, node.ParentId);
        }
        // The chain reached an id that is not in the store.
        if (node is null) return null;
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Every descendant of `id`, shallowest first. Each node has one parent, so a parent cycle reached
    /// from `id` passes through `id` itself; not entering `id` again ends it.
    /// </summary>
    public IReadOnlyList<NodeRecord> Descendants(string id) => Read(db => db.Query("""
        WITH RECURSIVE subtree(id, depth) AS (
            SELECT $id, 0 UNION ALL
            SELECT n.id, s.depth + 1 FROM nodes n JOIN subtree s ON n.parentId = s.id AND n.id != $id
        )
        SELECT nodes.* FROM nodes JOIN subtree ON nodes.id = subtree.id
        WHERE subtree.depth > 0 ORDER BY subtree.depth, nodes.nameKey, nodes.id
        """, ReadNode, ("$id", id)));

    /// <summary>
    /// Name search over the cached listing. Matches the name key, the same
    /// rule Child lookups use; unreadable rows excluded: their names are not
    /// ours yet. Folders first, then shorter names, then alphabetical.
    /// </summary>
    public IReadOnlyList<NodeRecord> Search(string query, int limit = 30)
    {
        // A null query throws here. A query that is blank after trimming returns nothing without
        // touching the database.
        var key = NodeRecord.Key(query.Trim());
        if (key.Length == 0 || limit <= 0) return [];

        // LIKE wildcards in the user's text are theirs, not SQL's - which is
        // how a search for "100%" came back as everything.
        var pattern = "%" + key.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // The ESCAPE '\' clause must match the escaping above. Backslash is escaped first so the
        // escapes added for % and _ are not doubled. A key of 100% becomes the pattern %100\%%.
        return Read(db => db.Query("""
            SELECT * FROM nodes
            WHERE id != 'root' AND unreadable = 0 AND nameKey LIKE $pattern ESCAPE '\'
            ORDER BY type = 'folder' DESC, length(name), nameKey
            LIMIT $limit
            """, ReadNode, ("$pattern", pattern), ("$limit", limit)));
    }

    /// <summary>Name keys already present in a folder: the basis for re-adding ten copies as "Photo.psd (9)".</summary>
    public IReadOnlySet<string> NameKeys(string parentId, string excludingId = null) =>
        Read(db => db.Query("SELECT nameKey FROM nodes WHERE parentId = $parent AND id != $exclude",
            r => r.GetString(0), ("$parent", parentId), ("$exclude", excludingId ?? ""))
            .ToHashSet(StringComparer.Ordinal));

    /// <summary>Every non-null versionId in a node's subtree: their blobs are what the content cache keeps for a synced file.</summary>
    public IReadOnlyList<string> FileVersionIds(string nodeId) => Read(db => db.Query("""
        WITH RECURSIVE subtree(id) AS (
            SELECT $id UNION
            SELECT n.id FROM nodes n JOIN subtree s ON n.parentId = s.id
        )
        SELECT DISTINCT versionId FROM nodes WHERE id IN subtree AND versionId IS NOT NULL
        """, r => r.GetString(0), ("$id", nodeId)));

    /////////////////////////////////////////////////////////////////////////////// write

    /// <summary>
    /// Folds a node into the store, preserving any local state already on it.
    /// A node whose parent is unknown is kept anyway: a later page fills the
    /// parent in, and dropping it would leave a hole in the tree.
    /// </summary>
    public NodeRecord Upsert(DriveNode node) => Write(db => Apply(db, node));

    internal static NodeRecord Apply(Db db, DriveNode node)
    {
        // The root row belongs to the store and keeps its stable id. A server item claiming that
        // id is ignored and returns null.
        if (node.Id == "root") return null;
        if (node.IsGone)
        {
            // A gone node takes its whole subtree with it. Pins and uploads that point into it are
            // left as they are.
            DeleteSubtree(db, node.Id);
            return null;
        }
        // Save overwrites every column, localState included. Reading the row first is what carries
        // local state across a server update. A node seen for the first time starts as Synced.
        var existing = Node(db, node.Id);
        var record = NodeRecord.From(node, existing?.LocalState ?? NodeLocalState.Synced);
        Save(db, record);
        return record;
    }

    /// <summary>
    /// Every column is replaced on conflict, createdAt and localState included. Callers pass a
    /// complete record.
    /// </summary>
    internal static void Save(Db db, NodeRecord record) => db.Execute("""
        INSERT INTO nodes (id, parentId, name, nameKey, type, size, mimeType, versionId, sha256, enc, encrypted, unreadable, seq, createdAt, updatedAt, localState)
        VALUES ($id, $parentId, $name, $nameKey, $type, $size, $mimeType, $versionId, $sha256, $enc, $encrypted, $unreadable, $seq, $createdAt, $updatedAt, $localState)
        ON CONFLICT (id) DO UPDATE SET
            parentId = excluded.parentId, name = excluded.name, nameKey = excluded.nameKey, type = excluded.type,
            size = excluded.size, mimeType = excluded.mimeType, versionId = excluded.versionId, sha256 = excluded.sha256,
            enc = excluded.enc, encrypted = excluded.encrypted, unreadable = excluded.unreadable, seq = excluded.seq,
            createdAt = excluded.createdAt, updatedAt = excluded.updatedAt, localState = excluded.localState
        """,
        ("$id", record.Id), ("$parentId", record.ParentId), ("$name", record.Name), ("$nameKey", record.NameKey),
        ("$type", LanroZa.Core.Models.WireEnumConverter<DriveNodeType>.ToWire(record.Type)), ("$size", record.Size), ("$mimeType", record.MimeType),
        ("$versionId", record.VersionId), ("$sha256", record.Sha256), ("$enc", Db.ToJson(record.Enc, Json.FileEncryption)),
        ("$encrypted", record.Encrypted ? 1 : 0), ("$unreadable", record.Unreadable ? 1 : 0), ("$seq", record.Seq),
        ("$createdAt", Db.Time(record.CreatedAt)), ("$updatedAt", Db.Time(record.UpdatedAt)), ("$localState", (int)record.LocalState));

    internal static List<string> DeleteSubtree(Db db, string id)
    {
        // Root is never deleted, even on request.
        if (id == "root") return [];
        // The ids are collected before the delete, because afterwards nothing is left to list
        // them. The list includes id itself and is empty when id is not in the store.
        var removed = db.Query("""
            WITH RECURSIVE subtree(id) AS (
                SELECT $id UNION
                SELECT n.id FROM nodes n JOIN subtree s ON n.parentId = s.id
            )
            SELECT id FROM nodes WHERE id IN subtree
            """, r => r.GetString(0), ("$id", id));
        // UNION, not UNION ALL, drops repeated ids, so a parent cycle ends the recursion instead
        // of looping.
        db.Execute("""
            WITH RECURSIVE subtree(id) AS (
                SELECT $id UNION
                SELECT n.id FROM nodes n JOIN subtree s ON n.parentId = s.id
            )
            DELETE FROM nodes WHERE id IN subtree
            """, ("$id", id));
        return removed;
    }

    public void DeleteNode(string id) => Write(db => DeleteSubtree(db, id));

    public void SetLocalState(string id, NodeLocalState state) =>
        Write(db => db.Execute("UPDATE nodes SET localState = $state WHERE id = $id", ("$id", id), ("$state", (int)state)));

    /// <summary>Advance the cursor and apply one /api/sync/changes page atomically.</summary>
    internal SyncPlanner.Result ApplySyncPage(IReadOnlyList<DriveNode> items, long cursor, bool plan) => Write(db =>
    {
        // The plan is built before any item is applied, so the planner reads the tree as it stood
        // before this page. Its lookups go through the same Db and transaction as the writes
        // below.
        var result = plan
            ? new SyncPlanner(id => Node(db, id), parentId => Children(db, parentId)).Plan(items)
            : null;
        foreach (var item in items) Apply(db, item);
        // The cursor moves in the same transaction as the items. If the page fails, neither is
        // stored and the same page is fetched again.
        SetSyncCursor(db, cursor);
        return result;
    });

    /////////////////////////////////////////////////////////////////////////////// uploads

    internal static UploadRecord ReadUpload(SqliteDataReader r) => new() {
        Id = r.GetInt64(r.GetOrdinal("id")),
        LocalKey = r.GetString(r.GetOrdinal("localKey")),
        NodeId = Db.ReadString(r, "nodeId"),
        ParentId = r.GetString(r.GetOrdinal("parentId")),
        Name = r.GetString(r.GetOrdinal("name")),
        Size = r.GetInt64(r.GetOrdinal("size")),
        MimeType = Db.ReadString(r, "mimeType"),
        BaseVersionId = Db.ReadString(r, "baseVersionId"),
        Status = (UploadStatus)r.GetInt64(r.GetOrdinal("status")),
        Dirty = r.GetInt64(r.GetOrdinal("dirty")) != 0,
        QueuedContent = Db.ReadOptionalLong(r, "queuedLength") is { } len && Db.ReadOptionalLong(r, "queuedWriteTicks") is { } ticks
            ? new LocalContentStamp(len, new DateTime(ticks, DateTimeKind.Utc))
            : null,
        UploadId = Db.ReadString(r, "uploadId"),
        VersionId = Db.ReadString(r, "versionId"),
        ReplacesUploadId = Db.ReadString(r, "replacesUploadId"),
        Enc = Db.FromJson(Db.ReadString(r, "enc"), Json.FileEncryption),
        SnapshotName = Db.ReadString(r, "snapshotName"),
        Mode = LanroZa.Core.Models.WireEnumConverter<UploadMode>.FromWire(Db.ReadString(r, "mode")),
        PartSize = Db.ReadOptionalLong(r, "partSize"),
        PartCount = Db.ReadOptionalLong(r, "partCount") is { } parts ? (int)parts : null,
        SessionExpiresAt = Db.ReadOptionalTime(r, "sessionExpiresAt"),
        CompletedParts = Db.FromJson(Db.ReadString(r, "completedParts"), Json.ListCompletedPart) ?? [],
        Attempts = (int)r.GetInt64(r.GetOrdinal("attempts")),
        LastError = Db.ReadString(r, "lastError"),
        NextAttemptAt = Db.ReadOptionalTime(r, "nextAttemptAt"),
        CreatedAt = Db.ReadTime(r, "createdAt"),
        UpdatedAt = Db.ReadTime(r, "updatedAt"),
    };

    /// <summary>
    /// QueuedContent is split into a length column and a tick column. ReadUpload rebuilds it only
    /// when both are non-null.
    /// </summary>
    static (string Name, object? Value)[] UploadArgs(UploadRecord u) =>
    [
        ("$id", u.Id),
        ("$localKey", u.LocalKey),
        ("$nodeId", u.NodeId),
        ("$parentId", u.ParentId),
        ("$name", u.Name),
        ("$size", u.Size),
        ("$mimeType", u.MimeType),
        ("$baseVersionId", u.BaseVersionId),
        ("$status", (int)u.Status),
        ("$dirty", u.Dirty ? 1 : 0),
        ("$queuedLength", u.QueuedContent?.Length),
        ("$queuedWriteTicks", u.QueuedContent?.WriteTimeUtc.Ticks),
        ("$uploadId", u.UploadId),
        ("$versionId", u.VersionId),
        ("$replacesUploadId", u.ReplacesUploadId),
        ("$enc", Db.ToJson(u.Enc, Json.FileEncryption)),
        ("$snapshotName", u.SnapshotName),
        ("$mode", u.Mode is { } m ? LanroZa.Core.Models.WireEnumConverter<UploadMode>.ToWire(m) : null),
        ("$partSize", u.PartSize),
        ("$partCount", u.PartCount),
        ("$sessionExpiresAt", Db.Time(u.SessionExpiresAt)),
        ("$completedParts", Db.ToJson(u.CompletedParts.ToList(), Json.ListCompletedPart)),
        ("$attempts", u.Attempts),
        ("$lastError", u.LastError),
        ("$nextAttemptAt", Db.Time(u.NextAttemptAt)),
        ("$createdAt", Db.Time(u.CreatedAt)),
        ("$updatedAt", Db.Time(u.UpdatedAt)),
    ];

    internal static UploadRecord Upload(Db db, long id) => db.QueryOne("SELECT * FROM uploads WHERE id = $id", ReadUpload, ("$id", id));

    internal static UploadRecord InsertUpload(Db db, UploadRecord upload)
    {
        // id is AUTOINCREMENT, so $id is left out and the new value comes back from RETURNING.
        var args = UploadArgs(upload).Where(a => a.Name != "$id").ToArray();
        var id = db.Scalar<long>("""
            INSERT INTO uploads (localKey, nodeId, parentId, name, size, mimeType, baseVersionId, status, dirty, queuedLength, queuedWriteTicks, uploadId, versionId, replacesUploadId, enc, snapshotName,
                mode, partSize, partCount, sessionExpiresAt, completedParts, attempts, lastError, nextAttemptAt, createdAt, updatedAt)
            VALUES ($localKey, $nodeId, $parentId, $name, $size, $mimeType, $baseVersionId, $status, $dirty, $queuedLength, $queuedWriteTicks, $uploadId, $versionId, $replacesUploadId, $enc, $snapshotName,
                $mode, $partSize, $partCount, $sessionExpiresAt, $completedParts, $attempts, $lastError, $nextAttemptAt, $createdAt, $updatedAt)
            RETURNING id
            """, args);
        // Only the id is new; the other fields are the caller's, not re-read.
        return upload with { Id = id };
    }

    /// <summary>
    /// An id with no row updates nothing, and this does not report it.
    /// </summary>
    internal static void SaveUpload(Db db, UploadRecord upload) => db.Execute("""
        UPDATE uploads SET localKey = $localKey, nodeId = $nodeId, parentId = $parentId, name = $name, size = $size, mimeType = $mimeType,
            baseVersionId = $baseVersionId, status = $status, dirty = $dirty, queuedLength = $queuedLength, queuedWriteTicks = $queuedWriteTicks, uploadId = $uploadId, versionId = $versionId, replacesUploadId = $replacesUploadId, enc = $enc, snapshotName = $snapshotName,
            mode = $mode, partSize = $partSize, partCount = $partCount, sessionExpiresAt = $sessionExpiresAt, completedParts = $completedParts,
            attempts = $attempts, lastError = $lastError, nextAttemptAt = $nextAttemptAt, createdAt = $createdAt, updatedAt = $updatedAt
        WHERE id = $id
        """, UploadArgs(upload));

    /// <summary>
    /// Queue a file for upload. One queue entry per local source keeps a second
    /// save from racing the first, and an entry that already exists adopts the
    /// new target. A failed entry rewinds.
    /// </summary>
    public UploadRecord EnqueueUpload(string localKey, string parentId, string name,
        string nodeId = null, string baseVersionId = null, string mimeType = null,
        LocalContentStamp? content = null) => Write(db =>
    {
        var now = DateTimeOffset.UtcNow;
        // Only the newest entry for a local key is considered.
        var existing = db.QueryOne("SELECT * FROM uploads WHERE localKey = $key ORDER BY id DESC LIMIT 1",
            ReadUpload, ("$key", localKey));

        // The common case while a file is being written: the folder reports
        // a change for each burst, and resetting the entry each time would
        // put the unchanged file straight back into the set the provider
        // re-presents. Only a newly exposed snapshot should touch anything.
        if (existing is not null && content is not null && existing.QueuedContent == content &&
            existing.Status != UploadStatus.Failed)
            return existing;

        // Getting here means there is no entry, the stamp is missing or has changed, or the entry
        // failed.
        UploadRecord upload;
        if (existing is not null)
        {
            // An entry that is mid-upload stays Uploading and is marked dirty, so its commit
            // starts another pass. Any other entry goes back to Pending. A failed one also has its
            // attempts and error cleared. A null NextAttemptAt makes it due at once.
            upload = existing with {
                QueuedContent = content,
                ParentId = parentId,
                Name = name,
                NodeId = existing.NodeId ?? nodeId,
                // An entry that already has its node id keeps its own base;
                // otherwise it takes the caller's.
                BaseVersionId = existing.NodeId is null ? baseVersionId : existing.BaseVersionId,
                MimeType = mimeType ?? existing.MimeType,
                Dirty = true,
                Status = existing.Status == UploadStatus.Uploading ? UploadStatus.Uploading : UploadStatus.Pending,
                Attempts = existing.Status == UploadStatus.Failed ? 0 : existing.Attempts,
                NextAttemptAt = null,
                LastError = existing.Status == UploadStatus.Failed ? null : existing.LastError,
                UpdatedAt = now,
            };
            SaveUpload(db, upload);
        }
        else
        {
            upload = InsertUpload(db, new UploadRecord {
                LocalKey = localKey,
                ParentId = parentId,
                Name = name,
                NodeId = nodeId,
                BaseVersionId = baseVersionId,
                MimeType = mimeType,
                Status = UploadStatus.Pending,
                Dirty = true,
                QueuedContent = content,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }

        // The node shows Uploading only when the entry targets an existing node. A brand-new file
        // has no node to mark yet.
        if (upload.NodeId is { } uploadNodeId)
            db.Execute("UPDATE nodes SET localState = $state WHERE id = $id", ("$id", uploadNodeId), ("$state", (int)NodeLocalState.Uploading));

        // Re-read so the caller gets the row as stored.
        return Upload(db, upload.Id);
    });

    /// <summary>Apply a change to an upload and return the stored row, or null if it has gone.</summary>
    public UploadRecord ModifyUpload(long id, Func<UploadRecord, UploadRecord> change) => Write(db =>
    {
        // The callback runs under the write lock, inside the transaction.
        var current = Upload(db, id);
        if (current is null) return null;
        // Id and UpdatedAt are forced after the callback, so a change cannot retarget another row
        // or keep a stale timestamp.
        var updated = change(current) with { Id = id, UpdatedAt = DateTimeOffset.UtcNow };
        SaveUpload(db, updated);
        return updated;
    });

    public UploadRecord Upload(long id) => Read(db => Upload(db, id));

    /// <summary>
    /// Like EnqueueUpload, this takes the newest entry for the key.
    /// </summary>
    public UploadRecord UploadForLocalKey(string localKey) => Read(db =>
        db.QueryOne("SELECT * FROM uploads WHERE localKey = $key ORDER BY id DESC LIMIT 1", ReadUpload, ("$key", localKey)));

    public IReadOnlyList<UploadRecord> Uploads() => Read(db => db.Query("SELECT * FROM uploads ORDER BY id", ReadUpload));

    public UploadRecord DeleteUpload(long id) => Write(db =>
    {
        // Read before deleting, both to return it and to find the node whose state to reset. The
        // result is null when no row matched.
        var upload = Upload(db, id);
        db.Execute("DELETE FROM uploads WHERE id = $id", ("$id", id));
        // The node goes back to 0, the column default.
        if (upload?.NodeId is { } nodeId)
            db.Execute("UPDATE nodes SET localState = 0 WHERE id = $id", ("$id", nodeId));
        return upload;
    });

    /// <summary>
    /// A null nextAttemptAt counts as due now.
    /// </summary>
    public IReadOnlyList<UploadRecord> DueUploads(DateTimeOffset now) => Read(db => db.Query("""
        SELECT * FROM uploads
        WHERE status IN (0, 1) AND (nextAttemptAt IS NULL OR nextAttemptAt <= $now)
        ORDER BY id
        """, ReadUpload, ("$now", Db.Time(now))));

    /// <summary>The soonest time anything in the queue becomes runnable again.</summary>
    public DateTimeOffset? NextUploadAttempt(DateTimeOffset now) =>
        Read(db => db.Scalar<long?>("SELECT MIN(nextAttemptAt) FROM uploads WHERE status IN (0, 1) AND nextAttemptAt > $now", ("$now", Db.Time(now))))
            is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;

    internal NodeRecord CommitCompletedUpload(long id, DriveNode node, bool conflict) => Write(db =>
    {
        Apply(db, node);
        var upload = Upload(db, id);
        // Captured before the entry is saved or deleted, because the node state below depends on
        // it.
        var dirty = upload is not null && upload.Dirty;
        // A save that arrived during the upload left the entry dirty. The entry is kept and
        // rewound for another pass instead of being removed. Without a conflict it rebases onto
        // the version just committed; with one it keeps its own node and base.
        if (upload is not null && upload.Dirty)
            SaveUpload(db, upload.ResetSession() with {
                NodeId = conflict ? upload.NodeId : node.Id,
                BaseVersionId = conflict ? upload.BaseVersionId : node.VersionId,
                Status = UploadStatus.Pending,
                Attempts = 0,
                NextAttemptAt = null,
                LastError = null,
                UpdatedAt = DateTimeOffset.UtcNow,
            });
        else
            db.Execute("DELETE FROM uploads WHERE id = $id", ("$id", id));
        // On conflict the entry's own node is marked, otherwise the committed node. It shows
        // Uploading while another pass is pending, Synced when none is.
        if ((conflict ? upload?.NodeId : node.Id) is { } nodeId)
            db.Execute("UPDATE nodes SET localState = $state WHERE id = $id", ("$id", nodeId), ("$state", dirty ? (int)NodeLocalState.Uploading : (int)NodeLocalState.Synced));
        // This is the row as stored after Apply. It is null when the node came back gone.
        return Node(db, node.Id);
    });
}
