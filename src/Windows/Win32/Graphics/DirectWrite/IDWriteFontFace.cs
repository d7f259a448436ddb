/*
 * Declares the COM import for a font face, the object that maps code points to glyph indices and
 * supplies glyph metrics, outlines and raw OpenType tables. Members that return a value, or void,
 * natively carry PreserveSig; the others throw on a failing HRESULT. Array parameters are sized
 * through SizeParamIndex, which names the zero-based position of the count parameter, so each
 * count must match the array passed in.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D.Common;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("5F49804D-7024-4D43-BFA9-D25984F53849")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFontFace
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_FONT_FACE_TYPE GetType();
    /// <summary>
    /// Usually called twice: first with fontFiles null to learn numberOfFiles, then with an array
    /// of that length. SizeParamIndex = 0 ties the array length to numberOfFiles.
    /// </summary>
    void GetFiles(ref uint numberOfFiles, [global::System.Runtime.InteropServices.Out][global::System.Runtime.InteropServices.Optional][global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 0)] IDWriteFontFile[] fontFiles);
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    uint GetIndex();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_FONT_SIMULATIONS GetSimulations();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    BOOL IsSymbolFont();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    void GetMetrics(DWRITE_FONT_METRICS* fontFaceMetrics);
    /// <summary>
    /// Glyph indices are 16-bit, so the count is at most 65535 and valid indices run from 0 to
    /// count minus one.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    ushort GetGlyphCount();
    /// <summary>
    /// SizeParamIndex = 1 sizes glyphIndices by glyphCount, and glyphMetrics must point at room for
    /// glyphCount entries.
    /// </summary>
    void GetDesignGlyphMetrics([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphIndices, uint glyphCount, DWRITE_GLYPH_METRICS* glyphMetrics, BOOL isSideways);
    /// <summary>
    /// Both arrays take their length from codePointCount, so glyphIndices must be preallocated as
    /// long as codePoints. A code point the face does not map yields glyph index 0.
    /// </summary>
    void GetGlyphIndices([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] codePoints, uint codePointCount, [global::System.Runtime.InteropServices.Out][global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphIndices);
    /// <summary>
    /// When exists comes back true, tableData points into font memory that stays readable only
    /// until tableContext is passed to ReleaseFontTable.
    /// </summary>
    void TryGetFontTable(uint openTypeTableTag, void** tableData, out uint tableSize, void** tableContext, BOOL* exists);
    /// <summary>
    /// Each context returned by TryGetFontTable must be released here once. PreserveSig matches the
    /// native void return.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    void ReleaseFontTable(void* tableContext);
    /// <summary>
    /// SizeParamIndex = 4 counts from emSize at position 0, so glyphCount sizes glyphIndices.
    /// glyphAdvances and glyphOffsets may be null, and the outline is streamed into geometrySink.
    /// </summary>
    void GetGlyphRunOutline(float emSize, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 4)] ushort[] glyphIndices, [global::System.Runtime.InteropServices.Optional] float* glyphAdvances, [global::System.Runtime.InteropServices.Optional] DWRITE_GLYPH_OFFSET* glyphOffsets, uint glyphCount, BOOL isSideways, BOOL isRightToLeft, ID2D1SimplifiedGeometrySink geometrySink);
    void GetRecommendedRenderingMode(float emSize, float pixelsPerDip, DWRITE_MEASURING_MODE measuringMode, IDWriteRenderingParams renderingParams, DWRITE_RENDERING_MODE* renderingMode);
    /// <summary>
    /// pixelsPerDip and transform fit the metrics to the pixel grid; an emSize of 16 at
    /// pixelsPerDip 1.5 gives metrics for a 24-pixel em.
    /// </summary>
    void GetGdiCompatibleMetrics(float emSize, float pixelsPerDip, [global::System.Runtime.InteropServices.Optional] DWRITE_MATRIX* transform, DWRITE_FONT_METRICS* fontFaceMetrics);
    /// <summary>
    /// SizeParamIndex = 5 points at glyphCount, with emSize, pixelsPerDip, transform, useGdiNatural
    /// and glyphIndices at positions 0 to 4.
    /// </summary>
    void GetGdiCompatibleGlyphMetrics(float emSize, float pixelsPerDip, [global::System.Runtime.InteropServices.Optional] DWRITE_MATRIX* transform, BOOL useGdiNatural, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 5)] ushort[] glyphIndices, uint glyphCount, DWRITE_GLYPH_METRICS* glyphMetrics, BOOL isSideways);
}
