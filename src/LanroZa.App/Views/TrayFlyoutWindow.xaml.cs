/*
 * Drives the tray status window. The constructor hooks model changes, updater changes,
 * recent-activity changes and a 30-second timer to Render, and each of these redraws only while
 * IsShown is true. ShowNear renders, starts a background refresh, picks an anchor, positions the
 * window with Place, then marks it shown and starts the timer. Hide undoes the flag and the timer.
 * Every button handler goes through Run, which hides the window before acting, and losing
 * activation hides it too.
 */
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LanroZa.App.Services;
using static LanroZa.App.Services.Native;
using LanroZa.Core.Models;
using LanroZa.Desktop;
using LanroZa.Core.Store;
using LanroZa.Core.Uploads;

namespace LanroZa.App.Views;

/// <summary>The status flyout that drops down beside the tray icon.</summary>
public sealed partial class TrayFlyoutWindow : Window
{
    /// <summary>
    /// Width in device-independent units, which Place multiplies by the monitor scale: at scale 1.5
    /// the window is 540 pixels wide.
    /// </summary>
    private const double FlyoutWidth = 360;

    private readonly AppModel _model;
    private readonly IAppShell _shell;
    private readonly Action _quit;
    private readonly Updater _updater;
    private readonly Action _restartToUpdate;
    private readonly DispatcherQueueTimerHolder _ticker;
    /// <summary>
    /// Kept so Place can reposition the window later, when the panel's height changes while it is
    /// shown.
    /// </summary>
    private POINT _anchor;

    internal TrayFlyoutWindow(AppModel model, IAppShell shell, Updater updater, Action quit, Action restartToUpdate)
    {
        _model = model;
        _shell = shell;
        _updater = updater;
        _quit = quit;
        _restartToUpdate = restartToUpdate;
        InitializeComponent();

        this.UsePopupChrome("LanroZa", new DesktopAcrylicBackdrop());
        // Clicking anywhere outside the flyout deactivates it, which dismisses it.
        Activated += (_, e) => { if (e.WindowActivationState == WindowActivationState.Deactivated) Hide(); };

        _model.PropertyChanged += OnModelChanged;
        _updater.PropertyChanged += (_, _) => { if (IsShown) Render(); };
        _model.RecentActivity.CollectionChanged += (_, _) => { if (IsShown) Render(); };
        // Redraws so the relative times in the activity list stay current; it only ticks between
        // ShowNear and Hide.
        _ticker = new DispatcherQueueTimerHolder(TimeSpan.FromSeconds(30), () => { if (IsShown) Render(); });
        // The 0.5 threshold ignores sub-pixel jitter, so only a real change in content height
        // moves and resizes the window.
        Panel.SizeChanged += (_, e) => { if (IsShown && Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > 0.5) Place(); };
    }

    public bool IsShown { get; private set; }

    /// <summary>Brings the flyout up, centered on the anchor point.</summary>
    /// <param name="icon">The tray icon's rectangle - used when no anchor is given.</param>
    /// <param name="anchor">Where to align the flyout; falls back to the icon, then to the cursor.</param>
    internal void ShowNear(RECT? icon, POINT? anchor)
    {
        // Render runs before Place so the panel's desired height, which Place measures, matches
        // the current content.
        Render();
        // The refresh is not awaited. Its results arrive through PropertyChanged and redraw the
        // window, since IsShown is set by then.
        _ = RefreshAsync();

        // Fallback order is the explicit anchor, then the icon's top centre, then the cursor. An
        // icon spanning Left 100 to Right 140 with Top 1000 gives (120, 1000).
        _anchor = anchor ?? (icon is { } rect
            ? new POINT { X = (rect.Left + rect.Right) / 2, Y = rect.Top }
            : Cursor());
        Place();

        IsShown = true;
        _ticker.Start();
        this.BringToFront();
    }

    private void Place()
    {
        // Placement is computed in physical pixels, using the work area and scale of the monitor
        // under the anchor.
        var (work, scale) = Native.MonitorAt(_anchor);
        Panel.Measure(new Size(FlyoutWidth, double.PositiveInfinity));
        var width = (int)Math.Round(FlyoutWidth * scale);
        // The content height is held between 200 and 640 units before scaling. A desired height of
        // 800 at scale 1.25 becomes 640 × 1.25 = 800 pixels.
        var height = (int)Math.Round(Math.Min(Math.Max(Panel.DesiredSize.Height, 200), 640) * scale);
        var margin = (int)Math.Round(12 * scale);

        // Centered on the anchor, kept inside the work area.
        var x = Math.Clamp(_anchor.X - width / 2, work.Left + margin, work.Right - width - margin);

        // An anchor in the lower half means the tray is at the bottom. With a work area from 0 to
        // 1040 and an anchor Y of 1000, y = 1040 − height − margin.
        var up = _anchor.Y > (work.Top + work.Bottom) / 2;
        var y = up ? work.Bottom - height - margin : work.Top + margin;

        AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
    }

    public void Hide()
    {
        // The flag is cleared first so that late events stop redrawing a hidden window.
        IsShown = false;
        _ticker.Stop();
        AppWindow.Hide();
    }

    private static POINT Cursor()
    {
        Native.GetCursorPos(out var point);
        return point;
    }

    private async Task RefreshAsync()
    {
        _model.RefreshUploads();
        // ConfigureAwait(true) keeps the continuations on the UI thread. Pairing requests are
        // fetched only after the account refresh completes.
        await _model.RefreshAccountAsync().ConfigureAwait(true);
        await _model.RefreshPairingRequestsAsync().ConfigureAwait(true);
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (IsShown) Render();
    }

    private void Render()
    {
        var status = _model.Status;
        StatusTitle.Text = status.Title;

        // The restart button appears only once an update is ready, while the version text shows
        // whenever a version is known.
        UpdateButton.Visibility = _updater.State == UpdateState.Ready ? Visibility.Visible : Visibility.Collapsed;
        UpdateRow.Detail = _updater.AvailableVersion is { } version ? $"Version {version}" : "";

        StatusIcon.Glyph = status.Kind switch
        {
            DriveStatusKind.NeedsSetup => "\uE7BA",
            DriveStatusKind.Syncing => "\uF384",
            DriveStatusKind.Uploading => "\uE898",
            DriveStatusKind.UpToDate => "\uE930",
            DriveStatusKind.Problem => "\uE783",
            _ => "\uE895",
        };
        // Only the up-to-date state uses the accent colour; every other state uses the secondary
        // text colour.
        StatusIcon.Foreground = (Brush)Application.Current.Resources[
            status.Kind == DriveStatusKind.UpToDate ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush"];

        StatusMessage.Text = status.Message ?? "";
        StatusMessage.Visibility = status.Message is null ? Visibility.Collapsed : Visibility.Visible;
        SetUpButton.Visibility = status.Kind == DriveStatusKind.NeedsSetup ? Visibility.Visible : Visibility.Collapsed;

        // Each row keeps the request Id, and a request without a device name is shown as "New
        // Device".
        var pairings = _model.PairingRequests.Select(r => new PairingRow(r.Id, $"Approve {r.DeviceName ?? "New Device"}…")).ToList();
        PairingList.ItemsSource = pairings;
        PairingSection.Visibility = pairings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var uploads = _model.Uploads.Take(5).Select(UploadRowFor).ToList();
        UploadList.ItemsSource = uploads;
        UploadSection.Visibility = uploads.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With 8 uploads, 5 rows are shown with "and 3 more"; with 5 or fewer uploads the next
        // line hides this text.
        MoreUploads.Text = $"and {_model.Uploads.Count - 5} more";
        MoreUploads.Visibility = _model.Uploads.Count > 5 ? Visibility.Visible : Visibility.Collapsed;

        var activity = _model.RecentActivity.Take(5)
            .Select(a => new ActivityRow(a.Name, a.Detail, ActivityGlyph(a.Kind), Formatting.Relative(a.At))).ToList();
        ActivityList.ItemsSource = activity;
        ActivitySection.Visibility = activity.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (_model.Storage is { } storage)
        {
            // The fill is capped at 1, and a limit of 0 or less gives an empty bar. Used 3 GB
            // against a 2 GB limit shows as full.
            StorageBar.Value = storage.Limit > 0 ? Math.Min(1.0, (double)storage.Used / storage.Limit) : 0;
            StorageText.Text = $"{Formatting.Bytes(storage.Used)} of {Formatting.Bytes(storage.Limit)} used";
            StorageSection.Visibility = Visibility.Visible;
        }
        else
        {
            StorageSection.Visibility = Visibility.Collapsed;
        }
    }

    private UploadRow UploadRowFor(UploadRecord upload)
    {
        var progress = _model.ProgressOf(upload.Id);
        var detail = upload.Status switch
        {
            UploadStatus.Failed => "Failed",
            UploadStatus.Pending => upload.Attempts > 0 ? "Waiting to retry" : "Waiting",
            _ => progress is null ? "Starting…" : $"{Formatting.Bytes(progress.BytesSent)} of {Formatting.Bytes(progress.TotalBytes)}",
        };
        // 25 of 200 bytes gives 12.5. When there is no progress or the total is zero, the result
        // is 0.
        var percent = progress is { TotalBytes: > 0 } p ? Math.Min(100.0, 100.0 * p.BytesSent / p.TotalBytes) : 0;
        // The progress bar is visible only while the upload is actively sending.
        var uploading = upload.Status == UploadStatus.Uploading;
        return new UploadRow(upload.Name, detail, upload.Status == UploadStatus.Failed ? "\uE7BA" : "\uE898", percent,
            uploading ? Visibility.Visible : Visibility.Collapsed, upload.LastError);
    }

    private static string ActivityGlyph(ActivityKind kind) => kind switch
    {
        ActivityKind.Uploaded => "\uE898",
        ActivityKind.Downloaded => "\uE896",
        ActivityKind.LinkCopied => "\uE71B",
        _ => "\uE7BA",
    };

    /// <summary>
    /// Hiding first ensures the flyout is gone before the action opens another window or quits.
    /// </summary>
    private void Run(Action action)
    {
        Hide();
        action();
    }

    private void SetUp_Click(object sender, RoutedEventArgs e) => Run(() =>
    {
        // Unlock is offered only to a signed-in user whose encryption awaits approval; everyone
        // else gets onboarding.
        if (_model.IsSignedIn && _model.Encryption.Kind == EncryptionKind.NeedsApproval)
            _shell.ShowUnlock();
        else _shell.ShowOnboarding();
    });
    /// <summary>
    /// The sender's Tag must hold a string request Id. The returned task is not awaited by Run.
    /// </summary>
    private void Approve_Click(object sender, RoutedEventArgs e) => Run(() => _model.ShowApprovalAsync((string)((Button)sender).Tag!));
    private void OpenFolder_Click(object sender, RoutedEventArgs e) => Run(_model.OpenFolder);
    private void OpenWeb_Click(object sender, RoutedEventArgs e) => Run(_model.OpenWebApp);
    private void Search_Click(object sender, RoutedEventArgs e) => Run(_shell.ShowSearch);
    private void Settings_Click(object sender, RoutedEventArgs e) => Run(() => _shell.ShowSettings());
    private void Quit_Click(object sender, RoutedEventArgs e) => Run(_quit);
    private void RestartToUpdate_Click(object sender, RoutedEventArgs e) => Run(_restartToUpdate);
}
