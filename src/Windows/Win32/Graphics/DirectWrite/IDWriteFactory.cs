/*
 * Declares the DirectWrite factory as a COM import. It is the starting point for font collections,
 * font files and faces, rendering parameters, text formats, layouts, analyzers and GDI interop
 * objects. Calls go by vtable slot after the three IUnknown slots, so the declaration order must
 * match the native interface; moving or inserting a member shifts every later slot. No member here
 * carries PreserveSig, so a failing HRESULT becomes a managed exception and each out parameter
 * receives the created object.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("B859EE5A-D838-4B5B-A2E8-1ADC7D93DB48")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFactory
{
    /// <summary>
    /// A true checkForUpdates asks DirectWrite to rescan installed fonts instead of returning its
    /// cached system collection.
    /// </summary>
    void GetSystemFontCollection(out IDWriteFontCollection fontCollection, BOOL checkForUpdates);
    /// <summary>
    /// The collectionKey buffer of collectionKeySize bytes is passed on to the loader's
    /// CreateEnumeratorFromKey, so the loader must already be registered through
    /// RegisterFontCollectionLoader.
    /// </summary>
    void CreateCustomFontCollection(IDWriteFontCollectionLoader collectionLoader, void* collectionKey, uint collectionKeySize, out IDWriteFontCollection fontCollection);
    void RegisterFontCollectionLoader(IDWriteFontCollectionLoader fontCollectionLoader);
    void UnregisterFontCollectionLoader(IDWriteFontCollectionLoader fontCollectionLoader);
    /// <summary>
    /// lastWriteTime may be null; filePath is a raw UTF-16 pointer, so its string must stay alive
    /// for the duration of the call.
    /// </summary>
    void CreateFontFileReference(PCWSTR filePath, [global::System.Runtime.InteropServices.Optional] global::System.Runtime.InteropServices.ComTypes.FILETIME* lastWriteTime, out IDWriteFontFile fontFile);
    void CreateCustomFontFileReference(void* fontFileReferenceKey, uint fontFileReferenceKeySize, IDWriteFontFileLoader fontFileLoader, out IDWriteFontFile fontFile);
    /// <summary>
    /// SizeParamIndex = 1 makes the marshaller take numberOfFiles as the length of fontFiles, so
    /// the two must agree, for example 1 for a single-file face; faceIndex selects a face within a
    /// collection file.
    /// </summary>
    void CreateFontFace(DWRITE_FONT_FACE_TYPE fontFaceType, uint numberOfFiles, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)] IDWriteFontFile[] fontFiles, uint faceIndex, DWRITE_FONT_SIMULATIONS fontFaceSimulationFlags, out IDWriteFontFace fontFace);
    void CreateRenderingParams(out IDWriteRenderingParams renderingParams);
    void CreateMonitorRenderingParams(HMONITOR monitor, out IDWriteRenderingParams renderingParams);
    void CreateCustomRenderingParams(float gamma, float enhancedContrast, float clearTypeLevel, DWRITE_PIXEL_GEOMETRY pixelGeometry, DWRITE_RENDERING_MODE renderingMode, out IDWriteRenderingParams renderingParams);
    /// <summary>
    /// A custom file loader must be registered here before CreateCustomFontFileReference can use
    /// it.
    /// </summary>
    void RegisterFontFileLoader(IDWriteFontFileLoader fontFileLoader);
    void UnregisterFontFileLoader(IDWriteFontFileLoader fontFileLoader);
    void CreateTextFormat(PCWSTR fontFamilyName, [global::System.Runtime.InteropServices.Optional] IDWriteFontCollection fontCollection, DWRITE_FONT_WEIGHT fontWeight, DWRITE_FONT_STYLE fontStyle, DWRITE_FONT_STRETCH fontStretch, float fontSize, PCWSTR localeName, out IDWriteTextFormat textFormat);
    void CreateTypography(out IDWriteTypography typography);
    void GetGdiInterop(out IDWriteGdiInterop gdiInterop);
    /// <summary>
    /// stringLength counts UTF-16 code units, so a string of three ordinary characters plus one
    /// surrogate pair passes 5. maxWidth and maxHeight bound the layout box in DIPs.
    /// </summary>
    void CreateTextLayout(PCWSTR @string, uint stringLength, IDWriteTextFormat textFormat, float maxWidth, float maxHeight, out IDWriteTextLayout textLayout);
    /// <summary>
    /// pixelsPerDip is the device DPI divided by 96, for example 1.5 at 144 DPI. transform may be
    /// null for identity, and useGdiNatural chooses GDI natural measuring over GDI classic.
    /// </summary>
    void CreateGdiCompatibleTextLayout(PCWSTR @string, uint stringLength, IDWriteTextFormat textFormat, float layoutWidth, float layoutHeight, float pixelsPerDip, [global::System.Runtime.InteropServices.Optional] DWRITE_MATRIX* transform, BOOL useGdiNatural, out IDWriteTextLayout textLayout);
    void CreateEllipsisTrimmingSign(IDWriteTextFormat textFormat, out IDWriteInlineObject trimmingSign);
    void CreateTextAnalyzer(out IDWriteTextAnalyzer textAnalyzer);
    void CreateNumberSubstitution(DWRITE_NUMBER_SUBSTITUTION_METHOD substitutionMethod, PCWSTR localeName, BOOL ignoreUserOverride, out IDWriteNumberSubstitution numberSubstitution);
    /// <summary>
    /// The in modifier passes glyphRun by read-only reference. baselineOriginX and baselineOriginY
    /// place the run in the analysis coordinate space.
    /// </summary>
    void CreateGlyphRunAnalysis(in DWRITE_GLYPH_RUN glyphRun, float pixelsPerDip, [global::System.Runtime.InteropServices.Optional] DWRITE_MATRIX* transform, DWRITE_RENDERING_MODE renderingMode, DWRITE_MEASURING_MODE measuringMode, float baselineOriginX, float baselineOriginY, out IDWriteGlyphRunAnalysis glyphRunAnalysis);
}
