using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

/// <summary>
/// Script analysis and shaping (dwrite.h). COM vtable order follows declaration order; the slots
/// stop at GetGlyphPlacements, the last one called. Text positions count UTF-16 code units.
/// </summary>
[ComImport]
[Guid("B7E6163E-7F46-43B4-84B3-E4E6249C365D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface IDWriteTextAnalyzer
{
    void AnalyzeScript(IDWriteTextAnalysisSource analysisSource, uint textPosition, uint textLength, IDWriteTextAnalysisSink analysisSink);
    void AnalyzeBidi(IDWriteTextAnalysisSource analysisSource, uint textPosition, uint textLength, IDWriteTextAnalysisSink analysisSink);
    void AnalyzeNumberSubstitution(IDWriteTextAnalysisSource analysisSource, uint textPosition, uint textLength, IDWriteTextAnalysisSink analysisSink);
    void AnalyzeLineBreakpoints(IDWriteTextAnalysisSource analysisSource, uint textPosition, uint textLength, IDWriteTextAnalysisSink analysisSink);
    /// <summary>
    /// clusterMap holds textLength entries (SizeParamIndex = 1) and glyphIndices maxGlyphCount
    /// entries (SizeParamIndex = 11).
    /// </summary>
    void GetGlyphs(PCWSTR textString, uint textLength, IDWriteFontFace fontFace, BOOL isSideways, BOOL isRightToLeft, DWRITE_SCRIPT_ANALYSIS* scriptAnalysis, PCWSTR localeName, IDWriteNumberSubstitution? numberSubstitution, DWRITE_TYPOGRAPHIC_FEATURES** features, uint* featureRangeLengths, uint featureRanges, uint maxGlyphCount, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] clusterMap, DWRITE_SHAPING_TEXT_PROPERTIES* textProps, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 11)] ushort[] glyphIndices, DWRITE_SHAPING_GLYPH_PROPERTIES* glyphProps, out uint actualGlyphCount);
    /// <summary>
    /// clusterMap holds textLength entries (SizeParamIndex = 3); glyphIndices and glyphAdvances
    /// hold glyphCount entries (SizeParamIndex = 6).
    /// </summary>
    void GetGlyphPlacements(PCWSTR textString, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] ushort[] clusterMap, DWRITE_SHAPING_TEXT_PROPERTIES* textProps, uint textLength, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] ushort[] glyphIndices, DWRITE_SHAPING_GLYPH_PROPERTIES* glyphProps, uint glyphCount, IDWriteFontFace fontFace, float fontEmSize, BOOL isSideways, BOOL isRightToLeft, DWRITE_SCRIPT_ANALYSIS* scriptAnalysis, PCWSTR localeName, DWRITE_TYPOGRAPHIC_FEATURES** features, uint* featureRangeLengths, uint featureRanges, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] float[] glyphAdvances, DWRITE_GLYPH_OFFSET* glyphOffsets);
}
