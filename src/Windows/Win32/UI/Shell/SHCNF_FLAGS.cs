namespace Windows.Win32.UI.Shell;

[Flags]
internal enum SHCNF_FLAGS : uint
{
    SHCNF_PATHW = 0x0005,
}
