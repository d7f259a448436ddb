namespace Windows.Win32.UI.WindowsAndMessaging;

internal enum SHOW_WINDOW_CMD : int
{
    SW_SHOWNOACTIVATE = 4,
    SW_RESTORE = 9,
}
