using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;
using LanroZa.Desktop;
using LanroZa.App.Services;
using AppActivationArguments = Microsoft.Windows.AppLifecycle.AppActivationArguments;
using MsAppInstance = Microsoft.Windows.AppLifecycle.AppInstance;

namespace LanroZa.App;

public static class Program
{
    private static Mutex? _running;

    [STAThread]
    private static int Main(string[] args)
    {
        var restarted = false;
        // Runs first so installer and updater hook invocations are handled before any app setup.
        Velopack.VelopackApp.Build()
            .SetAutoApplyOnStartup(false) // we apply explicitly, so it waits for our sync drain
            .OnAfterInstallFastCallback(_ => InstallHooks.Installed())
            .OnAfterUpdateFastCallback(_ => InstallHooks.Installed())
            .OnBeforeUninstallFastCallback(_ => InstallHooks.Uninstalling())
            .OnRestarted(_ => restarted = true) // set before this returns, so it's visible below
            .Run();

        var paths = AppPaths.Current();

        // A file-manager verb is handled by a short-lived client that talks to the running
        // instance's pipe and never registers as an instance itself.
        var shellCommand = ShellClient.Parse(args);
        if (shellCommand is not null)
            return RunShellVerb(paths, shellCommand);

        ComWrappersSupport.InitializeComWrappers();

        var instance = MsAppInstance.FindOrRegisterForKey(paths.InstanceKey);
        if (!instance.IsCurrent)
        {
            var activation = MsAppInstance.GetCurrent().GetActivatedEventArgs();
            // Blocked on from a pool thread rather than awaited, so this process doesn't return
            // before the redirect is delivered.
            Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }
        // Never acquired; its existence by name is what tells StartInBackground an instance is
        // already running.
        _running = new Mutex(false, paths.RunningMutexName);

        paths.EnsureCreated();
        Log.Start(paths.Logs);
        // Once here: the restart just re-runs the update we already drained, and
        // drains again if it ever turned out unfinished. Repeating it on every
        // launch would mean a second drain when someone starts LanroZa by hand.
        if (!restarted) Updater.ApplyPendingAtLaunch(new SettingsStore(paths.Settings).Current, args);

        // Subscribed before the App exists; App.Activate keeps activations queued until launch
        // completes.
        instance.Activated += (_, activation) => App.Activate(activation);

        Application.Start(initialization =>
        {
            // The UI thread's SynchronizationContext has to exist before Application.Start
            // calls OnLaunched — not on the task that finishing OnLaunched posts.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(paths, MsAppInstance.GetCurrent().GetActivatedEventArgs(), args);
        });

        GC.KeepAlive(_running);
        return 0;
    }

    private static int RunShellVerb(AppPaths paths, ShellRequest request)
    {
        // We hold no window, so nothing of ours is holding the foreground right now and
        // Windows would never raise the file manager we've just asked to show something.
        Native.AllowSetForegroundWindow(-1);
        string? error;
        try
        {
            error = Task.Run(() => ShellClient.SendAsync(
                ShellPipeServer.NameFor(paths.InstanceKey),
                request,
                () => StartInBackground(paths)))
                .GetAwaiter().GetResult();
        }
        catch (Exception e) { error = "LanroZa couldn't do that: " + Formatting.Error(e); }
        if (error is not null)
        {
            // Error icon, raised to the foreground.
            Native.MessageBoxW(0, error, "LanroZa", 0x10 | 0x10000);
            return 1;
        }
        return 0;
    }

    private static void StartInBackground(AppPaths paths)
    {
        // A running instance holds this mutex; don't start a second one.
        if (Mutex.TryOpenExisting(paths.RunningMutexName, out var running)) { running.Dispose(); return; }
        // Started with --background so the new instance stays in the tray without opening the
        // flyout.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SystemIntegration.ExecutablePath, "--background")
        {
            UseShellExecute = false,
        });
    }
}
