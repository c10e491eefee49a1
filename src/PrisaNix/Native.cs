/*
 * Wraps the Win32 and DWM calls the app uses for window styling, caption dragging, idle time,
 * process image paths and finding a process's visible window. Each helper stands alone and keeps
 * no state, and most failures come back as 0, null or IntPtr.Zero rather than as exceptions.
 */
using System.Runtime.InteropServices;

namespace PrisaNix;

/// <summary>Small Win32 surface: window styling (DWM), dragging, idle time, process paths.</summary>
static class Native
{
    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes the system treat a press as one on the title
    /// bar, which BeginDrag uses to move a window.
    /// </summary>
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HTCAPTION = 0x2;

    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_TOPMOST = 0x8;
    public const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// HWND_TOPMOST is the insert-after value for SetWindowPos that places a window above all
    /// non-topmost windows.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1);

    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("kernel32.dll")]
    static extern uint GetTickCount();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, uint flags, [Out] char[] buffer, ref uint size);

    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hwnd);

    /// <summary>
    /// The layout must match the Win32 struct, and cbSize must be filled in before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    public static long IdleSeconds()
    {
        try
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return 0;
            // Both values are millisecond tick counts that wrap about every 49.7 days; unchecked
            // uint subtraction still gives the right gap across a wrap (5 − 4294967291 wraps to 10
            // ms), and integer division then truncates to whole seconds.
            return unchecked(GetTickCount() - info.dwTime) / 1000;
        }
        catch
        {
            return 0; // fail presence-positive
        }
    }

    public static void StyleWindow(IntPtr hwnd, bool round)
    {
        try
        {
            int dark = 1;
            // The HRESULT returned by DwmSetWindowAttribute is ignored; the catch covers only the
            // call itself failing to run.
            DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE

            if (round)
            {
                int r = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(hwnd, 33, ref r, sizeof(int)); // DWMWA_WINDOW_CORNER_PREFERENCE
            }
        }
        catch
        {
            // Older Windows: plain window is fine.
        }
    }

    public static void BeginDrag(IntPtr hwnd)
    {
        // Capture is released first so the control no longer holds the mouse press; SendMessage
        // then blocks while the system runs its move loop until the button is released.
        ReleaseCapture();
        SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
    }

    public static string? ProcessPath(int pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // A zero handle means the process is gone or the access was refused, and both give null.
        if (h == IntPtr.Zero) return null;

        try
        {
            // On input, size is the buffer capacity in chars; on success it holds the path length
            // without the terminator, so the string is cut to that length. A path too long for
            // 1024 chars makes the call fail and returns null.
            var buffer = new char[1024];
            uint size = (uint)buffer.Length;
            return QueryFullProcessImageName(h, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally
        {
            // Runs on both outcomes, so the handle is closed even when the query fails.
            CloseHandle(h);
        }
    }

    /// <summary>
    /// The first visible top-level window owned by one of <paramref name="pids"/>, or zero.
    /// Process.MainWindowHandle cannot be used: it is always zero under Mono.
    /// </summary>
    public static IntPtr FindMainWindow(IReadOnlyCollection<int> pids)
    {
        IntPtr found = IntPtr.Zero;
        // The callback runs synchronously inside EnumWindows, so found is set before the return;
        // returning true moves on to the next window, and false ends the walk.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (!pids.Contains((int)pid) || !IsWindowVisible(hwnd)) return true;
            found = hwnd;
            return false; // stop at the first match
        }, IntPtr.Zero);
        return found;
    }
}
