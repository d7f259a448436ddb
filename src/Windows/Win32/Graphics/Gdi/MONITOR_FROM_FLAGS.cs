namespace Windows.Win32.Graphics.Gdi;

internal enum MONITOR_FROM_FLAGS : uint
{
    MONITOR_DEFAULTTONEAREST = 0x00000002,
}
