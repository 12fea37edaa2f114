namespace LanroZa.Tests.Server;

using System.Collections.Concurrent;
using LanroZa.Core.Content;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Core.Shares;
using LanroZa.Core.Store;
using LanroZa.Core.Sync;
using LanroZa.Core.Uploads;
using LanroZa.Tests.Support;
using Xunit;

public class StandInServerTests
{
    /// <summary>One local file's bytes, handed to the uploader as its snapshots.</summary>
    private sealed class MemoryContent(byte[] bytes) : ILocalContent
    {
        private readonly ConcurrentDictionary<string, byte[]> _snapshots = new();

        public ValueTask<LocalSnapshot?> CreateSnapshotAsync(UploadRecord upload, CancellationToken cancellationToken)
        {
            var name = $"snapshot-{upload.Id}-{_snapshots.Count}";
            _snapshots[name] = bytes;
            return new(new LocalSnapshot(name, bytes.Length));
        }

        public Stream OpenSnapshot(string name) => new MemoryStream(_snapshots[name], writable: false);
        public bool SnapshotExists(string name) => _snapshots.ContainsKey(name);
        public void DeleteSnapshot(string name) => _snapshots.TryRemove(name, out _);
        public IReadOnlyCollection<string> ListSnapshots() => [.. _snapshots.Keys];
        public ValueTask UploadedAsync(UploadRecord upload, NodeRecord node, bool conflict, CancellationToken cancellationToken) =>
            ValueTask.CompletedTask;
    }

    [Fact]
    public async Task SignInKeySetupUploadPullDownloadAndShareRunAgainstTheStandIn()
    {
        await using var server = await StubServer.StartAsync();
        using var api = server.Client();
        var user = (await server.SignInAsync(api)).User;
        Assert.Equal(server.State.Email, user.Email);

        var keyStore = new InMemoryKeyStore();
        var keyRing = new KeyRing(keyStore);
        var keys = new KeyManager(api, keyStore, keyRing);
        Assert.Equal(KeyStatus.NotSetUp, await keys.RefreshAsync(user.Id));
        await keys.SetUpAsync(user.Id);
        Assert.Equal(KeyStatus.Ready(KeyState.Enabled), await keys.RefreshAsync(user.Id));

        // Four cipher chunks, the last one short.
        var bytes = new byte[3 * 1024 * 1024 + 5];
        Random.Shared.NextBytes(bytes);
        var folder = Directory.CreateTempSubdirectory("lanroza-standin-");
        using var storage = new HttpClient();
        try
        {
            using (var uploads = new DriveStore(Path.Combine(folder.FullName, "uploads.db")))
            {
                uploads.EnqueueUpload("local-1", "root", "notes.txt");
                await new Uploader(api, uploads, new MemoryContent(bytes), storage, keyRing).ProcessPendingAsync();
                Assert.Empty(uploads.Uploads());
            }

            // A second mirror learns of the file only through the pull.
            using var store = new DriveStore(Path.Combine(folder.FullName, "drive.db"));
            await new SyncEngine(api, store, NullSyncSink.Instance, keyRing).PullAsync();
            var node = Assert.Single(store.Children("root"), n => n.Name == "notes.txt");
            Assert.Equal(bytes.Length, node.Size);

            var downloaded = new MemoryStream();
            await foreach (var segment in new ContentFetcher(api, storage, keyRing).ReadAsync(RemoteFile.From(node)!, 0, bytes.Length))
                downloaded.Write(segment.Data.Span);
            Assert.Equal(bytes, downloaded.ToArray());

            var sealer = new ShareSealer(api, store, keyRing);
            var share = await sealer.ActiveShareAsync(node.Id);
            Assert.True(share.IsSealed);
            Assert.Equal(share.Id, (await sealer.ActiveShareAsync(node.Id)).Id);
            Assert.StartsWith(new Uri(server.WebUrl, $"s/{share.Id}#").AbsoluteUri, sealer.Link(share).AbsoluteUri);
            Assert.Equal(ShareStatus.Active, Assert.Single(await api.SharesAsync()).Status);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
