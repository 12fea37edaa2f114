/*
 * Implements the app shell for Windows. Post queues work onto the UI dispatcher, the launch
 * methods go through Guard so a failure is logged and shown as an alert, and Notify sends a system
 * toast or hands it to a fallback. Single-instance windows live in WindowSlot fields, which reuse
 * an open window and forget it once it closes. Approval and share windows are kept in dictionaries
 * keyed by request id or share key, and each window's Closed handler removes its own entry. Model
 * must be assigned before any Show method runs, because every window is built from it.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using LanroZa.App.Views;
using LanroZa.Core.Models;
using LanroZa.Desktop;

namespace LanroZa.App.Services;

/// <summary>The Windows-specific behaviour behind the shared UI: windows,
/// notifications, the clipboard and launching files. The
/// pages see none of this; they only see <see cref="IAppShell"/>.
/// </summary>
internal sealed class AppShell : IAppShell
{
    /// <summary>
    /// Post enqueues onto this queue; every window and toast call assumes it runs on this thread.
    /// </summary>
    readonly DispatcherQueue _dispatcher;
    readonly WindowSlot<OnboardingWindow> _onboarding = new();
    readonly WindowSlot<UnlockWindow> _unlock = new();
    readonly WindowSlot<RecoveryKeyWindow> _recoveryKey = new();
    readonly WindowSlot<ResetEncryptionWindow> _reset = new();
    readonly WindowSlot<SettingsWindow> _settings = new();
    /// <summary>
    /// Created on first use and kept from then on: nothing in the shown code clears it, so
    /// ShowSearch toggles the same window each time.
    /// </summary>
    SearchWindow? _search;

    // One window per pairing request.
    readonly Dictionary<string, ApprovalWindow> _approvals = [];
    /// <summary>
    /// Keyed by ShareTarget.Key, so sharing the same target twice brings back the existing window.
    /// </summary>
    readonly Dictionary<string, ShareWindow> _shares = [];
    readonly AppPaths _paths;

    public AppShell(DispatcherQueue dispatcher, AppPaths paths)
    {
        _dispatcher = dispatcher;
        _paths = paths;
    }

    /// <summary>
    /// Starts as null despite its type; the Show methods pass it straight into window constructors,
    /// so it must be set first.
    /// </summary>
    public AppModel Model { get; set; } = null!;
    public AppPaths Paths => _paths;

    public void Post(Action action)
    {
        // TryEnqueue returns false once the queue is shutting down; the action is then dropped
        // with a warning, not run inline.
        if (!_dispatcher.TryEnqueue(() => action()))
            Log.Warn("dispatcher is shutting down; dropped a UI update");
    }

    /// <summary>
    /// On failure the user sees "Couldn't open the link: " followed by the exception message.
    /// </summary>
    public void OpenUri(Uri uri) => Guard(() => SystemIntegration.OpenUri(uri), "open the link");
    public void OpenPath(string path) => Guard(() => SystemIntegration.OpenPath(path), "open the item");
    public void RevealPath(string path) =>
        Guard(() => SystemIntegration.RevealPath(path), "show the item in File Explorer");

    /// <summary>
    /// Unlike the launch methods this is not wrapped in Guard, so any exception reaches the caller.
    /// </summary>
    public void CopyText(string text) => Native.SetClipboardText(text);

    /// <summary>Where a notification goes when the system cannot show one.</summary>
    public Action<string, string, string?>? NotifyFallback { get; set; }

    public void Notify(string title, string body, string? argument = null)
    {
        // The fallback runs only when toasts are unsupported and a fallback is set; unsupported
        // with no fallback still tries to show, and any exception is logged.
        if (!AppNotificationManager.IsSupported() && NotifyFallback is { } fallback)
        {
            fallback(title, body, argument);
            return;
        }
        try
        {
            var notification = new AppNotificationBuilder()
                .AddText(title)
                .AddText(body);
            // Without an argument the toast carries no "action" value.
            if (argument != null)
                notification.AddArgument("action", argument);
            AppNotificationManager.Default.Show(notification.BuildNotification());
        }
        catch (Exception e)
        {
            Log.Error("toast failed", e);
        }
    }

    /// <summary>
    /// The dialog's result is not awaited; this only informs.
    /// </summary>
    public void ShowAlert(string message) =>
        DialogWindow.ShowAsync("LanroZa", message, "OK");

    public Task<bool> ConfirmAsync(string title, string message, string confirm, bool destructive = false) =>
        DialogWindow.ShowAsync(title, message, confirm, "Cancel", destructive);

    public void ShowOnboarding() =>
        _onboarding.Show(() => new OnboardingWindow(Model, this));

    public void ShowUnlock() =>
        _unlock.Show(() => new UnlockWindow(Model, this));

    public void ShowRecoveryKey()
    {
        // Only open the window when there is a key to show.
        if (Model.PendingRecoveryKey != null)
            _recoveryKey.Show(() => new RecoveryKeyWindow(Model));
    }

    public void CloseRecoveryKey() => _recoveryKey.Close();
    public void ShowResetEncryption() =>
        _reset.Show(() => new ResetEncryptionWindow(Model, this));

    public void ShowApproval(PairingRequest request)
    {
        // A repeated request with the same Id reuses its window instead of opening another.
        if (!_approvals.TryGetValue(request.Id, out var window))
        {
            window = new ApprovalWindow(Model, request);
            window.Closed += (_, _) => _approvals.Remove(request.Id);
            _approvals[request.Id] = window;
        }
        window.BringToFront();
    }

    public void ShowShare(Desktop.ShareTarget target)
    {
        var key = target.Key;
        if (!_shares.TryGetValue(key, out var window))
        {
            window = new ShareWindow(Model, target);
            window.Closed += (_, _) => _shares.Remove(key);
            _shares[key] = window;
        }
        window.BringToFront();
    }

    public void ShowSearch() => (_search ??= new SearchWindow(Model, this)).Toggle();
    public void ShowSettings(string? page = null)
    {
        // Show returns the open window or the new one, so Navigate works in both cases.
        var window = _settings.Show(() => new SettingsWindow(Model, this));
        if (page != null) window.Navigate(page);
    }

    public bool LaunchAtLogin
    {
        get => SystemIntegration.GetLaunchAtLogin(_paths);
        set => SystemIntegration.SetLaunchAtLogin(_paths, value);
    }

    public string AppVersion =>
        typeof(AppShell).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string DeviceName
    {
        get
        {
            try
            {
                var name = new Windows.Security.ExchangeActiveSyncProvisioning
                    .EasClientDeviceInformation().FriendlyName;
                // A blank friendly name, like a failed lookup below, falls back to the machine
                // name.
                return string.IsNullOrWhiteSpace(name) ? Environment.MachineName : name;
            }
            catch (Exception e)
            {
                Log.Warn("device name unavailable: " + e.Message);
                return Environment.MachineName;
            }
        }
    }

    /// <summary>One place for "run it and, if it fails, say what failed".</summary>
    void Guard(Action action, string what)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Log.Error("couldn't " + what, e);
            ShowAlert($"Couldn't {what}: {e.Message}");
        }
    }

    /// <summary>A window that can be closed and asked for again: asking while it
    /// is open brings it forward rather than stacking a second copy.</summary>
    sealed class WindowSlot<T> where T : Window
    {
        T? _window;

        public T Show(Func<T> create)
        {
            if (_window == null)
            {
                var window = create();
                window.Closed += (_, _) =>
                {
                    // Clears the slot only if it still holds this window, so a Closed event from
                    // an earlier window cannot empty a slot that now holds a newer one.
                    if (ReferenceEquals(_window, window)) _window = null;
                };
                _window = window;
            }
            _window.BringToFront();
            return _window;
        }

        /// <summary>
        /// Does nothing when no window is open; the slot itself empties through the Closed handler.
        /// </summary>
        public void Close() => _window?.Close();
    }
}
