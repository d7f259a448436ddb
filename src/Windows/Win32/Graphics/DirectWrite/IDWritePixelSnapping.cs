/*
 * Declares the callbacks a text renderer supplies so layout can align glyphs to pixels: whether
 * snapping is off, the current transform, and the pixel scale.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("EAF3A2DA-ECF4-4D24-B644-B34F6842024B")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWritePixelSnapping
{
    void IsPixelSnappingDisabled([global::System.Runtime.InteropServices.Optional] void* clientDrawingContext, BOOL* isDisabled);
    void GetCurrentTransform([global::System.Runtime.InteropServices.Optional] void* clientDrawingContext, DWRITE_MATRIX* transform);
    /// <summary>
    /// pixelsPerDip is device pixels per 1/96-inch DIP, so a 120 DPI display reports 1.25.
    /// clientDrawingContext is the pointer given to the layout's Draw call.
    /// </summary>
    void GetPixelsPerDip([global::System.Runtime.InteropServices.Optional] void* clientDrawingContext, out float pixelsPerDip);
}
