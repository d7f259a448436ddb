using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com;

[Guid("00000101-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IEnumString
{
    /// <summary>S_FALSE when fewer than <paramref name="celt"/> strings were left.</summary>
    [PreserveSig]
    unsafe HRESULT Next(uint celt, PWSTR* rgelt, [Optional] uint* pceltFetched);
}
