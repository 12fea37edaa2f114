/*
 * Starts the WinUI app and keeps it running from the tray. It builds the shell, the app model and
 * the updater, registers toast notifications, and wires the tray icon's events to them. Only after
 * the model's launch finishes does it start the shell pipe server and the updater and handle the
 * launch activation. Activations that arrive from other instances are queued and replayed on the
 * UI thread once launch is done. Quitting stops these services in order, with time limits, and
 * then forces the process to end.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using Windows.Security.Credentials;
using LanroZa.Desktop;
using LanroZa.App.Services;
using LanroZa.App.Views;
using static LanroZa.App.Services.Native;
using LaunchActivatedEventArgs = Microsoft.UI.Xaml.LaunchActivatedEventArgs;
using AppActivationArguments = Microsoft.Windows.AppLifecycle.AppActivationArguments;
using MsAppInstance = Microsoft.Windows.AppLifecycle.AppInstance;
using ActivationKind = Microsoft.Windows.AppLifecycle.ExtendedActivationKind;

namespace LanroZa.App;

/// <summary>The WinUI 3 shell. Reuses the desktop project's view models through <see cref="IAppShell"/>.</summary>
public partial class App : Application
{
    private readonly AppPaths _paths;
    private readonly AppActivationArguments _launch;
    private readonly bool _background;
    private readonly Uri? _launchUri;
    private AppShell _shell = null!;
    private AppModel _model = null!;
    private TrayIcon _tray = null!;
    private TrayFlyoutWindow? _flyout;
    private ShellPipeServer? _pipe;
    private DispatcherQueueTimer? _trayTimer;
    private bool _quitting;
    /// <summary>
    /// Volatile because Activate can reach HandleQueuedActivations from whatever thread raises the
    /// instance's activation event, and that read must see the write made at the end of OnLaunched.
    /// </summary>
    private volatile bool _launched;
    /// <summary>
    /// Static so activations can be queued before any App exists or before OnLaunched finishes;
    /// only HandleQueuedActivations drains it.
    /// </summary>
    private static readonly ConcurrentQueue<AppActivationArguments> Activations = new();

    public static new App Current { get; private set; } = null!;

    internal Updater Updater { get; private set; } = null!;

    internal App(AppPaths paths, AppActivationArguments launch, string[] args)
    {
        _paths = paths;
        _launch = launch;
        // Matched case-insensitively against each whole argument, so "--Background" also counts.
        _background = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        // Kept only for the first activation; later Launch activations parse their own arguments
        // instead.
        _launchUri = ShellIntegration.ProtocolUri(string.Join(' ', args));
        Current = this;
        InitializeComponent();
        // Marking UI exceptions handled keeps the tray app alive after logging them.
        UnhandledException += (_, e) =>
        {
            Log.Error("unhandled UI exception", e.Exception);
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("unobserved task exception", e.Exception);
            e.SetObserved();
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        _paths.EnsureCreated();
        Log.Start(_paths.Logs);
        // With OnExplicitShutdown, closing every window does not end the app; it runs until Exit
        // is called in QuitAsync.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        var dispatcher = DispatcherQueue.GetForCurrentThread();

        _shell = new AppShell(dispatcher, _paths);
        _model = new AppModel(_shell, CreateHostFactory(), _paths);
        // The shell and the model refer to each other, so the model is attached after both are
        // built.
        _shell.Model = _model;
        Updater = new Updater(_model.Settings.Current, dispatcher);

        SystemIntegration.Register(_paths, _model.SyncRootPath);

        // Toast clicks are posted to the UI thread before any arguments are read.
        AppNotificationManager.Default.NotificationInvoked += (_, e) => Dispatch(() => HandleNotification(e.Arguments));
        try
        {
            AppNotificationManager.Default.Register(
                _paths.Profile is null ? "LanroZa" : $"LanroZa ({_paths.Profile})",
                new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "LanroZa-256.png")));
            Log.Info($"toasts: supported {AppNotificationManager.IsSupported()}, setting {AppNotificationManager.Default.Setting}");
        }
        catch (Exception e) { Log.Error("toast registration failed", e); }

        _tray = new TrayIcon();
        _tray.Clicked += ToggleFlyout;
        _tray.OpenFolderRequested += _model.OpenFolder;
        _tray.SettingsRequested += () => _shell.ShowSettings();
        _tray.QuitRequested += () => _ = QuitAsync();
        _tray.RestartToUpdateRequested += () => _ = QuitAsync(restartForUpdate: true);
        Updater.PropertyChanged += (_, _) => _tray.UpdateReady = Updater.State == UpdateState.Ready;
        // Sets the initial value, because the handler above only runs when the updater changes.
        _tray.UpdateReady = Updater.State == UpdateState.Ready;
        _tray.HotKeyPressed += _shell.ShowSearch;
        _tray.BalloonClicked += argument => { if (argument is not null) _ = _model.HandleNotificationAsync(argument); };
        _shell.NotifyFallback = _tray.ShowBalloon;
        _tray.SetStatus(_model.Status);
        _tray.RegisterHotKey();
        _model.PropertyChanged += OnModelChanged;
        _trayTimer = dispatcher.CreateTimer();
        _trayTimer.Interval = TimeSpan.FromSeconds(10);
        // Every 10 seconds the tray icon is redrawn if the system theme changed since the last
        // check.
        _trayTimer.Tick += (_, _) => { if (_tray.ThemeChanged) _tray.Refresh(); };
        _trayTimer.Start();

        // The pipe, the updater and activation handling all wait until the model has launched.
        await _model.LaunchAsync();

        // Each pipe request runs on the UI thread; the task the server gets finishes when the
        // model's handler does.
        _pipe = new ShellPipeServer(_paths.InstanceKey, request => OnUiAsync(() => _model.HandleShellRequestAsync(request)));
        _pipe.Start();
        Updater.Start();
        OnActivated(_launch, firstLaunch: true);
        // Set only after the first activation, so activations that arrive during launch stay
        // queued and are replayed by the next call.
        _launched = true;
        HandleQueuedActivations();
    }

    internal static void Activate(AppActivationArguments activation)
    {
        Activations.Enqueue(activation);
        // Current is null before the App is constructed; the activation then waits in the queue.
        Current?.HandleQueuedActivations();
    }

    private void HandleQueuedActivations()
    {
        // Before launch completes, the queue is left alone and OnLaunched drains it later.
        if (!_launched) return;
        Dispatch(() =>
        {
            while (Activations.TryDequeue(out var activation))
                OnActivated(activation, firstLaunch: false);
        });
    }

    private void OnActivated(AppActivationArguments activation, bool firstLaunch)
    {
        // Kinds other than these three are ignored.
        switch (activation.Kind)
        {
            case ActivationKind.Protocol:
                if (activation.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol)
                    _ = _model.HandleUriAsync(protocol.Uri);
                break;
            case ActivationKind.AppNotification:
                if (activation.Data is Microsoft.Windows.AppNotifications.AppNotificationActivatedEventArgs toast)
                    HandleNotification(toast.Arguments);
                break;
            case ActivationKind.Launch:
                var launchArguments = (activation.Data as Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs)?.Arguments;
                // For a first launch started with "--background" and no URI, nothing opens. A
                // later plain launch shows onboarding until the model is ready and onboarding is
                // complete, and otherwise shows the flyout.
                var uri = firstLaunch ? _launchUri : ShellIntegration.ProtocolUri(launchArguments);
                if (uri is not null)
                    _ = _model.HandleUriAsync(uri);
                else if (!firstLaunch && launchArguments?.Contains("--background", StringComparison.OrdinalIgnoreCase) == true)
                { }
                else if (!firstLaunch) { if (!_model.IsReady || !_model.OnboardingCompleted) _shell.ShowOnboarding(); else ShowFlyout(null); }
                else if (firstLaunch && !_background && _model.IsReady && _model.OnboardingCompleted) ShowFlyout(null);
                break;
        }
    }

    private void HandleNotification(IDictionary<string, string> arguments)
    {
        // Only the "action" entry is used; a notification without one does nothing.
        if (arguments.TryGetValue("action", out var action)) _ = _model.HandleNotificationAsync(action);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new sync root path is registered with the system again.
        if (e.PropertyName == nameof(AppModel.Status)) _tray.SetStatus(_model.Status);
        else if (e.PropertyName == nameof(AppModel.SyncRootPath)) SystemIntegration.Register(_paths, _model.SyncRootPath);
    }

    private void ToggleFlyout(POINT anchor)
    {
        // Clicking the tray icon while the flyout is visible hides it instead of showing it again.
        if (_flyout is { IsShown: true }) _flyout.Hide();
        else ShowFlyout(anchor);
    }

    private void ShowFlyout(POINT? anchor)
    {
        // The flyout is created on first use and reused afterwards.
        if (_flyout is null)
        {
            _flyout = new TrayFlyoutWindow(_model, _shell, Updater, () => _ = QuitAsync(), () => _ = QuitAsync(restartForUpdate: true));
        }
        _flyout.ShowNear(_tray.Bounds, anchor);
    }

    internal async Task QuitAsync(bool restartForUpdate = false)
    {
        // Repeated quit requests after the first accepted one return here.
        if (_quitting) return;
        // ApplyAfterExit is only called when an update is Ready. If restartForUpdate is true and
        // the update is not Ready, or applying it fails, the user sees an alert and the app keeps
        // running. _quitting is still false then, so a later quit can proceed.
        var appliedUpdate = Updater.State == UpdateState.Ready && Updater.ApplyAfterExit(restartForUpdate);
        if (restartForUpdate && !appliedUpdate)
        {
            _shell.ShowAlert("Couldn't install the update. LanroZa will try again the next time it starts.");
            return;
        }
        _quitting = true;
        Log.Info("quitting");
        _trayTimer?.Stop();
        Updater.Stop();
        // Unsubscribing before disposing the tray stops model changes during shutdown from
        // updating a disposed icon.
        _model.PropertyChanged -= OnModelChanged;
        _tray.Dispose();
        // Each wait is capped (3 s for the pipe, 15 s for the session); a timeout throws, is
        // logged, and the app exits anyway. A pipe that times out still lets the session stop.
        try
        {
            if (_pipe is not null) await _pipe.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(3));
            Log.Info("quit: shell pipe closed");
        }
        catch (Exception e) { Log.Error("quit: closing the shell pipe failed", e); }
        try
        {
            await _model.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15));
            Log.Info("quit: session stopped");
        }
        catch (Exception e) { Log.Error("quit: stopping the session failed", e); }
        // If Exit does not end the process within 3 seconds, the thread-pool continuation ends it.
        Exit();
        _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
        {
            Log.Warn("quit: forcing the process to end");
            Environment.Exit(0);
        }, TaskScheduler.Default);
    }

    private static ICloudFilesHostFactory CreateHostFactory() =>
        new Services.CloudFilesHostFactory();

    /// <summary>
    /// Every UI-bound callback in this class goes through the shell's Post.
    /// </summary>
    private void Dispatch(Action action) => _shell.Post(action);

    private Task OnUiAsync(Func<Task> work)
    {
        // RunContinuationsAsynchronously is belt and braces: this fires on the UI
        // thread, and continuing inline there would run the session's disposal on
        // the queue it has to wait for.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any exception from the work faults the returned task, so the pipe server's caller sees
        // the failure.
        _shell.Post(async () =>
        {
            try { await work(); completion.SetResult(); }
            catch (Exception e) { completion.SetException(e); }
        });
        return completion.Task;
    }
}
