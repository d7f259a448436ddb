using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

/// <summary>The slots of UIAutomationClient.h in order, up to DocumentRange.</summary>
[Guid("32EBA289-3583-42C9-9C59-3B6D9A1E9B6A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationTextPattern
{
    IUIAutomationTextRange RangeFromPoint(global::System.Drawing.Point pt);

    IUIAutomationTextRange RangeFromChild(IUIAutomationElement child);

    IUIAutomationTextRangeArray GetSelection();

    IUIAutomationTextRangeArray GetVisibleRanges();

    IUIAutomationTextRange DocumentRange { get; }
}
