using System.Diagnostics;
using LanroZa.Desktop;

namespace LanroZa.App.Services;

/// <summary>What the app asks of Windows itself: where it runs from, opening links and files,
/// and the registrations each launch renews.</summary>
internal static class SystemIntegration
{
    /// <summary>This process's executable; for an installed build the one Velopack keeps current.</summary>
    public static string ExecutablePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "LanroZa.exe");

    /// <summary>
    /// Renews the protocol handler and the Explorer verbs for this executable and the sync root,
    /// so a moved build or a changed folder is picked up. Launch at login is kept as it is.
    /// </summary>
    public static void Register(AppPaths paths, string syncRootPath)
    {
        try
        {
            ShellIntegration.Register(paths, ExecutablePath, syncRootPath, GetLaunchAtLogin(paths));
        }
        catch (Exception e) { Log.Error("shell registration failed", e); }
    }

    /// <summary>Opens the link in the default browser, or the app that handles its scheme.</summary>
    public static void OpenUri(Uri uri) =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();

    /// <summary>Opens a file with its app, or a folder in File Explorer.</summary>
    public static void OpenPath(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    /// <summary>Opens File Explorer on the item's folder with the item selected.</summary>
    public static void RevealPath(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();

    public static bool GetLaunchAtLogin(AppPaths paths) => ShellIntegration.LaunchesAtLogin(paths);

    public static void SetLaunchAtLogin(AppPaths paths, bool enabled) =>
        ShellIntegration.SetLaunchAtLogin(paths, ExecutablePath, enabled);
}
