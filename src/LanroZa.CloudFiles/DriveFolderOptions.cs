using LanroZa.Core.Api;
using LanroZa.Core.Content;
using LanroZa.Core.Keys;
using LanroZa.Core.Store;
using LanroZa.Core.Sync;

namespace LanroZa.CloudFiles;

/// <summary>What the services layer hands over. Callers that need less leave the
/// optional members (keys, uploader wake-up, change pull, log) unset.</summary>
public sealed record DriveFolderServices
{
    /// <summary>
    /// The compiler rejects a DriveFolderServices whose initializer leaves out Api, Store, Fetcher
    /// or Nodes.
    /// </summary>
    public required ApiClient Api { get; init; }
    public required DriveStore Store { get; init; }
    /// <summary>
    /// Optional members stay null when unset, so every use has to check for null before calling
    /// them.
    /// </summary>
    public KeyRing? Keys { get; init; }
    public required ContentFetcher Fetcher { get; init; }
    public required NodeOperations Nodes { get; init; }
    public Action? WakeUploader { get; init; }
    /// <summary>
    /// This returns a Task, so a change pull can be awaited, unlike the synchronous uploader
    /// wake-up.
    /// </summary>
    public Func<Task>? PullChanges { get; init; }
    public Action<string>? Log { get; init; }
}

/// <summary>Knobs for the sync root registration. The defaults are the shipped values:
/// <c>%UserProfile%\LanroZa</c>, upload snapshot directory, and a ~1 s local settle debounce.
/// The settle delay exists so small write bursts reach the cloud as one upload.</summary>
public sealed record DriveFolderOptions
{
    /// <summary>
    /// The user-profile lookup runs each time a record is built without an explicit RootPath, so
    /// the default follows the current user.
    /// </summary>
    public string RootPath { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LanroZa");

    /// <summary>Where upload snapshots live, outside the user-visible sync root.
    /// Defaults to LanroZa's data directory under %LOCALAPPDATA%.</summary>
    public string SnapshotDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanroZa Data", "snapshots");

    /// <summary>
    /// This has the same default text as DisplayName but is a separate setting, so the identifier
    /// can differ from the visible name.
    /// </summary>
    public string SyncRootIdPrefix { get; init; } = "LanroZa";

    public string DisplayName { get; init; } = "LanroZa";

    /// <remarks>cfapi expects the icon as <c>&lt;path&gt;,&lt;index&gt;</c>.</remarks>
    public string IconResource { get; init; } = "%SystemRoot%\\system32\\imageres.dll,-1043";

    /// <summary>The connected app's version, stamped onto placeholders as their sync
    /// root version.</summary>
    public string Version { get; init; } = "1.0";
    /// <summary>A local edit must be this quiet before it is uploaded.</summary>
    public TimeSpan SettleDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Bound on a single server call coming back over the transport, so a hung call
    /// does not wedge the sync pipelines behind it.</summary>
    public TimeSpan ServerCallTimeout { get; init; } = TimeSpan.FromSeconds(20);
}

/// <summary>Where sync stands, for status display.</summary>
public sealed record DriveFolderStatus(DriveFolderState State, string? Message = null);

/// <summary>What the drive folder is doing.</summary>
public enum DriveFolderState
{
    Stopped,
    Idle,
    Reconciling,
    Syncing,
    Error,
}

/// <summary>A local change that could not be uploaded (or deleted) server-side, with the reason —
/// surfaced to the UI instead of being silently dropped so the user sees what did not sync.</summary>
public sealed record LocalChangeFailure(string Path, string Message);
