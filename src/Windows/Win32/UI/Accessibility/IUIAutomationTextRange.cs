using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.UI.Accessibility;

/// <summary>The slots of UIAutomationClient.h in order, up to Select.</summary>
[Guid("A543CC6A-F4AE-494B-8239-C814481187A8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationTextRange
{
    IUIAutomationTextRange Clone();

    BOOL Compare(IUIAutomationTextRange range);

    int CompareEndpoints(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);

    void ExpandToEnclosingUnit(TextUnit textUnit);

    IUIAutomationTextRange FindAttribute(UIA_TEXTATTRIBUTE_ID attr, [MarshalAs(UnmanagedType.Struct)] object val, BOOL backward);

    IUIAutomationTextRange FindText(BSTR text, BOOL backward, BOOL ignoreCase);

    [return: MarshalAs(UnmanagedType.Struct)]
    object GetAttributeValue(UIA_TEXTATTRIBUTE_ID attr);

    unsafe SAFEARRAY* GetBoundingRectangles();

    IUIAutomationElement GetEnclosingElement();

    BSTR GetText(int maxLength);

    int Move(TextUnit unit, int count);

    int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);

    void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);

    void Select();
}
