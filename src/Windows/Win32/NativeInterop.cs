using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.DirectWrite;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteFontFile_Extensions
    {
        /// <inheritdoc cref="IDWriteFontFile.GetReferenceKey(void**, uint*)"/>
        internal unsafe static void GetReferenceKey(this IDWriteFontFile @this, out void* fontFileReferenceKey, out uint fontFileReferenceKeySize)
        {
            fixed (void** pfontFileReferenceKey = &fontFileReferenceKey)
            {
                @this.GetReferenceKey(pfontFileReferenceKey, out fontFileReferenceKeySize);
            }
        }

        /// <inheritdoc cref="IDWriteFontFile.Analyze(BOOL*, DWRITE_FONT_FILE_TYPE*, DWRITE_FONT_FACE_TYPE*, uint*)"/>
        internal unsafe static void Analyze(this IDWriteFontFile @this, out BOOL isSupportedFontType, out DWRITE_FONT_FILE_TYPE fontFileType, out DWRITE_FONT_FACE_TYPE fontFaceType, out uint numberOfFaces)
        {
            fixed (DWRITE_FONT_FACE_TYPE* pfontFaceType = &fontFaceType)
            {
                fixed (DWRITE_FONT_FILE_TYPE* pfontFileType = &fontFileType)
                {
                    fixed (BOOL* pisSupportedFontType = &isSupportedFontType)
                    {
                        @this.Analyze(pisSupportedFontType, pfontFileType, pfontFaceType, out numberOfFaces);
                    }
                }
            }
        }

        /// <inheritdoc cref="IDWriteFontFile.Analyze(BOOL*, DWRITE_FONT_FILE_TYPE*, DWRITE_FONT_FACE_TYPE*, uint*)"/>
        [OverloadResolutionPriority(1)]
        internal unsafe static void Analyze(this IDWriteFontFile @this, out BOOL isSupportedFontType, out DWRITE_FONT_FILE_TYPE fontFileType, out uint numberOfFaces)
        {
            fixed (DWRITE_FONT_FILE_TYPE* pfontFileType = &fontFileType)
            {
                fixed (BOOL* pisSupportedFontType = &isSupportedFontType)
                {
                    @this.Analyze(pisSupportedFontType, pfontFileType, null, out numberOfFaces);
                }
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteFont_Extensions
    {
        /// <inheritdoc cref="IDWriteFont.GetInformationalStrings(DWRITE_INFORMATIONAL_STRING_ID, IDWriteLocalizedStrings*, BOOL*)"/>
        internal unsafe static void GetInformationalStrings(this IDWriteFont @this, DWRITE_INFORMATIONAL_STRING_ID informationalStringID, out IDWriteLocalizedStrings informationalStrings, out BOOL exists)
        {
            fixed (BOOL* pexists = &exists)
            {
                @this.GetInformationalStrings(informationalStringID, out informationalStrings, pexists);
            }
        }

        /// <inheritdoc cref="IDWriteFont.GetMetrics(DWRITE_FONT_METRICS*)"/>
        internal unsafe static void GetMetrics(this IDWriteFont @this, out DWRITE_FONT_METRICS fontMetrics)
        {
            fixed (DWRITE_FONT_METRICS* pfontMetrics = &fontMetrics)
            {
                @this.GetMetrics(pfontMetrics);
            }
        }

        /// <inheritdoc cref="IDWriteFont.HasCharacter(uint, BOOL*)"/>
        internal unsafe static void HasCharacter(this IDWriteFont @this, uint unicodeValue, out BOOL exists)
        {
            fixed (BOOL* pexists = &exists)
            {
                @this.HasCharacter(unicodeValue, pexists);
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteGdiInterop_Extensions
    {
        /// <inheritdoc cref="IDWriteGdiInterop.CreateFontFromLOGFONT(LOGFONTW*, IDWriteFont**)"/>
        internal unsafe static void CreateFontFromLOGFONT(this IDWriteGdiInterop @this, in LOGFONTW logFont, out IDWriteFont font)
        {
            fixed (LOGFONTW* plogFont = &logFont)
            {
                @this.CreateFontFromLOGFONT(plogFont, out font);
            }
        }

        /// <inheritdoc cref="IDWriteGdiInterop.ConvertFontToLOGFONT(IDWriteFont*, LOGFONTW*, BOOL*)"/>
        internal unsafe static void ConvertFontToLOGFONT(this IDWriteGdiInterop @this, IDWriteFont font, out LOGFONTW logFont, out BOOL isSystemFont)
        {
            fixed (BOOL* pisSystemFont = &isSystemFont)
            {
                fixed (LOGFONTW* plogFont = &logFont)
                {
                    @this.ConvertFontToLOGFONT(font, plogFont, pisSystemFont);
                }
            }
        }

        /// <inheritdoc cref="IDWriteGdiInterop.ConvertFontFaceToLOGFONT(IDWriteFontFace*, LOGFONTW*)"/>
        internal unsafe static void ConvertFontFaceToLOGFONT(this IDWriteGdiInterop @this, IDWriteFontFace font, out LOGFONTW logFont)
        {
            fixed (LOGFONTW* plogFont = &logFont)
            {
                @this.ConvertFontFaceToLOGFONT(font, plogFont);
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteGlyphRunAnalysis_Extensions
    {
        /// <inheritdoc cref="IDWriteGlyphRunAnalysis.GetAlphaTextureBounds(DWRITE_TEXTURE_TYPE, RECT*)"/>
        internal unsafe static void GetAlphaTextureBounds(this IDWriteGlyphRunAnalysis @this, DWRITE_TEXTURE_TYPE textureType, out RECT textureBounds)
        {
            fixed (RECT* ptextureBounds = &textureBounds)
            {
                @this.GetAlphaTextureBounds(textureType, ptextureBounds);
            }
        }

        /// <inheritdoc cref="IDWriteGlyphRunAnalysis.CreateAlphaTexture(DWRITE_TEXTURE_TYPE, RECT*, byte*, uint)"/>
        internal unsafe static void CreateAlphaTexture(this IDWriteGlyphRunAnalysis @this, DWRITE_TEXTURE_TYPE textureType, in RECT textureBounds, out byte alphaValues, uint bufferSize)
        {
            fixed (RECT* ptextureBounds = &textureBounds)
            {
                @this.CreateAlphaTexture(textureType, ptextureBounds, out alphaValues, bufferSize);
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteInlineObject_Extensions
    {
        /// <inheritdoc cref="IDWriteInlineObject.GetMetrics(DWRITE_INLINE_OBJECT_METRICS*)"/>
        internal unsafe static void GetMetrics(this IDWriteInlineObject @this, out DWRITE_INLINE_OBJECT_METRICS metrics)
        {
            fixed (DWRITE_INLINE_OBJECT_METRICS* pmetrics = &metrics)
            {
                @this.GetMetrics(pmetrics);
            }
        }

        /// <inheritdoc cref="IDWriteInlineObject.GetOverhangMetrics(DWRITE_OVERHANG_METRICS*)"/>
        internal unsafe static void GetOverhangMetrics(this IDWriteInlineObject @this, out DWRITE_OVERHANG_METRICS overhangs)
        {
            fixed (DWRITE_OVERHANG_METRICS* poverhangs = &overhangs)
            {
                @this.GetOverhangMetrics(poverhangs);
            }
        }

        /// <inheritdoc cref="IDWriteInlineObject.GetBreakConditions(DWRITE_BREAK_CONDITION*, DWRITE_BREAK_CONDITION*)"/>
        internal unsafe static void GetBreakConditions(this IDWriteInlineObject @this, out DWRITE_BREAK_CONDITION breakConditionBefore, out DWRITE_BREAK_CONDITION breakConditionAfter)
        {
            fixed (DWRITE_BREAK_CONDITION* pbreakConditionAfter = &breakConditionAfter)
            {
                fixed (DWRITE_BREAK_CONDITION* pbreakConditionBefore = &breakConditionBefore)
                {
                    @this.GetBreakConditions(pbreakConditionBefore, pbreakConditionAfter);
                }
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteLocalizedStrings_Extensions
    {
        /// <inheritdoc cref="IDWriteLocalizedStrings.FindLocaleName(PCWSTR, uint*, BOOL*)"/>
        internal unsafe static void FindLocaleName(this IDWriteLocalizedStrings @this, string localeName, out uint index, out BOOL exists)
        {
            fixed (BOOL* pexists = &exists)
            {
                fixed (char* plocaleName = localeName)
                {
                    @this.FindLocaleName(plocaleName, out index, pexists);
                }
            }
        }

        /// <inheritdoc cref="IDWriteLocalizedStrings.GetLocaleName(uint, PWSTR, uint)"/>
        [OverloadResolutionPriority(1)]
        internal unsafe static void GetLocaleName(this IDWriteLocalizedStrings @this, uint index, Span<char> localeName)
        {
            fixed (char* plocaleName = localeName)
            {
                @this.GetLocaleName(index, plocaleName, (uint)localeName.Length);
            }
        }

        /// <inheritdoc cref="IDWriteLocalizedStrings.GetString(uint, PWSTR, uint)"/>
        [OverloadResolutionPriority(1)]
        internal unsafe static void GetString(this IDWriteLocalizedStrings @this, uint index, Span<char> stringBuffer)
        {
            fixed (char* pstringBuffer = stringBuffer)
            {
                @this.GetString(index, pstringBuffer, (uint)stringBuffer.Length);
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWritePixelSnapping_Extensions
    {
        /// <inheritdoc cref="IDWritePixelSnapping.IsPixelSnappingDisabled(void*, BOOL*)"/>
        internal unsafe static void IsPixelSnappingDisabled(this IDWritePixelSnapping @this, [Optional] void* clientDrawingContext, out BOOL isDisabled)
        {
            fixed (BOOL* pisDisabled = &isDisabled)
            {
                @this.IsPixelSnappingDisabled(clientDrawingContext, pisDisabled);
            }
        }

        /// <inheritdoc cref="IDWritePixelSnapping.GetCurrentTransform(void*, DWRITE_MATRIX*)"/>
        internal unsafe static void GetCurrentTransform(this IDWritePixelSnapping @this, [Optional] void* clientDrawingContext, out DWRITE_MATRIX transform)
        {
            fixed (DWRITE_MATRIX* ptransform = &transform)
            {
                @this.GetCurrentTransform(clientDrawingContext, ptransform);
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteTextAnalysisSink_Extensions
    {
        /// <inheritdoc cref="IDWriteTextAnalysisSink.SetScriptAnalysis(uint, uint, DWRITE_SCRIPT_ANALYSIS*)"/>
        internal unsafe static void SetScriptAnalysis(this IDWriteTextAnalysisSink @this, uint textPosition, uint textLength, in DWRITE_SCRIPT_ANALYSIS scriptAnalysis)
        {
            fixed (DWRITE_SCRIPT_ANALYSIS* pscriptAnalysis = &scriptAnalysis)
            {
                @this.SetScriptAnalysis(textPosition, textLength, pscriptAnalysis);
            }
        }

        /// <inheritdoc cref="IDWriteTextAnalysisSink.SetLineBreakpoints(uint, uint, DWRITE_LINE_BREAKPOINT*)"/>
        [OverloadResolutionPriority(1)]
        internal unsafe static void SetLineBreakpoints(this IDWriteTextAnalysisSink @this, uint textPosition, ReadOnlySpan<DWRITE_LINE_BREAKPOINT> lineBreakpoints)
        {
            fixed (DWRITE_LINE_BREAKPOINT* plineBreakpoints = lineBreakpoints)
            {
                @this.SetLineBreakpoints(textPosition, (uint)lineBreakpoints.Length, plineBreakpoints);
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteTextAnalysisSource_Extensions
    {
        /// <inheritdoc cref="IDWriteTextAnalysisSource.GetTextAtPosition(uint, ushort**, uint*)"/>
        internal unsafe static void GetTextAtPosition(this IDWriteTextAnalysisSource @this, uint textPosition, out ushort* textString, out uint textLength)
        {
            fixed (ushort** ptextString = &textString)
            {
                @this.GetTextAtPosition(textPosition, ptextString, out textLength);
            }
        }

        /// <inheritdoc cref="IDWriteTextAnalysisSource.GetTextBeforePosition(uint, ushort**, uint*)"/>
        internal unsafe static void GetTextBeforePosition(this IDWriteTextAnalysisSource @this, uint textPosition, out ushort* textString, out uint textLength)
        {
            fixed (ushort** ptextString = &textString)
            {
                @this.GetTextBeforePosition(textPosition, ptextString, out textLength);
            }
        }

        /// <inheritdoc cref="IDWriteTextAnalysisSource.GetLocaleName(uint, uint*, ushort**)"/>
        internal unsafe static void GetLocaleName(this IDWriteTextAnalysisSource @this, uint textPosition, out uint textLength, out ushort* localeName)
        {
            fixed (ushort** plocaleName = &localeName)
            {
                @this.GetLocaleName(textPosition, out textLength, plocaleName);
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteTextAnalyzer_Extensions
    {
        /// <inheritdoc cref="IDWriteTextAnalyzer.GetGlyphs(PCWSTR, uint, IDWriteFontFace*, BOOL, BOOL, DWRITE_SCRIPT_ANALYSIS*, PCWSTR, IDWriteNumberSubstitution*, DWRITE_TYPOGRAPHIC_FEATURES**, uint*, uint, uint, ushort*, DWRITE_SHAPING_TEXT_PROPERTIES*, ushort*, DWRITE_SHAPING_GLYPH_PROPERTIES*, uint*)"/>
        internal unsafe static void GetGlyphs(this IDWriteTextAnalyzer @this, string textString, IDWriteFontFace fontFace, BOOL isSideways, BOOL isRightToLeft, in DWRITE_SCRIPT_ANALYSIS scriptAnalysis, [global::System.Runtime.InteropServices.Optional] string localeName, [global::System.Runtime.InteropServices.Optional] IDWriteNumberSubstitution numberSubstitution, [global::System.Runtime.InteropServices.Optional] DWRITE_TYPOGRAPHIC_FEATURES** features, [global::System.Runtime.InteropServices.Optional] ReadOnlySpan<uint> featureRangeLengths, ushort[] clusterMap, Span<DWRITE_SHAPING_TEXT_PROPERTIES> textProps, ushort[] glyphIndices, Span<DWRITE_SHAPING_GLYPH_PROPERTIES> glyphProps, out uint actualGlyphCount)
        {
            fixed (DWRITE_SHAPING_GLYPH_PROPERTIES* pglyphProps = glyphProps)
            {
                fixed (DWRITE_SHAPING_TEXT_PROPERTIES* ptextProps = textProps)
                {
                    fixed (uint* pfeatureRangeLengths = featureRangeLengths)
                    {
                        fixed (char* plocaleName = localeName)
                        {
                            fixed (DWRITE_SCRIPT_ANALYSIS* pscriptAnalysis = &scriptAnalysis)
                            {
                                fixed (char* ptextString = textString)
                                {
                                    if (clusterMap != null && !textProps.IsEmpty)
                                    {
                                        if ((clusterMap != null ? clusterMap.Length : 0) != textProps.Length)
                                        {
                                            throw new ArgumentException();
                                        }
                                    }

                                    if (glyphIndices != null && !glyphProps.IsEmpty)
                                    {
                                        if ((glyphIndices != null ? glyphIndices.Length : 0) != glyphProps.Length)
                                        {
                                            throw new ArgumentException();
                                        }
                                    }

                                    @this.GetGlyphs(ptextString, textProps.IsEmpty ? clusterMap != null ? (uint)clusterMap.Length : 0 : (uint)textProps.Length, fontFace, isSideways, isRightToLeft, pscriptAnalysis, plocaleName, numberSubstitution, features, pfeatureRangeLengths, (uint)featureRangeLengths.Length, glyphProps.IsEmpty ? glyphIndices != null ? (uint)glyphIndices.Length : 0 : (uint)glyphProps.Length, clusterMap, ptextProps, glyphIndices, pglyphProps, out actualGlyphCount);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <inheritdoc cref="IDWriteTextAnalyzer.GetGlyphPlacements(PCWSTR, ushort*, DWRITE_SHAPING_TEXT_PROPERTIES*, uint, ushort*, DWRITE_SHAPING_GLYPH_PROPERTIES*, uint, IDWriteFontFace*, float, BOOL, BOOL, DWRITE_SCRIPT_ANALYSIS*, PCWSTR, DWRITE_TYPOGRAPHIC_FEATURES**, uint*, uint, float*, DWRITE_GLYPH_OFFSET*)"/>
        internal unsafe static void GetGlyphPlacements(this IDWriteTextAnalyzer @this, string textString, ushort[] clusterMap, ReadOnlySpan<DWRITE_SHAPING_TEXT_PROPERTIES> textProps, ushort[] glyphIndices, ReadOnlySpan<DWRITE_SHAPING_GLYPH_PROPERTIES> glyphProps, IDWriteFontFace fontFace, float fontEmSize, BOOL isSideways, BOOL isRightToLeft, in DWRITE_SCRIPT_ANALYSIS scriptAnalysis, [global::System.Runtime.InteropServices.Optional] string localeName, [global::System.Runtime.InteropServices.Optional] DWRITE_TYPOGRAPHIC_FEATURES** features, [global::System.Runtime.InteropServices.Optional] ReadOnlySpan<uint> featureRangeLengths, float[] glyphAdvances, Span<DWRITE_GLYPH_OFFSET> glyphOffsets)
        {
            fixed (DWRITE_GLYPH_OFFSET* pglyphOffsets = glyphOffsets)
            {
                fixed (uint* pfeatureRangeLengths = featureRangeLengths)
                {
                    fixed (char* plocaleName = localeName)
                    {
                        fixed (DWRITE_SCRIPT_ANALYSIS* pscriptAnalysis = &scriptAnalysis)
                        {
                            fixed (DWRITE_SHAPING_GLYPH_PROPERTIES* pglyphProps = glyphProps)
                            {
                                fixed (DWRITE_SHAPING_TEXT_PROPERTIES* ptextProps = textProps)
                                {
                                    fixed (char* ptextString = textString)
                                    {
                                        if (clusterMap != null && !textProps.IsEmpty)
                                        {
                                            if ((clusterMap != null ? clusterMap.Length : 0) != textProps.Length)
                                            {
                                                throw new ArgumentException();
                                            }
                                        }

                                        if (glyphIndices != null && !glyphProps.IsEmpty)
                                        {
                                            if ((glyphIndices != null ? glyphIndices.Length : 0) != glyphProps.Length)
                                            {
                                                throw new ArgumentException();
                                            }
                                        }

                                        if (glyphIndices != null && glyphAdvances != null)
                                        {
                                            if ((glyphIndices != null ? glyphIndices.Length : 0) != (glyphAdvances != null ? glyphAdvances.Length : 0))
                                            {
                                                throw new ArgumentException();
                                            }
                                        }

                                        if (glyphIndices != null && !glyphOffsets.IsEmpty)
                                        {
                                            if ((glyphIndices != null ? glyphIndices.Length : 0) != glyphOffsets.Length)
                                            {
                                                throw new ArgumentException();
                                            }
                                        }

                                        @this.GetGlyphPlacements(ptextString, clusterMap, ptextProps, textProps.IsEmpty ? clusterMap != null ? (uint)clusterMap.Length : 0 : (uint)textProps.Length, glyphIndices, pglyphProps, glyphOffsets.IsEmpty ? glyphAdvances == null ? glyphProps.IsEmpty ? glyphIndices != null ? (uint)glyphIndices.Length : 0 : (uint)glyphProps.Length : glyphAdvances != null ? (uint)glyphAdvances.Length : 0 : (uint)glyphOffsets.Length, fontFace, fontEmSize, isSideways, isRightToLeft, pscriptAnalysis, plocaleName, features, pfeatureRangeLengths, (uint)featureRangeLengths.Length, glyphAdvances, pglyphOffsets);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal static class Graphics_DirectWrite_IDWriteTextFormat_Extensions
    {
        /// <inheritdoc cref="IDWriteTextFormat.SetTrimming(DWRITE_TRIMMING*, IDWriteInlineObject*)"/>
        internal unsafe static void SetTrimming(this IDWriteTextFormat @this, in DWRITE_TRIMMING trimmingOptions, [Optional] IDWriteInlineObject trimmingSign)
        {
            fixed (DWRITE_TRIMMING* ptrimmingOptions = &trimmingOptions)
            {
                @this.SetTrimming(ptrimmingOptions, trimmingSign);
            }
        }

        /// <inheritdoc cref="IDWriteTextFormat.GetTrimming(DWRITE_TRIMMING*, IDWriteInlineObject**)"/>
        internal unsafe static void GetTrimming(this IDWriteTextFormat @this, out DWRITE_TRIMMING trimmingOptions, out IDWriteInlineObject trimmingSign)
        {
            fixed (DWRITE_TRIMMING* ptrimmingOptions = &trimmingOptions)
            {
                @this.GetTrimming(ptrimmingOptions, out trimmingSign);
            }
        }

        /// <inheritdoc cref="IDWriteTextFormat.GetLineSpacing(DWRITE_LINE_SPACING_METHOD*, float*, float*)"/>
        internal unsafe static void GetLineSpacing(this IDWriteTextFormat @this, out DWRITE_LINE_SPACING_METHOD lineSpacingMethod, out float lineSpacing, out float baseline)
        {
            fixed (DWRITE_LINE_SPACING_METHOD* plineSpacingMethod = &lineSpacingMethod)
            {
                @this.GetLineSpacing(plineSpacingMethod, out lineSpacing, out baseline);
            }
        }

        /// <inheritdoc cref="IDWriteTextFormat.GetFontFamilyName(PWSTR, uint)"/>
        [OverloadResolutionPriority(1)]
        internal unsafe static void GetFontFamilyName(this IDWriteTextFormat @this, Span<char> fontFamilyName)
        {
            fixed (char* pfontFamilyName = fontFamilyName)
            {
                @this.GetFontFamilyName(pfontFamilyName, (uint)fontFamilyName.Length);
            }
        }

        /// <inheritdoc cref="IDWriteTextFormat.GetLocaleName(PWSTR, uint)"/>
        [OverloadResolutionPriority(1)]
        internal unsafe static void GetLocaleName(this IDWriteTextFormat @this, Span<char> localeName)
        {
            fixed (char* plocaleName = localeName)
            {
                @this.GetLocaleName(plocaleName, (uint)localeName.Length);
            }
        }
    }
}
