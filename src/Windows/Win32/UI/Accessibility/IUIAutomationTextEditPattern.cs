using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Accessibility;

/// <summary>Every IUIAutomationTextPattern slot in order, then this interface's own, up to GetActiveComposition.</summary>
[Guid("17E21576-996C-4870-99D9-BFF323380C06")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface IUIAutomationTextEditPattern : IUIAutomationTextPattern
{
    new IUIAutomationTextRange RangeFromPoint(global::System.Drawing.Point pt);

    new IUIAutomationTextRange RangeFromChild(IUIAutomationElement child);

    new IUIAutomationTextRangeArray GetSelection();

    new IUIAutomationTextRangeArray GetVisibleRanges();

    new IUIAutomationTextRange DocumentRange { get; }

    /// <summary>A SupportedTextSelection value.</summary>
    int SupportedTextSelection { get; }

    IUIAutomationTextRange GetActiveComposition();
}
