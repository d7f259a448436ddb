namespace Windows.Win32.UI.Shell;

[Flags]
internal enum SHCNE_ID : uint
{
    SHCNE_UPDATEITEM = 0x00002000,
}
