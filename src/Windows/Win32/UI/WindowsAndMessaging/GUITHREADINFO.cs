using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging;

internal partial struct GUITHREADINFO
{
    internal uint cbSize;

    internal uint flags;

    internal HWND hwndActive;

    internal HWND hwndFocus;

    internal HWND hwndCapture;

    internal HWND hwndMenuOwner;

    internal HWND hwndMoveSize;

    internal HWND hwndCaret;

    internal RECT rcCaret;
}
