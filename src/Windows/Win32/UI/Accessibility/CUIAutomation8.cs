using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

/// <summary>The Windows 8 UI Automation client coclass; it hands out <see cref="IUIAutomation"/> and its successors.</summary>
[Guid("E22AD333-B25F-460C-83D0-0581107395C9")]
[ComImport]
internal class CUIAutomation8
{
}
