namespace Windows.Win32.UI.Input.KeyboardAndMouse;

internal partial struct KEYBDINPUT
{
    internal VIRTUAL_KEY wVk;
    internal ushort wScan;
    internal KEYBD_EVENT_FLAGS dwFlags;
    internal uint time;
    internal nuint dwExtraInfo;
}
