/*
 * Shows a confirmation window built in code and returns the user's choice as an awaitable
 * Task<bool>. ShowAsync builds the window, brings it to the front and returns the task. The
 * confirm button completes it with true. The cancel button, or closing the window any other way,
 * completes it with false. Once the content loads, the window measures it at a fixed width and
 * resizes itself to fit.
 */
using System.Threading.Tasks;
using LanroZa.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LanroZa.App.Views;

sealed class DialogWindow : Window
{
    /// <summary>
    /// Completed at most once, so whichever of Finish or the Closed handler runs first decides the
    /// result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new();

    private DialogWindow(string title, string message, string confirm, string? cancel, bool destructive)
    {
        var titleBar = new Grid { Height = 32 };
        titleBar.Children.Add(new TextBlock
        {
            Text = "LanroZa",
            Style = (Style)Application.Current.Resources["TitleBarTextStyle"],
            Margin = new Thickness(16, 0, 0, 0),
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        // With a null cancel label, only the confirm button is shown.
        if (cancel is not null)
        {
            var cancelButton = new Button { Content = cancel, MinWidth = 96 };
            cancelButton.Click += (_, _) => Finish(false);
            buttons.Children.Add(cancelButton);
        }
        var confirmButton = new Button { Content = confirm, MinWidth = 96 };
        if (destructive)
        {
            confirmButton.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            confirmButton.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextOnAccentFillColorPrimaryBrush"];
        }
        else
        {
            confirmButton.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        }
        confirmButton.Click += (_, _) => Finish(true);
        buttons.Children.Add(confirmButton);

        var body = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(24, 8, 24, 24),
        };
        body.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
        // If the title and message are the same text (ordinal compare), the message block is
        // skipped so the text isn't shown twice.
        if (!string.Equals(title, message, System.StringComparison.Ordinal))
        {
            body.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
        }
        body.Children.Add(new Border { Height = 8 });
        body.Children.Add(buttons);

        var root = new StackPanel();
        root.Children.Add(titleBar);
        root.Children.Add(body);
        root.Loaded += (_, _) => confirmButton.Focus(FocusState.Programmatic);

        Content = root;
        // The 120 height is only a starting size; FitHeight replaces it after the content loads.
        this.UseStandardChrome(title, titleBar, width: 440, height: 120,
            resizable: false, minimizable: false);

        Closed += (_, _) => _result.TrySetResult(false);
        root.Loaded += (_, _) => FitHeight(root);
    }

    public static Task<bool> ShowAsync(string title, string message, string confirm,
        string? cancel = null, bool destructive = false)
    {
        var window = new DialogWindow(title, message, confirm, cancel, destructive);
        window.BringToFront();
        return window._result.Task;
    }

    private void FitHeight(FrameworkElement root)
    {
        // Infinite height lets the text wrap at 440 wide and report its full height, e.g. a
        // desired height of 180 gives a 196-tall window.
        root.Measure(new Windows.Foundation.Size(440, double.PositiveInfinity));
        this.Resize(440, root.DesiredSize.Height + 16);
        this.CenterOnPointerMonitor(0.4);
    }

    private void Finish(bool confirmed)
    {
        // The result is set before Close, so the false from the Closed handler is then ignored.
        _result.TrySetResult(confirmed);
        Close();
    }
}
