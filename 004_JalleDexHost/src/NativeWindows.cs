using System.Runtime.InteropServices;

namespace JalleDex.Host;

// The games' and the host's top-level windows, through user32. Where user32 is not there (Mono on
// Linux) nothing is moved and a window reads as not minimised.
internal static class NativeWindows
{
    const int SwMinimize = 6, SwRestore = 9;
    const int WmNcLButtonDown = 0xA1, HtCaption = 2;

    internal static void Minimise(nint window) => Call(() => window != IntPtr.Zero && ShowWindow(window, SwMinimize));

    internal static bool IsMinimised(nint window) => Call(() => window != IntPtr.Zero && IsIconic(window));

    // Brings the window to the front, restoring it first when it is minimised.
    internal static void Raise(nint window) => Call(() =>
    {
        if (window == IntPtr.Zero) return false;
        if (IsIconic(window)) ShowWindow(window, SwRestore);
        return SetForegroundWindow(window);
    });

    // Puts one game's window away and brings the other's forward.
    internal static void SwitchTo(nint from, nint to)
    {
        Minimise(from);
        Raise(to);
    }

    // Lets the mouse that is down on a borderless window move it, as on a title bar.
    internal static void DragWindow(nint window) => Call(() =>
    {
        ReleaseCapture();
        SendMessage(window, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        return true;
    });

    static bool Call(Func<bool> call)
    {
        try { return call(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
