using System.Text;
using System.Text.RegularExpressions;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;
using LanroZa.Core.Shares;
using LanroZa.Core.Store;
using LanroZa.Core.Uploads;

namespace LanroZa.Desktop;

/// <summary>
/// The Share sheet. One sheet manages the link from start to finish: create, copy, expiry,
/// password. Everything it shows comes from the server's share record, which is what the
/// site can see as well, so an expiry or password set here is the real one.
/// </summary>
public sealed partial class ShareController : ObservableObject
{
    /// <summary>The website allows at most this many characters in a share password.</summary>
    public const int PasswordMaxLength = ShareLink.PasswordMaxLength;

    private readonly AppModel _model;
    private SharePhase _phase;
    private string? _failure;
    private Share? _share;
    private Uri? _link;
    private string? _activity;
    private ShareSealProgress? _progress;
    private string? _error;
    private string? _nodeId;
    private CancellationTokenSource? _watch;

    public ShareController(AppModel model, ShareTarget target)
    {
        _model = model;
        Target = target;
        NodeId = target.NodeId;

        // A folder is a node from the start, while a file still uploading has only its upload row
        // or path; this is the only place IsFolder is set, so an uploading target is never a
        // folder.
        if (target.NodeId is { } nodeId)
        {
            var node = model.Store.Node(nodeId);
            Name = node?.Name ?? "Item";
            IsFolder = node?.IsFolder ?? false;
        }
        else
        {
            var upload = target.UploadRowId is { } rowId ? model.Store.Upload(rowId) : null;
            Name = upload?.Name ?? Path.GetFileName(target.Path) ?? "File";
        }
        // The upload's progress arrives through AppModel, not through this controller.
        // Without this handler the sheet would keep the percentage it had when it opened.
        _model.PropertyChanged += OnModelChanged;
    }

    public ShareTarget Target { get; }
    public string? NodeId
    {
        get => _nodeId;
        private set
        {
            // IsUploading is derived from NodeId, so bindings on it are told whenever the node id
            // arrives.
            if (Set(ref _nodeId, value)) Raise(nameof(IsUploading));
        }
    }
    public string Name { get; }
    public bool IsFolder { get; }
    public bool IsUploading => NodeId is null;

    /// <summary>What the sheet says while the file is still on its way.</summary>
    public string? UploadStatus
    {
        get
        {
            if (!IsUploading) return null;
            var progress = Target.UploadRowId is { } id ? _model.ProgressOf(id) : null;
            // Capped at 99 so the sheet never shows 100% before the node exists. For example, 1000
            // of 1000 bytes shows 99%, and 950 of 1000 shows 95%.
            return progress is { TotalBytes: > 0 } p
                ? $"Uploading… {Math.Min(99, p.BytesSent * 100 / p.TotalBytes)}%. The link works as soon as the upload finishes."
                : "Uploading… The link works as soon as the upload finishes.";
        }
    }

    public SharePhase Phase { get => _phase; private set => Set(ref _phase, value); }
    public string? Failure { get => _failure; private set => Set(ref _failure, value); }

    /// <summary>The server's record for the link, or null until one exists.</summary>
    public Share? Share { get => _share; private set => Set(ref _share, value); }

    /// <summary>The address to copy and send, built from the server's record.</summary>
    public Uri? Link { get => _link; private set => Set(ref _link, value); }

    public string? Activity
    {
        get => _activity;
        private set
        {
            // IsBusy is derived from Activity; the sheet enables its controls from it.
            if (Set(ref _activity, value)) Raise(nameof(IsBusy));
        }
    }
    public ShareSealProgress? Progress { get => _progress; private set => Set(ref _progress, value); }
    public string? Error { get => _error; set => Set(ref _error, value); }
    public bool IsBusy => Activity is not null;

    /// <summary>What is wrong with the link, in words. Null when it works.</summary>
    public string? Warning => Share?.Status switch
    {
        ShareStatus.Expired => "This link has expired. Choose a new expiry to turn it back on.",
        ShareStatus.Unavailable => $"“{Name}” is in the trash, so the link doesn't work. Restore it to turn the link back on.",
        _ => null,
    };

    public async Task LoadAsync()
    {
        // Checked before Phase becomes Loading, so the sheet goes straight from its initial phase
        // to Failed.
        if (_model.ShareSealer is null)
        {
            Fail("Finish setting up LanroZa to share files.");
            return;
        }
        // A file still uploading passes a null activity, so no "Creating link…" text is shown for
        // it.
        Phase = SharePhase.Loading;
        // A folder has a node id before it uploads anything, so a link can be made at once.
        await PerformAsync(IsUploading ? null : "Creating link…", async progress =>
        {
            if (Target.UploadRowId is { } rowId)
                try
                {
                    // The link is attached to the upload in progress; the watch below moves the
                    // sheet onto the node once it exists.
                    var share = await _model.ActiveUploadShareAsync(rowId);
                    Apply(share);
                    Phase = SharePhase.Ready;
                    WatchUpload();
                    return;
                }
                catch (UploadException error) when (error.Kind == UploadErrorKind.NoDestination)
                {
                    // An upload with no destination cannot carry a link, so this waits for its
                    // node and then falls through to create the link from that node id.
                    NodeId = await _model.NodeAfterUploadAsync(Target.Path);
                }
            // Reached with a node id taken either from the target or from the upload that had no
            // destination.
            var created = await _model.ActiveShareAsync(NodeId!, progress);
            Apply(created);
            Phase = SharePhase.Ready;
        }, error => Fail(AppModel.ShareErrorMessage(error)));
    }

    /// <summary>
    /// Stops reacting to the app. The link itself is unaffected; the site still has it.
    /// </summary>
    public void Close()
    {
        _model.PropertyChanged -= OnModelChanged;
        _watch?.Cancel();
        _watch = null;
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (IsUploading && e.PropertyName == nameof(AppModel.Uploads)) Raise(nameof(UploadStatus));
    }

    /// <summary>
    /// Polls the server until the share has moved from the upload to the node, so the
    /// sheet learns of it while it is open.
    /// </summary>
    private void WatchUpload()
    {
        _watch?.Cancel();
        // Cancelling first keeps a single poll loop running, even if LoadAsync runs again.
        var cancellation = _watch = new CancellationTokenSource();
        _ = WatchUploadAsync(cancellation.Token);
    }

    internal static readonly TimeSpan UploadPollInterval = TimeSpan.FromSeconds(3);

    private async Task WatchUploadAsync(CancellationToken cancellationToken)
    {
        // The loop ends on cancellation, once a node id is known, when the share is cleared, or
        // when the share is found deleted.
        while (!cancellationToken.IsCancellationRequested && IsUploading)
        {
            if (Share is not { } shared) return;
            try
            {
                await Task.Delay(UploadPollInterval, cancellationToken);
                var current = await FindShareAsync(shared.Id);
                if (current is null)
                {
                    // Deleted elsewhere: either the upload failed and was discarded, or
                    // the user removed the link on another device.
                    Share = null;
                    Link = null;
                    Fail($"The upload of “{Name}” stopped, so its link was deleted.");
                    return;
                }
                Share = current;
                // The record carries a node id only after the upload finished; setting NodeId
                // flips IsUploading, so UploadStatus becomes null.
                if (current.NodeId is { } node)
                {
                    NodeId = node;
                    Raise(nameof(UploadStatus));
                    Raise(nameof(Warning));
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error) when (error is not NotSignedInException)
            {
                // A momentary lapse must not abandon the watch while the upload continues.
            }
        }
    }

    private async Task<Share?> FindShareAsync(string shareId)
    {
        var shares = await _model.Api.SharesAsync();
        return shares.FirstOrDefault(s => s.Id == shareId);
    }

    public void CopyLink()
    {
        if (Link is { } link) _model.CopyLinkToClipboard(link, Name);
    }

    /// <summary>
    /// Sets or clears when the link stops working. The server applies it at once, with no
    /// prepare step, so cutting a link off later needs no new seal and no upload.
    /// </summary>
    public async Task SetExpiryAsync(DateTimeOffset? date)
    {
        // If nothing changed, stay quiet instead of playing "Saving…" for no reason.
        if (Share is not { } share || share.ExpiresAt == date) return;
        // Only Share is replaced, not Link: an expiry change does not alter the address.
        await PerformAsync("Saving…", async progress =>
        {
            Share = await _model.Api.UpdateShareAsync(share.Id, date);
        });
        // Raised even when saving failed, because Warning depends on the record's status, which an
        // expiry can move into or out of Expired.
        Raise(nameof(Warning));
    }

    /// <summary>
    /// Sets or removes the password, then rebuilds the link from the server's new record.
    /// </summary>
    public async Task SetPasswordAsync(string? password)
    {
        if (Share is not { } share || _model.ShareSealer is not { } sealer) return;
        // An empty field means removing the password; the sealer receives null for that.
        password = string.IsNullOrEmpty(password) ? null : password;
        await PerformAsync(password is null ? "Removing password…" : "Setting password…", async progress =>
        {
            try
            {
                var updated = await sealer.SetPasswordAsync(password, share, progress);
                Apply(updated);
            }
            catch (ShareException error) when (error.Error == ShareError.Changed)
            {
                // Someone else changed it; show what the server now says.
                await ReloadAsync();
                // Rethrown after the reload so PerformAsync still reports the conflict.
                throw;
            }
        });
    }

    /// <summary>
    /// Emails the link. The recipients, an optional note, the name and the address go to
    /// the server. The returned number is what is left of the daily allowance.
    /// </summary>
    public async Task<int> SendEmailAsync(IReadOnlyList<string> recipients, string? message)
    {
        // This method does not go through PerformAsync, so every exception, including this one,
        // reaches the caller.
        if (Share is not { } share || Link is not { } link)
            throw new ShareException(ShareError.KeysUnavailable);
        var response = await _model.Api.EmailShareAsync(share.Id, new ShareEmailPayload
        {
            Recipients = recipients,
            Link = link.AbsoluteUri,
            Name = Name,
            Message = message,
        });
        // Re-read after sending so the sheet shows the server's current record.
        await RefreshAsync();
        return response.RemainingToday;
    }

    /// <summary>Deletes the link. The recipients' copies stop working at once.</summary>
    public async Task RevokeAsync()
    {
        if (Share is not { } share) return;
        // Share and Link are cleared only after the server confirms the deletion; on failure the
        // link stays on screen.
        await PerformAsync("Deleting link…", async _ =>
        {
            await _model.Api.DeleteShareAsync(share.Id);
            Share = null;
            Link = null;
            Phase = SharePhase.Revoked;
        });
    }

    /// <summary>
    /// Re-reads the server's record so the sheet tells the truth about a link changed from
    /// the website or another device.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Share is null) return;
        try
        {
            // A known node is asked for directly; otherwise the share is searched for by its own
            // id.
            var current = NodeId is { } node
                ? await _model.Api.ShareForNodeAsync(node)
                // Without a node id, look the link up among all shares.
                : await FindShareAsync(Share.Id);
            if (current is not null)
            {
                Share = current;
                // The node id is filled in once and never replaced.
                NodeId ??= current.NodeId;
                Raise(nameof(Warning));
            }
            else
            {
                // Deleted elsewhere; don't leave the sheet offering actions on a ghost.
                Share = null;
                Link = null;
                Phase = SharePhase.Revoked;
            }
        }
        catch (Exception error) when (error is not NotSignedInException) { }
    }

    /// <summary>Silently re-reads the link's current values. The caller reports errors.</summary>
    private async Task ReloadAsync()
    {
        try
        {
            var node = NodeId;
            // Only a sealed record is applied. A missing or unsealed one leaves the current link
            // in place.
            var current = node is not null && await _model.Api.ShareForNodeAsync(node) is { IsSealed: true } s
                ? s
                : null;
            if (current is not null) Apply(current);
        }
        catch (Exception error) when (error is not NotSignedInException)
        {
            // Keep what is on screen; acting on the caller's error path reports it.
        }
    }

    private void Apply(Share share)
    {
        Share = share;
        // Null when there is no sealer, so CopyLink then does nothing.
        Link = _model.ShareSealer?.Link(share);
        Raise(nameof(Warning));
    }

    private void Fail(string message)
    {
        Failure = message;
        Phase = SharePhase.Failed;
    }

    // One operation at a time: the sheet enables its controls from IsBusy. An unexpected
    // error is reported inline, never abandoned.
    private async Task PerformAsync(
        string? activity, Func<IProgress<ShareSealProgress>, Task> work, Action<Exception>? failed = null)
    {
        Activity = activity;
        Progress = null;
        Error = null;
        // A report with a Total of zero clears the progress bar instead of showing 0 of 0.
        var progress = new Progress<ShareSealProgress>(value => Progress = value.Total > 0 ? value : null);
        try
        {
            await work(progress);
        }
        catch (Exception error)
        {
            Log.Error("share action failed", error);
            // Not being signed in goes to the app first; it is still reported below.
            if (error is NotSignedInException)
                await _model.HandleKeyErrorAsync(error, "share");
            // A caller's handler replaces the inline Error message; LoadAsync uses this to fail
            // the whole sheet.
            if (failed is not null) failed(error);
            else Error = AppModel.ShareErrorMessage(error);
        }
        finally
        {
            // Cleared on every path, so a failed action never leaves the sheet's controls
            // disabled.
            Activity = null;
            Progress = null;
        }
    }

    /// <summary>
    /// The length the server counts: Unicode code points, not bytes and not UTF-16 units,
    /// after it normalises bare representations to the composed form.
    /// </summary>
    public static int PasswordLength(string password)
    {
        // For example, "e" followed by a combining acute accent counts as 1 after composition, and
        // U+1F600 counts as 1 although it is two UTF-16 units.
        var normalized = password.Normalize(NormalizationForm.FormC);
        return normalized.EnumerateRunes().Count();
    }

    /// <summary>
    /// Splits the recipient field the way people write several addresses: commas,
    /// semicolons, spaces and new lines.
    /// </summary>
    public static IReadOnlyList<string> ParseRecipients(string text)
    {
        var separators = new[] { ',', ';', ' ', '\t', '\r', '\n' };
        var recipients = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in text.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            if (seen.Add(part)) recipients.Add(part);
        return recipients;
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();

    public static bool IsValidEmail(string text) => EmailPattern().IsMatch(text);

    /// <summary>What is wrong with the whole form, or null when it can be sent.</summary>
    public static string? EmailValidationError(IReadOnlyList<string> recipients, string message)
    {
        // Checks run in this order and only the first problem is returned. An empty list passes,
        // and the message is measured in UTF-16 units, unlike PasswordLength.
        if (recipients.FirstOrDefault(r => !IsValidEmail(r)) is { } bad)
            return $"“{bad}” isn't a valid email address.";
        if (recipients.Count > ShareLimits.EmailMaxRecipients)
            return $"Send to at most {ShareLimits.EmailMaxRecipients} people at a time.";
        if (message.Length > ShareLimits.EmailMessageMax)
            return $"Keep the message under {ShareLimits.EmailMessageMax} characters.";
        return null;
    }

    /// <summary>
    /// The consent text shown before sending: what the server sees, and what the password
    /// changes for whoever receives the email.
    /// </summary>
    public string EmailNotice(bool passwordProtected)
    {
        var text = $"To send the email, LanroZa's server sees the link and the name “{Name}” for a moment. It doesn't keep them.";
        return passwordProtected
            ? text + " The password isn't included; send it separately."
            : text + " Anyone who has this email can open the link.";
    }
}
