/*
 * Wraps IDWriteFontFace queries so callers can use arrays, spans and out variables. Glyph-array
 * methods check that the paired inputs have matching lengths and throw ArgumentException when both
 * are given and differ. They then pick the count from the first non-empty source. Out pointers for
 * metrics, table data and rendering mode are pinned caller variables that the interface fills.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Windows.Win32.Graphics.Direct2D;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.DirectWrite;

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [SuppressMessage("Interoperability", "CA1421:代码使用 \"CA1422\" 所指示的某些 API，并将在未来版本中移除对这些 API 的支持", Justification = "CsWin32 manager-only")]
    internal static class Graphics_DirectWrite_IDWriteFontFace_Extensions
    {
        internal static unsafe void GetMetrics(this Windows.Win32.Graphics.DirectWrite.IDWriteFontFace @this, out Windows.Win32.Graphics.DirectWrite.DWRITE_FONT_METRICS fontFaceMetrics)
        {
            // The metrics are written through the pinned address of the caller's out variable.
            fixed (Windows.Win32.Graphics.DirectWrite.DWRITE_FONT_METRICS* pfontFaceMetrics = &fontFaceMetrics)
            {
                @this.GetMetrics(pfontFaceMetrics);
            }
        }

        /// <summary>
        /// The count passed to the interface comes from the metrics span when it is non-empty,
        /// otherwise from glyphIndices.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void GetDesignGlyphMetrics(this Windows.Win32.Graphics.DirectWrite.IDWriteFontFace @this, ushort[] glyphIndices, global::System.Span<global::Windows.Win32.Graphics.DirectWrite.DWRITE_GLYPH_METRICS> glyphMetrics, Windows.Win32.Foundation.BOOL isSideways)
        {
            // An empty metrics span pins to a null pointer.
            fixed (Windows.Win32.Graphics.DirectWrite.DWRITE_GLYPH_METRICS* pglyphMetrics = &glyphMetrics.GetPinnableReference())
            {
                // The lengths are compared only when both inputs are present. A null index array
                // or an empty span skips the check.
                if (glyphIndices != null && !glyphMetrics.IsEmpty)
                {
                    if ((glyphIndices != null ? glyphIndices.Length : 0) != glyphMetrics.Length)
                    {
                        throw new global::System.ArgumentException();
                    }
                }

                // For 3 indices and 3 metrics, the count is 3. For 3 indices and an empty span, it
                // is 3 with a null metrics pointer. For null indices and 4 metrics, it is 4 with
                // null indices.
                @this.GetDesignGlyphMetrics(glyphIndices, (uint)(glyphMetrics.IsEmpty ? glyphIndices != null ? glyphIndices.Length : 0 : glyphMetrics.Length), pglyphMetrics, isSideways);
            }
        }

        /// <summary>
        /// Same length rule as GetDesignGlyphMetrics, but over two arrays.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static void GetGlyphIndices(this Windows.Win32.Graphics.DirectWrite.IDWriteFontFace @this, uint[] codePoints, ushort[] glyphIndices)
        {
            // Mismatched non-null arrays, for example 5 code points and 4 glyph slots, throw
            // ArgumentException before the interface is called.
            if (codePoints != null && glyphIndices != null)
            {
                if ((codePoints != null ? codePoints.Length : 0) != (glyphIndices != null ? glyphIndices.Length : 0))
                {
                    throw new global::System.ArgumentException();
                }
            }

            // The count comes from glyphIndices when it is not null, otherwise from codePoints.
            // For 5 code points and a null output array, the count is 5.
            @this.GetGlyphIndices(codePoints, (uint)(glyphIndices == null ? codePoints != null ? codePoints.Length : 0 : glyphIndices != null ? glyphIndices.Length : 0), glyphIndices);
        }

        /// <summary>
        /// Three out variables are pinned in nesting order so all stay valid during the call;
        /// tableSize is passed straight through as out.
        /// </summary>
        internal static unsafe void TryGetFontTable(this Windows.Win32.Graphics.DirectWrite.IDWriteFontFace @this, uint openTypeTableTag, out void* tableData, out uint tableSize, out void* tableContext, out Windows.Win32.Foundation.BOOL exists)
        {
            fixed (Windows.Win32.Foundation.BOOL* pexists = &exists)
            {
                fixed (void** ptableContext = &tableContext)
                {
                    fixed (void** ptableData = &tableData)
                    {
                        @this.TryGetFontTable(openTypeTableTag, ptableData, out tableSize, ptableContext, pexists);
                    }
                }
            }
        }

        /// <summary>
        /// advances and offsets are optional spans. When they are non-empty, each must match
        /// glyphIndices in length.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void GetGlyphRunOutline(this Windows.Win32.Graphics.DirectWrite.IDWriteFontFace @this, float emSize, ushort[] glyphIndices, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<float> glyphAdvances, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<global::Windows.Win32.Graphics.DirectWrite.DWRITE_GLYPH_OFFSET> glyphOffsets, Windows.Win32.Foundation.BOOL isSideways, Windows.Win32.Foundation.BOOL isRightToLeft, Windows.Win32.Graphics.Direct2D.Common.ID2D1SimplifiedGeometrySink geometrySink)
        {
            fixed (Windows.Win32.Graphics.DirectWrite.DWRITE_GLYPH_OFFSET* pglyphOffsets = &glyphOffsets.GetPinnableReference())
            {
                fixed (float* pglyphAdvances = &glyphAdvances.GetPinnableReference())
                {
                    // Checked only when both are present. 4 indices with 3 advances throw
                    // ArgumentException.
                    if (glyphIndices != null && !glyphAdvances.IsEmpty)
                    {
                        if ((glyphIndices != null ? glyphIndices.Length : 0) != glyphAdvances.Length)
                        {
                            throw new global::System.ArgumentException();
                        }
                    }

                    // Same check for offsets, done independently of the advances check.
                    if (glyphIndices != null && !glyphOffsets.IsEmpty)
                    {
                        if ((glyphIndices != null ? glyphIndices.Length : 0) != glyphOffsets.Length)
                        {
                            throw new global::System.ArgumentException();
                        }
                    }

                    // The count comes from offsets if non-empty, else advances, else glyphIndices.
                    // With 4 indices and both spans empty, it is 4, and null pointers are passed
                    // for advances and offsets.
                    @this.GetGlyphRunOutline(emSize, glyphIndices, pglyphAdvances, pglyphOffsets, (uint)(glyphOffsets.IsEmpty ? glyphAdvances.IsEmpty ? glyphIndices != null ? glyphIndices.Length : 0 : glyphAdvances.Length : glyphOffsets.Length), isSideways, isRightToLeft, geometrySink);
                }
            }
        }

        /// <summary>
        /// The recommended mode is written through the pinned address of the caller's out variable.
        /// </summary>
        internal static unsafe void GetRecommendedRenderingMode(this Windows.Win32.Graphics.DirectWrite.IDWriteFontFace @this, float emSize, float pixelsPerDip, global::Windows.Win32.Graphics.DirectWrite.DWRITE_MEASURING_MODE measuringMode, Windows.Win32.Graphics.DirectWrite.IDWriteRenderingParams renderingParams, out Windows.Win32.Graphics.DirectWrite.DWRITE_RENDERING_MODE renderingMode)
        {
            fixed (Windows.Win32.Graphics.DirectWrite.DWRITE_RENDERING_MODE* prenderingMode = &renderingMode)
            {
                @this.GetRecommendedRenderingMode(emSize, pixelsPerDip, measuringMode, renderingParams, prenderingMode);
            }
        }
    }
}
