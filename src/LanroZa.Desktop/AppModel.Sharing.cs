using System.Net.Http;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Core.Shares;
using LanroZa.Core.Uploads;

namespace LanroZa.Desktop;

/// <summary>
/// What the Share sheet asks of the app: the link of a node or of a file still uploading, and
/// the sentence to show when that fails.
/// </summary>
public sealed partial class AppModel
{
    /// <summary>How often <see cref="NodeAfterUploadAsync"/> looks for the finished upload's node.</summary>
    internal static readonly TimeSpan NodePollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>Seals share links; null until a session runs.</summary>
    public ShareSealer? ShareSealer { get; private set; }

    /// <summary>The node's working link, created and sealed when it has none.</summary>
    public Task<Share> ActiveShareAsync(string nodeId, IProgress<ShareSealProgress>? progress) =>
        RunningSealer().ActiveShareAsync(nodeId, progress);

    /// <summary>
    /// The link of a new file still uploading, attached to its upload so that it works as soon
    /// as the upload finishes. An upload that has no session to attach to (it is gone, or it
    /// replaces an existing file) throws an <see cref="UploadException"/> of kind
    /// <see cref="UploadErrorKind.NoDestination"/>.
    /// </summary>
    public async Task<Share> ActiveUploadShareAsync(long uploadRowId)
    {
        var sealer = RunningSealer();
        if (Store.Upload(uploadRowId) is not { NodeId: null } || _uploader is null)
            throw new UploadException(UploadErrorKind.NoDestination, "This upload has no place for a link.");
        var record = await _uploader.StartSessionNowAsync(uploadRowId);
        return await sealer.ActiveShareForUploadAsync(new UploadShareSubject(
            record.UploadId!, record.VersionId!, record.Name,
            record.MimeType ?? MimeTypes.ForName(record.Name), record.Enc));
    }

    /// <summary>Waits until the file at <paramref name="path"/> has a node, and returns its id.</summary>
    public async Task<string> NodeAfterUploadAsync(string path)
    {
        while (true)
        {
            var host = Host ?? throw new InvalidOperationException("Finish setting up LanroZa to share files.");
            if (host.NodeIdForPath(path) is { } nodeId) return nodeId;
            await Task.Delay(NodePollInterval);
        }
    }

    /// <summary>Puts a link on the clipboard and notes it in the recent activity.</summary>
    public void CopyLinkToClipboard(Uri link, string name)
    {
        _shell.CopyText(link.AbsoluteUri);
        AddActivity(ActivityKind.LinkCopied, name, "Link copied");
    }

    /// <summary>One sentence for a failed share action.</summary>
    public static string ShareErrorMessage(Exception error) => error switch
    {
        ShareException or KeysLockedException or KeyManagerException => error.Message,
        ApiException { Code: DriveErrorCode.ShareEmailLimit } =>
            $"You can send at most {ShareLimits.EmailDailyLimit} share emails a day. Try again tomorrow.",
        ApiException { Code: DriveErrorCode.ShareExpired } => "This link has expired. Choose a new expiry to turn it back on.",
        ApiException { Code: DriveErrorCode.ShareChanged } => "This link was just changed on another device. Check it and try again.",
        ApiException { Code: DriveErrorCode.ShareUploading } => "This file is still uploading. Try again when it's done.",
        ApiException { Code: DriveErrorCode.RateLimited } => "Too many requests. Wait a moment and try again.",
        ApiException { IsNotFound: true } => "This item is no longer in your LanroZa.",
        NotSignedInException => "You're signed out. Sign in to LanroZa again to share.",
        UploadException => "The upload didn't finish, so there's no link yet. Try again.",
        HttpRequestException or TimeoutException => "Couldn't reach LanroZa. Check your connection and try again.",
        IOException or InvalidOperationException => error.Message,
        _ => "Something went wrong. Try again.",
    };

    private ShareSealer RunningSealer() =>
        ShareSealer ?? throw new InvalidOperationException("Finish setting up LanroZa to share files.");
}
