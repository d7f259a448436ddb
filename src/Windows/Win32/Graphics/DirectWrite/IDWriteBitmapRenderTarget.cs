using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.Graphics.DirectWrite;

/// <summary>
/// A GDI memory bitmap DirectWrite draws glyph runs into (dwrite.h). COM vtable order follows
/// declaration order; the slots stop at GetSize, the last one called.
/// </summary>
[ComImport]
[Guid("5E5A32A3-8DFF-4773-9FF6-0696EAB77267")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface IDWriteBitmapRenderTarget
{
    void DrawGlyphRun(float baselineOriginX, float baselineOriginY, DWRITE_MEASURING_MODE measuringMode, in DWRITE_GLYPH_RUN glyphRun, IDWriteRenderingParams renderingParams, COLORREF textColor, RECT* blackBoxRect);
    [PreserveSig]
    HDC GetMemoryDC();
    [PreserveSig]
    float GetPixelsPerDip();
    void SetPixelsPerDip(float pixelsPerDip);
    void GetCurrentTransform(DWRITE_MATRIX* transform);
    void SetCurrentTransform(DWRITE_MATRIX* transform);
    void GetSize(SIZE* size);
}
