namespace Windows.Win32.UI.WindowsAndMessaging;

internal partial struct KBDLLHOOKSTRUCT
{
    internal uint vkCode;
    internal uint scanCode;
    internal KBDLLHOOKSTRUCT_FLAGS flags;
    internal uint time;
    internal nuint dwExtraInfo;
}
