namespace LanroZa.Desktop;

/// <summary>The host's activity verbs.</summary>
public enum HostActivityKind
{
    /// <summary>OS fetch running.</summary>
    Downloading,

    /// <summary>Download completed.</summary>
    Downloaded,

    /// <summary>Download failed.</summary>
    DownloadFailed,

    /// <summary>A local change failed to reach the remote folder.</summary>
    LocalChangeFailed,
}
