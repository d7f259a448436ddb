namespace Windows.Win32.Graphics.Dwm;

internal enum DWMWINDOWATTRIBUTE
{
    DWMWA_TRANSITIONS_FORCEDISABLED = 3,
}
