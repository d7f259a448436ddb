namespace Windows.Win32.System.Com;

[Flags]
internal enum CLSCTX : uint
{
    CLSCTX_INPROC_SERVER = 0x00000001,
}
