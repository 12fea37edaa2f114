using LanroZa.Core.Api;
using LanroZa.Core.Crypto;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Core.Store;

namespace LanroZa.Core.Shares;

/// <summary>An editable upload's encryption locator, enough to seal its share payload before version publish.</summary>
public sealed record UploadShareSubject(string UploadId, string VersionId, string Name, string MimeType, FileEncryption? Enc);

/// <summary>
/// Creates, maintains and seals public shares.
/// </summary>
public sealed class ShareSealer
{
    /// <summary>
    /// Caps queue-polling rounds per drain or pass. With the 500-node pages the checks below
    /// expect, one call handles at most 40 × 500 = 20,000 pending nodes.
    /// </summary>
    internal const int MaxPendingRounds = 40;

    private readonly ApiClient api;
    private readonly DriveStore store;
    private readonly KeyRing keyRing;

    public ShareSealer(ApiClient api, DriveStore store, KeyRing keyRing)
    {
        this.api = api;
        this.store = store;
        this.keyRing = keyRing;
    }

    /// <summary>The public link of a share, with the secret in its fragment.</summary>
    public Uri Link(Share share) =>
        WebLinks.Share(share.Id, ShareLink.EncodeFragment(Secret(share)), api.Environment);

    /// <summary>
    /// The raw secret, unwrapped from the account-wrapped copy when one exists.
    /// </summary>
    public byte[] Secret(Share share)
    {
        // The account-wrapped copy takes precedence, so account keys are required only when one
        // exists. A plain copy is read only when no wrapped copy is present.
        if (share.OwnerWrap is { } wrapped)
        {
            var keys = keyRing.AccountKeys ?? throw new ShareException(ShareError.KeysUnavailable);
            return ShareLink.UnwrapSecret(keys.WrapKey, share.Id, Base64Url.Decode(wrapped));
        }
        // A share with neither copy has never been sealed by an owner.
        if (share.OwnerSecret is not { } plain)
            throw new ShareException(ShareError.NotSealed);
        return Base64Url.Decode(plain);
    }

    /// <summary>The subtree key shares are sealed with (wrapped copy preferred, like <see cref="Secret"/>).</summary>
    public byte[] ShareKey(Share share)
    {
        if (share.KeyWrap is { } wrapped)
        {
            var keys = keyRing.AccountKeys ?? throw new ShareException(ShareError.KeysUnavailable);
            return ShareLink.UnwrapKey(keys.WrapKey, share.Id, Base64Url.Decode(wrapped));
        }
        if (share.OwnerShareKey is not { } plain)
            throw new ShareException(ShareError.NotSealed);
        return Base64Url.Decode(plain);
    }

    /// <summary>Reuses the node's active share, or creates one and seals it (whole tree for a folder).</summary>
    public async Task<Share> ActiveShareAsync(
        string nodeId,
        IProgress<ShareSealProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var share = await api.CreateShareAsync(nodeId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // An already sealed share is returned as is, so its existing link and secret stay valid.
        if (share.IsSealed)
            return share;
        try
        {
            return await SealAsync(share, ShareLink.GenerateSecret(), null, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ApiException error) when (error.Code == DriveErrorCode.ShareChanged)
        {
            // Another device sealed simultaneously; its link works too, reuse it instead of failing.
            var current = await api.ShareForNodeAsync(nodeId, cancellationToken).ConfigureAwait(false);
            // The re-read may return null or a still-unsealed share; then the original
            // ShareChanged error is rethrown.
            if (current is not null && current.IsSealed)
                return current;
            throw;
        }
    }

    /// <summary>
    /// An editable upload share's link creation. The payload is sealed from the upload's own
    /// locator before the version is published. If another device sealed the share concurrently, its
    /// sealed share is returned instead.
    /// </summary>
    public async Task<Share> ActiveShareForUploadAsync(UploadShareSubject upload, CancellationToken cancellationToken = default)
    {
        var share = await api.CreateShareForUploadAsync(upload.UploadId, cancellationToken).ConfigureAwait(false);
        if (share.IsSealed)
            return share;
        try
        {
            return await SealAsync(share, UploadNode(upload), ShareLink.GenerateSecret(), null, null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ApiException error) when (error.Code == DriveErrorCode.ShareChanged)
        {
            // Calling create again re-reads the upload's share. If it is still unsealed, the
            // change was not a concurrent seal.
            var current = await api.CreateShareForUploadAsync(upload.UploadId, cancellationToken).ConfigureAwait(false);
            if (!current.IsSealed)
                throw new ShareException(ShareError.Changed, error);
            return current;
        }
    }

    /// <summary>
    /// Re-seals every share of an upload against its just-published version: same share key,
    /// fresh payload. Returns the count re-sealed; unsealed, unreadable or vanished shares are skipped.
    /// </summary>
    public async Task<int> ResealUploadSharesAsync(UploadShareSubject upload, CancellationToken cancellationToken = default)
    {
        var resealed = 0;
        // When the upload has Enc, the node carries no MIME type and SealedPayload guesses it from
        // the name.
        var node = UploadNode(upload);
        var shares = await api.SharesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var item in shares.Where(s => s.UploadId == upload.UploadId))
        {
            var share = item;
            // Bounded retry: when the share changed concurrently, re-read it and retry once.
            for (var attempt = 0; share.IsSealed; attempt++)
            {
                byte[] shareKey;
                try
                {
                    shareKey = ShareKey(share);
                }
                catch (ShareException)
                {
                    // There is no usable share key on this device (keys not loaded or never
                    // sealed), so the share is skipped and not counted.
                    break;
                }
                try
                {
                    var payload = Base64Url.Encode(SealedPayload(node, shareKey, share.Id));
                    // Passing the generation read earlier makes the server reject the write with
                    // ShareChanged if the share moved since.
                    await api.PutSharePayloadAsync(share.Id, share.Generation, payload, upload.VersionId, cancellationToken).ConfigureAwait(false);
                    resealed++;
                    break;
                }
                catch (ApiException error) when (error.Code == DriveErrorCode.ShareChanged && attempt == 0)
                {
                    // The share moved under us. Re-read it; if it is gone, stand down.
                    var refreshed = await api.SharesAsync(cancellationToken).ConfigureAwait(false);
                    var fresh = refreshed.FirstOrDefault(s => s.Id == share.Id);
                    if (fresh is null)
                        break;
                    share = fresh;
                }
            }
        }
        return resealed;
    }

    /// <summary>Drive-side public node for a not-yet-published upload (it has no node id yet, so the id is blank).</summary>
    private static DriveNode UploadNode(UploadShareSubject upload) => new()
    {
        Id = "",
        Type = DriveNodeType.File,
        Name = upload.Name,
        VersionId = upload.VersionId,
        Enc = upload.Enc,
        MimeType = upload.Enc is null ? upload.MimeType : null,
    };

    /// <summary>Sets or removes the owner-side password gate by re-sealing the payload.</summary>
    public async Task<Share> SetPasswordAsync(
        string? password,
        Share share,
        IProgress<ShareSealProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The existing secret is kept, so the share id and secret behind the public link stay the
        // same.
        var secret = Secret(share);
        try
        {
            return await SealAsync(share, secret, password, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (ApiException error) when (error.Code == DriveErrorCode.ShareChanged)
        {
            // Unlike link creation, a concurrent change is not papered over; the caller must
            // re-read the share.
            throw new ShareException(ShareError.Changed, error);
        }
    }

    /// <summary>
    /// Seals owner keys, the file payload and, for folders, as much of the subtree as one request allows.
    /// The rest of a folder is drained from the pending queue in further batches.
    /// </summary>
    public async Task<Share> SealAsync(
        Share share,
        byte[] secret,
        string? password,
        IProgress<ShareSealProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A share without a node id belongs to an upload still in progress and is sealed through
        // ActiveShareForUploadAsync instead.
        var nodeId = share.NodeId ?? throw new ShareException(ShareError.Uploading);
        var node = await CurrentNodeAsync(nodeId, cancellationToken).ConfigureAwait(false);
        return await SealAsync(share, node, secret, password, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Share> SealAsync(
        Share share,
        DriveNode node,
        byte[] secret,
        string? password,
        IProgress<ShareSealProgress>? progress,
        CancellationToken cancellationToken)
    {
        // An empty password means no gate, the same as null; this also drives the password flag
        // sent below.
        password = string.IsNullOrEmpty(password) ? null : password;
        // Derivation runs on the thread pool. The token only stops it from starting, not once it
        // runs.
        var secrets = await Task.Run(
            () => ShareLink.DeriveSecrets(secret, share.Id, password),
            cancellationToken).ConfigureAwait(false);
        // Files have no subtree. A folder's plan comes from the local mirror, not the server.
        var plan = node.IsFolder ? store.Descendants(node.Id) : [];
        var firstBatch = new List<ShareItemSeal>();
        foreach (var descendant in plan)
        {
            // Up to 500 sealed items ride along with the seal request. Skipped nodes don't count
            // toward the 500, so more of the plan may be scanned.
            if (firstBatch.Count >= ShareLimits.MaxItems)
                break;
            cancellationToken.ThrowIfCancellationRequested();
            if (TryItem(descendant, secrets.ShareKey) is { } item)
                firstBatch.Add(item);
        }
        // Files pin their version and carry no items; folders carry the first batch and no
        // version.
        var payload = SealSharePayload.Create(
            OwnerKeys(secret, secrets.ShareKey, share.Id),
            share.Generation,
            Base64Url.Encode(SealedPayload(node, secrets.ShareKey, share.Id)),
            node.IsFolder ? null : node.VersionId,
            secrets.AccessHash,
            password is not null,
            node.IsFolder ? firstBatch : null);
        var sealedShare = await api.SealShareAsync(share.Id, payload, cancellationToken).ConfigureAwait(false);
        // A file is fully sealed by the single request, so no progress is reported for it.
        if (!node.IsFolder)
            return sealedShare;
        var total = Math.Max(plan.Count, firstBatch.Count);
        progress?.Report(new ShareSealProgress(firstBatch.Count, total));
        try
        {
            await DrainAsync(
                sealedShare.Id,
                sealedShare.Generation,
                secrets.ShareKey,
                stored =>
                {
                    var done = firstBatch.Count + stored;
                    // The server queue can hold nodes missing from the local plan. Example: plan
                    // 300, first batch 300, drain stores 50: done 350, total reported 350.
                    progress?.Report(new ShareSealProgress(done, Math.Max(total, done)));
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The pending sweep seals the remainder; the link already works for what was sealed.
        }
        return sealedShare;
    }

    private async Task DrainAsync(
        string shareId,
        int generation,
        byte[] shareKey,
        Action<int> report,
        CancellationToken cancellationToken)
    {
        var stored = 0;
        for (var round = 0; round < MaxPendingRounds; round++)
        {
            var queue = await api.PendingSharesAsync(cancellationToken).ConfigureAwait(false);
            var entry = queue.Shares.FirstOrDefault(s => s.Id == shareId);
            // The queue no longer lists this share or its nodes, so it is fully sealed.
            if (entry is null || entry.Nodes is not { Count: > 0 })
                return;
            var remaining = entry.Nodes.Count;
            var sealedNow = await SealItemsAsync(entry.Nodes, shareId, generation, shareKey, cancellationToken)
                .ConfigureAwait(false);
            stored += sealedNow;
            report(stored);
            // A page under 500 means the queue is exhausted. A round that seals nothing would only
            // see the same unsealable nodes again.
            if (sealedNow == 0 || remaining < ShareLimits.MaxItems)
                return;
        }
    }

    /// <summary>Owner copies for rekey, cascade and recovery: wrapped under the account key when one is loaded.</summary>
    private ShareOwnerKeys OwnerKeys(byte[] secret, byte[] shareKey, string shareId)
    {
        // Wrapped copies need both write encryption enabled and loaded account keys. Otherwise the
        // raw secret and key are stored as plain copies.
        if (keyRing.EncryptsWrites && keyRing.AccountKeys is { } keys)
            return new ShareOwnerKeys.Wrapped(
                Base64Url.Encode(ShareLink.WrapSecret(keys.WrapKey, shareId, secret)),
                Base64Url.Encode(ShareLink.WrapKey(keys.WrapKey, shareId, shareKey)));
        return new ShareOwnerKeys.Plain(Base64Url.Encode(secret), Base64Url.Encode(shareKey));
    }

    /// <summary>The node's current decrypted state from the server; throws "Unreadable" when its name cannot be decrypted.</summary>
    private async Task<DriveNode> CurrentNodeAsync(string id, CancellationToken cancellationToken)
    {
        var node = keyRing.Decrypt((await api.NodeAsync(id, cancellationToken).ConfigureAwait(false)).ToNode());
        // A node whose name cannot be decrypted cannot be sealed, since the payload carries its
        // name.
        return node.Name is null ? throw new ShareException(ShareError.Unreadable) : node;
    }

    private byte[] SealedPayload(DriveNode node, byte[] shareKey, string shareId)
    {
        // Folders carry no MIME type. Files without a stored type get one guessed from the display
        // name.
        var mime = node.IsFolder ? null : node.MimeType ?? MimeTypes.ForName(node.DisplayName);
        return ShareLink.SealPayload(
            shareKey,
            shareId,
            new SharePayload(FileKeyOf(node.Enc), node.DisplayName, mime));
    }

    /// <summary>One sealed item, or null for an unreadable node or a file without a version yet.</summary>
    private ShareItemSeal? TryItem(NodeRecord node, byte[] shareKey)
    {
        // Folders are always eligible. Files need a version, because an item is pinned to it.
        if (node.Unreadable || (!node.IsFolder && node.VersionId is null))
            return null;
        try
        {
            var mime = node.IsFolder ? null : node.MimeType ?? MimeTypes.ForName(node.Name);
            var sealed_ = ShareLink.SealItem(
                shareKey,
                node.Id,
                new SharePayload(FileKeyOf(node.Enc), node.Name, mime));
            return new ShareItemSeal
            {
                NodeId = node.Id,
                VersionId = node.IsFolder ? null : node.VersionId,
                Sealed = Base64Url.Encode(sealed_),
            };
        }
        catch (Exception error) when (error is E2ECryptoException or KeysLockedException)
        {
            return null; // keys not available here: skipped
        }
    }

    /// <summary>
    /// A null encryption locator yields no file key, as for folders.
    /// </summary>
    private byte[]? FileKeyOf(FileEncryption? enc) => enc is null ? null : keyRing.FileKey(enc);

    /// <summary>
    /// One pending pass: seals every pending item this device can decrypt and re-seals stale
    /// payloads. Loops until the queue is empty or a round seals nothing.
    /// </summary>
    public async Task<ShareMaintenanceReport> SealPendingAsync(CancellationToken cancellationToken = default)
    {
        var report = new ShareMaintenanceReport();
        var shares = new Dictionary<string, Share>(StringComparer.Ordinal);
        var skipped = new HashSet<string>(StringComparer.Ordinal);
        // One payload reseal per share per pass.
        var handledPayloads = new HashSet<string>(StringComparer.Ordinal);
        for (var round = 0; round < MaxPendingRounds; round++)
        {
            var queue = await api.PendingSharesAsync(cancellationToken).ConfigureAwait(false);
            // Entries skipped earlier in this pass are ignored. An entry with no nodes is worked
            // only for a stale payload not yet resealed this pass.
            var pending = queue.Shares.Where(
                s => !skipped.Contains(s.Id) && (s.Nodes.Count > 0 || (s.PayloadStale && !handledPayloads.Contains(s.Id)))).ToList();
            if (pending.Count == 0)
                break;
            // The share list is fetched at most once per round, and only when an entry is unknown
            // or its generation differs from the cached copy.
            if (pending.Any(entry => !shares.TryGetValue(entry.Id, out var share) || share.Generation != entry.Generation))
            {
                shares.Clear();
                foreach (var share in await api.SharesAsync(cancellationToken).ConfigureAwait(false))
                    shares.TryAdd(share.Id, share);
            }
            var storedThisRound = 0;
            foreach (var entry in pending)
            {
                // Uploading shares are left for later and are not reported as changed or failed.
                if (shares.TryGetValue(entry.Id, out var uploadingShare) && uploadingShare.IsUploading)
                {
                    skipped.Add(entry.Id);
                    continue;
                }
                if (!shares.TryGetValue(entry.Id, out var current) || current.Generation != entry.Generation)
                {
                    skipped.Add(entry.Id); // revoked or changed meanwhile
                    report.Changed.Add(entry.Id);
                    continue;
                }
                try
                {
                    var shareKey = ShareKey(current);
                    // Add returns false once the payload was handled, so a share is resealed at
                    // most once per pass across rounds.
                    if (entry.PayloadStale && handledPayloads.Add(entry.Id))
                    {
                        await ResealPayloadAsync(current, entry.Generation, shareKey, cancellationToken)
                            .ConfigureAwait(false);
                        report.PayloadsResealed++;
                    }
                    var stored = await SealItemsAsync(
                        entry.Nodes,
                        entry.Id,
                        entry.Generation,
                        shareKey,
                        cancellationToken).ConfigureAwait(false);
                    report.ItemsSealed += stored;
                    storedThisRound += stored;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown before the catch-all below can record it as a
                    // failure.
                    throw;
                }
                catch (ApiException error) when (error.Code == DriveErrorCode.ShareChanged)
                {
                    skipped.Add(entry.Id);
                    report.Changed.Add(entry.Id);
                }
                catch (Exception error)
                {
                    // Any other error parks the share for the rest of the pass; a later failure on
                    // the same id overwrites the message.
                    skipped.Add(entry.Id);
                    report.Failures[entry.Id] = error.Message;
                }
            }
            // Another round is needed only if some share returned a full page of 500 and this
            // round stored something.
            if (!pending.Any(entry => entry.Nodes.Count >= ShareLimits.MaxItems) || storedThisRound == 0)
                break;
        }
        return report;
    }

    /// <summary>Re-seals one share's synthetic payload from the node's current metadata.</summary>
    private async Task ResealPayloadAsync(
        Share share,
        int generation,
        byte[] shareKey,
        CancellationToken cancellationToken)
    {
        var node = await CurrentNodeAsync(
            share.NodeId ?? throw new ShareException(ShareError.Uploading),
            cancellationToken).ConfigureAwait(false);
        var payload = Base64Url.Encode(SealedPayload(node, shareKey, share.Id));
        await api.PutSharePayloadAsync(
            share.Id,
            generation,
            payload,
            node.IsFolder ? null : node.VersionId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Seals a batch of pending nodes and stores them in batches; returns how many the server accepted.
    /// </summary>
    private async Task<int> SealItemsAsync(
        IReadOnlyList<SharePendingNode> nodes,
        string shareId,
        int generation,
        byte[] shareKey,
        CancellationToken cancellationToken)
    {
        // Nodes that cannot be sealed here are dropped before batching and are not counted.
        var items = nodes.Select(node => TryPendingItem(node, shareKey)).OfType<ShareItemSeal>().ToList();
        var stored = 0;
        foreach (var batch in items.Chunk(ShareLimits.MaxItems))
        {
            // The server returns the ids it rejected, so only accepted items count as stored.
            var rejected = (await api.PutShareItemsAsync(shareId, generation, batch, cancellationToken)
                .ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal);
            stored += batch.Count(item => !rejected.Contains(item.NodeId));
        }
        return stored;
    }

    /// <summary>One item from the server copy of a pending node, or null when it cannot be sealed here.</summary>
    private ShareItemSeal? TryPendingItem(SharePendingNode node, byte[] shareKey)
    {
        // The name comes from the server, its decrypted encrypted name, or the local mirror.
        var cached = store.Node(node.Id);
        var name = node.Name
            ?? (node.EncryptedName is { } enc ? keyRing.DecryptName(enc) : null)
            ?? (cached is { Unreadable: false } ? cached.Name : null);
        var isFolder = node.Type == DriveNodeType.Folder;
        if (name is null || (!isFolder && node.VersionId is null))
            return null;
        try
        {
            // A file without a wrapped key is sealed with no file key.
            byte[]? fileKey = isFolder || node.WrappedKey is null
                ? null
                : keyRing.FileKey(new FileEncryption { WrappedKey = node.WrappedKey });
            // A cached row of the same version keeps its stored MIME type; otherwise it is guessed from the name.
            var mime = isFolder
                ? null
                : cached?.VersionId == node.VersionId ? cached.MimeType ?? MimeTypes.ForName(name) : MimeTypes.ForName(name);
            var sealed_ = ShareLink.SealItem(
                shareKey,
                node.Id,
                new SharePayload(fileKey, name, mime));
            return new ShareItemSeal
            {
                NodeId = node.Id,
                VersionId = isFolder ? null : node.VersionId,
                Sealed = Base64Url.Encode(sealed_),
            };
        }
        catch (Exception error) when (error is E2ECryptoException or KeysLockedException)
        {
            return null; // keys not available here: skipped
        }
    }
}
