namespace LanroZa.Core.Api;

using System.Globalization;
using LanroZa.Core.Models;

// The calls, one per endpoint, grouped as the server groups them.
public sealed partial class ApiClient
{
    private static LanroZaJson J => LanroZaJson.Default;

    // ---- Session and account ---------------------------------------------------

    /// <summary>
    /// Trades the browser's one-shot code for a session bound to <see cref="DeviceId"/>, and saves
    /// its tokens.
    /// </summary>
    public async Task<AuthResponse> DesktopTokenAsync(string code, string codeVerifier, string appVersion, CancellationToken cancellationToken = default)
    {
        byte[] body = Json(new DesktopTokenPayload { Code = code, CodeVerifier = codeVerifier, AppVersion = appVersion, DeviceId = DeviceId }, J.DesktopTokenPayload);
        using HttpResponseMessage response = await SendAnonymousAsync(HttpMethod.Post, "v1/desktop/token", body, cancellationToken).ConfigureAwait(false);
        AuthResponse signedIn = await ReadAsync(response, J.AuthResponse, cancellationToken).ConfigureAwait(false);
        _tokens.Save(signedIn.Tokens);
        return signedIn;
    }

    /// <summary>
    /// Ends the session on the server, then forgets the tokens; they are forgotten even when the
    /// server can't be reached.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (_tokens.Load() is not { } tokens) return;
        try
        {
            using HttpResponseMessage response = await SendAnonymousAsync(
                HttpMethod.Post, "v1/auth/sign-out", Json(new SignOutPayload(tokens.RefreshToken), J.SignOutPayload), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _tokens.Clear();
        }
    }

    public Task<User> MeAsync(CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, "v1/me", null, J.User, cancellationToken);

    public Task<StorageUsage> StorageUsageAsync(CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, "v1/storage", null, J.StorageUsage, cancellationToken);

    public Task<BillingMe> BillingAsync(CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, "v1/billing/me", null, J.BillingMe, cancellationToken);

    public async Task<IReadOnlyList<Device>> DevicesAsync(CancellationToken cancellationToken = default) =>
        (await CallAsync(HttpMethod.Get, "v1/devices", null, J.ItemsResponseDevice, cancellationToken).ConfigureAwait(false)).Items;

    /// <summary>Signs another device out and drops its key grant.</summary>
    public Task RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Delete, $"v1/devices/{Escape(deviceId)}", null, cancellationToken);

    // ---- Sync and nodes --------------------------------------------------------

    /// <summary>Changes after <paramref name="since"/>, trashed and deleted nodes included.</summary>
    public Task<SyncChangesResponse> SyncChangesAsync(long since, int limit, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, string.Create(CultureInfo.InvariantCulture, $"v1/sync/changes?since={since}&limit={limit}"), null, J.SyncChangesResponse, cancellationToken);

    /// <summary>
    /// Opens the change stream (text/event-stream). A 401 is not renewed here but thrown as
    /// <see cref="ApiException"/>: the caller renews once per connection.
    /// </summary>
    public async Task<Stream> OpenSyncEventsAsync(CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response = await SendAsync(
            HttpMethod.Get, "v1/sync/events", null, cancellationToken, refresh: false,
            completion: HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // Disposing the stream closes the connection.
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a folder; a null parent is the drive root.</summary>
    public Task<DriveNode> CreateFolderAsync(string? parentId, NodeName name, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/folders",
            Json(NodeBody.Create(name) with { ParentId = new OptionalParent(true, parentId) }, J.NodeBody), J.DriveNode, cancellationToken);

    /// <summary>
    /// Renames and/or moves a node. The parent is sent only when <paramref name="moveParent"/> is
    /// set, where null means the drive root.
    /// </summary>
    public Task<DriveNode> UpdateNodeAsync(
        string id, NodeName? name = null, bool moveParent = false, string? parentId = null, CancellationToken cancellationToken = default)
    {
        NodeBody body = moveParent ? NodeBody.Create(name) with { ParentId = new OptionalParent(true, parentId) } : NodeBody.Create(name);
        return CallAsync(HttpMethod.Patch, $"v1/nodes/{Escape(id)}", Json(body, J.NodeBody), J.DriveNode, cancellationToken);
    }

    public Task TrashNodeAsync(string id, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/nodes/{Escape(id)}/trash", null, cancellationToken);

    public Task<DriveNodeWithPath> NodeAsync(string id, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, $"v1/nodes/{Escape(id)}", null, J.DriveNodeWithPath, cancellationToken);

    /// <summary>Time-limited links to the current version of each node (at most 100 ids).</summary>
    public async Task<IReadOnlyList<DownloadUrl>> DownloadUrlsAsync(IReadOnlyList<string> ids, CancellationToken cancellationToken = default) =>
        (await CallAsync(HttpMethod.Post, "v1/download-urls", Json(new DownloadUrlsPayload(ids), J.DownloadUrlsPayload),
            J.ItemsResponseDownloadUrl, cancellationToken).ConfigureAwait(false)).Items;

    // ---- Uploads ---------------------------------------------------------------

    /// <summary>Opens an upload session; <paramref name="replaces"/> names an earlier session this one supersedes.</summary>
    public Task<UploadSession> CreateUploadAsync(CreateUploadPayload payload, string? replaces = null, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/uploads",
            Json(replaces is null ? payload : payload with { ReplacesUploadId = replaces }, J.CreateUploadPayload), J.UploadSession, cancellationToken);

    /// <summary>Fresh part links for a session whose links have expired or been refused.</summary>
    public Task<UploadPartsResponse> RenewUploadUrlsAsync(
        string uploadId, IReadOnlyList<int> partNumbers, string? replaces = null, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/uploads/{Escape(uploadId)}/renew" + (replaces is null ? "" : $"?replaces={Escape(replaces)}"),
            Json(new UploadPartsPayload(partNumbers), J.UploadPartsPayload), J.UploadPartsResponse, cancellationToken);

    /// <summary>Links for the listed parts (at most 100).</summary>
    public Task<UploadPartsResponse> UploadPartUrlsAsync(string uploadId, IReadOnlyList<int> partNumbers, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/uploads/{Escape(uploadId)}/parts",
            Json(new UploadPartsPayload(partNumbers), J.UploadPartsPayload), J.UploadPartsResponse, cancellationToken);

    /// <summary>Commits the upload; <paramref name="parts"/> is null for a single-part upload.</summary>
    public Task<CompleteUploadResponse> CompleteUploadAsync(
        string uploadId, IReadOnlyList<CompletedPart>? parts, string? sha256 = null, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/uploads/{Escape(uploadId)}/complete",
            Json(new CompleteUploadPayload { Parts = parts!, Sha256 = sha256 }, J.CompleteUploadPayload), J.CompleteUploadResponse, cancellationToken);

    public Task AbortUploadAsync(string uploadId, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Delete, $"v1/uploads/{Escape(uploadId)}", null, cancellationToken);

    // ---- Keys ------------------------------------------------------------------

    /// <summary>The account's key bundle, or null when the account has no keys (404).</summary>
    public async Task<KeyBundle?> KeyBundleAsync(CancellationToken cancellationToken = default)
    {
        try { return await CallAsync(HttpMethod.Get, "v1/keys", null, J.KeyBundle, cancellationToken).ConfigureAwait(false); }
        catch (ApiException e) when (e.IsNotFound) { return null; }
    }

    /// <summary>This device's published key and grant.</summary>
    public Task<DeviceKeys> DeviceKeysAsync(CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, $"v1/keys/device/{Escape(DeviceId)}", null, J.DeviceKeys, cancellationToken);

    public Task<KeyBundle> SetUpKeysAsync(KeySetupPayload payload, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/keys/setup", Json(payload, J.KeySetupPayload), J.KeyBundle, cancellationToken);

    public Task<DeviceKeys> PutDeviceKeysAsync(PutDeviceKeysPayload payload, ReadOnlyMemory<byte> ownerProof, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Put, "v1/keys/device", Json(payload, J.PutDeviceKeysPayload), J.DeviceKeys, cancellationToken, ownerProof);

    public Task PutRecoveryWrapAsync(string recoveryWrap, ReadOnlyMemory<byte> ownerProof, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Put, "v1/keys/recovery", Json(new PutRecoveryPayload(recoveryWrap), J.PutRecoveryPayload), cancellationToken, ownerProof);

    /// <summary>Has the server e-mail a reset code; returns when it lapses.</summary>
    public Task<ResetCodeResponse> RequestKeyResetCodeAsync(CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/keys/reset-code", null, J.ResetCodeResponse, cancellationToken);

    public Task ResetKeysAsync(string emailCode, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/keys/reset", Json(new KeyResetPayload(emailCode), J.KeyResetPayload), cancellationToken);

    public Task<DisableKeysResponse> DisableKeysAsync(ReadOnlyMemory<byte> ownerProof, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/keys/disable", null, J.DisableKeysResponse, cancellationToken, ownerProof);

    // ---- Pairing ---------------------------------------------------------------

    public Task<CreatePairingResponse> CreatePairingAsync(string devicePublicKey, string commitment, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/pairings", Json(new CreatePairingPayload(devicePublicKey, commitment), J.CreatePairingPayload),
            J.CreatePairingResponse, cancellationToken);

    public Task<PairingRequest> PairingAsync(string id, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, $"v1/pairings/{Escape(id)}", null, J.PairingRequest, cancellationToken);

    public Task<PairingRequest> RevealPairingAsync(string id, string nonce, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/pairings/{Escape(id)}/reveal", Json(new RevealPairingPayload(nonce), J.RevealPairingPayload),
            J.PairingRequest, cancellationToken);

    public Task DenyPairingAsync(string id, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/pairings/{Escape(id)}/deny", null, cancellationToken);

    /// <summary>Pairings still waiting on an approver, this device's own included.</summary>
    public async Task<IReadOnlyList<PairingRequest>> OpenPairingsAsync(CancellationToken cancellationToken = default) =>
        (await CallAsync(HttpMethod.Get, "v1/pairings", null, J.ItemsResponsePairingRequest, cancellationToken).ConfigureAwait(false)).Items;

    public Task<PairingRequest> RespondToPairingAsync(string id, string approverPublicKey, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/pairings/{Escape(id)}/respond", Json(new RespondPairingPayload(approverPublicKey), J.RespondPairingPayload),
            J.PairingRequest, cancellationToken);

    public Task<PairingRequest> ApprovePairingAsync(string id, string wrap, ReadOnlyMemory<byte> ownerProof, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/pairings/{Escape(id)}/approve", Json(new ApprovePairingPayload(wrap), J.ApprovePairingPayload),
            J.PairingRequest, cancellationToken, ownerProof);

    // ---- Shares ----------------------------------------------------------------

    public async Task<IReadOnlyList<Share>> SharesAsync(CancellationToken cancellationToken = default) =>
        (await CallAsync(HttpMethod.Get, "v1/shares", null, J.ShareList, cancellationToken).ConfigureAwait(false)).Items;

    /// <summary>Shares a node; the server hands back the node's active share when it already has one.</summary>
    public Task<Share> CreateShareAsync(string nodeId, DateTimeOffset? expiresAt = null, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/shares", Json(new CreateSharePayload { NodeId = nodeId, ExpiresAt = expiresAt }, J.CreateSharePayload),
            J.Share, cancellationToken);

    /// <summary>Shares a file still uploading; asking again returns the same share.</summary>
    public Task<Share> CreateShareForUploadAsync(string uploadId, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "v1/shares", Json(new CreateSharePayload { UploadId = uploadId }, J.CreateSharePayload),
            J.Share, cancellationToken);

    /// <summary>The node's share, or null when it has none (404).</summary>
    public async Task<Share?> ShareForNodeAsync(string nodeId, CancellationToken cancellationToken = default)
    {
        try { return await CallAsync(HttpMethod.Get, $"v1/nodes/{Escape(nodeId)}/share", null, J.Share, cancellationToken).ConfigureAwait(false); }
        catch (ApiException e) when (e.IsNotFound) { return null; }
    }

    /// <summary>Sets the expiry; null clears it.</summary>
    public Task<Share> UpdateShareAsync(string shareId, DateTimeOffset? expiresAt, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Patch, $"v1/shares/{Escape(shareId)}", Json(new UpdateSharePayload { ExpiresAt = expiresAt }, J.UpdateSharePayload),
            J.Share, cancellationToken);

    public Task DeleteShareAsync(string shareId, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Delete, $"v1/shares/{Escape(shareId)}", null, cancellationToken);

    public Task<Share> SealShareAsync(string shareId, SealSharePayload payload, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/shares/{Escape(shareId)}/seal", Json(payload, J.SealSharePayload), J.Share, cancellationToken);

    public Task PutSharePayloadAsync(string shareId, int generation, string payload, string? versionId, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Put, $"v1/shares/{Escape(shareId)}/payload",
            Json(new PutSharePayloadPayload { Generation = generation, Payload = payload, VersionId = versionId }, J.PutSharePayloadPayload), cancellationToken);

    /// <summary>Stores sealed items (at most 500); returns the node ids the server turned away.</summary>
    public async Task<IReadOnlyList<string>> PutShareItemsAsync(
        string shareId, int generation, IReadOnlyList<ShareItemSeal> items, CancellationToken cancellationToken = default) =>
        (await CallAsync(HttpMethod.Post, $"v1/shares/{Escape(shareId)}/items",
            Json(new PutShareItemsPayload(generation, items), J.PutShareItemsPayload), J.PutShareItemsResponse, cancellationToken).ConfigureAwait(false)).Rejected;

    /// <summary>Shares whose items or payload still need sealing by this account.</summary>
    public Task<SharePendingResponse> PendingSharesAsync(CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, "v1/shares/pending", null, J.SharePendingResponse, cancellationToken);

    public Task<ShareEmailResponse> EmailShareAsync(string shareId, ShareEmailPayload payload, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, $"v1/shares/{Escape(shareId)}/share-email", Json(payload, J.ShareEmailPayload), J.ShareEmailResponse, cancellationToken);
}
