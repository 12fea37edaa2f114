namespace LanroZa.Core.Sync;

/// <summary>
/// ApplyAsync takes a change set, while ReconcileAsync runs without one.
/// </summary>
public interface ISyncSink
{
    ValueTask ApplyAsync(
        SyncChangeSet changes,
        CancellationToken cancellationToken
    );

    ValueTask ReconcileAsync(
        CancellationToken cancellationToken
    );
}
