using LanroZa.Core.Crypto;
using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Core.Content;

/// <summary>A remote file as the read path sees it: identity, object layout, and the encryption header to decrypt it.</summary>
public sealed record RemoteFile(string Id, string VersionId, long Size, FileEncryption? Enc = null)
{
    /// <summary>Built from a node row; null for folders and rows without a version.</summary>
    public static RemoteFile? From(NodeRecord node) =>
        !node.IsFolder && node.VersionId is not null
            ? new RemoteFile(node.Id, node.VersionId, node.Size, node.Enc)
            : null;

    /// <summary>Byte length of the encrypted object; equals <see cref="Size"/> when unencrypted.</summary>
    public long ObjectSize => Enc is not null ? ContentLayout.EncryptedSize(Size) : Size;
}
