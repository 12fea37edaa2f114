using LanroZa.Core.Api;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;
using System.Net.Http;
using System.Security.Cryptography;

namespace LanroZa.Core.Keys;

/// Turns the key endpoints into the client's lifecycle: enable a key, adopt an existing
/// one through an approving device, recover with the recovery key, and cross-device
/// pairing.
public sealed class KeyManager
{
    private readonly ApiClient _api;
    private readonly IKeyStore _store;
    private readonly KeyRing _keyRing;
    public KeyManager(ApiClient api, IKeyStore store, KeyRing keyRing)
    {
        _api = api;
        _store = store;
        _keyRing = keyRing;
    }
    /// Raised whenever this device's master key appears or disappears.
    public event Action? KeysChanged;
    /// Re-reads this device's standing from the server and keeps the copy here in step. A
    /// lost connection still holds the account's key this PC already has, so the last
    /// standing is carried.
    public async Task<KeyStatus> RefreshAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Read before any network call, both for the offline fallback and for Save's
        // unchanged-check.
        var stored = _store.LoadAccountKeys();
        KeyBundle? bundle;
        DeviceKeys keys;
        try
        {
            bundle = await _api.KeyBundleAsync(cancellationToken).ConfigureAwait(false);
            keys = await _api.DeviceKeysAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ApiErrors.IsConnectivity(ex) && stored?.UserId == userId)
        {
            // This path is taken only for a connectivity failure and only when the stored keys
            // belong to the same user. Any other failure propagates. The state comes from the
            // stored write flag, not from the server.
            return KeyStatus.Ready(stored.EncryptsWrites ? KeyState.Enabled : KeyState.Disabling);
        }
        // No bundle means the account has no keys, so any local copy is stale.
        if (bundle is null)
        {
            ForgetIfStored(stored);
            return KeyStatus.NotSetUp;
        }
        using var device = _store.LoadDeviceKey();
        var grant = keys.Grant;
        // The server's registered key is not this device's key, so a grant, if any, was sealed for
        // another key and cannot be opened here.
        if (grant is null || device is null ||
            keys.PublicKey != Base64Url.Encode(P256.ExportPublicKey(device)))
        {
            ForgetIfStored(stored);
            return KeyStatus.NeedsApproval;
        }
        byte[] masterKey;
        try
        {
            masterKey = Pairing.OpenGrant(Grant(grant), device, keys.DeviceId);
        }
        catch (E2ECryptoException)
        {
            // The master key was recovered and every device re-approved since this grant was
            // made: wait for a fresh one.
            ForgetIfStored(stored);
            return KeyStatus.NeedsApproval;
        }
        Save(masterKey, userId, keys.DeviceId, bundle, stored);
        return KeyStatus.Ready(bundle.State);
    }
    /// The account's key material, without unlocking.
    public Task<KeyBundle?> BundleAsync(CancellationToken cancellationToken = default) =>
        _api.KeyBundleAsync(cancellationToken);
    /// Turns encryption on for the account and for this device. Returns the recovery key in
    /// its displayed form.
    public async Task<string> SetUpAsync(string userId, CancellationToken cancellationToken = default)
    {
        var masterKey = AccountKeys.GenerateMasterKey();
        using var keys = new AccountKeys(masterKey);
        var recoveryKey = RecoveryKey.Generate();
        using var deviceKey = DeviceKey();
        var devicePublicKey = P256.ExportPublicKey(deviceKey);
        var device = await _api.DeviceKeysAsync(cancellationToken).ConfigureAwait(false);
        using var ephemeral = P256.GenerateKey();
        // The grant is bound to the server's id for this device and sealed to its public key.
        var grant = Pairing.CreateGrant(masterKey, device.DeviceId, devicePublicKey, ephemeral);
        var drop = FileRequest.GenerateKeyPair();
        // Local keys are saved only after the server accepts the setup. If the call fails, nothing
        // is stored and no recovery key is returned.
        var bundle = await _api.SetUpKeysAsync(new KeySetupPayload
        {
            RecoveryWrap = Base64Url.Encode(RecoveryKey.WrapMasterKey(recoveryKey, userId, masterKey)),
            OwnerProofHash = Base64Url.Encode(keys.OwnerProofHash),
            DevicePublicKey = Base64Url.Encode(devicePublicKey),
            DeviceGrant = Payload(grant),
            DropPublicKey = Base64Url.Encode(drop.PublicKey),
            DropPrivateWrap = Base64Url.Encode(FileRequest.WrapPrivateKey(keys.WrapKey, drop.PrivateScalar)),
        }, cancellationToken).ConfigureAwait(false);
        CryptographicOperations.ZeroMemory(drop.PrivateScalar);
        // With no previous keys to compare against, Save always writes and raises KeysChanged.
        Save(masterKey, userId, device.DeviceId, bundle, previous: null);
        return RecoveryKey.Encode(recoveryKey);
    }
    /// Recovers the account's master key from its recovery key and, with it, re-admits
    /// this device.
    public async Task RecoverAsync(string input, string userId, CancellationToken cancellationToken = default)
    {
        byte[] recoveryKey;
        // A malformed input gives InvalidRecoveryKey; a well-formed key that fails to unwrap gives
        // WrongRecoveryKey.
        try { recoveryKey = RecoveryKey.Decode(input); }
        catch (E2ECryptoException ex) { throw new KeyManagerException(KeyManagerError.InvalidRecoveryKey, ex); }
        var bundle = await _api.KeyBundleAsync(cancellationToken).ConfigureAwait(false) ??
            throw new KeyManagerException(KeyManagerError.NotSetUp);
        byte[] masterKey;
        // The recovery key is zeroed whether unwrapping succeeds or fails.
        try { masterKey = RecoveryKey.UnwrapMasterKey(recoveryKey, userId, Base64Url.Decode(bundle.RecoveryWrap)); }
        catch (E2ECryptoException ex) { throw new KeyManagerException(KeyManagerError.WrongRecoveryKey, ex); }
        finally { CryptographicOperations.ZeroMemory(recoveryKey); }
        using var keys = new AccountKeys(masterKey);
        // A key that unwraps but fails the owner proof hash is refused before the device is
        // re-registered.
        Verify(keys, bundle);
        using var deviceKey = DeviceKey();
        var devicePublicKey = P256.ExportPublicKey(deviceKey);
        var device = await _api.DeviceKeysAsync(cancellationToken).ConfigureAwait(false);
        using var ephemeral = P256.GenerateKey();
        var grant = Pairing.CreateGrant(masterKey, device.DeviceId, devicePublicKey, ephemeral);
        await ProvingAsync(keys, proof => _api.PutDeviceKeysAsync(new PutDeviceKeysPayload(
            Base64Url.Encode(devicePublicKey),
            Payload(grant)), proof, cancellationToken)).ConfigureAwait(false);
        Save(masterKey, userId, device.DeviceId, bundle, previous: null);
    }
    /// Puts a new recovery key in place of the old one; the old one stops working the
    /// moment the server stores the new wrap. Returns the key in displayed form.
    public async Task<string> RegenerateRecoveryKeyAsync(string userId, CancellationToken cancellationToken = default)
    {
        var keys = UnlockedKeys();
        var recoveryKey = RecoveryKey.Generate();
        var wrap = Base64Url.Encode(RecoveryKey.WrapMasterKey(recoveryKey, userId, keys.MasterKey));
        // The new recovery key is returned only after the server has stored its wrap.
        await ProvingAsync(keys, async proof =>
        {
            await _api.PutRecoveryWrapAsync(wrap, proof, cancellationToken).ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);
        return RecoveryKey.Encode(recoveryKey);
    }
    /// Asks for the email confirmation that must accompany a key reset; returns when it
    /// lapses if it isn't used.
    public async Task<DateTimeOffset> RequestResetCodeAsync(CancellationToken cancellationToken = default) =>
        (await _api.RequestKeyResetCodeAsync(cancellationToken).ConfigureAwait(false)).ExpiresAt;
    /// The lost-recovery-key exit: the server destroys the keys, and this device forgets
    /// its master key.
    public async Task ResetAccountAsync(string emailCode, CancellationToken cancellationToken = default)
    {
        await _api.ResetKeysAsync(emailCode, cancellationToken).ConfigureAwait(false);
        // The local key is forgotten only after the server confirms the reset. If the call throws,
        // the key stays.
        ForgetMasterKey();
    }
    /// <summary>Turns end-to-end encryption off, proving ownership with the unlocked keys.</summary>
    public Task<DisableKeysResponse> DisableAsync(CancellationToken cancellationToken = default) =>
        ProvingAsync(UnlockedKeys(), proof => _api.DisableKeysAsync(proof, cancellationToken));
    /// Forgets every key this device has stored.
    public void Wipe()
    {
        // This also deletes the device key, so the next pairing or setup creates a new one.
        _store.DeleteAll();
        _keyRing.Reload();
        KeysChanged?.Invoke();
    }
    /// <summary>Starts pairing: loads or creates the device key, commits to it, and returns
    /// what to poll with.</summary>
    public async Task<PairingRequester> StartPairingAsync(CancellationToken cancellationToken = default)
    {
        // An existing device key is reused, so the key paired here is the one RefreshAsync later
        // compares against the server's.
        using var deviceKey = DeviceKey();
        var devicePublicKey = P256.ExportPublicKey(deviceKey);
        var device = await _api.DeviceKeysAsync(cancellationToken).ConfigureAwait(false);
        var nonce = Pairing.GenerateNonce();
        // The commitment binds the device key to a nonce that stays hidden until the approver has
        // answered.
        var commitment = Pairing.Commitment(devicePublicKey, nonce);
        var created = await _api.CreatePairingAsync(
            Base64Url.Encode(devicePublicKey), Base64Url.Encode(commitment), cancellationToken).ConfigureAwait(false);
        return new PairingRequester(created.Id, created.ExpiresAt, device.DeviceId, devicePublicKey, nonce);
    }
    /// <summary>Asks the server how the pairing stands, and finishes what is ready: the SAS
    /// to read aloud, the device grant once confirmed, or the failure to show.</summary>
    public async Task<PairingProgress> AdvanceAsync(
        PairingRequester requester, string userId, CancellationToken cancellationToken = default)
    {
        var request = await _api.PairingAsync(requester.Id, cancellationToken).ConfigureAwait(false);
        switch (request.Status)
        {
            case PairingStatus.Denied:
                throw new KeyManagerException(KeyManagerError.PairingDenied);
            case PairingStatus.Expired:
                throw new KeyManagerException(KeyManagerError.PairingExpired);
            case PairingStatus.Pending:
                return new(PairingProgressKind.Waiting);
        }
        // Every status past Pending needs the approver's key to compute the SAS.
        if (request.ApproverPublicKey is null ||
            !Base64Url.TryDecode(request.ApproverPublicKey, out var approverKey))
            throw new KeyManagerException(KeyManagerError.PairingInvalid);
        // The nonce goes to the server only once the approver's key is on record, so the approver
        // chose its key knowing only the commitment. Neither side could pick its key after seeing
        // the other's part of the SAS.
        if (request.Status == PairingStatus.Responded)
            request = await _api.RevealPairingAsync(
                requester.Id, Base64Url.Encode(requester.Nonce), cancellationToken).ConfigureAwait(false);
        var sas = Invalid(() => Pairing.Sas(requester.Id, requester.DevicePublicKey, approverKey, requester.Nonce));
        // Responded and Revealed both stop here to confirm the code; only Approved goes on.
        if (request.Status != PairingStatus.Approved)
            return new(PairingProgressKind.Confirm, sas);
        using var deviceKey = _store.LoadDeviceKey();
        var grant = request.Grant;
        // The grant must come from the same approver key the SAS covered, and must be opened by
        // the device key that was committed to. After a Wipe the device key is new, and this
        // pairing can no longer finish.
        if (grant is null || !Base64Url.TryDecode(grant.ApproverPublicKey, out var grantApproverKey) ||
            !grantApproverKey.AsSpan().SequenceEqual(approverKey) ||
            deviceKey is null || !P256.ExportPublicKey(deviceKey).AsSpan().SequenceEqual(requester.DevicePublicKey))
            throw new KeyManagerException(KeyManagerError.PairingInvalid);
        var masterKey = Invalid(() => Pairing.OpenGrant(Grant(grant), deviceKey, requester.DeviceId));
        var bundle = await _api.KeyBundleAsync(cancellationToken).ConfigureAwait(false) ??
            throw new KeyManagerException(KeyManagerError.NotSetUp);
        Save(masterKey, userId, requester.DeviceId, bundle, previous: null);
        return new(PairingProgressKind.Approved);
    }
    /// Withdraws an unfinished pairing. A failure here costs nothing; the request lapses anyway.
    public async Task CancelPairingAsync(
        PairingRequester requester, CancellationToken cancellationToken = default)
    {
        try { await _api.DenyPairingAsync(requester.Id, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException) { }
    }
    /// <summary>The device-pairing requests on the account: this device's own row excluded,
    /// and nothing while no master key is loaded on this device.</summary>
    public async Task<IReadOnlyList<PairingRequest>> PairingRequestsAsync(CancellationToken cancellationToken = default)
    {
        if (_keyRing.AccountKeys is null) return Array.Empty<PairingRequest>();
        var ownDevice = _keyRing.StoredKeys?.DeviceId;
        var requests = await _api.OpenPairingsAsync(cancellationToken).ConfigureAwait(false);
        // Without stored keys ownDevice is null, and no request is excluded.
        return requests.Where(request => request.DeviceId != ownDevice).ToList();
    }
    /// <summary>Answers a pairing request with a fresh ephemeral key. The returned value holds
    /// state that makes the grant upload bound to this pairing and to that key.</summary>
    public async Task<PairingApproval> RespondAsync(
        PairingRequest request, CancellationToken cancellationToken = default)
    {
        // This throws Locked when no master key is loaded.
        UnlockedKeys();  // a device that has no keys approves nothing
        using var ephemeral = P256.GenerateKey();
        var publicKey = P256.ExportPublicKey(ephemeral);
        var responded = await _api.RespondToPairingAsync(
            request.Id, Base64Url.Encode(publicKey), cancellationToken).ConfigureAwait(false);
        // The private scalar is kept in the approval so ApproveAsync can rebuild this exact key.
        return new(responded, P256.ExportPrivateScalar(ephemeral), publicKey);
    }
    /// <summary>Reads how an answered pairing now stands; on <c>Revealed</c> the requesting
    /// device's key is in hand and the caller puts its SAS code next to it. The returned
    /// request becomes the approval's basis, so that code and what gets approved cannot come
    /// from different reads of the pairing.</summary>
    public async Task<(PairingApproval Approval, PairingProgress Progress)> AdvanceAsync(
        PairingApproval approval, CancellationToken cancellationToken = default)
    {
        var request = await _api.PairingAsync(approval.Id, cancellationToken).ConfigureAwait(false);
        var updated = approval with { Request = request };
        return request.Status switch
        {
            PairingStatus.Denied => throw new KeyManagerException(KeyManagerError.PairingDenied),
            PairingStatus.Expired => throw new KeyManagerException(KeyManagerError.PairingExpired),
            PairingStatus.Approved => throw new KeyManagerException(KeyManagerError.PairingInvalid),
            PairingStatus.Revealed => (updated, new(PairingProgressKind.Confirm, ApproverSas(updated))),
            _ => (updated, new(PairingProgressKind.Waiting)),
        };
    }
    /// <summary>Uploads the device grant once the code matched. Refuses if the pairing is not
    /// in the revealed state, if it no longer carries what was shown, or if the device that
    /// answered is not the one the code covered.</summary>
    public async Task ApproveAsync(PairingApproval approval, CancellationToken cancellationToken = default)
    {
        var keys = UnlockedKeys();
        // This is read again just before upload; the approval's copy may be stale.
        var current = await _api.PairingAsync(approval.Id, cancellationToken).ConfigureAwait(false);
        if (current.Status != PairingStatus.Revealed)
            throw new KeyManagerException(
                current.Status == PairingStatus.Expired ? KeyManagerError.PairingExpired : KeyManagerError.PairingNotReadyToApprove);
        var basis = approval.Request;
        // The code the user confirmed came from the basis. Any change in these fields since then
        // means the approval would cover something the user never saw.
        if (current.DeviceId != basis.DeviceId || current.DevicePublicKey != basis.DevicePublicKey ||
            current.Nonce != basis.Nonce || current.Commitment != basis.Commitment ||
            current.ApproverPublicKey != basis.ApproverPublicKey)
            throw new KeyManagerException(KeyManagerError.PairingInvalid);
        // This runs only for its checks against the current read (commitment and own ephemeral
        // key); the returned code is discarded.
        _ = ApproverSas(approval with { Request = current });
        if (!Base64Url.TryDecode(current.DevicePublicKey, out var devicePublicKey))
            throw new KeyManagerException(KeyManagerError.PairingInvalid);
        // The same ephemeral key is rebuilt so that the grant's approver key is the one the SAS
        // covered.
        using var ephemeral = P256.ImportPrivateKey(approval.EphemeralScalar, approval.EphemeralPublicKey);
        var grant = Invalid(() => Pairing.CreateGrant(keys.MasterKey, current.DeviceId, devicePublicKey, ephemeral));
        await ProvingAsync(keys, proof => _api.ApprovePairingAsync(
            approval.Id, Base64Url.Encode(grant.Wrap), proof, cancellationToken)).ConfigureAwait(false);
    }
    /// Refuses a pairing at either step; wrong codes and walked-away requests both end here.
    public Task DenyAsync(string requestId, CancellationToken cancellationToken = default) =>
        _api.DenyPairingAsync(requestId, cancellationToken);
    /// <summary>The approver's SAS, read from the server-stored pairing request and confirmed
    /// against both the commitment and this device's own ephemeral key: the code must cover
    /// what the server returns now.</summary>
    private static string ApproverSas(PairingApproval approval)
    {
        var request = approval.Request;
        byte[] devicePublicKey, nonce, commitment, approverKey;
        if (!Base64Url.TryDecode(request.DevicePublicKey, out devicePublicKey) ||
            request.Nonce is null || !Base64Url.TryDecode(request.Nonce, out nonce) ||
            !Base64Url.TryDecode(request.Commitment, out commitment) ||
            request.ApproverPublicKey is null || !Base64Url.TryDecode(request.ApproverPublicKey, out approverKey) ||
            !approverKey.SequenceEqual(approval.EphemeralPublicKey))
            throw new KeyManagerException(KeyManagerError.PairingInvalid);
        return Invalid(() =>
        {
            Pairing.VerifyCommitment(commitment, devicePublicKey, nonce);
            return Pairing.Sas(request.Id, devicePublicKey, approverKey, nonce);
        });
    }
    /// <summary>
    /// Crypto failures become PairingInvalid; other exceptions pass through unchanged.
    /// </summary>
    private static T Invalid<T>(Func<T> body)
    {
        try { return body(); }
        catch (E2ECryptoException ex) { throw new KeyManagerException(KeyManagerError.PairingInvalid, ex); }
    }
    private ECDiffieHellman DeviceKey() => _store.LoadDeviceKey() ?? _store.CreateDeviceKey();
    private AccountKeys UnlockedKeys() =>
        _keyRing.AccountKeys ?? throw new KeyManagerException(KeyManagerError.Locked);
    /// Runs a call that needs the owner proof; a rejected proof means the account's keys
    /// changed, so the master key held here is dropped.
    private async Task<T> ProvingAsync<T>(AccountKeys keys, Func<ReadOnlyMemory<byte>, Task<T>> call)
    {
        // Only a rejected proof drops the key; any other API error propagates with the key kept.
        try { return await call(keys.OwnerProof).ConfigureAwait(false); }
        catch (ApiException ex) when (ex.Code == DriveErrorCode.InvalidKeyProof)
        {
            // The master key this device holds is not the account's: it was recovered and
            // every device re-approved elsewhere.
            ForgetMasterKey();
            throw new KeyManagerException(KeyManagerError.KeysChanged, ex);
        }
    }
    private void Save(byte[] masterKey, string userId, string deviceId, KeyBundle bundle, StoredAccountKeys? previous)
    {
        // Refuse a master key that doesn't belong to the account rather than storing it.
        using (var keys = new AccountKeys(masterKey)) Verify(keys, bundle);
        var updated = new StoredAccountKeys(
            userId, deviceId, masterKey, bundle.State.RequiresEncryptedWrites());
        // Refreshing on every launch would otherwise rewrite the key file (and raise
        // KeysChanged) for nothing, every time.
        if (updated.Equals(previous)) return;
        _store.SaveAccountKeys(updated);
        _keyRing.Reload();
        KeysChanged?.Invoke();
    }
    private void ForgetIfStored(StoredAccountKeys? stored)
    {
        // With nothing stored, no key is deleted and KeysChanged is not raised.
        if (stored is not null) ForgetMasterKey();
    }
    private void ForgetMasterKey()
    {
        _store.DeleteAccountKeys();
        _keyRing.Reload();
        KeysChanged?.Invoke();
    }
    private static void Verify(AccountKeys keys, KeyBundle bundle)
    {
        if (!Base64Url.TryDecode(bundle.OwnerProofHash, out var stored) ||
            !CryptographicOperations.FixedTimeEquals(keys.OwnerProofHash, stored))
            throw new KeyManagerException(KeyManagerError.OwnerProofMismatch);
    }
    private static DeviceGrant Grant(DeviceGrantPayload payload)
    {
        if (!Base64Url.TryDecode(payload.ApproverPublicKey, out var publicKey) ||
            !Base64Url.TryDecode(payload.Wrap, out var wrap))
            throw new E2ECryptoException(E2ECryptoError.InvalidInput, "invalid grant encoding");
        return new(publicKey, wrap);
    }
    private static DeviceGrantPayload Payload(DeviceGrant grant) => new()
    {
        ApproverPublicKey = Base64Url.Encode(grant.ApproverPublicKey),
        Wrap = Base64Url.Encode(grant.Wrap),
    };
}

/// Thrown while the master key isn't loaded on this PC.
public sealed class KeysLockedException : Exception
{
    public KeysLockedException()
        : base("This PC doesn't have the keys for your encrypted files yet.")
    {
    }
}
