/*
 * Shows three setup steps (sign-in, encryption, folder) and redraws all of them from the shared
 * AppModel whenever any of its properties change, combined with a few local flags for actions
 * still running. Button handlers pass model operations through RunAsync, which clears the old
 * error, shows any new one and redraws. The model subscription is dropped when the window closes.
 * Opening the folder marks onboarding complete and closes the window.
 */
using System;
using System.Threading.Tasks;
using LanroZa.Core.Models;
using LanroZa.Desktop;
using LanroZa.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LanroZa.App.Views;

/// <summary>
/// The window shown when someone is not signed in. It explains what LanroZa
/// will do, signs them in, and once that works hands over to the tray.
/// </summary>
public sealed partial class OnboardingWindow : Window
{
    private readonly AppModel _model;
    private readonly IAppShell _shell;
    /// <summary>
    /// True only while TurnOn_Click runs, because the model still reports NotSetUp until turning on
    /// finishes.
    /// </summary>
    private bool _isTurningOn;
    /// <summary>
    /// True only while RetryFolder_Click runs, because HostError stays set until the model clears
    /// it.
    /// </summary>
    private bool _isRetryingFolder;
    /// <summary>
    /// Render runs on every model change, so this stops a second account load from starting while
    /// one is in flight.
    /// </summary>
    private bool _isLoadingAccount;

    internal OnboardingWindow(AppModel model, IAppShell shell)
    {
        _model = model;
        _shell = shell;

        InitializeComponent();
        this.UseStandardChrome("LanroZa", TitleBar, width: 560, height: 600);
        _model.PropertyChanged += OnModelChanged;
        // Unsubscribing lets a closed window stop redrawing its controls on later model changes.
        Closed += (_, _) => _model.PropertyChanged -= OnModelChanged;

        // Draws the current state before any change event fires.
        Render();
    }

    /// <summary>
    /// Any property change redraws every step; the property name is not checked.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Render();

    private async Task LoadAccountAsync()
    {
        _isLoadingAccount = true;
        try
        {
            await _model.RefreshAccountAsync();
        }
        catch (Exception ex)
        {
            Log.Error("onboarding: loading the account failed", ex);
        }
        finally
        {
            // Cleared once the load ends, so a failed one is tried again on a later model change.
            _isLoadingAccount = false;
        }
    }

    private void Render()
    {
        if (_model.IsSignedIn && _model.User == null && !_isLoadingAccount)
        {
            // The task is discarded so Render does not wait; LoadAccountAsync catches and logs its
            // own errors.
            _ = LoadAccountAsync();
        }

        RenderSignIn();
        RenderEncryption();
        RenderFolder();

        // You can only leave once setup is ready and no recovery key is still waiting to be saved.
        OpenFolderButton.IsEnabled = _model.IsReady && _model.PendingRecoveryKey == null;
    }

    private void RenderSignIn()
    {
        SignInStep.IsDone = _model.IsSignedIn;
        // Precedence: the email once the user is loaded, then "Signed in." while that load runs or
        // after it fails, then the sign-in hints.
        SignInStep.Subtitle = _model.User is { } user
            ? $"Signed in as {user.Email}"
            : _model.IsSignedIn
                ? "Signed in."
                : _model.IsSigningIn ? "Finish signing in in your browser." : "Use your LanroZa account.";
        SetBusy(SignInProgress, _model.IsSigningIn);

        // Until you finish, the button offers to open the page again. Without
        // that there is nothing left to click if the page never opened.
        SignInButton.Content = _model.IsSigningIn ? "Retry" : "Sign In";
    }

    private void RenderEncryption()
    {
        var encryption = _model.Encryption;
        EncryptionStep.IsDone = _model.EncryptionStepDone;
        EncryptionStep.Subtitle = EncryptionSubtitle(encryption);

        var signedIn = _model.IsSignedIn;
        // Busy while the model is still checking, or while a turn-on is running and the kind has
        // not yet moved past NotSetUp.
        bool working = encryption.Kind is EncryptionKind.Unknown or EncryptionKind.Checking
            || (encryption.Kind == EncryptionKind.NotSetUp && _isTurningOn);
        SetBusy(EncryptionProgress, signedIn && working);

        // Example: NotSetUp with HasFiles true and PlaintextChosen false shows both Keep and Turn
        // On. With no existing files, only Turn On is offered.
        Show(KeepPlaintextButton,
            signedIn && encryption.Kind == EncryptionKind.NotSetUp
                && !_isTurningOn && encryption.HasFiles && !_model.PlaintextChosen);
        Show(TurnOnButton, signedIn && encryption.Kind == EncryptionKind.NotSetUp);
        // The button stays visible but disabled during a run, so turn-on cannot start twice.
        TurnOnButton.IsEnabled = !_isTurningOn;

        Show(SaveKeyButton, signedIn && encryption.Kind == EncryptionKind.Ready && _model.PendingRecoveryKey != null);
        Show(ApproveButton, signedIn && encryption.Kind == EncryptionKind.NeedsApproval);
        Show(RetryKeysButton, signedIn && encryption.Kind == EncryptionKind.Error);
    }

    private string EncryptionSubtitle(EncryptionStatus encryption)
    {
        if (!_model.IsSignedIn)
        {
            return "Only you will be able to read your files and their names.";
        }

        // Arms are matched in order, so the PlaintextChosen case must come before the plain
        // HasFiles case. The last arm covers Error and any other kind.
        return encryption.Kind switch
        {
            EncryptionKind.Unknown or EncryptionKind.Checking =>
                "Checking your account…",
            EncryptionKind.NotSetUp when encryption.HasFiles && _model.PlaintextChosen =>
                "Off. You can turn it on later in Settings.",
            EncryptionKind.NotSetUp when encryption.HasFiles =>
                "Only your devices will read new files and their names. Existing files stay as they are for now.",
            EncryptionKind.NotSetUp =>
                "Only your devices will be able to read your files and their names.",
            EncryptionKind.Ready => _model.PendingRecoveryKey != null
                ? "Save your recovery key to finish."
                : "On. Only your devices can read your files.",
            EncryptionKind.NeedsApproval =>
                "Approve this PC from another device or with your recovery key.",
            _ => encryption.Message ?? "Couldn't check your encryption keys."
        };
    }

    private void RenderFolder()
    {
        var folder = _model.SyncRootPath;
        FolderStep.IsDone = _model.IsReady;

        // Folder setup is only expected after sign-in and key resolution. Before that, the
        // subtitle only says where the folder will appear.
        bool working = _model.IsSignedIn && _model.KeysResolved && !_model.IsReady;
        FolderStep.Subtitle = _model.IsReady
            ? $"LanroZa is in File Explorer at {folder}. Files take no space on this PC until you open them."
            : working && _model.HostError is { } error
                ? error
                : working
                    ? "Setting up your LanroZa folder…"
                    : $"LanroZa appears in File Explorer at {folder}. Files take no space on this PC until you open them.";

        bool folderFailed = working && _model.HostError != null;
        // After a failure, the ring gives way to the retry button. During a retry the ring returns
        // even though HostError is still set.
        SetBusy(FolderProgress, working && (!folderFailed || _isRetryingFolder));
        Show(RetryFolderButton, folderFailed && !_isRetryingFolder);
    }

    private static void Show(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private static void SetBusy(ProgressRing ring, bool busy)
    {
        ring.IsActive = busy;
        ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task RunAsync(string action, Func<Task> work)
    {
        // Clears the previous error so a success leaves no stale message.
        ShowError(null);
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Log.Error($"onboarding: {action} failed", ex);
            // Example: "Couldn't turn on encryption: " followed by the exception text.
            ShowError($"Couldn't {action}: {ex.Message}");
        }
        // Redraws even after a failure, since a failed call may not change the model and so raise
        // no event.
        Render();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("open the sign-in page", () => { _model.SignIn(); return Task.CompletedTask; });

    private async void KeepPlaintext_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("keep your files unencrypted", _model.KeepPlaintextAsync);

    private async void TurnOn_Click(object sender, RoutedEventArgs e)
    {
        // Set and drawn before awaiting so the ring shows at once. RunAsync's own Render still
        // sees the flag as true; the finally redraws once it is cleared.
        _isTurningOn = true;
        Render();
        try
        {
            await RunAsync("turn on encryption", _model.TurnOnEncryptionAsync);
        }
        finally
        {
            _isTurningOn = false;
            Render();
        }
    }

    /// <summary>
    /// The shell takes over here; this window redraws when the model changes as a result.
    /// </summary>
    private void SaveKey_Click(object sender, RoutedEventArgs e) => _shell.ShowRecoveryKey();

    private void Approve_Click(object sender, RoutedEventArgs e) => _shell.ShowUnlock();

    private async void RetryKeys_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("check your encryption keys", _model.ResolveKeysAsync);

    private async void RetryFolder_Click(object sender, RoutedEventArgs e)
    {
        _isRetryingFolder = true;
        Render();
        try
        {
            await RunAsync("set up the LanroZa folder", _model.StartSessionAsync);
        }
        finally
        {
            _isRetryingFolder = false;
            Render();
        }
    }

    /// <summary>
    /// Closes without marking onboarding complete.
    /// </summary>
    private void NotNow_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Completion is recorded first. If OpenFolder throws, the window stays open and shows
            // the error.
            _model.CompleteOnboarding();
            _model.OpenFolder();
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("onboarding: open folder failed", ex);
            ShowError($"Couldn't open the LanroZa folder: {ex.Message}");
        }
    }
}
