/*
 * Shows a share window driven by a ShareController: the controller holds the share's state and
 * does the server calls, and the window redraws itself from that state after every
 * PropertyChanged, picking which panel to show by the controller's phase. The first load starts
 * when the root element loads. Later activations refresh the share, at most once every 3 seconds
 * and only when it is Ready and idle. User actions go through RunAsync, which logs exceptions and
 * turns them into the controller's Error text instead of throwing them. The _syncing flag keeps
 * programmatic control updates from being read back as user edits, _dialogOpen allows one
 * ContentDialog at a time, and _closed stops rendering and error writes once the window has closed
 * and its handlers are detached.
 */
using System.Text;
using LanroZa.App.Services;
using LanroZa.Core.Models;
using LanroZa.Core.Shares;
using LanroZa.Desktop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace LanroZa.App.Views;

public sealed partial class ShareWindow : Window
{
    /// <summary>
    /// Used for the window's chrome setup and, in FitHeight, as the measuring width before the
    /// scroller has had its first layout.
    /// </summary>
    private const double WindowWidth = 560;
    // The height of the caption band that carries the standard chrome.
    private const double TitleBarHeight = 32;

    /// <summary>
    /// One controller per window. It is closed and unsubscribed in OnClosed, so no Render runs for
    /// a window that has closed.
    /// </summary>
    private readonly ShareController _controller;
    /// <summary>
    /// One-shot timer that puts the Copy button's label back 1.5 seconds after the last successful
    /// copy.
    /// </summary>
    private readonly DispatcherQueueTimer _copiedTimer;
    // The expiry option the user has picked.
    private Expiry _expiry = Expiry.Never;
    // The expiry the option and pickers were last derived from, so unrelated
    // re-renders leave an edit in progress alone.
    private bool _expiryShown;
    /// <summary>
    /// Compared with share.ExpiresAt in SyncExpiry; null means the share last had no expiry.
    /// </summary>
    private DateTimeOffset? _shownExpiresAt;
    /// <summary>
    /// True while code sets ExpiryBox or the pickers, so their change handlers return instead of
    /// saving the value back.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Makes sure Loaded starts LoadAsync only once even if it fires again; Retry calls LoadAsync
    /// directly and does not check this flag.
    /// </summary>
    private bool _loadStarted;
    /// <summary>
    /// Set by ShowDialogAsync for as long as a dialog is showing. It blocks a second dialog,
    /// Escape-to-close and refresh on activation.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// Collapses several QueueFit calls made before the queued fit runs into a single FitHeight.
    /// </summary>
    private bool _fitQueued;
    private bool _closed;
    /// <summary>
    /// Null before the first Render, so the first phase always counts as new.
    /// </summary>
    private SharePhase? _renderedPhase;
    /// <summary>
    /// MinValue so the first activation is never throttled.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;

    internal ShareWindow(AppModel model, ShareTarget target)
    {
        _controller = new ShareController(model, target);
        InitializeComponent();
        this.UseStandardChrome("Share", TitleBar, WindowWidth, 300);

        var name = _controller.Name;
        HeaderIcon.Glyph = SearchFileKind.Glyph(name, _controller.IsFolder);
        HeaderIcon.Foreground = (Brush)Application.Current.Resources[
            _controller.IsFolder ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush"]!;
        HeaderTitle.Text = $"Share “{name}”";
        ToolTipService.SetToolTip(HeaderTitle, name);
        RevokedText.Text = $"This link was deleted. People who have it can't open “{name}” anymore.";

        // The timer comes from the window's DispatcherQueue, so Tick runs on the UI thread and can
        // set CopyButton directly.
        _copiedTimer = DispatcherQueue.CreateTimer();
        _copiedTimer.Interval = TimeSpan.FromSeconds(1.5);
        _copiedTimer.IsRepeating = false;
        _copiedTimer.Tick += OnCopiedTimerTick;

        _controller.PropertyChanged += OnControllerChanged;
        Activated += OnActivated;
        Root.Loaded += OnRootLoaded;
        Closed += OnClosed;
        // An initial Render makes the panels match the starting phase before Loaded starts the
        // load.
        Render();
    }

    private void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        if (_loadStarted) return;
        _loadStarted = true;
        _ = RunAsync(_controller.LoadAsync);
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Reads whatever changed meanwhile. Never over a dialog or an operation
        // already in flight.
        if (e.WindowActivationState == WindowActivationState.Deactivated || _dialogOpen) return;
        // Refresh only replaces a loaded share: not while loading, failed or revoked, and never
        // while an operation is running.
        if (_controller.Phase != SharePhase.Ready || _controller.IsBusy) return;
        // For example, an activation 2 s after the last refresh is skipped, but one at 3 s or
        // later refreshes.
        if (DateTimeOffset.UtcNow - _lastRefresh < TimeSpan.FromSeconds(3)) return;
        _lastRefresh = DateTimeOffset.UtcNow;
        _ = RunAsync(_controller.RefreshAsync);
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Set first, so any Render or error write set off while the controller closes returns
        // early.
        _closed = true;
        _controller.Close();
        _controller.PropertyChanged -= OnControllerChanged;
        Activated -= OnActivated;
        Root.Loaded -= OnRootLoaded;
        _copiedTimer.Stop();
        _copiedTimer.Tick -= OnCopiedTimerTick;
    }

    private void OnControllerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Render();

    // Errors are reported in the window, never thrown onward.
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception error)
        {
            Log.Error("share window action failed", error);
            // If the window closed while the action was running, the failure is only logged.
            if (!_closed) _controller.Error = AppModel.ShareErrorMessage(error);
        }
    }

    // MARK: Rendering

    /// <summary>Shows the panel for the controller's phase and what goes with it; a new phase
    /// also moves the focus to its main button.</summary>
    private void Render()
    {
        // Controller changes can still arrive after close; they leave the controls alone.
        if (_closed) return;
        var phase = _controller.Phase;
        LoadingPanel.Visibility = VisibleIf(phase == SharePhase.Loading);
        FailedPanel.Visibility = VisibleIf(phase == SharePhase.Failed);
        RevokedPanel.Visibility = VisibleIf(phase == SharePhase.Revoked);
        ReadyPanel.Visibility = VisibleIf(phase == SharePhase.Ready);
        Footer.Visibility = VisibleIf(phase == SharePhase.Ready);

        // A file still uploading has no activity while it loads; its upload status is in the
        // header instead.
        LoadingText.Text = _controller.Activity ?? "";
        LoadingText.Visibility = VisibleIf(_controller.Activity is not null);
        // Shows Done and Total as given, for example Done 3 and Total 10 give "3 of 10".
        LoadingProgress.Text = _controller.Progress is { } progress ? $"{progress.Done} of {progress.Total}" : "";
        HeaderDetail.Text = _controller.UploadStatus ?? "";
        HeaderDetail.Visibility = VisibleIf(_controller.UploadStatus is not null);
        FailedText.Text = _controller.Failure ?? "";
        RetryButton.IsEnabled = !_controller.IsBusy;
        ErrorText.Text = _controller.Error ?? "";
        ErrorText.Visibility = VisibleIf(_controller.Error is not null);

        // The share's details are filled in only when Ready and a share exists. Otherwise the
        // ready panel is hidden and keeps whatever it last showed.
        if (phase == SharePhase.Ready && _controller.Share is { } share) RenderShare(share);

        // Focus moves only when the phase changes, so later re-renders in the same phase don't
        // take focus from what the user is typing into. Loading has no main button.
        if (phase != _renderedPhase)
        {
            _renderedPhase = phase;
            Control? main = phase switch
            {
                SharePhase.Failed => RetryButton,
                SharePhase.Revoked => RevokedDoneButton,
                SharePhase.Ready => CopyButton,
                _ => null,
            };
            main?.Focus(FocusState.Programmatic);
        }
        // Every render asks for a resize because text, panels or the warning can change the
        // height.
        QueueFit();
    }

    private void RenderShare(Share share)
    {
        LinkBox.Text = _controller.Link?.AbsoluteUri ?? "";
        // With no link the box is empty and Copy is disabled.
        CopyButton.IsEnabled = _controller.Link is not null;

        var warning = _controller.Warning;
        WarningBar.Message = warning ?? "";
        WarningBar.IsOpen = warning is not null;

        SyncExpiry(share);

        PasswordOn.Visibility = VisibleIf(share.PasswordProtected);
        SetPasswordButton.Visibility = VisibleIf(!share.PasswordProtected);
        ChangePasswordButton.Visibility = VisibleIf(share.PasswordProtected);
        RemovePasswordButton.Visibility = VisibleIf(share.PasswordProtected);

        // N0 groups thousands by the current culture, e.g. 12345 becomes "12,345" in English (US).
        ViewsText.Text = share.Views.ToString("N0");
        DownloadsText.Text = share.Downloads.ToString("N0");
        LastOpenedText.Text = share.LastAccessedAt is { } opened ? Formatting.Relative(opened) : "Never";

        // A new list is built on every render, so the recipient list is replaced, not updated in
        // place.
        RecipientList.ItemsSource = share.Recipients
            .Select(r => new ShareRecipientRow(r.Email, Formatting.DateTime(r.SentAt)))
            .ToList();
        RecipientsSection.Visibility = VisibleIf(share.Recipients.Count > 0);

        var idle = !_controller.IsBusy;
        foreach (var control in new Control[]
        {
            ExpiryBox, ExpiryDate, ExpiryTime,
            SetPasswordButton, ChangePasswordButton, RemovePasswordButton,
            DeleteButton, DoneButton,
        })
        {
            control.IsEnabled = idle;
        }
        // Run after the idle loop, so the password buttons need both no busy operation and no
        // upload in progress.
        foreach (var control in new Control[] { SetPasswordButton, ChangePasswordButton, RemovePasswordButton })
        {
            control.IsEnabled &= !_controller.IsUploading;
        }
        ToolTipService.SetToolTip(SetPasswordButton, _controller.IsUploading ? "Available when the upload finishes" : null);
        // Emailing is offered only for a share whose status is Active.
        EmailButton.IsEnabled = idle && share.Status == ShareStatus.Active;

        if (_controller.Activity is { } activity)
        {
            ActivityPanel.Visibility = Visibility.Visible;
            if (_controller.Progress is { } progress)
            {
                // Known progress gets the determinate bar. The ring is set inactive as well as
                // hidden so its animation stops.
                ActivityRing.IsActive = false;
                ActivityRing.Visibility = Visibility.Collapsed;
                ActivityBar.Visibility = Visibility.Visible;
                ActivityBar.Value = progress.Fraction;
                ActivityText.Text = $"{activity} {progress.Done} of {progress.Total}";
            }
            else
            {
                ActivityRing.IsActive = true;
                ActivityRing.Visibility = Visibility.Visible;
                ActivityBar.Visibility = Visibility.Collapsed;
                ActivityText.Text = activity;
            }
        }
        else
        {
            ActivityPanel.Visibility = Visibility.Collapsed;
            // Turned off while hidden, so the ring doesn't keep animating out of sight.
            ActivityRing.IsActive = false;
        }
    }

    private static Visibility VisibleIf(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Queues one low-priority fit of the window to the rendered page, so
    /// several changes in a row resize the window only once.</summary>
    private void QueueFit()
    {
        if (_fitQueued) return;
        _fitQueued = true;
        // Low priority lets queued work of higher priority, such as layout, run first. The flag is
        // cleared before FitHeight, so a render during the fit can queue another one.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _fitQueued = false;
            FitHeight();
        });
    }

    private void FitHeight()
    {
        // With no XamlRoot the content isn't in a live tree yet and can't be measured.
        if (_closed || Content.XamlRoot is null) return;
        // Measured at the width the page actually lays out at; before the first
        // layout, at the window's own width.
        var width = Scroller.ActualWidth > 0 ? Scroller.ActualWidth : WindowWidth;
        Body.Measure(new Size(width, double.PositiveInfinity));
        Footer.Measure(new Size(width, double.PositiveInfinity));
        // Values are in layout units, e.g. 32 + a body of 400 + a visible footer of 60 = 492. A
        // hidden footer adds nothing.
        var wanted = TitleBarHeight + Body.DesiredSize.Height +
                   (Footer.Visibility == Visibility.Visible ? Footer.DesiredSize.Height : 0);

        var display = Microsoft.UI.Windowing.DisplayArea
            .GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest)
            .WorkArea;
        // The non-client area is whatever the window adds around its client area.
        var chrome = AppWindow.Size.Height - AppWindow.ClientSize.Height;
        // wanted is multiplied by this.Scale() and rounded up, e.g. 492 × 1.5 = 738, then the
        // chrome's pixels are added. The total is capped at the work area's height, so a taller
        // page scrolls.
        var height = Math.Min((int)Math.Ceiling(wanted * this.Scale()) + chrome, display.Height);

        const int stableWithin = 2;
        // A change of 2 pixels or less is ignored, so rounding can't keep resizing the window.
        if (Math.Abs(height - AppWindow.Size.Height) <= stableWithin) return;

        AppWindow.Resize(new Windows.Graphics.SizeInt32(AppWindow.Size.Width, height));
        // Resizing grows downward; pull the top edge up when the bottom edge would
        // leave the work area.
        var position = AppWindow.Position;
        var bottom = display.Y + display.Height;
        // Example: work area at Y 0 with height 1040, window at Y 700 and 500 high gives a bottom
        // edge of 1200 > 1040, so the window moves to Y 540. A window above the work area is moved
        // down to its top.
        if (position.Y + height > bottom || position.Y < display.Y)
        {
            AppWindow.Move(new Windows.Graphics.PointInt32(position.X, Math.Max(display.Y, bottom - height)));
        }
    }

    // MARK: Expiry

    private void SyncExpiry(Share share, bool force = false)
    {
        // The option is left alone while the server's value is unchanged, so an
        // in-flight edit survives unrelated re-renders.
        if (force || !_expiryShown || share.ExpiresAt != _shownExpiresAt)
        {
            _expiryShown = true;
            _shownExpiresAt = share.ExpiresAt;

            if (share.ExpiresAt is { } expires)
            {
                // A stored expiry turns Never into "On a date". A preset stays selected and its
                // pickers are left as they were, since they are hidden.
                if (_expiry == Expiry.Never) _expiry = Expiry.Date;
                if (_expiry == Expiry.Date) SetPickers(expires);
            }
            else
            {
                // With no stored expiry, every option falls back to Never.
                _expiry = Expiry.Never;
            }
        }

        // Runs on every render, even when nothing was re-derived, so the box and rows always match
        // _expiry.
        ShowExpiry(share);
    }

    /// <summary>Selects the chosen option without saving it again; the date and time pickers
    /// show only for "On a date", and a preset tells its date in its tooltip.</summary>
    private void ShowExpiry(Share share)
    {
        _syncing = true;
        try
        {
            // The cast assumes ExpiryBox lists its items in the Expiry enum's order, with Never at
            // index 0 and Date at index 4.
            ExpiryBox.SelectedIndex = (int)_expiry;
        }
        finally
        {
            _syncing = false;
        }
        DateRows.Visibility = VisibleIf(_expiry == Expiry.Date);
        UntilRow.Visibility = VisibleIf(_expiry == Expiry.Date);
        // Only presets that have a stored expiry get a tooltip; UntilText's label comes before the
        // formatted date.
        ToolTipService.SetToolTip(ExpiryBox, _expiry is not (Expiry.Never or Expiry.Date) && share.ExpiresAt is { } expires
            ? $"{UntilText.Text} {Formatting.DateTime(expires)}"
            : null);
    }

    private void SetPickers(DateTimeOffset date)
    {
        // The pickers show local time to the minute; seconds are dropped.
        var local = date.ToLocalTime();
        var today = new DateTimeOffset(DateTime.Today);
        _syncing = true;
        try
        {
            var day = new DateTimeOffset(local.Date);
            // An expiry already in the past mustn't be moved by the picker's minimum.
            ExpiryDate.MinDate = day < today ? day : today;
            ExpiryDate.Date = day;
            ExpiryTime.SelectedTime = new TimeSpan(local.Hour, local.Minute, 0);
        }
        finally
        {
            _syncing = false;
        }
    }

    private void ExpiryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by code and an index of -1, which means nothing is selected.
        if (_syncing || ExpiryBox.SelectedIndex < 0) return;
        _ = ChooseExpiryAsync((Expiry)ExpiryBox.SelectedIndex);
    }

    private async Task ChooseExpiryAsync(Expiry choice)
    {
        if (_controller.Share is not { } share) return;
        _expiry = choice;
        // Presets count from this moment in local time, e.g. Seven days picked Monday at 10:00
        // gives the next Monday at 10:00.
        var now = DateTimeOffset.Now;
        var target = choice switch
        {
            Expiry.OneDay => (DateTimeOffset?)now.AddDays(1),
            Expiry.SevenDays => now.AddDays(7),
            Expiry.ThirtyDays => now.AddDays(30),
            Expiry.Date => share.ExpiresAt ?? now.AddDays(7),
            _ => null,
        };
        // The pickers get their values before ShowExpiry shows them, and _syncing stops them from
        // starting a second save.
        if (choice == Expiry.Date) SetPickers(target!.Value);
        ShowExpiry(share);
        // Saves even when the value equals the stored one, for example when switching to Date with
        // an expiry already set.
        await SaveExpiryAsync(target);
    }

    private void ExpiryDate_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        => PickerChanged();

    private void ExpiryTime_SelectedTimeChanged(TimePicker sender, TimePickerSelectedValueChangedEventArgs args)
        => PickerChanged();

    private void PickerChanged()
    {
        // Only a user edit of the pickers while "On a date" is selected, with a date picked and a
        // loaded share, saves anything.
        if (_syncing || _expiry != Expiry.Date || ExpiryDate.Date is not { } day ||
            _controller.Share is not { } share)
        {
            return;
        }
        // With no time picked, the expiry falls at midnight at the start of the chosen day.
        var time = ExpiryTime.SelectedTime ?? TimeSpan.Zero;
        // The date's Kind is Unspecified, so this DateTimeOffset takes the local time zone's
        // offset.
        var target = new DateTimeOffset(day.Date + time);
        // The pickers show whole minutes, so a date that matches the stored one once
        // truncated to the minute isn't re-sent.
        if (share.ExpiresAt is { } current && TruncateToMinute(current.ToLocalTime()) == target) return;
        _ = SaveExpiryAsync(target);
    }

    /// <summary>
    /// Keeps the offset and drops seconds and below, e.g. 14:37:45 becomes 14:37:00.
    /// </summary>
    private static DateTimeOffset TruncateToMinute(DateTimeOffset value)
        => new(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, value.Offset);

    private async Task SaveExpiryAsync(DateTimeOffset? date)
    {
        await RunAsync(() => _controller.SetExpiryAsync(date));
        // A refusal reverts the option rather than leaving it showing a choice that
        // wasn't saved.
        if (!_closed && _controller.Error is not null && _controller.Share is { } share)
        {
            // Resetting to Never before the forced sync makes it re-derive the option from the
            // stored ExpiresAt: Date if there is one, Never if not.
            _expiry = Expiry.Never;
            SyncExpiry(share, force: true);
        }
    }

    // MARK: Actions

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _controller.CopyLink();
            // A previous error is cleared only after a copy succeeds.
            _controller.Error = null;
            CopyButton.Content = "Copied";
            // Stopping before starting restarts the full 1.5 seconds when Copy is clicked again.
            _copiedTimer.Stop();
            _copiedTimer.Start();
        }
        catch (Exception error)
        {
            Log.Error("copy link failed", error);
            // An exception with no message is shown by its HResult as eight hex digits.
            var reason = string.IsNullOrWhiteSpace(error.Message) ? $"error 0x{error.HResult:X8}" : error.Message;
            _controller.Error = $"Couldn't copy the link ({reason.Trim()}). Try again.";
        }
    }

    private void OnCopiedTimerTick(DispatcherQueueTimer sender, object args)
        => CopyButton.Content = "Copy Link";

    private void SetPassword_Click(object sender, RoutedEventArgs e) => _ = EditPasswordAsync();

    private async Task EditPasswordAsync()
    {
        if (_controller.Share is not { } share) return;
        // A share that already has a password gets the Change wording, otherwise the Set wording.
        var changing = share.PasswordProtected;

        var password = new PasswordBox { Header = "Password" };
        var confirmation = new PasswordBox { Header = "Confirm" };
        var validation = new TextBlock { Style = AppStyle("ErrorTextStyle"), Visibility = Visibility.Collapsed };

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Style = AppStyle("SecondaryTextStyle"),
            Text = "People need this password to open the link; the link itself stays the same. " +
                "LanroZa doesn't keep the password and never includes it in emails, so send it to people separately.",
        });
        content.Children.Add(password);
        content.Children.Add(confirmation);
        content.Children.Add(validation);

        var dialog = NewDialog(changing ? "Change Password" : "Set a Password", content);
        dialog.PrimaryButtonText = changing ? "Change Password" : "Set Password";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.IsPrimaryButtonEnabled = false;

        // Both fields are compared after NFC normalization, while the length check uses
        // PasswordLength on the password as typed. Example: "abc" with an empty confirmation shows
        // no error but keeps the button disabled, because they don't match yet.
        void Validate(object? s, RoutedEventArgs? args)
        {
            var typed = password.Password.Normalize(NormalizationForm.FormC);
            var typedConfirmation = confirmation.Password.Normalize(NormalizationForm.FormC);
            var matches = typed == typedConfirmation;
            var length = ShareController.PasswordLength(password.Password);
            var error = length > ShareController.PasswordMaxLength ? $"Use at most {ShareController.PasswordMaxLength} characters." :
                confirmation.Password.Length > 0 && !matches ? "The passwords don't match." : null;
            validation.Text = error ?? "";
            validation.Visibility = VisibleIf(error is not null);
            // The primary button is enabled only for a length from 1 to PasswordMaxLength with a
            // matching confirmation.
            dialog.IsPrimaryButtonEnabled = length > 0 && length <= ShareController.PasswordMaxLength && matches;
        }
        password.PasswordChanged += Validate;
        confirmation.PasswordChanged += Validate;
        dialog.Opened += (_, _) => password.Focus(FocusState.Programmatic);

        // A result of None, from Cancel or from a dialog already being open, leaves the password
        // unchanged.
        if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
        {
            // NFC, the same form the validation compared.
            await RunAsync(() => _controller.SetPasswordAsync(password.Password.Normalize(NormalizationForm.FormC)));
        }
    }

    private void RemovePassword_Click(object sender, RoutedEventArgs e) => _ = RemovePasswordAsync();

    private async Task RemovePasswordAsync()
    {
        var confirmed = await ConfirmAsync("Remove the password?",
            $"Anyone with the link will be able to open “{_controller.Name}” without a password.",
            "Remove Password");
        // The password is removed by passing null to the same call that sets it.
        if (confirmed) await RunAsync(() => _controller.SetPasswordAsync(null));
    }

    private void Email_Click(object sender, RoutedEventArgs e) => _ = EmailAsync();

    private async Task EmailAsync()
    {
        if (_controller.Share is not { } share) return;

        var to = new TextBox
        {
            Header = "To",
            PlaceholderText = "name@example.com, …",
            IsSpellCheckEnabled = false,
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailNameOrAddress) } },
        };
        var message = new TextBox
        {
            Header = "Message",
            PlaceholderText = "Optional",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 84,
            MaxHeight = 150,
        };
        // A long message scrolls inside the box once it reaches its maximum height.
        ScrollViewer.SetVerticalScrollBarVisibility(message, ScrollBarVisibility.Auto);
        var note = new TextBlock
        {
            Style = AppStyle("SecondaryTextStyle"),
            Text = _controller.EmailNotice(share.PasswordProtected),
        };
        var errorText = new TextBlock { Style = AppStyle("ErrorTextStyle"), Visibility = Visibility.Collapsed };

        var sending = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed,
        };
        sending.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        sending.Children.Add(new TextBlock { Text = "Sending…", Style = AppStyle("SecondaryTextStyle") });

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(to);
        content.Children.Add(message);
        content.Children.Add(note);
        content.Children.Add(errorText);
        content.Children.Add(sending);

        var dialog = NewDialog($"Send “{_controller.Name}” by Email", content);
        dialog.PrimaryButtonText = "Send";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.IsPrimaryButtonEnabled = false;
        string? sendError = null;
        var isSending = false;

        void Validate(object? s, TextChangedEventArgs? args)
        {
            var recipients = ShareController.ParseRecipients(to.Text);
            var error = ShareController.EmailValidationError(recipients, message.Text);
            // While the To box is empty, no validation error is shown. A failed send's message
            // takes the place of the validation error until the next Send clears it.
            var shown = sendError ?? (to.Text.Length == 0 ? null : error);
            errorText.Text = shown ?? "";
            errorText.Visibility = VisibleIf(shown is not null);
            sending.Visibility = VisibleIf(isSending);
            // Send needs at least one parsed recipient, no validation error and no send in
            // progress.
            dialog.IsPrimaryButtonEnabled = recipients.Count > 0 && error is null && !isSending;
        }
        to.TextChanged += Validate;
        message.TextChanged += Validate;
        dialog.Opened += (_, _) => to.Focus(FocusState.Programmatic);

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open until the send finishes; setting Cancel after a
            // failure keeps it open afterward too.
            var deferral = args.GetDeferral();
            isSending = true;
            sendError = null;
            // Disables Send and shows the spinner before the send begins.
            Validate(null, null);
            try
            {
                // A failed send keeps the dialog open with the error in it. A blank
                // message is sent as no message.
                var body = message.Text.Trim();
                // Recipients are parsed again from the text as it is at send time.
                await _controller.SendEmailAsync(ShareController.ParseRecipients(to.Text),
                    body.Length == 0 ? null : body);
            }
            catch (Exception error)
            {
                Log.Error("share email failed", error);
                sendError = AppModel.ShareErrorMessage(error);
                args.Cancel = true;
            }
            finally
            {
                isSending = false;
                Validate(null, null);
                deferral.Complete();
            }
        };

        await ShowDialogAsync(dialog);
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => _ = DeleteAsync();

    private async Task DeleteAsync()
    {
        var confirmed = await ConfirmAsync("Delete this link?",
            $"People who have the link won't be able to open “{_controller.Name}” anymore. " +
            "This can't be undone.", "Delete Link");
        // RunAsync reports a failure in the window; a successful revoke changes the phase to
        // Revoked through the controller.
        if (confirmed) await RunAsync(_controller.RevokeAsync);
    }

    /// <summary>
    /// Retries skip the _loadStarted check and can run any number of times.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e) => _ = RunAsync(_controller.LoadAsync);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // MARK: Keyboard and dialogs

    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape closes the window only when no dialog is open, so pressing Escape in a dialog
        // doesn't also close the window.
        if (e.Key == VirtualKey.Escape && !_dialogOpen)
        {
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// A ContentDialog in a desktop window needs the XamlRoot of the content it shows over.
    /// </summary>
    private ContentDialog NewDialog(string title, object content) => new()
    {
        XamlRoot = Content.XamlRoot,
        Style = AppStyle("DefaultContentDialogStyle"),
        Title = title,
        Content = content,
    };

    private async Task<bool> ConfirmAsync(string title, string message, string confirm)
    {
        var dialog = NewDialog(title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        dialog.PrimaryButtonText = confirm;
        // Destructive style from the root's resources. DefaultButton Close means Enter cancels,
        // not confirms.
        dialog.PrimaryButtonStyle = (Style)Root.Resources["ShareDestructiveButtonStyle"]!;
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Close;
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // A second request, or one after close, returns None, which every caller treats as a
        // cancel.
        if (_dialogOpen || _closed) return ContentDialogResult.None;
        _dialogOpen = true;
        try
        {
            return await dialog.ShowAsync();
        }
        catch (Exception error)
        {
            // A dialog that fails to show is logged and counts as a cancel.
            Log.Error("share dialog failed", error);
            return ContentDialogResult.None;
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private static Style? AppStyle(string key) => (Style?)Application.Current.Resources[key];

    /// <summary>
    /// The order must match ExpiryBox's items, because ExpiryBox's SelectedIndex is cast to and
    /// from this enum.
    /// </summary>
    private enum Expiry
    {
        Never,
        OneDay,
        SevenDays,
        ThirtyDays,
        Date,
    }
}
