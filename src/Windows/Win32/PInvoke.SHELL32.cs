using System.Runtime.InteropServices;
using Windows.Win32.UI.Shell;

namespace Windows.Win32;

/// <summary>shell32.dll functions callers use.</summary>
internal static partial class PInvoke
{
    [DllImport("SHELL32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe void SHChangeNotify(SHCNE_ID wEventId, SHCNF_FLAGS uFlags, [Optional] void* dwItem1, [Optional] void* dwItem2);
}
