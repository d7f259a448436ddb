using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Globalization;

[Guid("803E3BD4-2828-4410-8290-418D1D73C762")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IEnumSpellingError
{
    /// <summary>S_FALSE, with a null error, once the list has ended.</summary>
    [PreserveSig]
    HRESULT Next(out ISpellingError value);
}
