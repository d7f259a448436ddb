/*
 * Extension methods on ID2D1RenderTarget let callers pass structs with `in`, receive results with
 * `out`, and use spans and strings, then forward to the interface's pointer-taking members. Most
 * of them pin the caller's variable with `fixed` and hand its address to the interface. That
 * pointer is valid only inside the fixed block, so the interface must not keep it after the call
 * returns. GetTags, Flush and EndDraw each have a second form that passes null for both tag
 * pointers. The size and pixel-format getters give the interface the address of a stack local and
 * copy the result out before returning.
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
    internal static class Graphics_Direct2D_ID2D1RenderTarget_Extensions
    {
        /// <summary>
        /// Only bitmapProperties is pinned. srcData and pitch are forwarded unchanged, so keeping
        /// any pixel memory valid is the caller's job. The created bitmap is written straight into
        /// the caller's out variable.
        /// </summary>
        internal static unsafe void CreateBitmap(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U size, [global::System.Runtime.InteropServices.Optional] void* srcData, uint pitch, in global::Windows.Win32.Graphics.Direct2D.D2D1_BITMAP_PROPERTIES bitmapProperties, out global::Windows.Win32.Graphics.Direct2D.ID2D1Bitmap bitmap)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_BITMAP_PROPERTIES* pbitmapProperties = &bitmapProperties)
            {
                @this.CreateBitmap(size, srcData, pitch, pbitmapProperties, out bitmap);
            }
        }

        /// <summary>
        /// OverloadResolutionPriority(1) makes the compiler prefer this span form over any
        /// lower-priority overload that could also bind. The count comes from the span: for three
        /// stops, the interface gets a pointer to the first stop and 3.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void CreateGradientStopCollection(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, global::System.ReadOnlySpan<global::Windows.Win32.Graphics.Direct2D.Common.D2D1_GRADIENT_STOP> gradientStops, global::Windows.Win32.Graphics.Direct2D.D2D1_GAMMA colorInterpolationGamma, global::Windows.Win32.Graphics.Direct2D.D2D1_EXTEND_MODE extendMode, out global::Windows.Win32.Graphics.Direct2D.ID2D1GradientStopCollection gradientStopCollection)
        {
            // An empty span gives a null reference from GetPinnableReference, so the pointer is
            // null and the count passed is 0.
            fixed (Windows.Win32.Graphics.Direct2D.Common.D2D1_GRADIENT_STOP* pgradientStops = &gradientStops.GetPinnableReference())
            {
                @this.CreateGradientStopCollection(pgradientStops, (uint)gradientStops.Length, colorInterpolationGamma, extendMode, out gradientStopCollection);
            }
        }

        /// <summary>
        /// The rectangle stays pinned only for this call. strokeStyle is marked optional and is
        /// forwarded as is, including null.
        /// </summary>
        internal static unsafe void DrawRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F rect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush, float strokeWidth, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle strokeStyle)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* prect = &rect)
            {
                @this.DrawRectangle(prect, brush, strokeWidth, strokeStyle);
            }
        }

        /// <summary>
        /// Same pinning as DrawRectangle. Only the rectangle needs an address; the brush is a
        /// managed interface reference.
        /// </summary>
        internal static unsafe void FillRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F rect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* prect = &rect)
            {
                @this.FillRectangle(prect, brush);
            }
        }

        /// <summary>
        /// The rounded rectangle is pinned for the call. strokeStyle may be null and is forwarded
        /// unchanged.
        /// </summary>
        internal static unsafe void DrawRoundedRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT roundedRect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush, float strokeWidth, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle strokeStyle)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT* proundedRect = &roundedRect)
            {
                @this.DrawRoundedRectangle(proundedRect, brush, strokeWidth, strokeStyle);
            }
        }

        internal static unsafe void FillRoundedRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT roundedRect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT* proundedRect = &roundedRect)
            {
                @this.FillRoundedRectangle(proundedRect, brush);
            }
        }

        /// <summary>
        /// The ellipse is pinned so the interface reads it in place rather than from a copy made
        /// here.
        /// </summary>
        internal static unsafe void DrawEllipse(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE ellipse, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush, float strokeWidth, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle strokeStyle)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE* pellipse = &ellipse)
            {
                @this.DrawEllipse(pellipse, brush, strokeWidth, strokeStyle);
            }
        }

        internal static unsafe void FillEllipse(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE ellipse, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE* pellipse = &ellipse)
            {
                @this.FillEllipse(pellipse, brush);
            }
        }

        internal static unsafe void DrawText(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, string @string, uint stringLength, global::Windows.Win32.Graphics.DirectWrite.IDWriteTextFormat textFormat, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F layoutRect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush defaultFillBrush, global::Windows.Win32.Graphics.Direct2D.D2D1_DRAW_TEXT_OPTIONS options, global::Windows.Win32.Graphics.DirectWrite.DWRITE_MEASURING_MODE measuringMode)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* playoutRect = &layoutRect)
            {
                // A null string pins to a null pointer, which is forwarded unchanged.
                fixed (char* pstring = @string)
                {
                    @this.DrawText(pstring, stringLength, textFormat, playoutRect, defaultFillBrush, options, measuringMode);
                }
            }
        }

        /// <summary>
        /// The transform is read through a pointer to the caller's variable, pinned only while the
        /// interface runs.
        /// </summary>
        internal static unsafe void SetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* ptransform = &transform)
            {
                @this.SetTransform(ptransform);
            }
        }

        /// <summary>
        /// The interface writes the current transform through the pinned address directly into the
        /// caller's out variable.
        /// </summary>
        internal static unsafe void GetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, out Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* ptransform = &transform)
            {
                @this.GetTransform(ptransform);
            }
        }

        /// <summary>
        /// Both out variables are pinned and filled by the interface. Nesting the blocks keeps both
        /// addresses valid for the whole call.
        /// </summary>
        internal static unsafe void GetTags(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, out ulong tag1, out ulong tag2)
        {
            fixed (ulong* ptag2 = &tag2)
            {
                fixed (ulong* ptag1 = &tag1)
                {
                    @this.GetTags(ptag1, ptag2);
                }
            }
        }

        /// <summary>
        /// Passing null for both tag pointers runs the call without receiving any tags, so nothing
        /// comes back to the caller.
        /// </summary>
        internal static unsafe void GetTags(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this)
        {
            @this.GetTags(null, null);
        }

        /// <summary>
        /// Same two-tag pinning as GetTags, forwarded to Flush. The tags land in the caller's out
        /// variables.
        /// </summary>
        internal static unsafe void Flush(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, out ulong tag1, out ulong tag2)
        {
            fixed (ulong* ptag2 = &tag2)
            {
                fixed (ulong* ptag1 = &tag1)
                {
                    @this.Flush(ptag1, ptag2);
                }
            }
        }

        /// <summary>
        /// Tag-less form: both pointers are null, so no tags are written.
        /// </summary>
        internal static unsafe void Flush(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this)
        {
            @this.Flush(null, null);
        }

        /// <summary>
        /// clipRect is pinned for the call. antialiasMode is passed by value.
        /// </summary>
        internal static unsafe void PushAxisAlignedClip(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F clipRect, global::Windows.Win32.Graphics.Direct2D.D2D1_ANTIALIAS_MODE antialiasMode)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* pclipRect = &clipRect)
            {
                @this.PushAxisAlignedClip(pclipRect, antialiasMode);
            }
        }

        /// <summary>
        /// The HRESULT is returned to the caller, not turned into an exception here, so the caller
        /// has to check it. The tags arrive through the pinned out variables.
        /// </summary>
        internal static unsafe Foundation.HRESULT EndDraw(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, out ulong tag1, out ulong tag2)
        {
            fixed (ulong* ptag2 = &tag2)
            {
                fixed (ulong* ptag1 = &tag1)
                {
                    return @this.EndDraw(ptag1, ptag2);
                }
            }
        }

        /// <summary>
        /// Tag-less EndDraw. Its HRESULT is still passed back unchanged.
        /// </summary>
        internal static unsafe Windows.Win32.Foundation.HRESULT EndDraw(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this)
        {
            return @this.EndDraw(null, null);
        }

        /// <summary>
        /// The interface takes the address of __result and returns a pointer, which is dereferenced
        /// at once to copy the pixel format out. __result lives on this method's stack, so the copy
        /// has to happen in this return expression.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D1_PIXEL_FORMAT GetPixelFormat(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this)
        {
            // Starting from default gives the buffer defined contents before the interface writes
            // into it.
            Windows.Win32.Graphics.Direct2D.Common.D2D1_PIXEL_FORMAT __result = default;
            return *@this.GetPixelFormat_StructReturn(&__result);
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F GetSize(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this)
        {
            // Same local-buffer pattern as GetPixelFormat, for the size; the dereference copies it
            // out before the frame ends.
            Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F __result = default;
            return *@this.GetSize_StructReturn(&__result);
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U GetPixelSize(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this)
        {
            // Same pattern again, for the pixel size as a D2D_SIZE_U.
            Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U __result = default;
            return *@this.GetPixelSize_StructReturn(&__result);
        }

        internal static unsafe Foundation.BOOL IsSupported(this Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties)
        {
            // The properties are pinned for the check. The BOOL result is returned as is.
            fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES* prenderTargetProperties = &renderTargetProperties)
            {
                return @this.IsSupported(prenderTargetProperties);
            }
        }
    }
}
