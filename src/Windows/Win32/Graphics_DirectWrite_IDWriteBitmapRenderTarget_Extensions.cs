/*
 * Adapts IDWriteBitmapRenderTarget members that report results through pointers so they use out
 * parameters. DrawGlyphRun comes in two forms. One pins blackBoxRect so the interface can write a
 * rectangle into it. The other, marked with overload priority, passes null and gets no rectangle
 * back. GetCurrentTransform and GetSize pin their out variables the same way and let the interface
 * fill them.
 */
using System.Diagnostics.CodeAnalysis;
using Windows.Win32.Graphics.Direct2D;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.DirectWrite;

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [SuppressMessage("Interoperability", "CA1421:代码使用 \"CA1422\" 所指示的某些 API，并将在未来版本中移除对这些 API 的支持", Justification = "CsWin32 manager-only")]
    internal static class Graphics_DirectWrite_IDWriteBitmapRenderTarget_Extensions
    {
        /// <summary>
        /// glyphRun goes straight through as an in argument without pinning; only the output
        /// rectangle needs a pointer.
        /// </summary>
        internal static unsafe void DrawGlyphRun(this Windows.Win32.Graphics.DirectWrite.IDWriteBitmapRenderTarget @this, float baselineOriginX, float baselineOriginY, global::Windows.Win32.Graphics.DirectWrite.DWRITE_MEASURING_MODE measuringMode, in global::Windows.Win32.Graphics.DirectWrite.DWRITE_GLYPH_RUN glyphRun, global::Windows.Win32.Graphics.DirectWrite.IDWriteRenderingParams renderingParams, global::Windows.Win32.Foundation.COLORREF textColor, out global::Windows.Win32.Foundation.RECT blackBoxRect)
        {
            fixed (global::Windows.Win32.Foundation.RECT* pblackBoxRect = &blackBoxRect)
            {
                @this.DrawGlyphRun(baselineOriginX, baselineOriginY, measuringMode, glyphRun, renderingParams, textColor, pblackBoxRect);
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void DrawGlyphRun(this Windows.Win32.Graphics.DirectWrite.IDWriteBitmapRenderTarget @this, float baselineOriginX, float baselineOriginY, global::Windows.Win32.Graphics.DirectWrite.DWRITE_MEASURING_MODE measuringMode, in global::Windows.Win32.Graphics.DirectWrite.DWRITE_GLYPH_RUN glyphRun, global::Windows.Win32.Graphics.DirectWrite.IDWriteRenderingParams renderingParams, global::Windows.Win32.Foundation.COLORREF textColor)
        {
            // A null rectangle pointer means no rectangle is requested or written, so callers that
            // don't need the bounds can skip the out variable.
            @this.DrawGlyphRun(baselineOriginX, baselineOriginY, measuringMode, glyphRun, renderingParams, textColor, null);
        }

        internal static unsafe void GetCurrentTransform(this Windows.Win32.Graphics.DirectWrite.IDWriteBitmapRenderTarget @this, out Windows.Win32.Graphics.DirectWrite.DWRITE_MATRIX transform)
        {
            // The interface writes the transform directly into the caller's pinned out variable.
            fixed (global::Windows.Win32.Graphics.DirectWrite.DWRITE_MATRIX* ptransform = &transform)
            {
                @this.GetCurrentTransform(ptransform);
            }
        }

        internal static unsafe void GetSize(this Windows.Win32.Graphics.DirectWrite.IDWriteBitmapRenderTarget @this, out Windows.Win32.Foundation.SIZE size)
        {
            // The size is written through the pinned address of the caller's SIZE.
            fixed (global::Windows.Win32.Foundation.SIZE* psize = &size)
            {
                @this.GetSize(psize);
            }
        }
    }
}
