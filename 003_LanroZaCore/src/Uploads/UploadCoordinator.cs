using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Core.Uploads;

/// <summary>Classification of an upload failure.</summary>
public enum UploadErrorKind
{
    Storage,
    MissingETag,
    SnapshotMissing,
    SnapshotChanged,
    SessionUnusable,
    UploadRemoved
}

/// <summary>Lifecycle state of one upload, as emitted to progress consumers.</summary>
public enum UploadProgressState
{
    Uploading,
    Completed,
    Failed,
    Waiting
}

/// <summary>
/// Internal phases that are never part of UploadProgressState.
/// </summary>
internal enum UploadPhase
{
    Create,
    Session
}

/// <summary>
/// Transient is 0 and is therefore the default value.
/// </summary>
internal enum UploadFailureKind
{
    Transient,
    Restart,
    Permanent
}
