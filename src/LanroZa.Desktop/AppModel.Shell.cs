using LanroZa.Core.Content;

namespace LanroZa.Desktop;

/// <summary>
/// Explorer's verbs, handed over by the shell pipe, and the clicks on the app's own
/// notifications.
/// </summary>
public sealed partial class AppModel
{
    /// <summary>
    /// Runs one Explorer verb on its paths. A failure is thrown as one sentence, which the pipe
    /// sends back for the shell to show.
    /// </summary>
    public async Task HandleShellRequestAsync(ShellRequest request)
    {
        var host = Host ?? throw new InvalidOperationException("Finish setting up LanroZa first.");
        var paths = request.Paths.Select(Path.GetFullPath).ToList();
        if (paths.FirstOrDefault(path => !IsInside(host.RootPath, path)) is { } outside)
            throw new InvalidOperationException($"“{Path.GetFileName(outside)}” isn't in your LanroZa folder.");
        switch (request.Action)
        {
            case ShellActions.Share:
                foreach (var target in await ShareTargetsAsync(host, paths)) _shell.ShowShare(target);
                break;
            case ShellActions.CopyLink:
                var links = new List<string>();
                foreach (var target in await ShareTargetsAsync(host, paths))
                {
                    var share = target.NodeId is { } nodeId
                        ? await ActiveShareAsync(nodeId, null)
                        : await ActiveUploadShareAsync(target.UploadRowId!.Value);
                    links.Add(RunningSealer().Link(share).AbsoluteUri);
                }
                _shell.CopyText(string.Join(Environment.NewLine, links));
                AddActivity(ActivityKind.LinkCopied, paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} items",
                    paths.Count == 1 ? "Link copied" : "Links copied");
                break;
            case ShellActions.Pin:
                await host.PinAsync(paths);
                break;
            case ShellActions.FreeUp:
                await host.FreeUpAsync(paths);
                break;
            case ShellActions.Play:
                var node = host.NodeIdForPath(paths[0]) is { } id ? Store.Node(id) : null;
                var file = (node is null ? null : RemoteFile.From(node))
                    ?? throw new InvalidOperationException($"“{Path.GetFileName(paths[0])}” can't be played until it's uploaded.");
                _shell.OpenUri(_play.Register(file, node!.Name));
                break;
            default:
                throw new InvalidOperationException($"LanroZa doesn't know how to “{request.Action}”.");
        }
    }

    /// <summary>
    /// Acts on an argument the app put on one of its notifications: <c>approve:&lt;request id&gt;</c>,
    /// <c>settings:&lt;page&gt;</c>, <c>retry</c>.
    /// </summary>
    public async Task HandleNotificationAsync(string argument)
    {
        var (verb, value) = argument.Split(':', 2) is [var head, var tail] ? (head, tail) : (argument, null);
        switch (verb)
        {
            case "approve" when value is not null:
                await ShowApprovalAsync(value);
                break;
            case "settings":
                _shell.ShowSettings(value);
                break;
            case "retry":
                Host?.RetryFailures();
                break;
            default:
                Log.Warn("unknown notification argument: " + argument);
                break;
        }
    }

    /// <summary>The share targets of every path, all found before any window opens.</summary>
    private static async Task<List<ShareTarget>> ShareTargetsAsync(ICloudFilesHost host, IReadOnlyList<string> paths)
    {
        var targets = new List<ShareTarget>();
        foreach (var path in paths)
            targets.Add(await host.ShareTargetAsync(path)
                ?? throw new InvalidOperationException($"“{Path.GetFileName(path)}” can't be shared."));
        return targets;
    }

    /// <summary>Whether <paramref name="path"/> lies under the root, the root itself excluded.</summary>
    private static bool IsInside(string root, string path) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
