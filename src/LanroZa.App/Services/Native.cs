using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LanroZa.App.Services;

/// <summary>The Win32 calls the app makes itself, and the structs they take.</summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>-1 lets any process take the foreground.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int MessageBoxW(nint hwnd, string text, string caption, uint type);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>The work area of the monitor under the mouse pointer, in pixels, and that
    /// monitor's scale (1.0 at 96 DPI).</summary>
    public static (RECT Work, double Scale) MonitorUnderPointer()
    {
        GetCursorPos(out var point);
        return MonitorAt(point);
    }

    /// <summary>The work area and scale of the monitor nearest to the point.</summary>
    public static (RECT Work, double Scale) MonitorAt(POINT p)
    {
        var monitor = MonitorFromPoint(p, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfoW(monitor, ref info);
        // Without a per-monitor DPI the scale stays at 100%.
        var scale = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
        return (info.rcWork, scale);
    }

    /// <summary>
    /// Puts text on the clipboard as Unicode text. Needs no window, so it also runs on a pool
    /// thread. Another process may hold the clipboard for a moment, so opening it is retried
    /// for about half a second before this throws.
    /// </summary>
    public static void SetClipboardText(string text)
    {
        var opened = false;
        for (var attempt = 0; attempt < 10 && !(opened = OpenClipboard(0)); attempt++) Thread.Sleep(50);
        if (!opened) throw new Win32Exception(Marshal.GetLastWin32Error(), "The clipboard is in use by another app.");
        try
        {
            if (!EmptyClipboard()) throw new Win32Exception(Marshal.GetLastWin32Error());
            var bytes = (text.Length + 1) * 2;
            var memory = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes);
            if (memory == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var target = GlobalLock(memory);
            if (target == 0)
            {
                GlobalFree(memory);
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
            // The terminating null character.
            Marshal.WriteInt16(target, text.Length * 2, 0);
            GlobalUnlock(memory);
            // Once set, the memory belongs to the clipboard; it is freed here only on failure.
            if (SetClipboardData(CF_UNICODETEXT, memory) == 0)
            {
                var error = Marshal.GetLastWin32Error();
                GlobalFree(memory);
                throw new Win32Exception(error);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    const uint MONITOR_DEFAULTTONEAREST = 2;
    const int MDT_EFFECTIVE_DPI = 0;
    const uint CF_UNICODETEXT = 13;
    const uint GMEM_MOVEABLE = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    static extern nint MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);

    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    static extern nint GlobalFree(nint memory);
}
