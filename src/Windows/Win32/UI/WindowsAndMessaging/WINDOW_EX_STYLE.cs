namespace Windows.Win32.UI.WindowsAndMessaging;

[Flags]
internal enum WINDOW_EX_STYLE : uint
{
    WS_EX_TOPMOST = 0x00000008,
    WS_EX_TRANSPARENT = 0x00000020,
    WS_EX_TOOLWINDOW = 0x00000080,
    WS_EX_LAYERED = 0x00080000,
    WS_EX_NOACTIVATE = 0x08000000,
}
