using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

[Guid("B32A92B5-BC25-4078-9C08-D7EE95C48E03")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationCacheRequest
{
    void AddProperty(UIA_PROPERTY_ID propertyId);

    void AddPattern(UIA_PATTERN_ID patternId);

    IUIAutomationCacheRequest Clone();

    TreeScope TreeScope { get; set; }

    IUIAutomationCondition TreeFilter { get; set; }

    AutomationElementMode AutomationElementMode { get; set; }
}
