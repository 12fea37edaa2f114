using LanroZa.Core.Store;

namespace LanroZa.Core.Uploads;

public interface ILocalContent
{
    /// <summary>
    /// After creation, a snapshot is reached only by its name through the open, exists, delete and
    /// list members.
    /// </summary>
    ValueTask<LocalSnapshot> CreateSnapshotAsync(
        UploadRecord upload,
        CancellationToken cancellationToken);

    Stream OpenSnapshot(string name);

    bool SnapshotExists(string name);

    void DeleteSnapshot(string name);

    IReadOnlyCollection<string> ListSnapshots();

    ValueTask UploadedAsync(
        UploadRecord upload,
        NodeRecord node,
        bool conflict,
        CancellationToken cancellationToken);
}
