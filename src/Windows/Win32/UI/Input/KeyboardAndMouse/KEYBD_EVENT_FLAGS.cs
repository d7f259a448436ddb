namespace Windows.Win32.UI.Input.KeyboardAndMouse;

[Flags]
internal enum KEYBD_EVENT_FLAGS : uint
{
    KEYEVENTF_EXTENDEDKEY = 0x00000001,
    KEYEVENTF_KEYUP = 0x00000002,
}
