using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging;

internal partial struct MSG
{
    internal HWND hwnd;
    internal uint message;
    internal WPARAM wParam;
    internal LPARAM lParam;
    internal uint time;
    internal global::System.Drawing.Point pt;
}
