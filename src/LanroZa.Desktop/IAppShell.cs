using LanroZa.Core.Models;

namespace LanroZa.Desktop;

/// <summary>
/// The shell role: tray, menu, notifications, launch-at-login. The app's deferred
/// work arrives off-thread, so the shell marshals it onto its own UI thread.
/// </summary>
public interface IAppShell
{
    /// <summary>Marshal work onto the shell's UI thread.</summary>
    void Post(Action action);

    void OpenUri(Uri uri);
    void OpenPath(string path);
    void RevealPath(string path);
    void CopyText(string text);

    /// <summary>Shows a notification with a title and body.</summary>
    void Notify(string title, string body, string? argument = null);

    /// <summary>
    /// Alert-worthy copy: the shell chooses how to present it.
    /// </summary>
    void ShowAlert(string message);

    /// <summary>
    /// Yes/No consent; destructive=true marks the confirmed action as destructive.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string confirm, bool destructive = false);

    void ShowOnboarding();
    void ShowUnlock();
    void ShowRecoveryKey();
    /// <summary>
    /// Recovery key is the only window with a close call here; the other Show methods have no
    /// matching close.
    /// </summary>
    void CloseRecoveryKey();
    void ShowResetEncryption();
    void ShowApproval(PairingRequest request);
    void ShowShare(ShareTarget target);
    void ShowSearch();
    void ShowSettings(string? page = null);

    /// <summary>
    /// LaunchAtLogin is the only settable member; AppVersion and DeviceName are read-only.
    /// </summary>
    bool LaunchAtLogin { get; set; }
    string AppVersion { get; }
    string DeviceName { get; }
}
