namespace Windows.Win32.UI.WindowsAndMessaging;

internal enum WINDOWS_HOOK_ID
{
    WH_KEYBOARD_LL = 13,
    WH_MOUSE_LL = 14,
}
