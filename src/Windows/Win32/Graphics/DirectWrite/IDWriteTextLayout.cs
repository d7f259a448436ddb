using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

/// <summary>
/// A formatted text block (dwrite.h). It repeats every IDWriteTextFormat slot before its own, in
/// native order, and declares its own slots up to GetOverhangMetrics, the last one called.
/// Positions and lengths count UTF-16 code units.
/// </summary>
[ComImport]
[Guid("53737037-6D14-410B-9BFE-0B182BB70961")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface IDWriteTextLayout : IDWriteTextFormat
{
    new void SetTextAlignment(DWRITE_TEXT_ALIGNMENT textAlignment);
    new void SetParagraphAlignment(DWRITE_PARAGRAPH_ALIGNMENT paragraphAlignment);
    new void SetWordWrapping(DWRITE_WORD_WRAPPING wordWrapping);
    new void SetReadingDirection(DWRITE_READING_DIRECTION readingDirection);
    new void SetFlowDirection(DWRITE_FLOW_DIRECTION flowDirection);
    new void SetIncrementalTabStop(float incrementalTabStop);
    new void SetTrimming(DWRITE_TRIMMING* trimmingOptions, IDWriteInlineObject? trimmingSign);
    new void SetLineSpacing(DWRITE_LINE_SPACING_METHOD lineSpacingMethod, float lineSpacing, float baseline);
    [PreserveSig]
    new DWRITE_TEXT_ALIGNMENT GetTextAlignment();
    [PreserveSig]
    new DWRITE_PARAGRAPH_ALIGNMENT GetParagraphAlignment();
    [PreserveSig]
    new DWRITE_WORD_WRAPPING GetWordWrapping();
    [PreserveSig]
    new DWRITE_READING_DIRECTION GetReadingDirection();
    [PreserveSig]
    new DWRITE_FLOW_DIRECTION GetFlowDirection();
    [PreserveSig]
    new float GetIncrementalTabStop();
    new void GetTrimming(DWRITE_TRIMMING* trimmingOptions, out IDWriteInlineObject trimmingSign);
    new void GetLineSpacing(DWRITE_LINE_SPACING_METHOD* lineSpacingMethod, out float lineSpacing, out float baseline);
    new void GetFontCollection(out IDWriteFontCollection fontCollection);
    [PreserveSig]
    new uint GetFontFamilyNameLength();
    new void GetFontFamilyName(PWSTR fontFamilyName, uint nameSize);
    [PreserveSig]
    new DWRITE_FONT_WEIGHT GetFontWeight();
    [PreserveSig]
    new DWRITE_FONT_STYLE GetFontStyle();
    [PreserveSig]
    new DWRITE_FONT_STRETCH GetFontStretch();
    [PreserveSig]
    new float GetFontSize();
    [PreserveSig]
    new uint GetLocaleNameLength();
    new void GetLocaleName(PWSTR localeName, uint nameSize);
    void SetMaxWidth(float maxWidth);
    void SetMaxHeight(float maxHeight);
    void SetFontCollection(IDWriteFontCollection fontCollection, DWRITE_TEXT_RANGE textRange);
    void SetFontFamilyName(PCWSTR fontFamilyName, DWRITE_TEXT_RANGE textRange);
    void SetFontWeight(DWRITE_FONT_WEIGHT fontWeight, DWRITE_TEXT_RANGE textRange);
    void SetFontStyle(DWRITE_FONT_STYLE fontStyle, DWRITE_TEXT_RANGE textRange);
    void SetFontStretch(DWRITE_FONT_STRETCH fontStretch, DWRITE_TEXT_RANGE textRange);
    void SetFontSize(float fontSize, DWRITE_TEXT_RANGE textRange);
    void SetUnderline(BOOL hasUnderline, DWRITE_TEXT_RANGE textRange);
    void SetStrikethrough(BOOL hasStrikethrough, DWRITE_TEXT_RANGE textRange);
    void SetDrawingEffect([MarshalAs(UnmanagedType.IUnknown)] object? drawingEffect, DWRITE_TEXT_RANGE textRange);
    void SetInlineObject(IDWriteInlineObject? inlineObject, DWRITE_TEXT_RANGE textRange);
    void SetTypography(IDWriteTypography? typography, DWRITE_TEXT_RANGE textRange);
    void SetLocaleName(PCWSTR localeName, DWRITE_TEXT_RANGE textRange);
    [PreserveSig]
    float GetMaxWidth();
    [PreserveSig]
    float GetMaxHeight();
    void GetFontCollection(uint currentPosition, out IDWriteFontCollection fontCollection, DWRITE_TEXT_RANGE* textRange);
    void GetFontFamilyNameLength(uint currentPosition, out uint nameLength, DWRITE_TEXT_RANGE* textRange);
    void GetFontFamilyName(uint currentPosition, PWSTR fontFamilyName, uint nameSize, DWRITE_TEXT_RANGE* textRange);
    void GetFontWeight(uint currentPosition, DWRITE_FONT_WEIGHT* fontWeight, DWRITE_TEXT_RANGE* textRange);
    void GetFontStyle(uint currentPosition, DWRITE_FONT_STYLE* fontStyle, DWRITE_TEXT_RANGE* textRange);
    void GetFontStretch(uint currentPosition, DWRITE_FONT_STRETCH* fontStretch, DWRITE_TEXT_RANGE* textRange);
    void GetFontSize(uint currentPosition, float* fontSize, DWRITE_TEXT_RANGE* textRange);
    void GetUnderline(uint currentPosition, BOOL* hasUnderline, DWRITE_TEXT_RANGE* textRange);
    void GetStrikethrough(uint currentPosition, BOOL* hasStrikethrough, DWRITE_TEXT_RANGE* textRange);
    void GetDrawingEffect(uint currentPosition, [MarshalAs(UnmanagedType.IUnknown)] out object drawingEffect, DWRITE_TEXT_RANGE* textRange);
    void GetInlineObject(uint currentPosition, out IDWriteInlineObject inlineObject, DWRITE_TEXT_RANGE* textRange);
    void GetTypography(uint currentPosition, out IDWriteTypography typography, DWRITE_TEXT_RANGE* textRange);
    void GetLocaleNameLength(uint currentPosition, out uint nameLength, DWRITE_TEXT_RANGE* textRange);
    void GetLocaleName(uint currentPosition, PWSTR localeName, uint nameSize, DWRITE_TEXT_RANGE* textRange);
    void Draw(void* clientDrawingContext, IDWriteTextRenderer renderer, float originX, float originY);
    void GetLineMetrics(DWRITE_LINE_METRICS* lineMetrics, uint maxLineCount, out uint actualLineCount);
    void GetMetrics(DWRITE_TEXT_METRICS* textMetrics);
    void GetOverhangMetrics(DWRITE_OVERHANG_METRICS* overhangs);
}
