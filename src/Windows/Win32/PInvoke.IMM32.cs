using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.TextServices;

namespace Windows.Win32;

/// <summary>imm32.dll functions callers use.</summary>
internal static partial class PInvoke
{
    internal const uint WM_IME_CONTROL = 0x0283;

    internal const uint IMC_GETOPENSTATUS = 0x0005;

    [DllImport("IMM32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern HWND ImmGetDefaultIMEWnd(HWND param0);

    [DllImport("IMM32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern BOOL ImmIsIME(HKL param0);
}
