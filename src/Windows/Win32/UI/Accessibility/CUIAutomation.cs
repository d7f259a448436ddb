using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

/// <summary>The UI Automation client coclass; it hands out <see cref="IUIAutomation"/>.</summary>
[Guid("FF48DBA4-60EF-4201-AA87-54103EEF594E")]
[ComImport]
internal class CUIAutomation
{
}
