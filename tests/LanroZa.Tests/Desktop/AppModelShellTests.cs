using LanroZa.Desktop;

namespace LanroZa.Tests.Desktop;

/// <summary>Explorer's verbs as the shell pipe hands them to AppModel.</summary>
public sealed class AppModelShellTests
{
    [Fact]
    public async Task AShareRequest_OpensASheetPerPath_AndAPathOutsideTheFolderIsRefusedInASentence()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        await app.AddFileAsync("one.txt");
        await app.AddFileAsync("two.txt");
        var paths = new[] { "one.txt", "two.txt" }.Select(name => Path.Combine(app.Model.SyncRootPath, name)).ToList();

        await app.Model.HandleShellRequestAsync(new ShellRequest(ShellActions.Share, paths));

        Assert.Equal(paths.Select(path => "share:" + app.Model.Host!.NodeIdForPath(path)),
            app.Shell.Shown.Where(shown => shown.StartsWith("share:", StringComparison.Ordinal)));
        var outside = Path.Combine(app.Directory, "elsewhere.txt");
        await File.WriteAllTextAsync(outside, "not synced");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => app.Model.HandleShellRequestAsync(
            new ShellRequest(ShellActions.Share, [paths[0], outside])));
        Assert.Equal("“elsewhere.txt” isn't in your LanroZa folder.", Formatting.Error(refused));
        Assert.Equal(2, app.Shell.Shown.Count(shown => shown.StartsWith("share:", StringComparison.Ordinal)));
    }
}
