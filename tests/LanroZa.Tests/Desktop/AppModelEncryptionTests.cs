using LanroZa.Core.Keys;
using LanroZa.Desktop;

namespace LanroZa.Tests.Desktop;

/// <summary>The second half of AppModel: encryption, the recovery key, pairing and the reset.</summary>
public sealed class AppModelEncryptionTests
{
    [Fact]
    public async Task TurningEncryptionOn_ShowsTheRecoveryKey_StartsTheSession_AndUploadsEncrypted()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.SignInAsync();

        await app.Model.TurnOnEncryptionAsync();

        Assert.NotNull(app.Model.PendingRecoveryKey);
        Assert.Contains("recovery-key", app.Shell.Shown);
        Assert.Equal(EncryptionKind.Ready, app.Model.Encryption.Kind);
        Assert.True(app.Model.IsReady);
        Assert.False(app.Model.EncryptionStepDone);
        app.Model.RecoveryKeySaved();
        Assert.Null(app.Model.PendingRecoveryKey);
        Assert.True(app.Model.EncryptionStepDone);
        Assert.Equal("close-recovery-key", app.Shell.Shown.Last());

        await app.AddFileAsync("secret.txt");
        var node = (await app.Model.Api.NodeAsync(app.Model.Host!.NodeIdForPath(
            Path.Combine(app.Model.SyncRootPath, "secret.txt"))!)).Node;
        Assert.True(node.Encrypted);
        Assert.Null(node.Name);
        Assert.NotNull(node.Enc);
    }

    [Fact]
    public async Task KeepingFilesUnencrypted_IsRemembered_AndUploadsPlain()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();

        Assert.True(app.Model.PlaintextChosen);
        Assert.True(app.Model.EncryptionStepDone);
        Assert.Equal(EncryptionKind.NotSetUp, app.Model.Encryption.Kind);
        Assert.Contains(app.Model.CurrentUserId, new SettingsStore(app.Paths.Settings).Current.PlaintextChosen);
        await app.AddFileAsync("plain.txt");
        var node = (await app.Model.Api.NodeAsync(app.Model.Host!.NodeIdForPath(
            Path.Combine(app.Model.SyncRootPath, "plain.txt"))!)).Node;
        Assert.Equal("plain.txt", node.Name);
        Assert.Null(node.Enc);
    }

    [Fact]
    public async Task ASecondPC_UnlocksWithTheRecoveryKey_AndAMistypedKeyIsRefused()
    {
        await using var first = await DesktopApp.LaunchAsync();
        await first.SignInAsync();
        await first.Model.TurnOnEncryptionAsync();
        var recoveryKey = first.Model.PendingRecoveryKey!;
        await using var second = await DesktopApp.LaunchAsync(first.Server);
        await second.SignInAsync();
        Assert.Equal(EncryptionKind.NeedsApproval, second.Model.Encryption.Kind);

        var typo = (recoveryKey[0] == 'A' ? 'B' : 'A') + recoveryKey[1..];
        var refused = await Assert.ThrowsAsync<KeyManagerException>(() => second.Model.RecoverAsync(typo));
        Assert.Equal(KeyManagerError.InvalidRecoveryKey, refused.Error);
        Assert.False(second.Model.KeysResolved);

        await second.Model.RecoverAsync(recoveryKey);

        Assert.Equal(EncryptionKind.Ready, second.Model.Encryption.Kind);
        Assert.True(second.Model.IsReady);
    }

    [Fact]
    public async Task ASecondPC_AsksForApproval_IsDeniedOnce_ThenApprovedThroughThePairingSteps()
    {
        await using var first = await DesktopApp.LaunchAsync();
        await first.SignInAsync();
        await first.Model.TurnOnEncryptionAsync();
        await DesktopApp.Until(() => first.Model.Status.Kind == DriveStatusKind.UpToDate, "the event stream open");
        await using var second = await DesktopApp.LaunchAsync(first.Server);
        await second.SignInAsync();
        var userId = second.Model.CurrentUserId!;

        var denied = await second.Model.KeyManager.StartPairingAsync();
        await DesktopApp.Until(() => first.Model.PairingRequests.Any(r => r.Id == denied.Id), "the request listed");
        await first.Model.DenyPairingAsync(denied.Id);
        Assert.Empty(first.Model.PairingRequests);
        var refused = await Assert.ThrowsAsync<KeyManagerException>(
            () => second.Model.KeyManager.AdvanceAsync(denied, userId));
        Assert.Equal(KeyManagerError.PairingDenied, refused.Error);

        var requester = await second.Model.KeyManager.StartPairingAsync();
        // The pairing event from the sync stream becomes a notification, whose click opens the approval.
        await DesktopApp.Until(() => first.Shell.Notifications.Any(n => n.Argument == "approve:" + requester.Id),
            "the approval notification");
        await first.Model.HandleNotificationAsync("approve:" + requester.Id);
        Assert.Equal("approval:" + requester.Id, first.Shell.Shown.Last());

        var approval = await first.Model.RespondToPairingAsync(first.Model.PairingRequests.Single());
        var asked = await second.Model.KeyManager.AdvanceAsync(requester, userId);
        (approval, var shown) = await first.Model.KeyManager.AdvanceAsync(approval);
        Assert.Equal(PairingProgressKind.Confirm, asked.Kind);
        Assert.Equal(asked.Sas, shown.Sas);
        await first.Model.ApprovePairingAsync(approval);
        Assert.Equal(PairingProgressKind.Approved, (await second.Model.KeyManager.AdvanceAsync(requester, userId)).Kind);
        await second.Model.ResolveKeysAsync();

        Assert.Equal(EncryptionKind.Ready, second.Model.Encryption.Kind);
        Assert.True(second.Model.IsReady);
        Assert.Empty(first.Model.PairingRequests);
    }

    [Fact]
    public async Task ResettingEncryption_WithTheEmailedCode_LetsItBeTurnedOnAgain()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.SignInAsync();
        await app.Model.TurnOnEncryptionAsync();
        var oldKey = app.Model.PendingRecoveryKey;
        app.Model.RecoveryKeySaved();

        Assert.True(await app.Model.RequestResetCodeAsync() > DateTimeOffset.UtcNow);
        await app.Model.ResetEncryptionAsync(app.Server.State.LastResetCode!);

        Assert.Equal(EncryptionKind.NotSetUp, app.Model.Encryption.Kind);
        Assert.Null(app.Model.KeyStore.LoadAccountKeys());
        await app.Model.TurnOnEncryptionAsync();
        Assert.Equal(EncryptionKind.Ready, app.Model.Encryption.Kind);
        Assert.NotEqual(oldKey, app.Model.PendingRecoveryKey);
    }
}
