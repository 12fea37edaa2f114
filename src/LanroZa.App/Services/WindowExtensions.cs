using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace LanroZa.App.Services;

/// Window chrome helpers shared by the app's windows.
static class WindowExtensions
{
    public static nint Hwnd(this Microsoft.UI.Xaml.Window window) =>
        WindowNative.GetWindowHandle(window);

    /// The window's DPI scale factor (1.0 at 100%, 2.0 at 200%).
    public static double Scale(this Microsoft.UI.Xaml.Window window) =>
        Native.GetDpiForWindow(window.Hwnd()) / 96.0;

    /// Mica app window with extended content into the title bar, a title-bar
    /// drag region and standard min/max/close buttons. Used by the dialog, setup
    /// and settings windows.
    public static void UseStandardChrome(
        this Microsoft.UI.Xaml.Window window, string title, Microsoft.UI.Xaml.UIElement? titleBar,
        double width, double height, bool resizable = false, bool minimizable = false)
    {
        window.Title = title;
        window.SystemBackdrop = new MicaBackdrop();
        window.ExtendsContentIntoTitleBar = true;
        if (titleBar is not null) window.SetTitleBar(titleBar);

        var appWindow = window.AppWindow;
        appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "LanroZa.ico"));
        if (appWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.IsMaximizable = resizable;
            // A resizable window is always minimizable, whatever minimizable says.
            overlapped.IsMinimizable = minimizable || resizable;
            overlapped.IsResizable = resizable;
        }
        // Resize first. Centering reads AppWindow.Size, so the reverse order would center the old
        // size.
        window.Resize(width, height);
        window.CenterOnPointerMonitor();
    }

    /// Borderless, always-on-top popup chrome for the tray flyout and the search
    /// window. The owning window handles dismissal.
    public static void UsePopupChrome(
        this Microsoft.UI.Xaml.Window window, string title, SystemBackdrop? backdrop)
    {
        window.Title = title;
        window.SystemBackdrop = backdrop;

        var appWindow = window.AppWindow;
        appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "LanroZa.ico"));
        // Keeps the popup out of the taskbar and Alt+Tab.
        appWindow.IsShownInSwitchers = false;

        if (appWindow.Presenter is OverlappedPresenter overlapped)
        {
            // Keeps the thin border but drops the title bar.
            overlapped.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: false);
            overlapped.IsAlwaysOnTop = true;
            overlapped.IsMaximizable = false;
            overlapped.IsMinimizable = false;
            overlapped.IsResizable = false;
        }
    }

    /// Resize to width × height in dips at the window's current DPI scale.
    public static void Resize(this Microsoft.UI.Xaml.Window window, double width, double height)
    {
        var scale = window.Scale();
        // Converts dips to physical pixels: 400×300 at scale 1.5 becomes 600×450.
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)Math.Round(width * scale), (int)Math.Round(height * scale)));
    }

    /// Center horizontally on the monitor under the pointer, with a vertical
    /// bias (0 = top edge … 1 = bottom edge).
    public static void CenterOnPointerMonitor(this Microsoft.UI.Xaml.Window window, double verticalBias = 0.5)
    {
        var area = Native.MonitorUnderPointer().Work;
        var size = window.AppWindow.Size;
        // Integer division: a 600-pixel window on a 0–1920 area gets x = 660.
        var x = area.Left + (area.Right - area.Left - size.Width) / 2;
        // The bias scales the free height: a 1080-pixel area, a 450-pixel window and a bias of 0.5
        // give 315 below the top.
        var y = area.Top + (int)((area.Bottom - area.Top - size.Height) * verticalBias);
        // The top edge is clamped to the area's top when the window is taller than the area or the
        // bias is negative; the bottom is not clamped.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(x, Math.Max(area.Top, y)));
    }

    /// Show, activate and foreground the window.
    public static void BringToFront(this Microsoft.UI.Xaml.Window window)
    {
        window.AppWindow.Show(true);
        window.Activate();
        Native.SetForegroundWindow(window.Hwnd());
    }

    public static bool IsDark(this Microsoft.UI.Xaml.FrameworkElement element) =>
        element.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark;

    /// Neutral ink for a theme: black on light, white on dark.
    public static Windows.UI.Color Neutral(bool dark) =>
        dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
}
