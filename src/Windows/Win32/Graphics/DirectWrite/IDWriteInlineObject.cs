/*
 * Declares the COM interface for an object placed inline in text, such as an ellipsis trimming
 * sign. The object measures itself, reports overhangs and break rules, and draws through a
 * renderer.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("8339FDE3-106F-47AB-8373-1C6295EB10B3")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteInlineObject
{
    /// <summary>
    /// clientDrawingContext and clientDrawingEffect are passed through from the layout's Draw call.
    /// The effect is marshalled as a raw IUnknown and may be null.
    /// </summary>
    void Draw([global::System.Runtime.InteropServices.Optional] void* clientDrawingContext, IDWriteTextRenderer renderer, float originX, float originY, BOOL isSideways, BOOL isRightToLeft, [global::System.Runtime.InteropServices.Optional] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IUnknown)] object clientDrawingEffect);
    void GetMetrics(DWRITE_INLINE_OBJECT_METRICS* metrics);
    void GetOverhangMetrics(DWRITE_OVERHANG_METRICS* overhangs);
    /// <summary>
    /// Both conditions are written through caller pointers and tell line breaking whether a break
    /// is allowed before and after the object.
    /// </summary>
    void GetBreakConditions(DWRITE_BREAK_CONDITION* breakConditionBefore, DWRITE_BREAK_CONDITION* breakConditionAfter);
}
