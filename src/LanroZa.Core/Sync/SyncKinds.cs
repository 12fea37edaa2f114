/*
 * Members have implicit values from zero, so their order sets their numbers.
 */
namespace LanroZa.Core.Sync;

public enum SyncOperationKind
{
    Create,
    Move,
    Update,
    Remove
}

public enum SyncStatusKind
{
    Idle,
    Connecting,
    Syncing,
    UpToDate,
    Offline,
    SignedOut,
    Error
}
