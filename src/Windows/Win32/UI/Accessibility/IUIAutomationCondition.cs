using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

[Guid("352FFBA8-0973-437C-A61F-F64CAFD81DF9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationCondition
{
}
