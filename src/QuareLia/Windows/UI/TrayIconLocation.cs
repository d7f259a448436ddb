using System.Runtime.InteropServices;
using System.Windows;

namespace QuareLia.Windows.UI;

// Where QuareLia's notification-area icon is on screen, for the tray hint to point at. An icon
// on the taskbar is its own box. An icon kept in the overflow has no place on the taskbar, so
// the box is the overflow's chevron, the arrow that opens it, and the target says Hidden.
internal static class TrayIconLocation
{
    /// <summary>Box is in device pixels; Hidden means the icon sits in the closed overflow.</summary>
    internal readonly record struct Target(Rect Box, bool Hidden);

    /// <summary>
    /// The icon's owner window and id as given to Shell_NotifyIcon, set by whoever adds the icon;
    /// without them only the chevron can be found.
    /// </summary>
    internal static (nint Window, uint Id)? Icon { get; set; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NOTIFYICONIDENTIFIER
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public Guid guidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left, top, right, bottom;
    }

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out RECT iconLocation);

    [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint window, out RECT rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint window);

    internal static Target? FindTarget()
    {
        var taskbar = FindWindowEx(0, 0, "Shell_TrayWnd", null);
        Rect? bar = taskbar != 0 && GetWindowRect(taskbar, out var barRect) ? ToRect(barRect) : null;
        if (Icon is { } icon)
        {
            var identifier = new NOTIFYICONIDENTIFIER
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONIDENTIFIER>(),
                hWnd = icon.Window,
                uID = icon.Id,
            };
            // S_OK with a real box: the icon is on the taskbar when the box lies on it.
            if (Shell_NotifyIconGetRect(ref identifier, out var found) == 0 && ToRect(found) is { IsEmpty: false } box
                && box.Width > 0 && box.Height > 0)
            {
                if (bar is not { } onBar || onBar.Contains(box))
                    return new Target(box, false);
            }
        }
        // Not on the taskbar: point at the chevron that opens the overflow, where Windows gives it
        // a window of its own.
        var notify = taskbar == 0 ? 0 : FindWindowEx(taskbar, 0, "TrayNotifyWnd", null);
        var chevron = notify == 0 ? 0 : FindWindowEx(notify, 0, "Button", null);
        if (chevron != 0 && IsWindowVisible(chevron) && GetWindowRect(chevron, out var chevronRect)
            && ToRect(chevronRect) is { Width: > 0, Height: > 0 } arrow)
            return new Target(arrow, true);
        return null;
    }

    private static Rect ToRect(RECT rect) =>
        rect.right > rect.left && rect.bottom > rect.top
            ? new Rect(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top)
            : Rect.Empty;
}
