using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32;

/// <summary>oleacc.dll functions callers use.</summary>
internal static partial class PInvoke
{
    [DllImport("OLEACC.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe HRESULT ObjectFromLresult(LRESULT lResult, global::System.Guid* riid, WPARAM wParam, void** ppvObject);
}
