/*
 * Displays the recovery key held in AppModel.PendingRecoveryKey as a grid of dash-separated
 * groups, and follows the model through a PropertyChanged subscription that is removed when the
 * window closes. ShowKey rebuilds the grid and resets the confirmation whenever a different key
 * arrives, while a null key closes the window. Copy and Save act on the key last shown, not on a
 * fresh read of the model, and report failures in an inline error text. Continue is enabled only
 * once the checkbox is ticked, and it hands control back to the model.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LanroZa.App.Services;
using LanroZa.Desktop;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;

namespace LanroZa.App.Views;

/// <summary>
/// The recovery-key window: the user's recovery key, copy/save actions so they
/// can store it, and a Continue button gated on a confirmation checkbox.
/// </summary>
public sealed partial class RecoveryKeyWindow : Window
{
    private readonly AppModel _model;
    private string? _shownKey;

    /// <summary>Keys wrap into rows of this many groups.</summary>
    private const int Columns = 5;

    internal RecoveryKeyWindow(AppModel model)
    {
        _model = model;
        InitializeComponent();
        this.UseStandardChrome("Recovery key", TitleBar, 560, 540, resizable: false);
        _model.PropertyChanged += OnModelChanged;
        // Unsubscribing on Closed stops the model's event from holding this window and calling
        // Close or ShowKey on it after it has closed.
        Closed += (_, _) => _model.PropertyChanged -= OnModelChanged;
        // The first key is read directly, because PropertyChanged only reports later changes.
        ShowKey(_model.PendingRecoveryKey);
    }

    /// <summary>
    /// Shows whatever key the model holds, and closes once the model clears it.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppModel.PendingRecoveryKey))
        {
            return;
        }
        // A null key closes the window. A different key redraws it. The same key raised again is
        // ignored, so the user's tick and the "Copied" label survive.
        if (_model.PendingRecoveryKey is null)
        {
            Close();
        }
        else if (_model.PendingRecoveryKey != _shownKey)
        {
            ShowKey(_model.PendingRecoveryKey);
        }
    }

    private void ShowKey(string? key)
    {
        _shownKey = key;
        // Each new key must be confirmed again.
        SavedCheck.IsChecked = false;
        CopyText.Text = "Copy";
        KeyGrid.Children.Clear();
        KeyGrid.RowDefinitions.Clear();
        KeyGrid.ColumnDefinitions.Clear();
        // Doubled or trailing dashes yield no empty cells, and a null key gives zero groups and an
        // empty grid.
        var groups = (key ?? "").Split('-', StringSplitOptions.RemoveEmptyEntries);
        for (var c = 0; c < Columns; c++)
        {
            KeyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        // Rounds up: 12 groups give (12 + 4) / 5 = 3 rows, 10 give 2, and 0 give none.
        for (var r = 0; r < (groups.Length + Columns - 1) / Columns; r++)
        {
            KeyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (var i = 0; i < groups.Length; i++)
        {
            var cell = new TextBlock
            {
                Text = groups[i],
                FontFamily = new FontFamily((string)Application.Current.Resources["MonoFont"]),
                FontSize = 17,
                FontWeight = FontWeights.Medium,
                IsTextSelectionEnabled = true,
            };
            // Row-major order, so group index 7 lands at row 1, column 2.
            Grid.SetRow(cell, i / Columns);
            Grid.SetColumn(cell, i % Columns);
            KeyGrid.Children.Add(cell);
        }
        Render();
    }

    private void Render()
    {
        // A tick alone is not enough, so a window without a key can never be continued.
        ContinueButton.IsEnabled = SavedCheck.IsChecked == true && _shownKey is not null;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        // Passing null hides the area; the handlers do this after a success to clear an earlier
        // failure.
        ErrorText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SavedCheck_Changed(object sender, RoutedEventArgs e) => Render();

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The key is captured before any await, so a ShowKey during the await cannot change what
        // gets copied.
        var key = _shownKey;
        if (key is null)
        {
            return;
        }
        try
        {
            // The clipboard call runs off the UI thread, and any exception it throws reaches the
            // catch through the await.
            await Task.Run(() => LanroZa.App.Services.Native.SetClipboardText(key));
            CopyText.Text = "Copied";
            ShowError(null);
        }
        catch (Exception ex)
        {
            Log.Error($"recovery key: copy failed (0x{ex.HResult:X8})", ex);
            // A blank exception message is replaced by the HRESULT in eight-digit hex.
            ShowError("Couldn't copy the recovery key: " + (string.IsNullOrWhiteSpace(ex.Message) ? $"error 0x{ex.HResult:X8}" : ex.Message));
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var key = _shownKey;
        if (key is null)
        {
            return;
        }
        try
        {
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "LanroZa Recovery Key"
            };
            picker.FileTypeChoices.Add("Text Document", [".txt"]);
            // A desktop WinUI app must give the picker an owner window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowExtensions.Hwnd(this));
            var file = await picker.PickSaveFileAsync();
            // Null means the user cancelled, so nothing is written and any earlier error stays
            // visible.
            if (file is null)
            {
                return;
            }
            // The timestamp is the local time of saving.
            var text = DocumentText(key, _model.User?.Email, DateTime.Now);
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // title text.
            await File.WriteAllTextAsync(file.Path, text, new System.Text.UTF8Encoding(false));
            ShowError(null);
        }
        catch (Exception ex)
        {
            Log.Error("recovery key: save failed", ex);
            ShowError("Couldn't save the recovery key: " + ex.Message);
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The window stays open here. It closes only when the model sets PendingRecoveryKey to
            // null and OnModelChanged sees it.
            _model.RecoveryKeySaved();
        }
        catch (Exception ex)
        {
            Log.Error("recovery key: continue failed", ex);
            ShowError(ex.Message);
        }
    }

    /// <summary>The plain-text recovery-key document.</summary>
    internal static string DocumentText(string key, string? email, DateTime created)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var sb = new System.Text.StringBuilder();
        sb.Append("LanroZa recovery key\n");
        if (email is not null)
        {
            sb.Append($"Account: {email}\n");
        }
        // The full month name, day and year, then the culture's short time pattern, both formatted
        // with the user's current culture.
        sb.Append($"Created: {created.ToString("MMMM d, yyyy", culture)} at {created.ToString("t", culture)}\n");
        sb.Append('\n');
        sb.Append($"{key}\n");
        sb.Append('\n');
        sb.Append("This key opens your end-to-end encrypted files if you lose access to all your devices.\n");
        sb.Append("Keep it somewhere safe and private. Anyone with this key and your password can read your files.\n");
        return sb.ToString();
    }
}
