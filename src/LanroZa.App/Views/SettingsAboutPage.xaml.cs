/*
 * Shows the app version, the log and data folders, the self-update status and which device key
 * store holds the wrapping key, and lets the user check for updates, restart into a ready one or
 * open either folder. The constructor renders everything once, and each later Shown re-renders the
 * update and key-store text. Between Shown and Hidden the page listens to the updater's
 * PropertyChanged and redraws the update card on every change. The window calls ModelChanged,
 * which re-reads the key store only when encryption state (or everything) changed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanroZa.Desktop;

namespace LanroZa.App.Views;

public sealed partial class SettingsAboutPage : UserControl, ISettingsPage
{
    private readonly SettingsWindow _window;
    private readonly AppModel _model;
    private readonly Services.Updater _updater;

    /// <summary>
    /// The update card is rendered here as well as in Shown so it is never blank before the first
    /// Shown; the version and folder paths are set only here and not refreshed later.
    /// </summary>
    internal SettingsAboutPage(SettingsWindow window)
    {
        _window = window;
        _model = window.Model;
        _updater = App.Current.Updater;
        InitializeComponent();

        RenderUpdates();
        VersionText.Text = "Version " + window.Shell.AppVersion;
        LogsCard.Description = _model.Paths.Logs;
        DataCard.Description = _model.Paths.DataDirectory;
    }

    public void Shown()
    {
        // The handler is attached only while the page is visible and Hidden removes it, so each
        // Shown must be paired with a Hidden or the card is redrawn once per extra subscription.
        _updater.PropertyChanged += OnUpdaterChanged;
        RenderUpdates();
        // Not awaited, so the page shows straight away and the key-store text fills in when the
        // read finishes.
        RenderKeyStoreAsync();
    }

    public void Hidden() => _updater.PropertyChanged -= OnUpdaterChanged;

    private void OnUpdaterChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Updater changes can still arrive after the settings window closes, and then the controls
        // are left alone.
        if (!_window.IsClosed)
        {
            RenderUpdates();
        }
    }

    public void ModelChanged(string? property)
    {
        // A null property means the whole model changed, so it is treated like an encryption
        // change.
        if (property is null or nameof(AppModel.Encryption))
        {
            RenderKeyStoreAsync();
        }
    }

    // What the wrapping key lives inside. Reading it is a host call, so it's read off
    // the window thread rather than blocking the page appearing.
    private async Task RenderKeyStoreAsync()
    {
        // Any key store other than CngKeyStore, or none at all, shows a dash.
        var store = _model.KeyStore as CngKeyStore;
        if (store is null)
        {
            KeyStoreText.Text = "—";
            return;
        }

        string text;
        try
        {
            // The Provider getter runs on a pool thread; the assignments after the await go back
            // to the page's captured context.
            var provider = await Task.Run(() => store.Provider);
            // Any provider value other than Tpm or Software reads as no key having been made yet.
            text = provider switch
            {
                DeviceKeyProvider.Tpm => "TPM",
                DeviceKeyProvider.Software => "Software (not exportable)",
                _ => "No key yet",
            };
        }
        catch (Exception ex)
        {
            // A failing getter is logged and shown as "Unavailable" rather than surfacing to the
            // caller.
            Log.Warn($"settings: couldn't read the device key provider: {ex.Message}");
            text = "Unavailable";
        }
        // The window may have closed while the read was pending.
        if (!_window.IsClosed)
        {
            KeyStoreText.Text = text;
        }
    }

    private void RenderUpdates()
    {
        var state = _updater.State;
        UpdatesCard.Description = state switch
        {
            Services.UpdateState.Unavailable => "This build isn't installed with Setup, so it doesn't update itself.",
            Services.UpdateState.Checking => "Checking for updates…",
            Services.UpdateState.UpToDate
                => $"LanroZa is up to date. Last checked {Formatting.Relative(_updater.LastChecked ?? DateTimeOffset.Now)}.",
            Services.UpdateState.Downloading
                => $"Downloading version {_updater.AvailableVersion}… {_updater.Progress}%",
            Services.UpdateState.Ready
                => $"Version {_updater.AvailableVersion} is ready. It's installed when LanroZa restarts.",
            Services.UpdateState.Failed
                => _updater.Error ?? "Couldn't check for updates. LanroZa will try again later.",
            _ => "LanroZa checks for updates every hour.",
        };

        // Checking and Downloading show the spinner; the button is disabled in those states and
        // also when updating is Unavailable.
        var busy = state is Services.UpdateState.Checking or Services.UpdateState.Downloading;
        UpdateRing.IsActive = busy;
        UpdateRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.Content = state == Services.UpdateState.Ready ? "Restart to Update" : "Check for Updates";
        UpdateButton.IsEnabled = state
            is not Services.UpdateState.Unavailable
            and not Services.UpdateState.Checking
            and not Services.UpdateState.Downloading;
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // In the Ready state the button restarts the app to install, otherwise it starts a check;
        // neither call is awaited, and the result comes back through OnUpdaterChanged.
        if (_updater.State == Services.UpdateState.Ready)
        {
            App.Current.QuitAsync(true);
        }
        else
        {
            _updater.CheckAsync();
        }
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenFolder(_model.Paths.Logs);

    private void OpenData_Click(object sender, RoutedEventArgs e) => OpenFolder(_model.Paths.DataDirectory);

    private void OpenFolder(string path)
    {
        try
        {
            // The folder is created first so opening it works on a fresh install; if creating it
            // fails, the error is logged and the folder is opened anyway.
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            Log.Warn($"settings: couldn't create {path}: {ex.Message}");
        }
        _window.Shell.OpenPath(path);
    }
}
