namespace Windows.Win32.UI.WindowsAndMessaging;

[Flags]
internal enum SET_WINDOW_POS_FLAGS : uint
{
    SWP_NOSIZE = 0x00000001,
    SWP_NOMOVE = 0x00000002,
    SWP_NOZORDER = 0x00000004,
    SWP_NOACTIVATE = 0x00000010,
    SWP_SHOWWINDOW = 0x00000040,
}
