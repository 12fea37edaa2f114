/*
 * Drives the encryption settings page from the shared app model: Render rebuilds every status
 * line, card, device row and button from the model plus the last loaded key bundle. ReloadAsync
 * refreshes the account, fetches the key bundle and re-renders, while ModelChanged re-renders on
 * relevant property changes and reloads when the encryption status differs from the one last
 * loaded for. The action handlers run their work through the window's RunAsync, and the busy flag
 * set by WorkAsync disables the turn-on and retry buttons until the work ends.
 */
using System;
using System.Threading.Tasks;
using LanroZa.Core.Models;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LanroZa.App.Views;

/// <summary>
/// Settings ▸ Encryption — where end-to-end encryption is set up and managed.
///
/// Shows the encryption status, the progress of protecting older files and the
/// account's devices, and offers the actions that fit the current state. The key
/// bundle is reloaded after an account refresh whenever the status changes.
/// </summary>
public sealed partial class SettingsEncryptionPage : UserControl, ISettingsPage
{
    private readonly SettingsWindow _window;
    private readonly AppModel _model;

    /// <summary>
    /// Last bundle fetched by ReloadAsync; null until then or after a failed fetch, which hides the
    /// migration card.
    /// </summary>
    private KeyBundle? _bundle;
    /// <summary>
    /// Encryption status the current bundle was loaded for; null forces the next status
    /// notification to reload.
    /// </summary>
    private EncryptionStatus? _loadedFor;
    private bool _isWorking;
    /// <summary>
    /// Generation counter so only the newest reload applies its result.
    /// </summary>
    private int _reload;

    internal SettingsEncryptionPage(SettingsWindow window)
    {
        _window = window;
        _model = window.Model;
        InitializeComponent();
    }

    /// <summary>
    /// Renders at once from the model, then reloads in the background without awaiting.
    /// </summary>
    public void Shown()
    {
        Render();
        _ = ReloadAsync();
    }

    /// <summary>
    /// Clearing this makes any later status notification differ from it, so a reload happens.
    /// </summary>
    public void Hidden() => _loadedFor = null;

    public void ModelChanged(string? property)
    {
        if (property is null or nameof(AppModel.Encryption))
        {
            Render();
            // Only a status that differs from the one last loaded for starts a reload, so repeated
            // notifications for the same status just re-render.
            if (_loadedFor != _model.Encryption) _ = ReloadAsync();
        }
        else if (property is nameof(AppModel.IsSignedIn) or nameof(AppModel.Devices))
        {
            Render();
        }
    }

    private async Task ReloadAsync()
    {
        // Set before the first await so notifications arriving during the refresh do not start a
        // duplicate reload for the same status.
        _loadedFor = _model.Encryption;
        // For example, Shown starts reload 1 and a status change starts reload 2 before it
        // finishes; when reload 1 returns, 1 differs from 2 and its bundle is dropped.
        var reload = ++_reload;

        await _window.RefreshAccountAsync();

        // Stays null when signed out or when fetching fails, and that null is still stored and
        // rendered.
        KeyBundle? bundle = null;
        if (_model.IsSignedIn)
        {
            try
            {
                bundle = await _model.KeyManager.BundleAsync();
            }
            catch (Exception ex)
            {
                Log.Warn("settings: key bundle unavailable: " + ex.Message);
            }
        }

        // Results from a superseded reload or a closed window are discarded rather than rendered.
        if (reload != _reload || _window.IsClosed) return;
        _bundle = bundle;
        Render();
    }

    private void Render()
    {
        var encryption = _model.Encryption;
        var signedIn = _model.IsSignedIn;

        RenderStatus(encryption, signedIn);

        StatusCard.Description = encryption.Kind switch
        {
            EncryptionKind.NotSetUp =>
                "Turn on end-to-end encryption so only your devices can read your files and their names. Files you already have stay as they are for now.",
            EncryptionKind.NeedsApproval =>
                "Approve this PC from a device that has your keys, or use your recovery key.",
            _ =>
                "Only your devices can read your encrypted files and their names, not even LanroZa. Removing a device revokes its access to new sessions.",
        };

        // Shows only while older files and folders are still being protected.
        if (_bundle is { State: KeyState.Enabled or KeyState.Migrating, Migration: { } migration }
            && migration.Total > migration.Done)
        {
            // With Total 120 and Done 45 this reads "75 older files and folders".
            MigrationText.Text = $"{migration.Total - migration.Done} older files and folders";
            MigrationCard.Visibility = Visibility.Visible;
        }
        else
        {
            MigrationCard.Visibility = Visibility.Collapsed;
        }

        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // When signed out, device rows, action cards and buttons are left as last rendered.
        if (!signedIn) return;

        // Device cards are rebuilt from scratch on each render, so repeated renders do not
        // duplicate them.
        DeviceList.Children.Clear();
        foreach (var device in _model.Devices) DeviceList.Children.Add(DeviceCard(device));
        NoDevices.Visibility = _model.Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // At most two action cards show at once: Ready shows recovery key and turn off,
        // NeedsApproval shows approve and reset.
        var kind = encryption.Kind;
        Show(RecoveryKeyCard, kind == EncryptionKind.Ready);
        Show(TurnOffCard, kind == EncryptionKind.Ready);
        Show(TurnOnCard, kind == EncryptionKind.NotSetUp);
        Show(ApproveCard, kind == EncryptionKind.NeedsApproval);
        Show(ResetCard, kind == EncryptionKind.NeedsApproval);
        Show(RetryCard, kind == EncryptionKind.Error);

        // Actions are hidden while the status is unknown or being checked, whatever card flags
        // were set above.
        ActionsPanel.Visibility = kind is EncryptionKind.Unknown or EncryptionKind.Checking
            ? Visibility.Collapsed : Visibility.Visible;
        // Turn on and retry are the buttons tied to WorkAsync's busy flag.
        TurnOnButton.IsEnabled = !_isWorking;
        TurnOnProgress.IsActive = _isWorking;
        TurnOnProgress.Visibility = _isWorking ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.IsEnabled = !_isWorking;
    }

    private void RenderStatus(EncryptionStatus encryption, bool signedIn)
    {
        // Ready with a Disabling key state shows "Turning off" with the Off glyph. Unknown kinds
        // fall back to the status message.
        var (glyph, text, muted) = encryption.Kind switch
        {
            EncryptionKind.Unknown => ((string?)null, signedIn ? "Checking…" : "Not signed in", true),
            EncryptionKind.Checking => ((string?)null, "", true),
            EncryptionKind.NotSetUp => ("\uE785", "Off", true),
            EncryptionKind.Ready => encryption.State == KeyState.Disabling
                ? ("\uE785", "Turning off", false)
                : ("\uE72E", "On", false),
            EncryptionKind.NeedsApproval => ("\uE7BA", "This PC needs approval", false),
            _ => ((string?)null, encryption.Message ?? "Something went wrong", true),
        };

        // The spinner replaces the status text only while checking, when the text is empty anyway.
        StatusProgress.IsActive = encryption.Kind == EncryptionKind.Checking;
        StatusProgress.Visibility = encryption.Kind == EncryptionKind.Checking
            ? Visibility.Visible : Visibility.Collapsed;

        StatusIcon.Glyph = glyph ?? "";
        StatusIcon.Visibility = glyph is null ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Text = text;
        StatusText.Visibility = encryption.Kind == EncryptionKind.Checking ? Visibility.Collapsed : Visibility.Visible;
        // Muted states use the secondary text style and the page's secondary icon style; other
        // states clear the icon style back to null.
        StatusText.Style = (Style)Application.Current.Resources[
            muted ? "SecondaryTextStyle" : "BodyTextBlockStyle"];
        StatusIcon.Style = muted ? (Style)Resources["SecondaryIconStyle"] : null;
    }

    /// <summary>
    /// A device card showing whether the device has keys.
    /// </summary>
    private SettingsCard DeviceCard(Device device)
    {
        // Icon and label follow the same glyph and style choice as the Off and On states of the
        // status line.
        var hasKeys = device.HasKeys;
        var badge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        badge.Children.Add(new FontIcon
        {
            Glyph = hasKeys ? "\uE72E" : "\uE785",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Style = hasKeys ? null : (Style)Resources["SecondaryIconStyle"],
        });
        badge.Children.Add(new TextBlock
        {
            Text = hasKeys ? "Has keys" : "No keys",
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources[
                hasKeys ? "BodyTextBlockStyle" : "SecondaryTextStyle"],
        });

        return new SettingsCard
        {
            Glyph = SettingsAccountPage.PlatformGlyph(device.Platform),
            Header = device.Current ? device.Name + " (this PC)" : device.Name,
            Action = badge,
        };
    }

    private static void Show(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    // ── Actions ────────────────────────────────────────────────────────────

    private async Task WorkAsync(Func<Task> work, string what)
    {
        // Render runs before the await so the buttons disable and the spinner shows immediately.
        _isWorking = true;
        Render();
        try
        {
            await _window.RunAsync(work, what);
        }
        finally
        {
            // In finally so the buttons come back even if RunAsync throws.
            _isWorking = false;
            Render();
        }
    }

    private async void Regenerate_Click(object sender, RoutedEventArgs e) =>
        await _window.RunAsync(async () =>
        {
            if (await _window.Shell.ConfirmAsync(
                    "Create a new recovery key?",
                    "Your current recovery key will stop working. Save the new one somewhere safe.",
                    "Create New Key", destructive: false))
            {
                // Only runs when the confirmation returns true; cancelling does nothing.
                await _model.RegenerateRecoveryKeyAsync();
            }
        }, "create a new recovery key");

    private async void TurnOn_Click(object sender, RoutedEventArgs e) =>
        await WorkAsync(_model.TurnOnEncryptionAsync, "turn on encryption");

    /// <summary>
    /// New files are no longer encrypted once confirmed; the status then reads "Turning off".
    /// </summary>
    private async void TurnOff_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation comes before WorkAsync so the busy state is not shown while the dialog is
        // open.
        if (!await _window.Shell.ConfirmAsync(
                "Turn off encryption?",
                "New files won't be end-to-end encrypted anymore.",
                "Turn Off", destructive: true))
            return;
        await WorkAsync(async () =>
        {
            // Disabling first, then resolving keys, lets the model pick up the changed key state
            // for the next render.
            await _model.KeyManager.DisableAsync();
            await _model.ResolveKeysAsync();
        }, "turn off encryption");
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) =>
        await WorkAsync(_model.ResolveKeysAsync, "check your encryption keys");

    /// <summary>Opens the unlock flow.</summary>
    private void Approve_Click(object sender, RoutedEventArgs e) =>
        _window.Shell.ShowUnlock();

    /// <summary>Opens the reset-encryption flow.</summary>
    private void Reset_Click(object sender, RoutedEventArgs e) =>
        _window.Shell.ShowResetEncryption();
}
