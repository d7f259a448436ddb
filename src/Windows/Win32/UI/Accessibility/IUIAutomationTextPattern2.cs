using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.Accessibility;

/// <summary>Every IUIAutomationTextPattern slot in order, then this interface's own, up to GetCaretRange.</summary>
[Guid("506A921A-FCC9-409F-B23B-37EB74106872")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationTextPattern2 : IUIAutomationTextPattern
{
    new IUIAutomationTextRange RangeFromPoint(global::System.Drawing.Point pt);

    new IUIAutomationTextRange RangeFromChild(IUIAutomationElement child);

    new IUIAutomationTextRangeArray GetSelection();

    new IUIAutomationTextRangeArray GetVisibleRanges();

    new IUIAutomationTextRange DocumentRange { get; }

    /// <summary>A SupportedTextSelection value.</summary>
    int SupportedTextSelection { get; }

    IUIAutomationTextRange RangeFromAnnotation(IUIAutomationElement annotation);

    IUIAutomationTextRange GetCaretRange(out BOOL isActive);
}
