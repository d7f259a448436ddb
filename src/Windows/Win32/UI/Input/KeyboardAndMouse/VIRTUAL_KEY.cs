namespace Windows.Win32.UI.Input.KeyboardAndMouse;

internal enum VIRTUAL_KEY : ushort
{
    VK_SHIFT = 16,
    VK_CONTROL = 17,
    VK_MENU = 18,
    VK_LWIN = 91,
    VK_RWIN = 92,
}
