using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

[Guid("CE4AE76A-E717-4C98-81EA-47371D028EB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationTextRangeArray
{
    int Length { get; }

    IUIAutomationTextRange GetElement(int index);
}
