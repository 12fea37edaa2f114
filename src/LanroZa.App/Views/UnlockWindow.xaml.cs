/*
 * Lets the person bring this PC online either by approval from another device or by typing a
 * recovery key, and shows one of three panels at a time through SetMode. The pairing path runs
 * RunPairingAsync as a polling loop. The loop keeps its token source in _pairing and the server
 * request in _requester. CancelPairing tears both down and is called on Back, on window close and
 * at the start of every new run. The recovery path rebuilds its panel from the current text on
 * each change via Check and RenderRecovery, and UnlockAsync closes the window once recovery
 * succeeds. _closed stops late async continuations from touching a closed window.
 */
using LanroZa.App.Services;
using LanroZa.Core.Keys;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace LanroZa.App.Views;

/// <summary>
/// Brings this PC online without a password: either ask another device to
/// approve it, or type the recovery key.
/// </summary>
public sealed partial class UnlockWindow : Window
{
    /// <summary>
    /// Mode picks the visible panel. PairingPhase sets the pairing panel's message, spinner and
    /// buttons.
    /// </summary>
    enum Mode { Choose, Pairing, Recovery }
    enum PairingPhase { Starting, Waiting, Confirm, Approved, Failed }

    /// <summary>
    /// Shared by Check on a checksum failure and by UnlockAsync on InvalidRecoveryKey, so both
    /// paths show the same wording.
    /// </summary>
    const string TypoMessage = "There's a typo in this key. Check each character.";

    readonly AppModel _model;
    readonly IAppShell _shell;
    /// <summary>
    /// Set only by the Closed handler; SetPairingPhase, RenderRecovery and UnlockAsync check it
    /// before updating controls.
    /// </summary>
    bool _closed;

    CancellationTokenSource? _pairing;
    PairingRequester? _requester;
    /// <summary>
    /// _approved is recomputed on every phase change so CancelPairing leaves an approved request
    /// alone. _isUnlocking drives the recovery panel's busy state.
    /// </summary>
    bool _approved, _isUnlocking;

    internal UnlockWindow(AppModel model, IAppShell shell)
    {
        _model = model;
        _shell = shell;

        InitializeComponent();
        this.UseStandardChrome(
            "Approve this PC",
            TitleBar,
            width: 560,
            height: 470,
            resizable: false,
            minimizable: false);

        // Closing the window also stops any running pairing loop and cancels its open request.
        Closed += (_, _) => { _closed = true; CancelPairing(); };
    }

    void SetMode(Mode mode)
    {
        ChoosePanel.Visibility = mode == Mode.Choose ? Visibility.Visible : Visibility.Collapsed;
        PairingPanel.Visibility = mode == Mode.Pairing ? Visibility.Visible : Visibility.Collapsed;
        RecoveryPanel.Visibility = mode == Mode.Recovery ? Visibility.Visible : Visibility.Collapsed;

        if (mode == Mode.Recovery)
        {
            // Rendering on entry makes the button and hint match text already left in the box from
            // an earlier visit.
            RenderRecovery();
            RecoveryInput.Focus(FocusState.Programmatic);
        }
    }

    void ChoosePairing_Click(object sender, RoutedEventArgs e)
    {
        SetMode(Mode.Pairing);
        // Fire-and-forget; RunPairingAsync reports its own failures through the pairing phase.
        _ = RunPairingAsync();
    }

    void ChooseRecovery_Click(object sender, RoutedEventArgs e) => SetMode(Mode.Recovery);
    void Reset_Click(object sender, RoutedEventArgs e) => _shell.ShowResetEncryption();

    void Back_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling before switching ends the loop and withdraws the request, so it cannot update
        // a hidden panel.
        CancelPairing();
        SetMode(Mode.Choose);
    }

    void Done_Click(object sender, RoutedEventArgs e) => Close();

    // ──────────────── requester:other device approves this one ────────────────

    void SetPairingPhase(PairingPhase phase, string? sas = null, string? reason = null)
    {
        if (_closed) return;

        _approved = phase == PairingPhase.Approved;

        PairingHeader.Message = phase switch
        {
            PairingPhase.Starting => "Requesting approval…",
            PairingPhase.Waiting => "Open LanroZa on another computer or in a browser where you're signed in and encryption is set up. It will ask you to approve this PC.",
            PairingPhase.Confirm => "Check that your other device shows the same numbers, then approve there.",
            PairingPhase.Approved => "This PC can now open your encrypted files.",
            _ => reason ?? "Something went wrong. Try again.",
        };

        SasText.Text = sas ?? "";
        SasText.Visibility = phase == PairingPhase.Confirm ? Visibility.Visible : Visibility.Collapsed;

        // The spinner shows in every phase except Approved and Failed.
        var spinning = phase is PairingPhase.Starting or PairingPhase.Waiting or PairingPhase.Confirm;

        PairingProgress.IsActive = spinning;
        PairingProgress.Visibility = spinning ? Visibility.Visible : Visibility.Collapsed;
        PairingApprovedIcon.Visibility = phase == PairingPhase.Approved ? Visibility.Visible : Visibility.Collapsed;
        TryAgainButton.Visibility = phase == PairingPhase.Failed ? Visibility.Visible : Visibility.Collapsed;

        // Once approved there is nothing left to cancel, so Done is the only way out.
        PairingBackButton.IsEnabled = phase != PairingPhase.Approved;
        PairingDoneButton.Visibility = phase == PairingPhase.Approved ? Visibility.Visible : Visibility.Collapsed;
    }

    void TryAgain_Click(object sender, RoutedEventArgs e) => _ = RunPairingAsync();

    async Task RunPairingAsync()
    {
        // Any earlier run is cancelled first, so only one loop owns _pairing and _requester at a
        // time.
        CancelPairing();

        var cts = new CancellationTokenSource();
        _pairing = cts;
        var token = cts.Token;

        SetPairingPhase(PairingPhase.Starting);

        try
        {
            var requester = await _model.KeyManager.StartPairingAsync(token);

            if (token.IsCancellationRequested)
            {
                // StartPairing can finish after Back was pressed.
                _ = CancelQuietlyAsync(requester);
                // This requester was never stored in _requester, so CancelPairing cannot reach it
                // and it is cancelled here instead.
                return;
            }

            _requester = requester;
            SetPairingPhase(PairingPhase.Waiting);

            // A missing user goes to the general catch, which passes it to HandleKeyErrorAsync.
            var userId = _model.CurrentUserId
                ?? throw new Core.Api.NotSignedInException();

            // Each pass makes one AdvanceAsync call, updates the phase, checks expiry and then
            // waits 2 seconds before polling again.
            while (!token.IsCancellationRequested)
            {
                var progress = await _model.KeyManager.AdvanceAsync(requester, userId, token);
                // A response that arrives after cancellation is turned into
                // OperationCanceledException, which the filtered catch swallows without showing a
                // failure.
                token.ThrowIfCancellationRequested();

                switch (progress.Kind)
                {
                    case PairingProgressKind.Waiting:
                        SetPairingPhase(PairingPhase.Waiting);
                        break;

                    case PairingProgressKind.Confirm:
                        SetPairingPhase(PairingPhase.Confirm, sas: progress.Sas);
                        break;

                    case PairingProgressKind.Approved:
                        // Cleared before anything else so a later CancelPairing cannot withdraw a
                        // request that already succeeded.
                        _requester = null;
                        SetPairingPhase(PairingPhase.Approved);
                        // The advance has already handed the key over; this applies it.
                        await _model.ResolveKeysAsync();
                        return;
                }

                // Expiry is checked after each response is shown, so a late Waiting or Confirm
                // result is still displayed before the run fails.
                if (DateTimeOffset.UtcNow > requester.ExpiresAt)
                    throw new KeyManagerException(KeyManagerError.PairingExpired);

                // The delay takes the token, so Back or closing the window ends the wait at once.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Core.Api.ApiException ex) when (ex.Code == Core.Models.DriveErrorCode.PairingRateLimited)
        {
            Log.Warn("pairing: rate limited");
            SetPairingPhase(PairingPhase.Failed,
                reason: "Too many approval requests. Try again in a while, or use your recovery key.");
        }
        catch (Exception ex)
        {
            Log.Error("pairing (requester) failed", ex);
            // Dropping the requester means CancelPairing will not try to cancel a request that
            // already failed.
            _requester = null;

            if (ex is Core.Api.NotSignedInException)
                await _model.HandleKeyErrorAsync(ex, "request approval");

            SetPairingPhase(PairingPhase.Failed, reason: ex.Message);
        }
    }

    void CancelPairing()
    {
        _pairing?.Cancel();
        _pairing = null;

        // Only a started, unapproved request is withdrawn, and that happens in the background.
        if (_requester is { } requester && !_approved)
            _ = CancelQuietlyAsync(requester);

        _requester = null;
    }

    /// <summary>
    /// Errors are logged and not rethrown because every caller discards the task.
    /// </summary>
    async Task CancelQuietlyAsync(PairingRequester requester)
    {
        try
        {
            await _model.KeyManager.CancelPairingAsync(requester);
        }
        catch (Exception ex)
        {
            Log.Error("pairing: cancel failed", ex);
        }
    }

    // ──────────────── recovery key ────────────────

    /// <summary>
    /// Returns whether the input is enough, plus a hint when it isn't. It draws off
    /// the decoder rather than re-splitting the string.
    /// </summary>
    static (bool Valid, string? Hint) Check(string input)
    {
        // Counts the characters that matter, e.g. "ABCD-EFGH" gives 8; hyphens and whitespace are
        // ignored.
        var typed = input.Count(c => !char.IsWhiteSpace(c) && c != '-');
        // Empty or separator-only input is invalid but gets no hint, so the panel stays quiet.
        if (typed == 0) return (false, null);

        try
        {
            // Only validity is needed here, so the decoded bytes are wiped straight away.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                Core.Crypto.RecoveryKey.Decode(input));

            return (true, null);
        }
        catch (Core.Crypto.E2ECryptoException ex)
            when (ex.Error == Core.Crypto.E2ECryptoError.Checksum)
        {
            return (false, TypoMessage);
        }
        catch (Core.Crypto.E2ECryptoException)
        {
            // A length hint such as "5 of N characters" is shown only when the count is off and
            // every character could appear in a key. Any other decode failure, including a correct
            // count with a bad character, gets the generic message.
            if (typed != Core.Crypto.RecoveryKey.CharacterCount && input.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || char.IsAscii(c) && char.IsWhiteSpace(c)))
                return (false, $"{typed} of {Core.Crypto.RecoveryKey.CharacterCount} characters");

            return (false, "This key has characters a recovery key never contains. Check for typos.");
        }
    }

    void RecoveryInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The previous attempt's error stays put until the person changes something.
        RecoveryError.Text = "";
        // The error was just cleared, so this render shows the hint or the "looks right" state
        // again.
        RenderRecovery();
    }

    void RecoveryInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            // Enter does what the button would do, so invalid or in-progress input is ignored.
            if (UnlockButton.IsEnabled) _ = UnlockAsync();
        }
    }

    void RenderRecovery()
    {
        if (_closed) return;

        var (valid, hint) = Check(RecoveryInput.Text);

        // A message from the last unlock attempt hides both the hint and the "looks right" marker.
        var error = string.IsNullOrEmpty(RecoveryError.Text) ? null : RecoveryError.Text;

        RecoveryError.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
        RecoveryHint.Text = hint ?? "";
        RecoveryHint.Visibility = error is null && hint is not null ? Visibility.Visible : Visibility.Collapsed;
        RecoveryLooksRight.Visibility = error is null && hint is null && valid ? Visibility.Visible : Visibility.Collapsed;

        RecoveryProgress.IsActive = _isUnlocking;
        RecoveryProgress.Visibility = _isUnlocking ? Visibility.Visible : Visibility.Collapsed;

        // While unlocking, the text is locked and the button is disabled, so the same key cannot
        // be submitted twice.
        UnlockButton.IsEnabled = valid && !_isUnlocking;
        RecoveryInput.IsReadOnly = _isUnlocking;
    }

    void Unlock_Click(object sender, RoutedEventArgs e) => _ = UnlockAsync();

    async Task UnlockAsync()
    {
        _isUnlocking = true;
        // Rendering now shows the spinner and locks the input before the await.
        RenderRecovery();

        string? message = null;

        try
        {
            await _model.RecoverAsync(RecoveryInput.Text);
            Close();
            // On success the window closes and the error handling below is skipped.
            return;
        }
        catch (KeyManagerException ex) when (ex.Error == KeyManagerError.WrongRecoveryKey)
        {
            message = "This recovery key doesn't belong to your account. Check that it's the latest one you saved.";
        }
        catch (KeyManagerException ex) when (ex.Error == KeyManagerError.InvalidRecoveryKey)
        {
            message = TypoMessage;
        }
        catch (Exception ex)
        {
            Log.Error("recovery key unlock failed", ex);
            if (ex is Core.Api.NotSignedInException)
                await _model.HandleKeyErrorAsync(ex, "use the recovery key");

            message = ex.Message;
        }
        finally
        {
            // Reset before the final render so the button and input come back enabled.
            _isUnlocking = false;
        }

        // The window may have closed during the await, for example through the Closed path, so the
        // controls are left untouched.
        if (!_closed)
        {
            RecoveryError.Text = message ?? "";
            RenderRecovery();
        }
    }
}
