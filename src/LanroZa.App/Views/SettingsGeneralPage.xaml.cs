/*
 * Keeps the general settings page in step with the app model. Render copies launch-at-sign-in, the
 * folder path and the move state into the controls. It runs when the page is shown, or when the
 * model reports a change to one of those properties or a null (whole-model) change. The switch
 * writes back to the model only on user toggles. Changing the folder picks a folder, skips the
 * current one, confirms unless the folder is empty, and shows progress while the model moves.
 */
using LanroZa.App.Services;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace LanroZa.App.Views;

/// <summary>
/// General settings: where the LanroZa folder lives, launching at sign-in, and setting up again.
/// </summary>
public sealed partial class SettingsGeneralPage : UserControl, ISettingsPage
{
    private readonly SettingsWindow _window;
    private readonly AppModel _model;
    /// <summary>
    /// _rendering marks Render's own write to the switch so the toggle handler ignores it, and
    /// _isMoving disables the folder buttons and shows progress while a move runs.
    /// </summary>
    private bool _rendering, _isMoving;

    internal SettingsGeneralPage(SettingsWindow window)
    {
        _window = window;
        _model = window.Model;
        InitializeComponent();
    }

    public void Shown() => Render();
    public void Hidden() { }

    public void ModelChanged(string? property)
    {
        if (property is nameof(AppModel.LaunchAtLogin) or nameof(AppModel.SyncRootPath) or nameof(AppModel.Host) or null) Render();
    }

    private void Render()
    {
        // Setting IsOn raises Toggled, and this flag stops that from writing the same value back
        // to the model.
        _rendering = true;
        LaunchAtLoginSwitch.IsOn = _model.LaunchAtLogin;
        _rendering = false;
        FolderCard.Description = _model.SyncRootPath;
        ChangeFolderButton.IsEnabled = !_isMoving;
        OpenFolderButton.IsEnabled = !_isMoving;
        FolderProgress.IsActive = _isMoving;
        FolderProgress.Visibility = _isMoving ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LaunchAtLogin_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_rendering && LaunchAtLoginSwitch.IsOn != _model.LaunchAtLogin) _model.LaunchAtLogin = LaunchAtLoginSwitch.IsOn;
    }

    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        await _window.RunAsync(async () =>
        {
            // The picker window owns the dialog, and this is a separate window, so WinUI's XamlRoot rule never applies.
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder, FileTypeFilter = { "*" } };
            // A desktop WinUI picker needs its owner window handle before it can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, _window.Hwnd());

            if (await picker.PickSingleFolderAsync() is not { } folder) return;
            // Full paths are compared ignoring case, so picking the current folder again, even in
            // other letter case, does nothing.
            if (string.Equals(System.IO.Path.GetFullPath(folder.Path), _model.SyncRootPath,
                System.StringComparison.OrdinalIgnoreCase)) return;

            // An empty folder asks nothing first.
            bool empty = !System.IO.Directory.EnumerateFileSystemEntries(folder.Path).Any();
            if (!empty && !await _window.Shell.ConfirmAsync("Move the LanroZa folder?",
                $"LanroZa will be set up again in {folder.Path}. Your files stay in your account; files kept on this PC download again.", "Move")) return;

            _isMoving = true;
            Render();
            // The finally clears the flag even when the move throws, so the buttons are enabled
            // again.
            try { await _model.ChangeFolderAsync(folder.Path); } finally { _isMoving = false; Render(); }
        }, "move the LanroZa folder");
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => _model.OpenFolder();

    private void ShowSetup_Click(object sender, RoutedEventArgs e) => _window.Shell.ShowOnboarding();
}
