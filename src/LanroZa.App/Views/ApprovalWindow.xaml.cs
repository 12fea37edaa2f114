using LanroZa.App.Services;
using LanroZa.Core.Keys;
using LanroZa.Core.Models;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;

namespace LanroZa.App.Views;

/// <summary>
/// Another device asks this one for the keys to the encrypted files. Both show the same numbers
/// once they are talking to each other; only when the person sees that they match does this
/// device hand the keys over.
/// </summary>
public sealed partial class ApprovalWindow : Window
{
    enum Phase { Ask, Waiting, Confirm, Approving, Approved, Failed }

    readonly AppModel _model;
    readonly PairingRequest _request;
    readonly string _device;
    bool _closed;

    CancellationTokenSource? _polling;
    PairingApproval? _approval;

    internal ApprovalWindow(AppModel model, PairingRequest request)
    {
        _model = model;
        _request = request;
        _device = request.DeviceName ?? "A new device";

        InitializeComponent();
        this.UseStandardChrome(
            "Approve a device",
            TitleBar,
            width: 520,
            height: 380,
            resizable: false,
            minimizable: false);
        Header.Title = $"Approve {_device}?";

        // Closing without a decision leaves the request open; it lapses by itself.
        Closed += (_, _) => { _closed = true; _polling?.Cancel(); };
        SetPhase(Phase.Ask);
    }

    void SetPhase(Phase phase, string? sas = null, string? reason = null)
    {
        // Async continuations can finish after the window closes.
        if (_closed) return;

        Header.Message = phase switch
        {
            Phase.Ask => $"{_device} is asking for the keys to your encrypted files. Approve it only if it's your own device and you're signing in on it now.",
            Phase.Waiting => $"Waiting for {_device}…",
            Phase.Confirm => $"Check that {_device} shows the same numbers. Approve only if they match.",
            Phase.Approving => "Approving…",
            Phase.Approved => $"{_device} can now open your encrypted files.",
            _ => reason ?? "Something went wrong. Try again.",
        };

        SasText.Text = sas ?? "";
        SasText.Visibility = phase == Phase.Confirm ? Visibility.Visible : Visibility.Collapsed;

        var spinning = phase is Phase.Waiting or Phase.Approving;
        Progress.IsActive = spinning;
        Progress.Visibility = spinning ? Visibility.Visible : Visibility.Collapsed;
        ApprovedIcon.Visibility = phase == Phase.Approved ? Visibility.Visible : Visibility.Collapsed;

        // Denying stays possible until the keys are handed over.
        DenyButton.Visibility = phase is Phase.Approved or Phase.Failed ? Visibility.Collapsed : Visibility.Visible;
        DenyButton.IsEnabled = phase != Phase.Approving;
        ContinueButton.Visibility = phase == Phase.Ask ? Visibility.Visible : Visibility.Collapsed;
        ApproveButton.Visibility = phase == Phase.Confirm ? Visibility.Visible : Visibility.Collapsed;
        DoneButton.Visibility = phase is Phase.Approved or Phase.Failed ? Visibility.Visible : Visibility.Collapsed;
    }

    void Continue_Click(object sender, RoutedEventArgs e) => _ = RunAsync();

    /// <summary>Answers the request, then polls every 2 seconds until the other device has shown
    /// its part and the numbers can be compared.</summary>
    async Task RunAsync()
    {
        _polling?.Cancel();
        var cts = _polling = new CancellationTokenSource();
        var token = cts.Token;
        SetPhase(Phase.Waiting);
        try
        {
            var approval = await _model.RespondToPairingAsync(_request);
            while (!token.IsCancellationRequested)
            {
                var (updated, progress) = await _model.KeyManager.AdvanceAsync(approval, token);
                token.ThrowIfCancellationRequested();
                approval = updated;
                if (progress.Kind == PairingProgressKind.Confirm)
                {
                    // The approval is kept as read with the numbers, so the keys go to exactly
                    // what was compared.
                    _approval = approval;
                    SetPhase(Phase.Confirm, sas: progress.Sas);
                    return;
                }
                if (DateTimeOffset.UtcNow > approval.Request.ExpiresAt)
                    throw new KeyManagerException(KeyManagerError.PairingExpired);
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            await FailAsync(ex);
        }
    }

    async void Approve_Click(object sender, RoutedEventArgs e)
    {
        if (_approval is not { } approval) return;
        SetPhase(Phase.Approving);
        try
        {
            await _model.ApprovePairingAsync(approval);
            _approval = null;
            SetPhase(Phase.Approved);
        }
        catch (Exception ex)
        {
            await FailAsync(ex);
        }
    }

    async void Deny_Click(object sender, RoutedEventArgs e)
    {
        _polling?.Cancel();
        try
        {
            await _model.DenyPairingAsync(_request.Id);
            Close();
        }
        catch (Exception ex)
        {
            await FailAsync(ex);
        }
    }

    void Done_Click(object sender, RoutedEventArgs e) => Close();

    async Task FailAsync(Exception ex)
    {
        Log.Error("pairing (approver) failed", ex);
        _approval = null;
        if (ex is Core.Api.NotSignedInException or KeysLockedException)
            await _model.HandleKeyErrorAsync(ex, "approve a device");
        SetPhase(Phase.Failed, reason: ex is KeyManagerException { Error: KeyManagerError.PairingExpired }
            ? "This request has expired. Start again on the other device."
            : ex is KeyManagerException { Error: KeyManagerError.PairingDenied }
                ? "This request was cancelled."
                : ex.Message);
    }
}
