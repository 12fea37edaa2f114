using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Auth;
using LanroZa.Core.Content;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Core.Shares;
using LanroZa.Core.Store;
using LanroZa.Core.Sync;
using LanroZa.Core.Uploads;

namespace LanroZa.Desktop;

/// <summary>
/// The app's one view model. It owns the core services and the session (the folder, sync,
/// uploads and share sealing), and every window reads it. Changes reach
/// <see cref="ObservableObject.PropertyChanged"/> and <see cref="RecentActivity"/> on the UI
/// thread: work that finishes elsewhere is handed over through <see cref="IAppShell.Post"/>.
/// </summary>
public sealed partial class AppModel : ObservableObject, IAsyncDisposable
{
    /// <summary>Used when the settings file names no server.</summary>
    private const string DefaultApiUrl = "https://api.lanroza.example/";
    private const string DefaultWebUrl = "https://lanroza.example/";
    private const int MaxActivity = 50;
    /// <summary>Upload progress arrives many times a second; the lists are re-read at most this often.</summary>
    private static readonly TimeSpan UploadsRefreshDelay = TimeSpan.FromMilliseconds(250);

    private readonly IAppShell _shell;
    private readonly ICloudFilesHostFactory _hostFactory;
    private readonly ConcurrentDictionary<long, UploadProgress> _progress = new();
    /// <summary>One session start or stop at a time.</summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);

    private ITokenStore _tokens = null!;
    private KeyRing _keyRing = null!;
    private LanroZaEnvironment _environment = null!;
    private HttpClient _storageHttp = null!;
    private ContentFetcher _fetcher = null!;
    private NodeOperations _nodes = null!;
    private PlayServer _play = null!;
    private DesktopAuth? _auth;

    private CancellationTokenSource? _session;
    private SyncEngine? _sync;
    private SyncStatus? _syncStatus;
    private Uploader? _uploader;
    private Task? _uploadLoop;
    private ShareMaintainer? _maintainer;
    private Task? _maintaining;
    private int _uploadsRefreshQueued;

    private ICloudFilesHost? _host;
    private bool _isSignedIn, _isSigningIn;
    private User? _user;
    private string? _hostError;
    private DriveStatus _status = new(DriveStatusKind.NeedsSetup);
    private IReadOnlyList<UploadRecord> _uploads = [], _failedUploads = [];
    private StorageUsage? _storage;
    private BillingMe? _billing;
    private IReadOnlyList<Device> _devices = [];

    /// <summary>Reads the settings and nothing else; the services start in <see cref="LaunchAsync"/>.</summary>
    public AppModel(IAppShell shell, ICloudFilesHostFactory hostFactory, AppPaths paths)
    {
        _shell = shell;
        _hostFactory = hostFactory;
        Paths = paths;
        Settings = new SettingsStore(paths.Settings);
    }

    public AppPaths Paths { get; }
    public SettingsStore Settings { get; }
    public IKeyStore KeyStore { get; private set; } = null!;
    public KeyManager KeyManager { get; private set; } = null!;
    public ApiClient Api { get; private set; } = null!;
    public DriveStore Store { get; private set; } = null!;

    /// <summary>The running folder; null while no session runs.</summary>
    public ICloudFilesHost? Host
    {
        get => _host;
        private set { if (Set(ref _host, value)) Raise(nameof(IsReady)); }
    }

    public bool IsSignedIn { get => _isSignedIn; private set => Set(ref _isSignedIn, value); }
    public bool IsSigningIn { get => _isSigningIn; private set => Set(ref _isSigningIn, value); }
    public User? User { get => _user; private set => Set(ref _user, value); }
    public string? CurrentUserId { get; private set; }

    /// <summary>The session runs: the folder is registered and syncing.</summary>
    public bool IsReady => Host is not null;
    /// <summary>Why the folder couldn't start, in words; null once it runs.</summary>
    public string? HostError { get => _hostError; private set => Set(ref _hostError, value); }
    public bool OnboardingCompleted => Settings.Current.OnboardingCompleted;

    public DriveStatus Status { get => _status; private set => Set(ref _status, value); }
    /// <summary>Newest first.</summary>
    public ObservableCollection<ActivityItem> RecentActivity { get; } = [];
    /// <summary>Uploads queued or on their way.</summary>
    public IReadOnlyList<UploadRecord> Uploads => _uploads;
    /// <summary>Uploads that gave up.</summary>
    public IReadOnlyList<UploadRecord> FailedUploads => _failedUploads;

    public StorageUsage? Storage { get => _storage; private set => Set(ref _storage, value); }
    public BillingMe? Billing { get => _billing; private set => Set(ref _billing, value); }
    public IReadOnlyList<Device> Devices { get => _devices; private set => Set(ref _devices, value); }

    public string SyncRootPath => Settings.Current.SyncRootPath ?? Paths.DefaultSyncRoot;

    public bool LaunchAtLogin
    {
        get => _shell.LaunchAtLogin;
        set
        {
            _shell.LaunchAtLogin = value;
            Settings.Update(s => s.LaunchAtLogin = value);
            Raise(nameof(LaunchAtLogin));
        }
    }

    /// <summary>Zero is unlimited. The uploader reads the setting before every part.</summary>
    public long UploadLimitBytesPerSecond
    {
        get => Settings.Current.UploadLimitBytesPerSecond;
        set
        {
            if (value == UploadLimitBytesPerSecond) return;
            Settings.Update(s => s.UploadLimitBytesPerSecond = value);
            Raise(nameof(UploadLimitBytesPerSecond));
        }
    }

    // ---- Launch and the services -------------------------------------------------------

    /// <summary>
    /// Builds the services, forgets a previous account's folder, and when signed in refreshes
    /// the account and resolves the keys, which starts the session. Shows onboarding otherwise.
    /// </summary>
    public async Task LaunchAsync()
    {
        Paths.EnsureCreated();
        if (OperatingSystem.IsWindows())
        {
            KeyStore = new CngKeyStore(Paths.DeviceKeyName, Paths.MasterKey);
            _tokens = new DpapiTokenStore(Paths.Tokens);
        }
        else
        {
            KeyStore = new InMemoryKeyStore();
            _tokens = new InMemoryTokenStore();
        }
        _keyRing = new KeyRing(KeyStore);
        _environment = LanroZaEnvironment.From(
            Settings.Current.ApiBaseUrl ?? DefaultApiUrl, Settings.Current.WebUrl ?? DefaultWebUrl);
        Api = new ApiClient(_environment, _tokens, appVersion: _shell.AppVersion);
        Store = new DriveStore(Paths.Database);
        _storageHttp = new HttpClient();
        _fetcher = new ContentFetcher(Api, _storageHttp, _keyRing);
        _nodes = new NodeOperations(Api, Store, _keyRing);
        KeyManager = new KeyManager(Api, KeyStore, _keyRing);
        KeyManager.KeysChanged += OnKeysChanged;
        _play = new PlayServer(_fetcher);

        await ForgetOtherAccountAsync(Settings.Current.LastUserId);
        IsSignedIn = _tokens.Load() is not null;
        if (IsSignedIn)
        {
            CurrentUserId = Settings.Current.LastUserId;
            await RefreshAndResolveAsync();
        }
        if (!IsSignedIn || !OnboardingCompleted) _shell.ShowOnboarding();
    }

    public async ValueTask DisposeAsync()
    {
        await StopSessionAsync(remove: false);
        if (_play is not null) await _play.DisposeAsync();
        Store?.Dispose();
        _storageHttp?.Dispose();
        Api?.Dispose();
    }

    // ---- Sign-in ------------------------------------------------------------------------

    /// <summary>Opens the sign-in page in the browser; it returns through <see cref="HandleUriAsync"/>.</summary>
    public void SignIn()
    {
        _auth = DesktopAuth.Start(_environment, _shell.DeviceName);
        IsSigningIn = true;
        try { _shell.OpenUri(_auth.AuthorizeUrl); }
        catch
        {
            IsSigningIn = false;
            throw;
        }
    }

    /// <summary>A <c>lanroza:</c> link the app was opened with: the sign-in callback.</summary>
    public async Task HandleUriAsync(Uri uri)
    {
        if (!DesktopAuth.IsCallback(uri))
        {
            Log.Warn("ignored a link the app doesn't know: " + uri.GetLeftPart(UriPartial.Path));
            return;
        }
        if (_auth is not { } auth)
        {
            Log.Warn("sign-in callback with no sign-in in progress");
            return;
        }
        try
        {
            var signedIn = await auth.CompleteAsync(uri, Api, _shell.AppVersion);
            _auth = null;
            User = signedIn.User;
            CurrentUserId = signedIn.User.Id;
            Settings.Update(s => s.LastUserId = signedIn.User.Id);
            IsSigningIn = false;
            IsSignedIn = true;
        }
        catch (DesktopAuthException error) when (error.Failure == DesktopAuthFailure.StateMismatch)
        {
            // Not the answer to this sign-in: the one in progress stays open.
            Log.Warn("sign-in callback refused: it doesn't match the sign-in in progress");
            return;
        }
        catch (Exception error)
        {
            Log.Error("sign-in failed", error);
            _auth = null;
            IsSigningIn = false;
            _shell.ShowAlert("Couldn't sign in. " + Formatting.Error(error));
            return;
        }
        await RefreshAndResolveAsync();
    }

    /// <summary>
    /// Offline, the keys this PC holds still start the session; a folder that fails to start
    /// shows in <see cref="HostError"/>. Either way the app runs on.
    /// </summary>
    private async Task RefreshAndResolveAsync()
    {
        try { await RefreshAccountAsync(); }
        catch (Exception error) { Log.Warn("the account wasn't refreshed: " + error.Message); }
        try { await ResolveKeysAsync(); }
        catch (Exception error) { Log.Error("the session didn't start", error); }
    }

    // ---- The session --------------------------------------------------------------------

    /// <summary>
    /// Starts the folder, sync, the uploader and share sealing once signed in with the keys
    /// resolved. Does nothing when they already run. A folder that fails to start sets
    /// <see cref="HostError"/> and throws.
    /// </summary>
    public async Task StartSessionAsync()
    {
        if (!IsSignedIn || !KeysResolved || CurrentUserId is not { } userId) return;
        await _sessionGate.WaitAsync();
        try
        {
            if (Host is not null) return;
            await ForgetOtherAccountAsync(userId);
            ICloudFilesHost host;
            try
            {
                host = await _hostFactory.StartAsync(Options(userId), new CloudFilesServices
                {
                    Api = Api,
                    Store = Store,
                    KeyRing = _keyRing,
                    Fetcher = _fetcher,
                    NodeOperations = _nodes,
                    WakeUploader = () => _uploader?.Wake(),
                    PullChanges = () => _sync?.PullAsync() ?? Task.CompletedTask,
                });
            }
            catch (Exception error)
            {
                Log.Error("the folder didn't start", error);
                HostError = "Couldn't set up the LanroZa folder. " + Formatting.Error(error);
                Status = new(DriveStatusKind.Problem, Message: HostError);
                throw;
            }
            var session = _session = new CancellationTokenSource();
            host.Activity += OnHostActivity;

            var sync = _sync = new SyncEngine(Api, Store, host.SyncSink, _keyRing);
            sync.StatusChanged += OnSyncStatus;
            sync.PairingEventReceived += OnPairingEvent;
            sync.StoreChanged += OnStoreChanged;

            var uploader = _uploader = new Uploader(Api, Store, host.LocalContent, _storageHttp, _keyRing,
                new UploaderOptions { UploadLimitBytesPerSecond = () => Settings.Current.UploadLimitBytesPerSecond });
            uploader.Progress += OnUploadProgress;
            _uploadLoop = Task.Run(() => uploader.RunAsync(session.Token));

            var sealer = ShareSealer = new ShareSealer(Api, Store, _keyRing);
            _maintainer = new ShareMaintainer(sealer.SealPendingAsync, ShareMaintainer.DefaultInterval);
            _maintaining = _maintainer.RunAsync(
                (_, error) => { if (error is not null) Log.Error("sealing shares failed", error); }, session.Token);
            _maintainer.Trigger();

            Store.SetUserId(userId);
            Settings.Update(s => s.LastUserId = userId);
            HostError = null;
            Host = host;
            Status = new(DriveStatusKind.Syncing);
            sync.Start();
            RefreshUploads();
            Log.Info("session started");
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>Stops the session; <paramref name="remove"/> also unregisters the folder and deletes its contents.</summary>
    private async Task StopSessionAsync(bool remove)
    {
        await _sessionGate.WaitAsync();
        try
        {
            var host = Host;
            _session?.Cancel();
            if (_sync is { } sync)
            {
                sync.StatusChanged -= OnSyncStatus;
                sync.PairingEventReceived -= OnPairingEvent;
                sync.StoreChanged -= OnStoreChanged;
                await sync.DisposeAsync();
            }
            if (_uploader is { } uploader) uploader.Progress -= OnUploadProgress;
            await Quietly(_uploadLoop, "the uploader");
            await Quietly(_maintaining, "share sealing");
            _maintainer?.Dispose();
            if (host is not null)
            {
                host.Activity -= OnHostActivity;
                if (remove) await host.RemoveAsync();
                else await host.DisposeAsync();
            }
            // A folder of this account from an earlier run goes as well.
            else if (remove && Store?.UserId() is { } stored)
                await _hostFactory.RemoveAsync(Options(stored));
            _session?.Dispose();
            (_session, _sync, _syncStatus, _uploader, _uploadLoop, _maintainer, _maintaining) =
                (null, null, null, null, null, null, null);
            _progress.Clear();
            ShareSealer = null;
            Host = null;
            Status = new(DriveStatusKind.NeedsSetup);
            if (host is not null) Log.Info(remove ? "session stopped, folder removed" : "session stopped");
        }
        finally { _sessionGate.Release(); }
    }

    private static async Task Quietly(Task? task, string what)
    {
        if (task is null) return;
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception error) { Log.Error($"{what} stopped with an error", error); }
    }

    private CloudFilesOptions Options(string accountId) => new()
    {
        AccountId = accountId,
        RootPath = SyncRootPath,
        SnapshotsDirectory = Paths.Snapshots,
        SyncRootIdPrefix = Paths.SyncRootPrefix,
        DisplayName = Paths.Profile is null ? AppPaths.ProductName : $"{AppPaths.ProductName} ({Paths.Profile})",
        IconPath = Environment.ProcessPath,
    };

    /// <summary>
    /// The local copy belongs to one account: when another signs in, the previous account's
    /// rows and folder go.
    /// </summary>
    private async Task ForgetOtherAccountAsync(string? userId)
    {
        if (userId is null || Store.UserId() is not { } previous || previous == userId) return;
        Log.Info("another account signed in: removing the previous account's folder");
        Store.ResetServerState();
        try { await _hostFactory.RemoveAsync(Options(previous)); }
        catch (Exception error) { Log.Error("removing the previous account's folder failed", error); }
    }

    // ---- Status, activity and uploads ---------------------------------------------------

    private void OnSyncStatus(SyncStatus status) => _shell.Post(() =>
    {
        if (_sync is null) return;
        _syncStatus = status;
        UpdateStatus();
        if (status.Kind == SyncStatusKind.SignedOut)
            _ = HandleKeyErrorAsync(new NotSignedInException(), "keep your files in sync");
    });

    private void OnPairingEvent(PairingEvent pairing) => _shell.Post(async () =>
    {
        try { await OnPairingEventAsync(pairing); }
        catch (Exception error) { Log.Error("pairing event", error); }
    });

    private void OnStoreChanged(long cursor)
    {
        _maintainer?.Trigger();
        QueueUploadsRefresh();
    }

    private void UpdateStatus()
    {
        if (_syncStatus is not { } sync) return;
        Status = sync.Kind switch
        {
            SyncStatusKind.UpToDate when Uploads.Count > 0 => new(DriveStatusKind.Uploading, Uploads.Count),
            SyncStatusKind.UpToDate => new(DriveStatusKind.UpToDate),
            SyncStatusKind.Offline => new(DriveStatusKind.Offline),
            SyncStatusKind.SignedOut => new(DriveStatusKind.NeedsSetup),
            SyncStatusKind.Error => new(DriveStatusKind.Problem, Message: sync.Error),
            _ => new(DriveStatusKind.Syncing),
        };
    }

    private void OnHostActivity(HostActivity activity) => _shell.Post(() =>
    {
        switch (activity.Kind)
        {
            case HostActivityKind.Downloaded:
                AddActivity(ActivityKind.Downloaded, activity.Name, "Downloaded");
                break;
            case HostActivityKind.DownloadFailed:
                AddActivity(ActivityKind.DownloadFailed, activity.Name, activity.Message ?? "Couldn't download");
                break;
            case HostActivityKind.LocalChangeFailed:
                AddActivity(ActivityKind.ChangeFailed, activity.Name, activity.Message ?? "Couldn't sync a change");
                _shell.Notify("Couldn't sync a change", $"{activity.Name}: {activity.Message}", "retry");
                break;
        }
    });

    private void OnUploadProgress(UploadProgress progress)
    {
        if (progress.State is UploadProgressState.Completed or UploadProgressState.Failed)
            _progress.TryRemove(progress.UploadId, out _);
        else
            _progress[progress.UploadId] = progress;
        if (progress.State == UploadProgressState.Completed)
        {
            _maintainer?.Trigger();
            _shell.Post(() => AddActivity(ActivityKind.Uploaded, progress.Name, "Uploaded"));
        }
        else if (progress.State == UploadProgressState.Failed)
            _shell.Post(() =>
            {
                AddActivity(ActivityKind.UploadFailed, progress.Name, progress.Error ?? "Couldn't upload");
                _shell.Notify("Couldn't upload a file", $"{progress.Name}: {progress.Error}", "settings:uploads");
            });
        QueueUploadsRefresh();
    }

    /// <summary>Adds a row to <see cref="RecentActivity"/>; on the UI thread.</summary>
    private void AddActivity(ActivityKind kind, string name, string detail)
    {
        RecentActivity.Insert(0, new ActivityItem(DateTimeOffset.Now, kind, name, detail));
        while (RecentActivity.Count > MaxActivity) RecentActivity.RemoveAt(RecentActivity.Count - 1);
    }

    private void QueueUploadsRefresh()
    {
        if (Interlocked.Exchange(ref _uploadsRefreshQueued, 1) == 1) return;
        _ = Task.Delay(UploadsRefreshDelay).ContinueWith(_ => _shell.Post(() =>
        {
            Volatile.Write(ref _uploadsRefreshQueued, 0);
            if (_sync is null) return;
            try { RefreshUploads(); }
            catch (Exception error) { Log.Error("reading the uploads failed", error); }
        }), TaskScheduler.Default);
    }

    /// <summary>Re-reads the upload queue and raises "Uploads".</summary>
    public void RefreshUploads()
    {
        var all = Store.Uploads();
        _uploads = all.Where(u => u.Status != UploadStatus.Failed).ToList();
        _failedUploads = all.Where(u => u.Status == UploadStatus.Failed).ToList();
        Raise(nameof(Uploads));
        UpdateStatus();
    }

    /// <summary>The latest progress of an upload on its way; null before its first report.</summary>
    public UploadProgress? ProgressOf(long uploadRowId) =>
        _progress.TryGetValue(uploadRowId, out var progress) ? progress : null;

    // ---- Account ------------------------------------------------------------------------

    /// <summary>Re-reads the user, storage, plan and devices. Throws when the server can't be reached.</summary>
    public async Task RefreshAccountAsync()
    {
        if (!IsSignedIn) return;
        var me = Api.MeAsync();
        var storage = Api.StorageUsageAsync();
        var billing = Api.BillingAsync();
        var devices = Api.DevicesAsync();
        await Task.WhenAll(me, storage, billing, devices);
        User = me.Result;
        CurrentUserId = me.Result.Id;
        Storage = storage.Result;
        Billing = billing.Result;
        Devices = devices.Result;
    }

    /// <summary>Signs another device out of the account.</summary>
    public async Task RevokeDeviceAsync(Device device)
    {
        await Api.RevokeDeviceAsync(device.Id);
        await RefreshAccountAsync();
    }

    /// <summary>
    /// After the person confirms: removes the folder, signs out on the server, and forgets the
    /// tokens, the keys and the local copy.
    /// </summary>
    public async Task ConfirmSignOutAsync()
    {
        if (!await _shell.ConfirmAsync("Sign out of LanroZa?",
            "The LanroZa folder is removed from this PC. Your files stay in your account, and come back when you sign in again.",
            "Sign Out", destructive: true))
            return;
        await StopSessionAsync(remove: true);
        try { await Api.SignOutAsync(); }
        catch (Exception error) { Log.Warn("sign-out: the server wasn't told: " + error.Message); }
        KeyStore.DeleteAccountKeys();
        _keyRing.Reload();
        Store.ResetServerState();
        RefreshUploads();
        Settings.Update(s => s.LastUserId = null);
        await SignOutLocallyAsync();
        Raise(null);
        _shell.ShowOnboarding();
    }

    /// <summary>Ends the session on this PC without asking the server; the folder stays.</summary>
    private async Task SignOutLocallyAsync()
    {
        await StopSessionAsync(remove: false);
        _tokens.Clear();
        _auth = null;
        CurrentUserId = null;
        User = null;
        Storage = null;
        Billing = null;
        Devices = [];
        PairingRequests = [];
        IsSigningIn = false;
        IsSignedIn = false;
        KeysResolved = false;
        PlaintextChosen = false;
        EncryptionStepDone = false;
        Encryption = EncryptionStatus.Unknown;
    }

    public void OpenWebApp() => _shell.OpenUri(WebLinks.App(_environment));
    public void OpenAccountInBrowser() => _shell.OpenUri(WebLinks.Account(_environment));
    public void OpenDeleteAccount() => _shell.OpenUri(WebLinks.DeleteAccount(_environment));

    /// <summary>A subscriber manages the plan on the account page; anyone else picks one.</summary>
    public void OpenPlanInBrowser() => _shell.OpenUri(Billing is { IsSubscriber: true }
        ? WebLinks.Account(_environment)
        : WebLinks.Plans(_environment));

    // ---- Settings and the folder --------------------------------------------------------

    public void CompleteOnboarding()
    {
        Settings.Update(s => s.OnboardingCompleted = true);
        Raise(nameof(OnboardingCompleted));
    }

    public void OpenFolder() => _shell.OpenPath(Host?.RootPath ?? SyncRootPath);

    /// <summary>
    /// Moves the folder: the old one is removed and the session starts again at <paramref name="path"/>, where the
    /// files kept on this PC download again once the first pull has laid the folder out.
    /// </summary>
    public async Task ChangeFolderAsync(string path)
    {
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (path == SyncRootPath) return;
        await StopSessionAsync(remove: true);
        Settings.Update(s => s.SyncRootPath = path);
        Raise(nameof(SyncRootPath));
        await StartSessionAsync();
        if (Host is not { } host || _sync is not { } sync) return;
        await sync.PullAsync();
        var kept = KeptPaths(host);
        if (kept.Count > 0) await host.PinAsync(kept);
    }

    /// <summary>
    /// What this PC holds: the bytes of downloaded files in the folder, and of the files kept on
    /// this PC.
    /// </summary>
    public Task<(long Downloaded, long Kept)> LocalUsageAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var root = Host?.RootPath ?? SyncRootPath;
        long downloaded = 0;
        if (Directory.Exists(root))
            foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                // Online-only placeholders take no space.
                AttributesToSkip = FileAttributes.Offline | OnlineOnly,
            }))
            {
                cancellationToken.ThrowIfCancellationRequested();
                downloaded += file.Length;
            }
        long kept = Store.PinnedFiles().Sum(node => node.Size);
        return (downloaded, kept);
    }, cancellationToken);

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN and FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS.</summary>
    private const FileAttributes OnlineOnly = (FileAttributes)0x40000 | (FileAttributes)0x400000;

    /// <summary>
    /// Makes every downloaded file that isn't kept on this PC online-only again. A folder that holds something kept
    /// is gone through entry by entry.
    /// </summary>
    public async Task FreeUpSpaceAsync()
    {
        var host = Host ?? throw new InvalidOperationException("Finish setting up LanroZa first.");
        var kept = KeptPaths(host);
        var entries = new List<string>();
        var folders = new Stack<string>([host.RootPath]);
        while (folders.TryPop(out var folder))
            foreach (var path in Directory.EnumerateFileSystemEntries(folder))
                if (kept.Any(k => k.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                    folders.Push(path);
                else if (host.NodeIdForPath(path) is { } id && !Store.IsPinned(id)) entries.Add(path);
        if (entries.Count > 0) await host.FreeUpAsync(entries);
    }

    /// <summary>Where the files and folders kept on this PC are in the folder, for those placed there.</summary>
    private List<string> KeptPaths(ICloudFilesHost host) =>
        Store.Pins().Select(pin => host.PathForNode(pin.NodeId)).OfType<string>().ToList();

    /// <summary>Files and folders whose names match, each with the folder it is in.</summary>
    public IReadOnlyList<SearchResult> Search(string query)
    {
        var results = new List<SearchResult>();
        foreach (var node in Store.Search(query))
        {
            var location = Host?.PathForNode(node.Id) is { } local
                ? Path.GetDirectoryName(local)
                : Store.PathOf(node.ParentId ?? NodeRecord.RootId) is { } parts
                    ? Path.Combine([SyncRootPath, .. parts])
                    : null;
            if (location is not null) results.Add(new SearchResult(node, location));
        }
        return results;
    }
}
