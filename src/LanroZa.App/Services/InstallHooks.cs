using LanroZa.CloudFiles;
using LanroZa.Desktop;

namespace LanroZa.App.Services;

using System.IO;

internal static class InstallHooks
{
    /// <summary>Registers the shell integration for the installed version.</summary>
    public static void Installed()
    {
        var paths = AppPaths.Current();
        // With no sync root path in the settings, the default root is registered.
        var settings = new SettingsStore(paths.Settings).Current;
        ShellIntegration.Register(paths, SystemIntegration.ExecutablePath,
            settings.SyncRootPath ?? paths.DefaultSyncRoot, settings.LaunchAtLogin);
    }

    /// <summary>Unregisters the sync roots and the shell integration, deletes the
    /// device keys, then the local data. Each step runs even if an earlier one
    /// failed.</summary>
    public static void Uninstalling()
    {
        var paths = AppPaths.Current();
        Try(() => SyncRoot.UnregisterAll(paths.SyncRootPrefix));
        Try(() => ShellIntegration.Unregister(paths, SystemIntegration.ExecutablePath));
        Try(() => new CngKeyStore(paths.DeviceKeyName, paths.MasterKey).DeleteAll());
        Try(() => Directory.Delete(paths.DataDirectory, recursive: true));
    }

    static void Try(Action action)
    {
        // Each failure is written to standard error and swallowed, so the next step still runs.
        try { action(); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"uninstall step failed: {e.GetType().Name}: {e.Message}");
        }
    }
}
