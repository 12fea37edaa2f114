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
    UploadRemoved,
    /// <summary>The upload has no folder to land in, so it has no node to share yet.</summary>
    NoDestination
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

