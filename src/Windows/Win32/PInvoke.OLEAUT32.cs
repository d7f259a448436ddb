using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32;

/// <summary>oleaut32.dll SAFEARRAY functions callers use.</summary>
internal static partial class PInvoke
{
    [DllImport("OLEAUT32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe uint SafeArrayGetDim(SAFEARRAY* psa);

    [DllImport("OLEAUT32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe uint SafeArrayGetElemsize(SAFEARRAY* psa);

    [DllImport("OLEAUT32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe HRESULT SafeArrayGetLBound(SAFEARRAY* psa, uint nDim, out int plLbound);

    [DllImport("OLEAUT32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe HRESULT SafeArrayGetUBound(SAFEARRAY* psa, uint nDim, out int plUbound);

    [DllImport("OLEAUT32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe HRESULT SafeArrayAccessData(SAFEARRAY* psa, void** ppvData);

    [DllImport("OLEAUT32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe HRESULT SafeArrayUnaccessData(SAFEARRAY* psa);

    [DllImport("OLEAUT32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe HRESULT SafeArrayDestroy(SAFEARRAY* psa);
}
