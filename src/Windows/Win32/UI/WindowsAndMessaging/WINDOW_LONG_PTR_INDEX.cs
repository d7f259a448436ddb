namespace Windows.Win32.UI.WindowsAndMessaging;

internal enum WINDOW_LONG_PTR_INDEX : int
{
    GWL_EXSTYLE = -20,
}
