using LanroZa.App.Services;
using LanroZa.Desktop;
using LanroZa.Tests.Support;

namespace LanroZa.Tests.Desktop;

/// <summary>
/// One run of the app as App.OnLaunched joins it: an AppModel on the app's own cloud-files host
/// factory and a test shell, its data and folder in a temporary directory, pointed at the
/// stand-in server by its settings file.
/// </summary>
internal sealed class DesktopApp : IAsyncDisposable
{
    private DesktopApp(StubServer server, string directory, AppPaths paths, TestShell shell, AppModel model)
    {
        Server = server;
        Directory = directory;
        Paths = paths;
        Shell = shell;
        Model = model;
    }

    public StubServer Server { get; }
    public string Directory { get; }
    public AppPaths Paths { get; }
    public TestShell Shell { get; }
    public AppModel Model { get; }

    public static async Task<DesktopApp> LaunchAsync()
    {
        var server = await StubServer.StartAsync();
        var directory = System.IO.Directory.CreateTempSubdirectory("lanroza-desktop-").FullName;
        // A profile of its own keeps each run's sync root apart from the others'.
        var paths = new AppPaths(Path.Combine(directory, "Data"), Path.Combine(directory, "LanroZa"),
            "t" + Guid.NewGuid().ToString("N")[..8]);
        new SettingsStore(paths.Settings).Update(s =>
        {
            s.ApiBaseUrl = server.ApiUrl.AbsoluteUri;
            s.WebUrl = server.WebUrl.AbsoluteUri;
        });
        var shell = new TestShell();
        var model = new AppModel(shell, new CloudFilesHostFactory(), paths);
        shell.Model = model;
        await model.LaunchAsync();
        return new DesktopApp(server, directory, paths, shell, model);
    }

    /// <summary>Signs in through the browser round trip.</summary>
    public async Task SignInAsync()
    {
        Model.SignIn();
        await Shell.Browsing!;
        Assert.True(Model.IsSignedIn);
    }

    /// <summary>Signs in and keeps files unencrypted, which starts the session.</summary>
    public async Task StartAsync()
    {
        await SignInAsync();
        await Model.KeepPlaintextAsync();
        Assert.True(Model.IsReady);
    }

    /// <summary>Writes a file into the folder and waits until it is uploaded.</summary>
    public async Task AddFileAsync(string name, int size = 100)
    {
        await File.WriteAllBytesAsync(Path.Combine(Model.SyncRootPath, name), new byte[size]);
        await Until(() => Model.RecentActivity.Any(a => a.Kind == ActivityKind.Uploaded && a.Name == name),
            name + " uploaded");
    }

    /// <summary>Polls until <paramref name="condition"/> holds.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // The model changes its collections on the shell's thread; a read that meets a
            // change is tried again.
            try { if (condition()) return; }
            catch (InvalidOperationException) { }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for: " + what);
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Model.DisposeAsync();
        await Server.DisposeAsync();
        Assert.Empty(Shell.Errors);
        try { System.IO.Directory.Delete(Directory, recursive: true); }
        catch (IOException) { }
    }
}
