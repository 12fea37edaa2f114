/*
 * Drives one or two desktop app instances against one shared test server and checks the synced
 * folder end to end. Changes flow both ways: remote changes become placeholders and local edits,
 * renames and deletes reach the server. Every check polls with DesktopApp.Until, because the host
 * applies changes in the background and the test can only watch files and placeholder state
 * settle. UploadedAsync is the common wait for a local file to become an in-sync placeholder of
 * its node, and SecondDeviceAsync sets up a second PC of the same account.
 */
using System.Security.Cryptography;
using LanroZa.App.Services;
using LanroZa.CloudFiles;
using LanroZa.Core.Keys;
using LanroZa.Desktop;
using LanroZa.Tests.Desktop;
using LanroZa.Tests.Support;
using Windows.Win32.Storage.CloudFilters;

namespace LanroZa.Tests.CloudFiles;

/// <summary>
/// The folder the app keeps in sync: a DriveFolder started by the app's CloudFilesHostFactory for an AppModel
/// with encryption on, against the stand-in server and the stand-in cloud-files API.
/// </summary>
public sealed class CloudFilesHostTests
{
    [Fact]
    public async Task ARemoteFile_AppearsAsAPlaceholderAfterAPull_AndPinningFillsItWithItsBytes()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await using var other = await SecondDeviceAsync(app);
        // Random bytes make a match after the pin show that the file's actual content was fetched.
        var content = RandomNumberGenerator.GetBytes(300_000);
        await File.WriteAllBytesAsync(Path.Combine(other.Model.SyncRootPath, "remote.bin"), content);

        var path = Path.Combine(app.Model.SyncRootPath, "remote.bin");
        // The wait ends once the placeholder exists but still needs recall. The next two asserts
        // show it reports the full remote size while holding no data.
        await DesktopApp.Until(() => Placeholders.TryInspect(path) is { NeedsRecall: true }, "the placeholder");
        Assert.Equal(content.Length, new FileInfo(path).Length);
        Assert.Equal(0, Placeholders.TryInspect(path)!.OnDiskDataSize);

        // PinAsync is awaited, and the asserts right after it expect the file to be fully
        // downloaded, pinned and in sync by the time it returns.
        await app.Model.Host!.PinAsync([path]);

        Assert.Equal(content, await File.ReadAllBytesAsync(path));
        var state = Placeholders.TryInspect(path)!;
        Assert.True(state is { Pinned: true, InSync: true, NeedsRecall: false, OnDiskDataSize: 300_000 }, state.ToString());
    }

    [Fact]
    public async Task ARemoteRenameAndDelete_AreAppliedToTheFolder()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await using var other = await SecondDeviceAsync(app);
        var there = Path.Combine(other.Model.SyncRootPath, "plan.txt");
        await File.WriteAllTextAsync(there, "plan");
        // The node id is taken on the second PC before the rename, so the first PC's later lookup
        // can show the rename kept the same node rather than making a new one.
        var id = await UploadedAsync(other.Model, there);
        var path = Path.Combine(app.Model.SyncRootPath, "plan.txt");
        await DesktopApp.Until(() => File.Exists(path), "the placeholder");

        // The rename is made on the second PC, so the first PC learns of it only through the
        // server.
        FileManager.Move(there, Path.Combine(other.Model.SyncRootPath, "plan v2.txt"));

        var renamed = Path.Combine(app.Model.SyncRootPath, "plan v2.txt");
        // Both conditions are needed: the new name existing alone would also match a copy, and the
        // old name gone alone would match a delete.
        await DesktopApp.Until(() => File.Exists(renamed) && !File.Exists(path), "the rename applied");
        Assert.Equal(id, app.Model.Host!.NodeIdForPath(renamed));
        Assert.True(Placeholders.TryInspect(renamed)!.InSync);

        FileManager.Delete(Path.Combine(other.Model.SyncRootPath, "plan v2.txt"));

        await DesktopApp.Until(() => !File.Exists(renamed), "the delete applied");
    }

    [Fact]
    public async Task AFileWrittenIntoTheFolder_IsUploadedAfterTheSettleDelay_AndAppearsOnTheServer()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        var content = RandomNumberGenerator.GetBytes(5000);
        var path = Path.Combine(app.Model.SyncRootPath, "notes.txt");
        await File.WriteAllBytesAsync(path, content);

        // The node id comes from the host's path lookup once the placeholder reports in sync.
        var id = await UploadedAsync(app, path);

        var node = await app.Model.Api.NodeAsync(id);
        // The server keeps the name encrypted, so NameOf opens it with this PC's keys before
        // comparing.
        Assert.Equal("notes.txt", NameOf(app, node.EncryptedName));
        Assert.Equal(content.Length, node.Size);
        // A node in the root may come back with a null parent or with the root id, so both are
        // accepted.
        Assert.Equal("root", node.ParentId ?? "root");
        Assert.Equal(content, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task AnEditOfASyncedFile_IsUploadedAsANewVersionOfItsNode()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        var path = Path.Combine(app.Model.SyncRootPath, "todo.txt");
        await File.WriteAllTextAsync(path, "milk");
        var id = await UploadedAsync(app, path);
        var first = (await app.Model.Api.NodeAsync(id)).VersionId;

        await File.AppendAllTextAsync(path, ", eggs");

        // In sync alone is already true before the edit is picked up. The wait therefore also
        // needs the version id in the placeholder's identity to differ from the first upload's.
        await DesktopApp.Until(() => Placeholders.TryInspect(path) is { InSync: true } state
            && PlaceholderIdentity.ReadNode(state.Identity)?.VersionId != first, "the edit uploaded");
        var node = await app.Model.Api.NodeAsync(id);
        Assert.NotEqual(first, node.VersionId);
        Assert.Equal(PlaceholderIdentity.ReadNode(Placeholders.TryInspect(path)!.Identity)?.VersionId, node.VersionId);
        Assert.Equal("milk, eggs".Length, node.Size);
        // An edit keeps the same node id; only its version changes.
        Assert.Equal(id, app.Model.Host!.NodeIdForPath(path));
    }

    [Fact]
    public async Task ARenameAndADelete_ReachTheServer()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        var path = Path.Combine(app.Model.SyncRootPath, "draft.txt");
        await File.WriteAllTextAsync(path, "draft");
        var id = await UploadedAsync(app, path);

        var renamed = Path.Combine(app.Model.SyncRootPath, "final.txt");
        FileManager.Move(path, renamed);

        // This is checked without waiting, so the rename must already be on the server when
        // FileManager.Move returns.
        Assert.Equal("final.txt", NameOf(app, (await app.Model.Api.NodeAsync(id)).EncryptedName));
        Assert.Equal(id, app.Model.Host!.NodeIdForPath(renamed));
        await DesktopApp.Until(() => Placeholders.TryInspect(renamed) is { InSync: true }, "in sync again");

        FileManager.Delete(renamed);

        // The same holds for the delete: the node must already be trashed on the server and the
        // local file gone when the call returns.
        Assert.NotNull((await app.Model.Api.NodeAsync(id)).TrashedAt);
        Assert.False(File.Exists(renamed));
    }

    [Fact]
    public async Task AFileRenamedTwiceWhileUploading_LeavesANameItHadFreeForANewFile()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        // The low limit keeps a.txt queued behind big.bin, so both renames below happen while its
        // upload is still in progress.
        app.Model.UploadLimitBytesPerSecond = 100_000;
        // The first file leaves six seconds of the allowance owed, which the next one waits out.
        await app.AddFileAsync("big.bin", 600_000);
        var root = app.Model.SyncRootPath;
        await File.WriteAllTextAsync(Path.Combine(root, "a.txt"), "first");
        // A queued upload with a snapshot name shows that a.txt has been picked up, so the renames
        // land mid-upload.
        await DesktopApp.Until(() => app.Model.Store.Uploads().Any(u => u.SnapshotName is not null), "the snapshot taken");

        var middle = Path.Combine(root, "b.txt");
        File.Move(Path.Combine(root, "a.txt"), middle);
        File.Move(middle, Path.Combine(root, "c.txt"));
        await DesktopApp.Until(() => app.Model.Store.Uploads().Count == 0, "the renamed file uploaded");
        // The file held the name b.txt only in passing. A new file written there must become a new
        // node rather than be taken for the renamed one.
        await File.WriteAllTextAsync(middle, "second file");

        var id = await UploadedAsync(app, middle);
        // The new file is 11 bytes, not the 5 bytes of "first", so its upload did not reuse the
        // renamed file's data.
        Assert.Equal("second file".Length, (await app.Model.Api.NodeAsync(id)).Size);
        Assert.Equal("second file", await File.ReadAllTextAsync(middle));
    }

    [Fact]
    public async Task FreeUpSpace_TurnsDownloadedFilesBackIntoPlaceholders_AndLeavesKeptFilesAlone()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        var root = app.Model.SyncRootPath;
        Directory.CreateDirectory(Path.Combine(root, "docs"));
        // One file sits in the root and one in a subfolder, so freeing space is checked for nested
        // folders too.
        string[] freed = [Path.Combine(root, "photo.jpg"), Path.Combine(root, "docs", "other.txt")];
        var kept = Path.Combine(root, "docs", "keep.txt");
        foreach (var path in freed.Append(kept))
        {
            await File.WriteAllBytesAsync(path, RandomNumberGenerator.GetBytes(40_000));
            await UploadedAsync(app, path);
        }
        await app.Model.Host!.PinAsync([kept]);

        await app.Model.FreeUpSpaceAsync();

        foreach (var path in freed)
        {
            var state = Placeholders.TryInspect(path)!;
            // Freed files keep their logical size and stay in sync, but they hold no data and are
            // marked unpinned, so reading them again needs a fetch.
            Assert.True(state is { NeedsRecall: true, OnDiskDataSize: 0, Unpinned: true, InSync: true }, state.ToString());
            Assert.Equal(40_000, new FileInfo(path).Length);
        }
        var keptState = Placeholders.TryInspect(kept)!;
        Assert.True(keptState is { Pinned: true, OnDiskDataSize: 40_000 }, keptState.ToString());
    }

    [Fact]
    public async Task ADownloadFailure_IsReportedAsHostActivity_AndRetryFailuresRetriesIt()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        var content = RandomNumberGenerator.GetBytes(20_000);
        var path = Path.Combine(app.Model.SyncRootPath, "report.pdf");
        await File.WriteAllBytesAsync(path, content);
        var id = await UploadedAsync(app, path);
        // Freeing the file first empties it, so the later pin must download it and cannot be
        // served from disk.
        await app.Model.Host!.FreeUpAsync([path]);
        var activity = new List<HostActivity>();
        // Activity may be raised from the host's background work, so the list is locked both where
        // it is written and where it is read.
        app.Model.Host.Activity += a => { lock (activity) activity.Add(a); };

        var versionId = (await app.Model.Api.NodeAsync(id)).VersionId!;
        // Taking the stored object for the current version makes the next download fail. The bytes
        // are kept so they can be put back later.
        var blob = TakeBlob(app.Server, versionId);
        await app.Model.Host.PinAsync([path]);

        // The fetch reports its outcome after failing the hydration it served.
        await DesktopApp.Until(() =>
        {
            lock (activity) return activity.Any(a => a is { Kind: HostActivityKind.DownloadFailed, Name: "report.pdf" });
        }, "the failure reported");
        Assert.True(Placeholders.TryInspect(path)!.NeedsRecall);

        PutBlob(app.Server, versionId, blob);
        // Failures are retried only after the content is back, so the retried download can
        // succeed.
        app.Model.Host.RetryFailures();

        await DesktopApp.Until(() => Placeholders.TryInspect(path) is { NeedsRecall: false }, "downloaded again");
        Assert.Equal(content, await File.ReadAllBytesAsync(path));
    }

    /// <summary>Waits until the file at <paramref name="path"/> is a placeholder of its uploaded node, in sync.</summary>
    private static Task<string> UploadedAsync(DesktopApp app, string path) => UploadedAsync(app.Model, path);

    /// <summary>
    /// Polls until the host maps the path to a node and the placeholder is in sync. The id is
    /// assigned inside the condition, so the value from the final successful check is the one
    /// returned.
    /// </summary>
    private static async Task<string> UploadedAsync(AppModel model, string path)
    {
        string? id = null;
        await DesktopApp.Until(() => (id = model.Host!.NodeIdForPath(path)) is not null
            && Placeholders.TryInspect(path) is { InSync: true }, Path.GetFileName(path) + " uploaded");
        return id!;
    }

    private static string? NameOf(DesktopApp app, string? encryptedName) =>
        new KeyRing(app.Model.KeyStore).DecryptName(encryptedName!);

    /// <summary>Removes a stored object from the stand-in server, as storage that lost it would answer 404.</summary>
    private static byte[] TakeBlob(StubServer server, string versionId)
    {
        // The server state's Gate is held so the removal does not interleave with the server's own
        // access to Blobs.
        lock (server.State.Gate)
        {
            var blob = server.State.Blobs[versionId];
            server.State.Blobs.Remove(versionId);
            return blob;
        }
    }

    private static void PutBlob(StubServer server, string versionId, byte[] blob)
    {
        lock (server.State.Gate) server.State.Blobs[versionId] = blob;
    }

    /// <summary>Starts <paramref name="app"/> with encryption on, then a second PC of the same account on the same
    /// server, unlocked with the first PC's recovery key.</summary>
    private static async Task<DesktopApp> SecondDeviceAsync(DesktopApp app)
    {
        // Encryption is turned on before the second PC exists, so that PC joins an account that
        // already has keys.
        await app.SignInAsync();
        await app.Model.TurnOnEncryptionAsync();
        // The pending key text is read before RecoveryKeySaved is called.
        var recoveryKey = app.Model.PendingRecoveryKey!;
        app.Model.RecoveryKeySaved();
        // Passing app.Server makes both PCs use one server and, after sign-in, one account.
        var other = await DesktopApp.LaunchAsync(app.Server);
        await other.SignInAsync();
        await other.Model.RecoverAsync(recoveryKey);
        // IsReady confirms the recovery key unlocked the second PC before any test depends on it.
        Assert.True(other.Model.IsReady);
        return other;
    }
}
