using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.UI.Accessibility;

/// <summary>
/// Every slot of IUIAutomationTextRange and IUIAutomationTextRange2 in UIAutomationClient.h order,
/// then this interface's own, up to GetAttributeValues.
/// </summary>
[Guid("6A315D69-5512-4C2E-85F0-53FCE6DD4BC2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationTextRange3 : IUIAutomationTextRange
{
    new IUIAutomationTextRange Clone();

    new BOOL Compare(IUIAutomationTextRange range);

    new int CompareEndpoints(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);

    new void ExpandToEnclosingUnit(TextUnit textUnit);

    new IUIAutomationTextRange FindAttribute(UIA_TEXTATTRIBUTE_ID attr, [MarshalAs(UnmanagedType.Struct)] object val, BOOL backward);

    new IUIAutomationTextRange FindText(BSTR text, BOOL backward, BOOL ignoreCase);

    [return: MarshalAs(UnmanagedType.Struct)]
    new object GetAttributeValue(UIA_TEXTATTRIBUTE_ID attr);

    new unsafe SAFEARRAY* GetBoundingRectangles();

    new IUIAutomationElement GetEnclosingElement();

    new BSTR GetText(int maxLength);

    new int Move(TextUnit unit, int count);

    new int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);

    new void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);

    new void Select();

    void AddToSelection();

    void RemoveFromSelection();

    void ScrollIntoView(BOOL alignToTop);

    IUIAutomationElementArray GetChildren();

    void ShowContextMenu();

    IUIAutomationElement GetEnclosingElementBuildCache(IUIAutomationCacheRequest cacheRequest);

    IUIAutomationElementArray GetChildrenBuildCache(IUIAutomationCacheRequest cacheRequest);

    unsafe SAFEARRAY* GetAttributeValues(UIA_TEXTATTRIBUTE_ID* attributeIds, int attributeIdCount);
}
