using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

/// <summary>The slots of UIAutomationClient.h in order, up to GetParentElementBuildCache.</summary>
[Guid("4042C624-389C-4AFC-A630-9DF854A541FC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationTreeWalker
{
    IUIAutomationElement GetParentElement(IUIAutomationElement element);

    IUIAutomationElement GetFirstChildElement(IUIAutomationElement element);

    IUIAutomationElement GetLastChildElement(IUIAutomationElement element);

    IUIAutomationElement GetNextSiblingElement(IUIAutomationElement element);

    IUIAutomationElement GetPreviousSiblingElement(IUIAutomationElement element);

    IUIAutomationElement NormalizeElement(IUIAutomationElement element);

    IUIAutomationElement GetParentElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
}
