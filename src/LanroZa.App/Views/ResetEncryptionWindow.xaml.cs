using LanroZa.App.Services;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LanroZa.App.Views;

/// <summary>
/// The way out when the recovery key is lost and no device can approve this PC: an e-mailed code
/// confirms that the account's owner asks, then the account's keys are destroyed and encryption
/// can be turned on afresh.
/// </summary>
public sealed partial class ResetEncryptionWindow : Window
{
    readonly AppModel _model;
    readonly IAppShell _shell;
    bool _closed, _codeSent, _isWorking;

    internal ResetEncryptionWindow(AppModel model, IAppShell shell)
    {
        _model = model;
        _shell = shell;

        InitializeComponent();
        this.UseStandardChrome(
            "Reset encryption",
            TitleBar,
            width: 560,
            height: 460,
            resizable: false,
            minimizable: false);
        CodeStep.Subtitle = _model.User?.Email is { } email
            ? $"LanroZa sends a code to {email}."
            : "LanroZa sends a code to your account's email address.";

        Closed += (_, _) => _closed = true;
        Render();
    }

    void Render()
    {
        if (_closed) return;
        CodeStep.IsDone = _codeSent;
        SendButton.IsEnabled = !_isWorking;
        CodeBox.IsEnabled = _codeSent && !_isWorking;
        ResetButton.IsEnabled = _codeSent && !_isWorking && CodeBox.Text.Trim().Length > 0;
        Progress.IsActive = _isWorking;
        Progress.Visibility = _isWorking ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowError(string? message)
    {
        if (_closed) return;
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void CodeBox_TextChanged(object sender, TextChangedEventArgs e) => Render();

    async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (await RunAsync("send the code", async () =>
            {
                var expires = await _model.RequestResetCodeAsync();
                CodeStep.Subtitle = $"Code sent. It works until {Formatting.DateTime(expires)}.";
            }))
        {
            _codeSent = true;
            Render();
            CodeBox.Focus(FocusState.Programmatic);
        }
    }

    async void Reset_Click(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        if (!await _shell.ConfirmAsync(
                "Reset encryption?",
                "Files encrypted with your current keys can't be opened anymore. This can't be undone.",
                "Reset Encryption", destructive: true))
            return;
        if (await RunAsync("reset encryption", () => _model.ResetEncryptionAsync(code)))
        {
            Close();
            // Encryption is off now; its page offers to turn it on again.
            _shell.ShowSettings("encryption");
        }
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Runs one step with the buttons disabled; a failure shows in the window.
    /// Returns whether it worked.</summary>
    async Task<bool> RunAsync(string what, Func<Task> work)
    {
        _isWorking = true;
        ShowError(null);
        Render();
        try
        {
            await work();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"reset: couldn't {what}", ex);
            if (ex is Core.Api.NotSignedInException)
                await _model.HandleKeyErrorAsync(ex, what);
            ShowError($"Couldn't {what}: {ex.Message}");
            return false;
        }
        finally
        {
            _isWorking = false;
            Render();
        }
    }
}
