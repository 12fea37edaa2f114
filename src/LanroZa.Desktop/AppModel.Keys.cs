using LanroZa.Core.Api;
using LanroZa.Core.Keys;

namespace LanroZa.Desktop;

/// <summary>
/// Where this PC stands with the account's keys, and the choice that lets the session start:
/// keys ready, or files kept unencrypted.
/// </summary>
public sealed partial class AppModel
{
    private EncryptionStatus _encryption = EncryptionStatus.Unknown;
    private bool _encryptionStepDone, _plaintextChosen, _keysResolved, _resolving;

    public EncryptionStatus Encryption { get => _encryption; private set => Set(ref _encryption, value); }
    /// <summary>Onboarding's encryption step is finished.</summary>
    public bool EncryptionStepDone { get => _encryptionStepDone; private set => Set(ref _encryptionStepDone, value); }
    /// <summary>This account keeps its files unencrypted on this PC's say.</summary>
    public bool PlaintextChosen { get => _plaintextChosen; private set => Set(ref _plaintextChosen, value); }
    /// <summary>The session may start: the keys are here, or no keys are wanted.</summary>
    public bool KeysResolved { get => _keysResolved; private set => Set(ref _keysResolved, value); }

    /// <summary>
    /// Asks the server where this PC stands with the keys, and starts the session once they are
    /// resolved. A failure to ask shows as <see cref="EncryptionKind.Error"/>.
    /// </summary>
    public async Task ResolveKeysAsync()
    {
        if (CurrentUserId is not { } userId) return;
        KeyStatus status;
        _resolving = true;
        try
        {
            if (Encryption.Kind is EncryptionKind.Unknown or EncryptionKind.Error)
                Encryption = new(EncryptionKind.Checking);
            status = await KeyManager.RefreshAsync(userId);
        }
        catch (Exception error)
        {
            Log.Error("couldn't check the encryption keys", error);
            Encryption = new(EncryptionKind.Error,
                Message: error is KeyManagerException ? error.Message : Formatting.Error(error));
            if (error is NotSignedInException) await HandleKeyErrorAsync(error, "unlock your files");
            return;
        }
        finally { _resolving = false; }

        // Keeping files unencrypted is offered only to an account that already has files.
        var hasFiles = Storage is { Used: > 0 };
        PlaintextChosen = Settings.Current.PlaintextChosen.Contains(userId);
        Encryption = status.Kind switch
        {
            KeyStatusKind.Ready => new(EncryptionKind.Ready, hasFiles, status.State),
            KeyStatusKind.NeedsApproval => new(EncryptionKind.NeedsApproval, hasFiles),
            _ => new(EncryptionKind.NotSetUp, hasFiles),
        };
        KeysResolved = status.Kind == KeyStatusKind.Ready || (status.Kind == KeyStatusKind.NotSetUp && PlaintextChosen);
        if (KeysResolved && PendingRecoveryKey is null) EncryptionStepDone = true;
        if (KeysResolved) await StartSessionAsync();
    }

    /// <summary>Keeps this account's files unencrypted and starts the session.</summary>
    public async Task KeepPlaintextAsync()
    {
        var userId = CurrentUserId ?? throw new NotSignedInException();
        if (!Settings.Current.PlaintextChosen.Contains(userId))
            Settings.Update(s => s.PlaintextChosen = [.. s.PlaintextChosen, userId]);
        PlaintextChosen = true;
        KeysResolved = true;
        EncryptionStepDone = true;
        await StartSessionAsync();
    }

    /// <summary>The keys appeared or went: resolve them again and re-read what they decrypt.</summary>
    private void OnKeysChanged() => _shell.Post(async () =>
    {
        try
        {
            // A change raised by a resolve already running is that resolve's own result.
            if (!_resolving) await ResolveKeysAsync();
            if (_sync is { } sync) await sync.ResyncAfterKeysChangedAsync();
        }
        catch (Exception error) { Log.Error("applying changed keys failed", error); }
    });
}
