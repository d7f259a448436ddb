namespace Windows.Win32.UI.HiDpi;

internal enum MONITOR_DPI_TYPE : int
{
    MDT_EFFECTIVE_DPI = 0,
}
