using LanroZa.Core.Store;

namespace LanroZa.Core.Uploads;

public interface ILocalContent
{
    /// <summary>
    /// Null when the file is gone or not fully on this PC, so there is nothing to send. After creation, a snapshot is reached only by its name through the open, exists, delete and
    /// list members.
    /// </summary>
    ValueTask<LocalSnapshot?> CreateSnapshotAsync(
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
