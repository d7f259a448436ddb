using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com;

[Guid("00000100-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IEnumUnknown
{
}
