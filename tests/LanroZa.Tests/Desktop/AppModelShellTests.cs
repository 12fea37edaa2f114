/*
 * Checks Explorer's verbs as they arrive: HandleShellRequestAsync opens one share sheet per path
 * or throws an InvalidOperationException whose Formatting.Error sentence is what the user sees.
 * ShellClient.SendAsync is also checked to turn a pipe that hangs up without replying into a
 * failure sentence.
 */
using System.IO.Pipes;
using LanroZa.Desktop;

namespace LanroZa.Tests.Desktop;

/// <summary>Explorer's verbs as the shell pipe hands them to AppModel.</summary>
public sealed class AppModelShellTests
{
    [Fact]
    public async Task AShareRequest_OpensASheetPerPath_AndNoSessionOrAPathOutsideTheFolderIsRefusedInASentence()
    {
        await using var app = await DesktopApp.LaunchAsync();
        // Before StartAsync there is no session, so even a path inside the folder is refused.
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => app.Model.HandleShellRequestAsync(
            new ShellRequest(ShellActions.Share, [Path.Combine(app.Model.SyncRootPath, "one.txt")])));
        Assert.Equal("Finish setting up LanroZa first.", Formatting.Error(early));
        await app.StartAsync();
        await app.AddFileAsync("one.txt");
        await app.AddFileAsync("two.txt");
        var paths = new[] { "one.txt", "two.txt" }.Select(name => Path.Combine(app.Model.SyncRootPath, name)).ToList();

        await app.Model.HandleShellRequestAsync(new ShellRequest(ShellActions.Share, paths));

        Assert.Equal(paths.Select(path => "share:" + app.Model.Host!.NodeIdForPath(path)),
            app.Shell.Shown.Where(shown => shown.StartsWith("share:", StringComparison.Ordinal)));
        var outside = Path.Combine(app.Directory, "elsewhere.txt");
        await File.WriteAllTextAsync(outside, "not synced");
        // A request mixing a synced path with an outside one is refused as a whole: the share
        // windows stay at the earlier two, so none opens again for paths[0].
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => app.Model.HandleShellRequestAsync(
            new ShellRequest(ShellActions.Share, [paths[0], outside])));
        Assert.Equal("“elsewhere.txt” isn't in your LanroZa folder.", Formatting.Error(refused));
        Assert.Equal(2, app.Shell.Shown.Count(shown => shown.StartsWith("share:", StringComparison.Ordinal)));
    }

    [Fact]
    public async Task AnInstanceThatClosesThePipeWithoutAnAnswer_IsReportedAsAFailure()
    {
        // A random eight-character suffix keeps this pipe name from clashing with other pipes.
        var name = "lanroza-test-" + Guid.NewGuid().ToString("N")[..8];
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var closing = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            // Reads the request and disconnects without writing, so the client reaches end of
            // stream with no answer.
            await server.ReadAsync(new byte[4096]);
            server.Disconnect();
        });

        // SendAsync returns the error sentence rather than throwing.
        var error = await ShellClient.SendAsync(name, new ShellRequest(ShellActions.Share, ["one.txt"]), () => { });

        await closing;
        Assert.Equal("LanroZa couldn't do that.", error);
    }
}
