namespace LanroZa.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

/// <summary>A value plus how many files passed through it. Drives the unit in the copy.</summary>
public sealed record DriveStatus(DriveStatusKind Kind, int Count = 0, string? Message = null)
{
    /// <summary>The one short line a non-technical user reads.</summary>
    public string Title => Kind switch
    {
        DriveStatusKind.NeedsSetup => "Needs setup",
        DriveStatusKind.Offline => "Offline",
        DriveStatusKind.Syncing => "Syncing…",
        DriveStatusKind.Uploading => Count == 1 ? "Uploading 1 file" : $"Uploading {Count} files",
        DriveStatusKind.UpToDate => "Up to date",
        _ => "Something went wrong",
    };

    /// <summary>Something needs the user's attention, not just a file in transit.</summary>
    public bool IsAlert => Kind is DriveStatusKind.Problem or DriveStatusKind.NeedsSetup;
}

/// <summary>One row in the "Recent activity" view. Never a runtime event name.</summary>
public sealed record ActivityItem(DateTimeOffset At, ActivityKind Kind, string Name, string Detail);

public sealed record EncryptionStatus(
    EncryptionKind Kind,
    bool HasFiles = false,
    Core.Models.KeyState State = Core.Models.KeyState.Unknown,
    string? Message = null)
{
    /// <summary>
    /// This one instance is shared, and positional record properties are init-only, so callers
    /// cannot change it.
    /// </summary>
    public static EncryptionStatus Unknown { get; } = new(EncryptionKind.Unknown);
}

/// <summary>Every place this app reads or writes. Built in one place, shared by both apps.</summary>
public sealed record AppPaths
{
    public const string ProductName = "LanroZa";
    public const string DataFolderName = "LanroZa Data";

    public AppPaths(string dataDirectory, string defaultSyncRoot, string? profile = null)
    {
        DataDirectory = dataDirectory;
        DefaultSyncRoot = defaultSyncRoot;
        // A blank or whitespace profile counts as none, so Profile is null exactly when the
        // installed layout applies.
        Profile = string.IsNullOrWhiteSpace(profile) ? null : profile;
    }

    public static AppPaths Current()
    {
        // An installed build is single-instance — no profile. The dev profile comes from the
        // environment, or from a `LanroZa.profile` file beside
        // the executable — for an exe launched outside the terminal, like a taskbar shortcut.
        string? profile = Environment.GetEnvironmentVariable("LANROZA_PROFILE");
        string marker = Path.Combine(AppContext.BaseDirectory, "LanroZa.profile");
        // The environment variable wins, and the marker file is read only when it is unset or
        // blank. Trim drops a trailing newline that would otherwise end up in folder and mutex
        // names.
        if (string.IsNullOrWhiteSpace(profile) && File.Exists(marker))
        {
            profile = File.ReadAllText(marker).Trim();
        }

        bool isProfile = !string.IsNullOrWhiteSpace(profile);
        string suffix = isProfile ? "-" + profile : string.Empty;

        string appData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        // Profile "alpha" gives LocalApplicationData\LanroZa-alpha, while the installed build uses
        // "LanroZa Data", so the two never share a database, settings or tokens.
        string data = isProfile
            ? Path.Combine(appData, ProductName + suffix)
            : Path.Combine(appData, DataFolderName);

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new AppPaths(data, Path.Combine(home, ProductName + suffix), profile);
    }

    public string DataDirectory { get; }
    public string DefaultSyncRoot { get; }
    public string? Profile { get; }

    public string Database => Path.Combine(DataDirectory, "drive.db");
    public string Settings => Path.Combine(DataDirectory, "settings.json");
    public string Tokens => Path.Combine(DataDirectory, "session.dat");
    public string MasterKey => Path.Combine(DataDirectory, "keys.dat");
    public string Logs => Path.Combine(DataDirectory, "logs");
    public string Snapshots => Path.Combine(DataDirectory, "snapshots");

    /// <summary>
    /// This matches the folder name built in Current: "LanroZa" with no profile, and
    /// "LanroZa-alpha" for profile "alpha".
    /// </summary>
    public string SyncRootPrefix => Profile is null ? ProductName : "LanroZa-" + Profile;

    /// <summary>
    /// A named profile gets its own device key, so it registers, authenticates and encrypts as a
    /// separate device.
    /// </summary>
    public string DeviceKeyName
        => Profile is null ? "LanroZa Device Key" : "LanroZa Device Key (" + Profile + ")";

    /// <summary>
    /// Derived from the sync-root prefix, so two profiles never share a tray single-instance key.
    /// Without this, a profiled build politely defers to the installed app instead of running.
    /// </summary>
    public string InstanceKey => SyncRootPrefix;
    /// <summary>
    /// The Local\ namespace scopes the mutex to the current Windows session, for example
    /// Local\LanroZa-alpha.Running.
    /// </summary>
    public string RunningMutexName => @"Local\" + InstanceKey + ".Running";

    /// <summary>Create every directory up front so nothing depends on order.</summary>
    public void EnsureCreated()
    {
        // CreateDirectory does nothing when the folder already exists, so calling this on every
        // start is harmless.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Snapshots);
    }
}

/// <summary>
/// What the user chose. Everything else the shell needs is derived.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// A fresh instance starts with an empty list rather than null.
    /// </summary>
    public AppSettings() => PlaintextChosen = [];

    public bool LaunchAtLogin { get; set; } = true;
    public long UploadLimitBytesPerSecond { get; set; }

    /// <summary>Where the local copy lives. Null means the default under the user profile.</summary>
    public string? SyncRootPath { get; set; }

    public bool OnboardingCompleted { get; set; }
    /// <summary>The account this copy last signed in to.</summary>
    public string? LastUserId { get; set; }
    public IReadOnlyList<string> PlaintextChosen { get; set; }

    // Where to reach the service.
    public string? ApiBaseUrl { get; set; }
    public string? WebUrl { get; set; }
    public string? UpdateFeedUrl { get; set; }
}
