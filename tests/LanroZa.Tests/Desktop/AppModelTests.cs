/*
 * Drives AppModel from sign-in to a running session: browser sign-in with its state check, the
 * session starting once keys resolve, throttled uploads and recent activity, account refresh and
 * device removal, sign-out, a folder change and search. DesktopApp wraps the model with a
 * recording Shell and a server. SignInAsync stops after sign-in, while StartAsync also brings the
 * session up, so each test picks the starting point it needs. Changes made on other threads are
 * watched through PropertyChanged or polled with DesktopApp.Until.
 */
using Xunit;
using System.Text.RegularExpressions;
using LanroZa.CloudFiles;
using LanroZa.Core.Api;
using LanroZa.Desktop;
using LanroZa.StandInServer;

namespace LanroZa.Tests.Desktop;

/// <summary>The first half of AppModel, driven as the app drives it.</summary>
public sealed class AppModelTests
{
    [Fact]
    public async Task SignIn_GoesThroughTheBrowser_AndRefusesACallbackForAnotherSignIn()
    {
        await using var app = await DesktopApp.LaunchAsync();
        Assert.Contains("onboarding", app.Shell.Shown);
        // With HandOverCallback off, the shell keeps the callback URI in Browsing instead of
        // passing it to the model, so the test can alter it first.
        app.Shell.HandOverCallback = false;

        app.Model.SignIn();
        Assert.True(app.Model.IsSigningIn);
        var callback = await app.Shell.Browsing!;
        // Rewrites the state parameter, so state=abc&… becomes state=other&…. The model ignores
        // this callback and stays mid-sign-in, leaving the real one usable afterwards.
        await app.Model.HandleUriAsync(new Uri(Regex.Replace(callback.AbsoluteUri, "state=[^&]*", "state=other")));
        Assert.False(app.Model.IsSignedIn);
        Assert.True(app.Model.IsSigningIn);

        await app.Model.HandleUriAsync(callback);
        Assert.True(app.Model.IsSignedIn);
        Assert.False(app.Model.IsSigningIn);
        Assert.Equal(StandInState.DefaultEmail, app.Model.User?.Email);
        Assert.Equal(app.Model.User?.Id, app.Model.CurrentUserId);
        Assert.Equal(EncryptionKind.NotSetUp, app.Model.Encryption.Kind);
    }

    [Fact]
    public async Task Session_StartsOnceTheKeysAreResolved_AndComesUpToDate()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.SignInAsync();
        // Signed in with encryption not set up, keys are unresolved and no host exists; the
        // session waits for a choice.
        Assert.False(app.Model.KeysResolved);
        Assert.Null(app.Model.Host);

        await app.Model.TurnOnEncryptionAsync();

        Assert.True(app.Model.KeysResolved);
        Assert.True(app.Model.IsReady);
        Assert.Null(app.Model.HostError);
        Assert.NotNull(app.Model.ShareSealer);
        Assert.True(Directory.Exists(app.Model.Host?.RootPath));
        await DesktopApp.Until(() => app.Model.Status.Kind == DriveStatusKind.UpToDate, "up to date");
        Assert.Equal("Up to date", app.Model.Status.Title);
    }

    [Fact]
    public async Task AFileAddedToTheFolder_WaitsOutTheUploadLimit_AsAnUpload_ThenShowsInRecentActivity()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        var seen = new HashSet<string>();
        // Uploads can change on another thread and an entry can leave the list before the test
        // looks, so every name ever seen is gathered under a lock.
        app.Model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppModel.Uploads))
                lock (seen) seen.UnionWith(app.Model.Uploads.Select(u => u.Name));
        };
        app.Model.UploadLimitBytesPerSecond = 100_000;
        Assert.Equal(100_000, new SettingsStore(app.Paths.Settings).Current.UploadLimitBytesPerSecond);

        // The first file takes two seconds of the allowance, so the second waits that long.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await app.AddFileAsync("first.bin", 200_000);
        await app.AddFileAsync("second.txt");

        // 200,000 bytes at 100,000 a second owes two seconds; 1.8 leaves slack for timing.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.8), $"uploaded after {clock.Elapsed}");
        lock (seen) Assert.Contains("second.txt", seen);
        await DesktopApp.Until(() => app.Model.Uploads.Count == 0 && app.Model.Status.Kind == DriveStatusKind.UpToDate,
            "uploads finished");
        // Recent activity lists the newest first, so second.txt comes before first.bin.
        Assert.Equal(["second.txt", "first.bin"], app.Model.RecentActivity
            .Where(a => a.Kind == ActivityKind.Uploaded).Select(a => a.Name));
    }

    [Fact]
    public async Task AccountRefresh_FillsTheAccount_AndRemovingADeviceSignsItOut()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.SignInAsync();
        using var other = app.Server.Client();
        // Signs another client into the same account as "Other PC", making two devices.
        await app.Server.SignInAsync(other, deviceName: "Other PC");

        await app.Model.RefreshAccountAsync();

        Assert.Equal(StandInState.DefaultEmail, app.Model.User?.Email);
        Assert.NotNull(app.Model.Storage);
        Assert.NotNull(app.Model.Billing);
        Assert.Equal(2, app.Model.Devices.Count);

        await app.Model.RevokeDeviceAsync(app.Model.Devices.Single(d => d.Name == "Other PC"));

        Assert.Equal("Test PC", Assert.Single(app.Model.Devices).Name);
        // Revoking the device ends that client's sign-in on the server too.
        await Assert.ThrowsAsync<NotSignedInException>(() => other.MeAsync());
    }

    [Fact]
    public async Task SignOut_StopsAndRemovesTheSession_AndForgetsTheAccount()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        await app.AddFileAsync("kept.txt");
        var root = app.Model.Host!.RootPath;

        await app.Model.ConfirmSignOutAsync();

        Assert.False(app.Model.IsSignedIn);
        Assert.False(app.Model.IsReady);
        Assert.Null(app.Model.Host);
        Assert.Null(app.Model.User);
        Assert.Null(app.Model.ShareSealer);
        Assert.Equal(DriveStatusKind.NeedsSetup, app.Model.Status.Kind);
        Assert.Null(app.Model.Store.UserId());
        // Sign-out also removes the synced files from the old folder.
        Assert.False(File.Exists(Path.Combine(root, "kept.txt")));
        Assert.Equal("onboarding", app.Shell.Shown.Last());
        await Assert.ThrowsAsync<NotSignedInException>(() => app.Model.Api.MeAsync());
    }

    [Fact]
    public async Task ChangingTheFolder_MovesTheSessionToTheNewRoot_AndKeptFilesDownloadAgain()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        await app.AddFileAsync("moved.txt");
        // The second file is 4960 bytes and is pinned below, so it should be kept on disk across
        // the move.
        await app.AddFileAsync("kept.txt", 4960);
        var oldRoot = app.Model.SyncRootPath;
        await app.Model.Host!.PinAsync([Path.Combine(oldRoot, "kept.txt")]);
        var newRoot = Path.Combine(app.Directory, "Elsewhere");

        await app.Model.ChangeFolderAsync(newRoot);

        Assert.Equal(newRoot, app.Model.SyncRootPath);
        Assert.Equal(newRoot, app.Model.Host?.RootPath);
        Assert.Equal(newRoot, new SettingsStore(app.Paths.Settings).Current.SyncRootPath);
        Assert.True(app.Model.IsReady);
        await DesktopApp.Until(() => File.Exists(Path.Combine(newRoot, "moved.txt")), "the file in the new folder");
        Assert.False(File.Exists(Path.Combine(oldRoot, "moved.txt")));
        var kept = Placeholders.TryInspect(Path.Combine(newRoot, "kept.txt"))!;
        // After the move the pinned file is fully present again: pinned, needing no recall, with
        // all 4960 bytes on disk.
        Assert.True(kept is { Pinned: true, NeedsRecall: false, OnDiskDataSize: 4960 }, kept.ToString());
    }

    [Fact]
    public async Task Search_FindsTheMatchingFiles_WithTheirFolder()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        await app.AddFileAsync("Report 2024.txt");
        await app.AddFileAsync("notes.txt");
        await app.AddFileAsync("report-final.txt");

        // Matching ignores case, so "report" also finds "Report 2024.txt"; the results are sorted
        // ordinally before comparing because their order isn't asserted.
        var results = app.Model.Search("report");

        Assert.Equal(["Report 2024.txt", "report-final.txt"], results.Select(r => r.Node.Name).Order(StringComparer.Ordinal));
        Assert.All(results, r => Assert.Equal(app.Model.Host!.RootPath, r.Location));
    }
}
