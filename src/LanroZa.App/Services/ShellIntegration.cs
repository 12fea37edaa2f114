using System.Text.RegularExpressions;
using Microsoft.Win32;
using LanroZa.Desktop;

namespace LanroZa.App.Services;

/// <summary>
/// The app's entries in the current user's registry: the <c>lanroza:</c> protocol handler, the
/// File Explorer verbs on items in the LanroZa folder, and the Run value that starts the app at
/// login. Each verb runs <c>LanroZa.exe --shell &lt;action&gt; &lt;path&gt;</c>, the form
/// <see cref="ShellClient.Parse"/> reads.
/// </summary>
internal static class ShellIntegration
{
    const string Scheme = "lanroza";
    const string Classes = @"Software\Classes";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The verbs, in menu order: action, menu text, and whether folders get it too.</summary>
    static readonly (string Action, string Label, bool Folders)[] Verbs =
    [
        (ShellActions.Share, "Share with LanroZa…", true),
        (ShellActions.CopyLink, "Copy LanroZa Link", true),
        (ShellActions.Play, "Play with LanroZa", false),
        (ShellActions.Pin, "Always Keep on This Device", true),
        (ShellActions.FreeUp, "Free Up Space", true),
    ];

    /// <summary>The first <c>lanroza:</c> URI in a command line, or null.</summary>
    public static Uri? ProtocolUri(string? commandLine)
    {
        var match = commandLine is null ? null : Regex.Match(commandLine, Scheme + @":[^\s""]+", RegexOptions.IgnoreCase);
        return match is { Success: true } && Uri.TryCreate(match.Value, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>Writes the protocol handler, the verbs for items under the sync root, and the Run value.</summary>
    public static void Register(AppPaths paths, string executablePath, string syncRootPath, bool launchAtLogin)
    {
        using (var protocol = Registry.CurrentUser.CreateSubKey($@"{Classes}\{Scheme}"))
        {
            protocol.SetValue("", "URL:LanroZa");
            protocol.SetValue("URL Protocol", "");
            using var icon = protocol.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{executablePath}\",0");
            using var command = protocol.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{executablePath}\" \"%1\"");
        }

        // Only items inside the folder, not the folder itself, get the verbs.
        var root = Path.TrimEndingDirectorySeparator(syncRootPath) + Path.DirectorySeparatorChar;
        for (var i = 0; i < Verbs.Length; i++)
        {
            var (action, label, folders) = Verbs[i];
            foreach (var owner in folders ? new[] { "*", "Directory" } : new[] { "*" })
            {
                using var verb = Registry.CurrentUser.CreateSubKey($@"{Classes}\{owner}\shell\{VerbName(paths, action)}");
                verb.SetValue("MUIVerb", label);
                verb.SetValue("Icon", $"\"{executablePath}\",0");
                verb.SetValue("AppliesTo", $"System.ItemPathDisplay:~<\"{root}\"");
                // The first verb opens a group in the menu.
                if (i == 0) verb.SetValue("SeparatorBefore", "");
                using var command = verb.CreateSubKey("command");
                command.SetValue("", $"\"{executablePath}\" --shell {action} \"%1\"");
            }
        }

        SetLaunchAtLogin(paths, executablePath, launchAtLogin);
    }

    /// <summary>Removes what <see cref="Register"/> wrote. The protocol handler goes only while it
    /// still runs this executable, so another install keeps its own.</summary>
    public static void Unregister(AppPaths paths, string executablePath)
    {
        foreach (var (action, _, _) in Verbs)
            foreach (var owner in new[] { "*", "Directory" })
                Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{owner}\shell\{VerbName(paths, action)}", throwOnMissingSubKey: false);

        using (var command = Registry.CurrentUser.OpenSubKey($@"{Classes}\{Scheme}\shell\open\command"))
        {
            if (command?.GetValue("") is string line && line.Contains(executablePath, StringComparison.OrdinalIgnoreCase))
                Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{Scheme}", throwOnMissingSubKey: false);
        }

        SetLaunchAtLogin(paths, executablePath, false);
    }

    /// <summary>Whether the Run value for this install exists.</summary>
    public static bool LaunchesAtLogin(AppPaths paths)
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(paths.InstanceKey) is not null;
    }

    /// <summary>Starts the app in the tray at login, or stops doing so.</summary>
    public static void SetLaunchAtLogin(AppPaths paths, string executablePath, bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) run.SetValue(paths.InstanceKey, $"\"{executablePath}\" --background");
        else run.DeleteValue(paths.InstanceKey, throwOnMissingValue: false);
    }

    /// <summary>Each profile has its own verbs, e.g. "LanroZa-alpha.share".</summary>
    static string VerbName(AppPaths paths, string action) => $"{paths.SyncRootPrefix}.{action}";
}
