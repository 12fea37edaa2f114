/*
 * Shows either a sign-in prompt or the signed-in account: profile, storage usage and the list of
 * devices, each device except this PC with a Remove button. Shown renders from the model's current
 * data and then asks the window to refresh the account; the fresh data arrives through
 * ModelChanged, which re-renders only for the properties in Watched. Device removal and sign-out
 * go through the window's RunAsync with a short label for that action.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanroZa.Core.Models;
using LanroZa.Desktop;

namespace LanroZa.App.Views;

public sealed partial class SettingsAccountPage : UserControl, ISettingsPage
{
    /// <summary>
    /// Null is included so that a change to the whole model also re-renders the page.
    /// </summary>
    private static readonly HashSet<string?> Watched = new() { null, nameof(AppModel.IsSignedIn),
        nameof(AppModel.IsSigningIn), nameof(AppModel.User), nameof(AppModel.Storage),
        nameof(AppModel.Billing), nameof(AppModel.Devices) };

    private readonly SettingsWindow _window;
    private readonly AppModel _model;

    internal SettingsAccountPage(SettingsWindow window)
    {
        _window = window;
        _model = window.Model;
        InitializeComponent();
        // The usage view reads from the same model; Render refreshes it alongside the profile.
        Usage.Model = _model;
    }

    public void Shown()
    {
        Render();
        // Cached data shows at once, and the refreshed values come back later through
        // ModelChanged.
        _window.RefreshAccountAsync();
    }

    public void Hidden()
    {
    }

    public void ModelChanged(string? property)
    {
        if (Watched.Contains(property))
        {
            Render();
        }
    }

    private void Render()
    {
        var signedIn = _model.IsSignedIn;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedOutPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // When signed out, the profile, usage and device controls are not updated and stay hidden.
        if (!signedIn)
        {
            // While a sign-in is already in progress, the button offers a retry instead.
            SignInButton.Content = _model.IsSigningIn ? "Retry Sign In" : "Sign In with Browser";
            return;
        }

        ProfileCard.Header = _model.User?.DisplayName ?? "—";
        ProfileCard.Description = _model.User?.Email ?? "—";
        Usage.Render();

        // The list is rebuilt on every render; for example, three devices give three cards, and
        // zero devices shows the NoDevices text instead.
        DeviceList.Children.Clear();
        foreach (var device in _model.Devices)
        {
            DeviceList.Children.Add(DeviceCard(device));
        }
        NoDevices.Visibility = _model.Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private SettingsCard DeviceCard(Device device)
    {
        var detail = "Last active " + Formatting.Relative(device.LastSeenAt);
        var card = new SettingsCard
        {
            Glyph = PlatformGlyph(device.Platform),
            Header = device.Name,
            Description = device.Current ? "This PC · " + detail : detail,
        };
        // The card for this PC has no Remove button.
        if (!device.Current)
        {
            var remove = new Button { Content = "Remove" };
            remove.Click += async (_, _) =>
            {
                // The button is disabled while the revoke runs so it can't be clicked again, and
                // re-enabled once RunAsync returns.
                remove.IsEnabled = false;
                await _window.RunAsync(() => _model.RevokeDeviceAsync(device), "remove " + device.Name);
                remove.IsEnabled = true;
            };
            card.Action = remove;
        }
        return card;
    }

    internal static string PlatformGlyph(DevicePlatform platform) => platform switch
    {
        DevicePlatform.Windows => "\uE977",
        DevicePlatform.Mac => "\uE7F8",
        DevicePlatform.Android => "\uE774",
        _ => "\uE7F8",
    };

    private void ManageOnWeb_Click(object sender, RoutedEventArgs e) => _model.OpenAccountInBrowser();

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await _window.RunAsync(_model.ConfirmSignOutAsync, "sign out");
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e) => _model.OpenDeleteAccount();

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Starting sign-in is synchronous here; a throw is logged and shown to the user in an
        // alert.
        try
        {
            _model.SignIn();
        }
        catch (Exception ex)
        {
            Log.Error("settings: sign-in failed to start", ex);
            _window.Shell.ShowAlert($"Couldn't start sign-in: {ex.Message}");
        }
    }
}
