using System.Collections.Concurrent;
using LanroZa.Core.Models;
using LanroZa.Desktop;

namespace LanroZa.Tests.Support;

/// <summary>
/// The app's shell in tests. Posted work runs in order on the thread pool, as on a UI thread;
/// the sign-in page is followed like a browser and its callback handed to the model; everything
/// the model asks to show, open, copy or notify is recorded.
/// </summary>
public sealed class TestShell : IAppShell
{
    private readonly Lock _lock = new();
    private Task _queue = Task.CompletedTask;

    /// <summary>The model the browser hands the sign-in callback to.</summary>
    public AppModel? Model { get; set; }

    /// <summary>When false, the browser stops at the callback and only records it.</summary>
    public bool HandOverCallback { get; set; } = true;

    /// <summary>The last sign-in page visit, finished when its callback has been handled.</summary>
    public Task<Uri>? Browsing { get; private set; }

    /// <summary>What the model asked for, in order: "onboarding", "share:&lt;key&gt;", "open:&lt;uri&gt;", …</summary>
    public ConcurrentQueue<string> Shown { get; } = new();
    public ConcurrentQueue<(string Title, string Body, string? Argument)> Notifications { get; } = new();
    public ConcurrentQueue<string> Copied { get; } = new();
    /// <summary>Exceptions thrown by posted work.</summary>
    public ConcurrentQueue<Exception> Errors { get; } = new();

    public bool LaunchAtLogin { get; set; }
    public string AppVersion => "1.0.0";
    public string DeviceName => "Test PC";

    public void Post(Action action)
    {
        lock (_lock)
            _queue = _queue.ContinueWith(_ =>
            {
                try { action(); }
                catch (Exception error) { Errors.Enqueue(error); }
            }, TaskScheduler.Default);
    }

    public void OpenUri(Uri uri)
    {
        Shown.Enqueue("open:" + uri.AbsoluteUri);
        if (uri.AbsolutePath.EndsWith("/desktop/authorize", StringComparison.Ordinal)) Browsing = BrowseAsync(uri);
    }

    /// <summary>Visits the sign-in page and follows its redirect to the app's callback.</summary>
    private async Task<Uri> BrowseAsync(Uri authorize)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(authorize);
        var callback = response.Headers.Location ?? throw new InvalidOperationException($"no redirect: {response.StatusCode}");
        if (HandOverCallback) await Model!.HandleUriAsync(callback);
        return callback;
    }

    public void OpenPath(string path) => Shown.Enqueue("path:" + path);
    public void RevealPath(string path) => Shown.Enqueue("reveal:" + path);
    public void CopyText(string text) => Copied.Enqueue(text);
    public void Notify(string title, string body, string? argument = null) => Notifications.Enqueue((title, body, argument));
    public void ShowAlert(string message) => Shown.Enqueue("alert:" + message);

    public Task<bool> ConfirmAsync(string title, string message, string confirm, bool destructive = false)
    {
        Shown.Enqueue("confirm:" + title);
        return Task.FromResult(true);
    }

    public void ShowOnboarding() => Shown.Enqueue("onboarding");
    public void ShowUnlock() => Shown.Enqueue("unlock");
    public void ShowRecoveryKey() => Shown.Enqueue("recovery-key");
    public void CloseRecoveryKey() => Shown.Enqueue("close-recovery-key");
    public void ShowResetEncryption() => Shown.Enqueue("reset-encryption");
    public void ShowApproval(PairingRequest request) => Shown.Enqueue("approval:" + request.Id);
    public void ShowShare(ShareTarget target) => Shown.Enqueue("share:" + target.Key);
    public void ShowSearch() => Shown.Enqueue("search");
    public void ShowSettings(string? page = null) => Shown.Enqueue("settings:" + page);
}
