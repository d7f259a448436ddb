namespace Windows.Win32.UI.WindowsAndMessaging;

[Flags]
internal enum SEND_MESSAGE_TIMEOUT_FLAGS : uint
{
    SMTO_BLOCK = 0x00000001,
    SMTO_ABORTIFHUNG = 0x00000002,
    SMTO_ERRORONEXIT = 0x00000020,
}
