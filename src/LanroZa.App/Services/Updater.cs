using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Velopack;
using LanroZa.Desktop;

namespace LanroZa.App.Services;

/// <summary>
/// Unavailable is the default value, so the state stays there whenever no installed manager exists.
/// </summary>
enum UpdateState { Unavailable, Idle, Checking, UpToDate, Downloading, Ready, Failed }

/// Wraps Velopack: checks the update feed, downloads new versions and applies
/// them at launch or after exit.
sealed class Updater : ObservableObject
{
    static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    /// The published update feed.
    public const string FeedBase = "https://updates.example/releases/windows/";

    /// <summary>
    /// Null when the build is not installed or the manager failed to construct; every public method
    /// then does nothing.
    /// </summary>
    private readonly UpdateManager? _manager;
    private readonly DispatcherQueue _dispatcher;
    private DispatcherQueueTimer? _timer;
    private VelopackAsset? _ready;

    private UpdateState _state;
    private int _progress;
    private string? _availableVersion;
    private string? _error;
    private DateTimeOffset? _lastChecked;

    public Updater(AppSettings settings, DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
        try
        {
            var manager = new UpdateManager(FeedFor(settings));
            // Only updatable (installed) builds participate.
            if (manager.IsInstalled)
            {
                _manager = manager;
                // A pending download starts the state at Ready, which also stops CheckAsync from
                // checking again during this run.
                _ready = manager.UpdatePendingRestart; // downloaded on a previous run
                _availableVersion = _ready?.Version.ToString();
                _state = _ready is null ? UpdateState.Idle : UpdateState.Ready;
            }
        }
        catch (Exception e) { Log.Error("updates unavailable", e); }
    }

    public UpdateState State { get => _state; private set => Set(ref _state, value); }
    public int Progress { get => _progress; private set => Set(ref _progress, value); }
    public string? AvailableVersion { get => _availableVersion; private set => Set(ref _availableVersion, value); }
    public string? Error { get => _error; private set => Set(ref _error, value); }
    public DateTimeOffset? LastChecked { get => _lastChecked; private set => Set(ref _lastChecked, value); }

    /// The feed to update from: the LANROZA_UPDATE_FEED environment variable,
    /// then the configured feed URL, then the published feed for this
    /// process's architecture (`<base>{arch}/`).
    public static string FeedFor(AppSettings settings)
    {
        var env = Environment.GetEnvironmentVariable("LANROZA_UPDATE_FEED");
        // An empty variable is treated as unset and falls through.
        if (!string.IsNullOrEmpty(env)) return env;
        if (settings.UpdateFeedUrl is not null)
            return settings.UpdateFeedUrl;
        // Arm64 gives FeedBase + "arm64/"; every other architecture, x86 included, gives FeedBase
        // + "x64/".
        return FeedBase + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "arm64" : "x64") + "/";
    }

    /// Installs any update that finished downloading on the previous run. Startup
    /// only, before any window is up: stopping a running app would destroy
    /// its view and spill XAML's failure into the native startup handler. Once
    /// shut down, Velopack replays the original command line of this process,
    /// waits for it to exit, installs, and launches the new version.
    public static void ApplyPendingAtLaunch(AppSettings settings, string[] args)
    {
        try
        {
            var manager = new UpdateManager(FeedFor(settings));
            if (!manager.IsInstalled) return;
            var pending = manager.UpdatePendingRestart;
            if (pending is not null) manager.ApplyUpdatesAndRestart(pending, args);
        }
        catch (Exception e) { Log.Error("applying the downloaded update failed", e); }
    }

    /// Starts the background cadence: a check at launch, then once an hour.
    public void Start()
    {
        // Calling Start twice creates no second timer.
        if (_manager is null || _timer is not null) return;
        _timer = _dispatcher.CreateTimer();
        _timer.Interval = Interval;
        // The task is discarded; CheckAsync records its own failures in Error and State.
        _timer.Tick += (_, _) => _ = CheckAsync();
        _timer.Start();
        // Checks now instead of waiting an hour for the first tick.
        _ = CheckAsync();
    }

    /// <summary>
    /// The timer is kept, so a later Start returns early and does not resume the cadence.
    /// </summary>
    public void Stop() => _timer?.Stop();

    public async Task CheckAsync()
    {
        // Skips overlapping runs. Ready also ends checking for this run, while UpToDate and Failed
        // let the next tick retry.
        if (_manager is null || State is UpdateState.Checking
            or UpdateState.Downloading or UpdateState.Ready) return;
        State = UpdateState.Checking;
        Error = null;
        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            LastChecked = DateTimeOffset.Now;
            if (update is null) { State = UpdateState.UpToDate; return; }
            AvailableVersion = update.TargetFullRelease.Version.ToString();
            Log.Info($"update {AvailableVersion}: downloading");
            Progress = 0;
            State = UpdateState.Downloading;
            // Progress is queued onto the dispatcher so its change notification is raised on that
            // thread.
            await _manager.DownloadUpdatesAsync(update, p => _dispatcher.TryEnqueue(() => Progress = p));
            // Set before State becomes Ready, so ApplyAfterExit finds the asset as soon as Ready
            // is observed.
            _ready = update.TargetFullRelease;
            Log.Info($"update {AvailableVersion}: ready");
            State = UpdateState.Ready;
        }
        catch (Exception x) when (UpdateErrors.IsMissingFeed(x))
        {
            // The mirror exists before its archive does: nothing is published yet,
            // which is an answer ("no update"), not a failure.
            Log.Info("update feed not published yet (404)");
            LastChecked = DateTimeOffset.Now;
            State = UpdateState.UpToDate;
        }
        catch (Exception x)
        {
            // Failed is not in the guard above, so the next hourly tick tries again.
            Log.Warn($"update check failed: {x.GetType().Name}: {x.Message}");
            Error = UpdateErrors.Describe(x);
            State = UpdateState.Failed;
        }
    }

    /// Apply the downloaded update when the app exits. `restart` relaunches the
    /// new version; otherwise it installs silently for the next manual start.
    public bool ApplyAfterExit(bool restart)
    {
        // False means nothing will be installed and the caller exits normally.
        if (_manager is null || _ready is null) return false;
        try
        {
            Log.Info($"update {_ready.Version}: applying after exit (restart: {restart})");
            _manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: restart);
            return true;
        }
        catch (Exception e) { Log.Error("starting the updater failed", e); return false; }
    }
}
