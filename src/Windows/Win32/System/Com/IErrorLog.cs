using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com;

[Guid("3127CA40-446E-11CE-8135-00AA004BB851")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IErrorLog
{
}
