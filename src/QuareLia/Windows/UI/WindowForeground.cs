using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Moves the foreground to one of QuareLia's windows while another app holds it. Windows lets
/// only the foreground's own input queue hand the foreground on, so the caller's thread joins that
/// queue for the call and leaves it again.
/// </summary>
internal static class WindowForeground
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, [MarshalAs(UnmanagedType.Bool)] bool join);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    internal static void Take(HWND window)
    {
        var foreground = PInvoke.GetForegroundWindow();
        if (foreground == window) return;
        var own = GetCurrentThreadId();
        var holder = foreground.IsNull ? 0 : PInvoke.GetWindowThreadProcessId(foreground, out _);
        // With no foreground, or our own thread holding it, the plain call is allowed.
        var joined = holder != 0 && holder != own && AttachThreadInput(own, holder, true);
        try
        {
            PInvoke.SetForegroundWindow(window);
        }
        finally
        {
            if (joined) AttachThreadInput(own, holder, false);
        }
    }
}
