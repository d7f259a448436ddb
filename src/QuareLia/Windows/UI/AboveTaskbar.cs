using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.UI;

// Keeps a topmost window above the taskbar. The taskbar can end up over a window that only has
// `Topmost` set. This class re-raises the window with `SetWindowPos(HWND_TOPMOST, SWP_NOACTIVATE)`.
// That call does not depend on this process being the active one.
//
// The window is raised once it has rendered and then on a timer for as long as it is open.
// 500 ms is well under the threshold at which a visibly hidden halo reads as a bug.
internal static class AboveTaskbar
{
    internal static void Keep(Window window)
    {
        // The timer runs on the window's own dispatcher, so Raise always runs on the UI thread.
        // Background priority keeps it behind input and rendering.
        var timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = Interval };
        timer.Tick += (_, _) => Raise(window);
        // The first raise waits until the window has rendered, when its handle is in place.
        window.ContentRendered += (_, _) =>
        {
            Raise(window);
            timer.Start();
        };
        // Without this, a started timer would keep ticking and keep a reference to the closed
        // window.
        window.Closed += (_, _) => timer.Stop();
    }

    private static unsafe void Raise(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        // The handle is zero before the window source exists. In that case there is nothing to
        // raise yet.
        if (handle == 0)
        {
            return;
        }

        // -1 is HWND_TOPMOST.
        PInvoke.SetWindowPos(
            new HWND(handle),
            new HWND((void*)(nint)(-1)),
            0, 0, 0, 0,
            SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
    }

    internal static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);
}
