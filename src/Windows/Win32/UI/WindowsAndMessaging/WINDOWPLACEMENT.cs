using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging;

internal partial struct WINDOWPLACEMENT
{
    internal uint length;

    internal uint flags;

    internal SHOW_WINDOW_CMD showCmd;

    internal global::System.Drawing.Point ptMinPosition;

    internal global::System.Drawing.Point ptMaxPosition;

    internal RECT rcNormalPosition;
}
