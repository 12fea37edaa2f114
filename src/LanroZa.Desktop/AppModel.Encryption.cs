using LanroZa.Core.Api;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;

namespace LanroZa.Desktop;

/// <summary>
/// Encryption set-up and its recovery key, the reset with an e-mailed code, and the pairing
/// requests this device approves or denies for the account's other devices.
/// </summary>
public sealed partial class AppModel
{
    private string? _pendingRecoveryKey;
    private IReadOnlyList<PairingRequest> _pairingRequests = [];

    /// <summary>
    /// A recovery key the person has not yet confirmed saving. It lives only in memory and is
    /// dropped once saved.
    /// </summary>
    public string? PendingRecoveryKey
    {
        get => _pendingRecoveryKey;
        private set => Set(ref _pendingRecoveryKey, value);
    }

    /// <summary>The other devices asking this one for the keys.</summary>
    public IReadOnlyList<PairingRequest> PairingRequests
    {
        get => _pairingRequests;
        private set => Set(ref _pairingRequests, value);
    }

    /// <summary>
    /// Turns encryption on for the account, shows the new recovery key, and resolves the keys,
    /// which starts the session.
    /// </summary>
    public async Task TurnOnEncryptionAsync()
    {
        var userId = CurrentUserId ?? throw new NotSignedInException();
        PendingRecoveryKey = await KeyManager.SetUpAsync(userId);
        _shell.ShowRecoveryKey();
        await ResolveKeysAsync();
    }

    /// <summary>Puts a new recovery key in place of the old one and shows it.</summary>
    public async Task RegenerateRecoveryKeyAsync()
    {
        var userId = CurrentUserId ?? throw new NotSignedInException();
        PendingRecoveryKey = await KeyManager.RegenerateRecoveryKeyAsync(userId);
        _shell.ShowRecoveryKey();
    }

    /// <summary>The person saved the recovery key: forget it and close its window.</summary>
    public void RecoveryKeySaved()
    {
        PendingRecoveryKey = null;
        _shell.CloseRecoveryKey();
        EncryptionStepDone = true;
    }

    /// <summary>Unlocks this PC with the recovery key. Throws KeyManagerException for a key that is
    /// mistyped or belongs to another account.</summary>
    public async Task RecoverAsync(string recoveryKey)
    {
        var userId = CurrentUserId ?? throw new NotSignedInException();
        await KeyManager.RecoverAsync(recoveryKey, userId);
        await ResolveKeysAsync();
    }

    /// <summary>
    /// The first step of a reset for a lost recovery key: e-mails a code. Returns when the code
    /// lapses.
    /// </summary>
    public Task<DateTimeOffset> RequestResetCodeAsync() => KeyManager.RequestResetCodeAsync();

    /// <summary>
    /// Destroys the account's keys with the e-mailed code. Files encrypted with them can't be
    /// read anymore; encryption can then be turned on again.
    /// </summary>
    public async Task ResetEncryptionAsync(string emailCode)
    {
        await KeyManager.ResetAccountAsync(emailCode);
        await ResolveKeysAsync();
    }

    /// <summary>
    /// The app's answer to a key or session failure met while doing <paramref name="action"/>:
    /// a lost session asks for sign-in again, changed or locked keys are resolved again.
    /// </summary>
    public async Task HandleKeyErrorAsync(Exception error, string action)
    {
        Log.Error($"couldn't {action}", error);
        switch (error)
        {
            case NotSignedInException:
                await SignOutLocallyAsync();
                _shell.Notify("You're signed out", $"Sign in again to {action}.");
                _shell.ShowOnboarding();
                break;
            case KeysLockedException:
            case KeyManagerException { Error: KeyManagerError.KeysChanged or KeyManagerError.Locked }:
                await ResolveKeysAsync();
                break;
        }
    }

    /// <summary>Re-reads the open pairing requests. Failures are logged and keep the last list.</summary>
    public async Task RefreshPairingRequestsAsync()
    {
        if (!IsSignedIn) return;
        try
        {
            PairingRequests = await KeyManager.PairingRequestsAsync();
        }
        catch (Exception error)
        {
            Log.Warn("pairing requests unavailable: " + error.Message);
        }
    }

    /// <summary>Opens the approval window for a request, re-reading the requests if it isn't known yet.</summary>
    public async Task ShowApprovalAsync(string requestId)
    {
        var request = PairingRequests.FirstOrDefault(r => r.Id == requestId);
        if (request is null)
        {
            await RefreshPairingRequestsAsync();
            request = PairingRequests.FirstOrDefault(r => r.Id == requestId);
        }
        if (request is null) _shell.ShowAlert("That request is no longer waiting for approval.");
        else _shell.ShowApproval(request);
    }

    /// <summary>The approver's first step: answers the request with a fresh key.</summary>
    public Task<PairingApproval> RespondToPairingAsync(PairingRequest request) => KeyManager.RespondAsync(request);

    /// <summary>The approver's last step, once both devices show the same code: hands over the keys.</summary>
    public async Task ApprovePairingAsync(PairingApproval approval)
    {
        await KeyManager.ApproveAsync(approval);
        await RefreshPairingRequestsAsync();
    }

    /// <summary>Refuses a request at either step.</summary>
    public async Task DenyPairingAsync(string requestId)
    {
        await KeyManager.DenyAsync(requestId);
        await RefreshPairingRequestsAsync();
    }

    /// <summary>A pairing event from the sync stream: refresh the requests and tell the person
    /// about a new one.</summary>
    private async Task OnPairingEventAsync(PairingEvent pairing)
    {
        await RefreshPairingRequestsAsync();
        if (pairing.Status == PairingStatus.Pending
            && PairingRequests.FirstOrDefault(r => r.Id == pairing.Id) is { } request)
            _shell.Notify("Approve a new device?",
                $"{request.DeviceName ?? "A new device"} is asking for the keys to your encrypted files.",
                "approve:" + request.Id);
    }
}
