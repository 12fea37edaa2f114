using LanroZa.App.Services;
using LanroZa.Desktop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LanroZa.App.Views;

/// <summary>
/// Storage settings: the account usage bars and the Free up space action. Free up space leaves the files
/// reachable, so the only confirmation is that this PC copy goes away, never that anything is deleted.
/// </summary>
public sealed partial class SettingsStoragePage : UserControl, ISettingsPage
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(3);

    private readonly SettingsWindow _window;
    private readonly AppModel _model;
    private readonly DispatcherQueueTimerHolder _timer;
    private CancellationTokenSource? _scan;
    /// <summary>
    /// Null until the first reading finishes, which shows "—" in both fields.
    /// </summary>
    private (long Downloaded, long Kept)? _usage;
    private bool _isFreeing;

    internal SettingsStoragePage(SettingsWindow window)
    {
        _window = window;
        _model = window.Model;
        InitializeComponent();
        Usage.Model = _model;
        _timer = new DispatcherQueueTimerHolder(RefreshInterval, () => _ = ScanAsync());
    }

    public void Shown()
    {
        Render();
        _ = ScanAsync();
        _timer.Start();
    }

    public void Hidden()
    {
        _timer.Stop();
        // Clearing the field lets the next Shown start a reading at once rather than wait on the
        // cancelled one.
        _scan?.Cancel();
        _scan = null;
    }

    public void ModelChanged(string? property)
    {
        if (property is null or nameof(AppModel.IsSignedIn) or nameof(AppModel.Storage) or nameof(AppModel.Billing)
            or nameof(AppModel.Host)) Render();
    }

    /// <summary>Measures this PC's copy in the background while this page is shown; overlapping readings
    /// are dropped.</summary>
    private async Task ScanAsync()
    {
        // At most one reading runs at a time, and a tick that lands during one is skipped.
        if (_scan is not null) return;
        var scan = new CancellationTokenSource();
        _scan = scan;
        try
        {
            var usage = await _model.LocalUsageAsync(scan.Token);
            // A reading that finishes after Hidden or after the window closed is thrown away.
            if (!scan.IsCancellationRequested && !_window.IsClosed)
            {
                _usage = usage;
                Render();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Warn("settings: couldn't measure the LanroZa folder: " + e.Message); }
        finally
        {
            // Hidden or a newer reading may own the field by now, so clear it only if it is still
            // this one.
            if (ReferenceEquals(_scan, scan)) _scan = null;
            scan.Dispose();
        }
    }

    private void Render()
    {
        AccountPanel.Visibility = _model.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        Usage.Render();

        DownloadedText.Text = _usage is { } u ? Formatting.Bytes(u.Downloaded) : "—";
        KeptText.Text = _usage is { } k ? Formatting.Bytes(k.Kept) : "—";

        // Only what's downloaded beyond the files kept on this PC can be given back.
        bool anyLocal = _usage is { } v && v.Downloaded > v.Kept;
        // With 4 GB downloaded and 4 GB kept there is nothing to free, so the button stays
        // disabled. It also needs a Host.
        FreeUpButton.IsEnabled = anyLocal && !_isFreeing && _model.Host is not null;
        FreeUpProgress.IsActive = _isFreeing;
        FreeUpProgress.Visibility = _isFreeing ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void FreeUp_Click(object sender, RoutedEventArgs e)
    {
        await _window.RunAsync(async () =>
        {
            if (!await _window.Shell.ConfirmAsync("Free up space on this PC?",
                "Downloaded files become online-only again. They stay in LanroZa and download again when you open them. "
                + "Files you keep on this PC aren't affected.", "Free Up Space"))
                return;
            _isFreeing = true;
            Render();
            try { await _model.FreeUpSpaceAsync(); } finally { _isFreeing = false; Render(); }
            // Re-measures after freeing, and returns at once if a timer reading is already
            // running.
            await ScanAsync();
        }, "free up space");
    }
}
