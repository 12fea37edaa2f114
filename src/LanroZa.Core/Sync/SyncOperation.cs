using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Core.Sync;

/// <summary>
/// One apply step of a resolved change set — plain data for the sink. Paths are resolved
/// snapshot-consistently by the engine (old path: before the event; new path: from the
/// post-update tree), so sinks never consult the store and cannot observe torn state.
/// </summary>
public sealed record SyncOperation
{
    public required SyncOperationKind Kind { get; init; }
    public required string NodeId { get; init; }
    public required DriveNodeType Type { get; init; }

    /// <summary>Path when the operation was applied; for moves, the pre-move path.</summary>
    public required NodePath Path { get; init; }

    /// <summary>The move target on disk.</summary>
    public NodePath? Destination { get; init; }

    /// <summary>Post-operation node record.</summary>
    public NodeRecord? Node { get; init; }

    /// <summary>
    /// Content changed: the destination placeholder must be re-attached (delete + create)
    /// rather than merely renamed.
    /// </summary>
    public bool ContentChanged { get; init; }

    /// <summary>
    /// Preview of a content change not yet sealed: the provider materializes a temporary
    /// placeholder holding the candidate bytes; a later sealing mutation converges that placeholder.
    /// </summary>
    public bool IsTemporary { get; init; }
}

/// <summary>A resolved batch: operations in deterministic order plus the cursor they end at.</summary>
public sealed record SyncChangeSet(IReadOnlyList<SyncOperation> Operations, long Cursor)
{
    /// <summary>
    /// An empty set still carries a Cursor, so a batch with nothing to apply can still move the
    /// cursor forward.
    /// </summary>
    public bool IsEmpty => Operations.Count == 0;
}

/// <summary>Applies resolved changes to the filesystem.</summary>
public interface ISyncSink
{
    /// <summary>
    /// Operations come in deterministic order, and later steps may depend on paths that earlier
    /// ones created or moved.
    /// </summary>
    ValueTask ApplyAsync(SyncChangeSet changes, CancellationToken cancellationToken);

    /// <summary>
    /// The backend reconciles events delivered while nothing watched, by comparing the
    /// filesystem against the snapshot recorded in the drive store. Idempotent.
    /// </summary>
    ValueTask ReconcileAsync(CancellationToken cancellationToken);
}

/// <summary>Inert sink for tests and headless runs.</summary>
public sealed class NullSyncSink : ISyncSink
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static NullSyncSink Instance { get; } = new();

    /// <summary>
    /// Completes without touching the filesystem. This fits tests and headless runs, where no local
    /// files exist.
    /// </summary>
    public ValueTask ApplyAsync(SyncChangeSet changes, CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;

    public ValueTask ReconcileAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
