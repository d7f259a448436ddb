/*
 * Adapts ID2D1HwndRenderTarget drawing, state and query calls to managed arguments. Struct inputs
 * arrive by in reference and are pinned with fixed for the single forwarded call, while out
 * structs and tags are pinned so the callee writes straight into the caller's variables. Methods
 * that return a struct allocate a local, pass its address to a _StructReturn call and copy the
 * result out by dereferencing the returned pointer. Overloads without tag parameters pass null
 * pointers so no tags are requested.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static unsafe class Graphics_Direct2D_ID2D1HwndRenderTarget_Extensions
{
    /// <summary>
    /// srcData is already a raw pointer and is forwarded as given, defaulting to null when omitted;
    /// pitch is forwarded unchanged, and only bitmapProperties needs pinning.
    /// </summary>
    internal static unsafe void CreateBitmap(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U size, [Optional] void* srcData, uint pitch, in global::Windows.Win32.Graphics.Direct2D.D2D1_BITMAP_PROPERTIES bitmapProperties, out global::Windows.Win32.Graphics.Direct2D.ID2D1Bitmap bitmap)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_BITMAP_PROPERTIES* bitmapPropertiesPtr = &bitmapProperties)
        {
            @this.CreateBitmap(size, srcData, pitch, bitmapPropertiesPtr, out bitmap);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static unsafe void CreateGradientStopCollection(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, ReadOnlySpan<global::Windows.Win32.Graphics.Direct2D.Common.D2D1_GRADIENT_STOP> gradientStops, global::Windows.Win32.Graphics.Direct2D.D2D1_GAMMA colorInterpolationGamma, global::Windows.Win32.Graphics.Direct2D.D2D1_EXTEND_MODE extendMode, out global::Windows.Win32.Graphics.Direct2D.ID2D1GradientStopCollection gradientStopCollection)
    {
        // The stop count comes from the span, so three stops send 3, and an empty span sends a
        // null pointer with 0.
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D1_GRADIENT_STOP* gradientStopsPtr = &gradientStops.GetPinnableReference())
        {
            @this.CreateGradientStopCollection(gradientStopsPtr, (uint)gradientStops.Length, colorInterpolationGamma, extendMode, out gradientStopCollection);
        }
    }

    /// <summary>
    /// When strokeStyle is omitted it is null and is forwarded as such; the rectangle is pinned
    /// only for the call.
    /// </summary>
    internal static unsafe void DrawRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F rect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush, float strokeWidth, [Optional] global::Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle strokeStyle)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* rectPtr = &rect)
        {
            @this.DrawRectangle(rectPtr, brush, strokeWidth, strokeStyle);
        }
    }

    /// <summary>
    /// Fill overloads take no stroke width or style, only the shape and the brush.
    /// </summary>
    internal static unsafe void FillRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F rect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* rectPtr = &rect)
        {
            @this.FillRectangle(rectPtr, brush);
        }
    }

    /// <summary>
    /// Rounded rectangles use the same pin-and-forward pattern as DrawRectangle, with the corner
    /// radii carried inside the struct.
    /// </summary>
    internal static unsafe void DrawRoundedRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT roundedRect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush, float strokeWidth, [Optional] global::Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle strokeStyle)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT* roundedRectPtr = &roundedRect)
        {
            @this.DrawRoundedRectangle(roundedRectPtr, brush, strokeWidth, strokeStyle);
        }
    }

    internal static unsafe void FillRoundedRectangle(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT roundedRect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT* roundedRectPtr = &roundedRect)
        {
            @this.FillRoundedRectangle(roundedRectPtr, brush);
        }
    }

    /// <summary>
    /// Ellipse drawing follows the same pattern, and omitting strokeStyle forwards null.
    /// </summary>
    internal static unsafe void DrawEllipse(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE ellipse, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush, float strokeWidth, [Optional] global::Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle strokeStyle)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE* ellipsePtr = &ellipse)
        {
            @this.DrawEllipse(ellipsePtr, brush, strokeWidth, strokeStyle);
        }
    }

    internal static unsafe void FillEllipse(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE ellipse, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush brush)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE* ellipsePtr = &ellipse)
        {
            @this.FillEllipse(ellipsePtr, brush);
        }
    }

    internal static unsafe void DrawText(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, string @string, uint stringLength, global::Windows.Win32.Graphics.DirectWrite.IDWriteTextFormat textFormat, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F layoutRect, global::Windows.Win32.Graphics.Direct2D.ID2D1Brush defaultFillBrush, global::Windows.Win32.Graphics.Direct2D.D2D1_DRAW_TEXT_OPTIONS options, global::Windows.Win32.Graphics.DirectWrite.DWRITE_MEASURING_MODE measuringMode)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* layoutRectPtr = &layoutRect)
        fixed (char* pstring = @string)
        {
            @this.DrawText(pstring, stringLength, textFormat, layoutRectPtr, defaultFillBrush, options, measuringMode);
        }
    }

    /// <summary>
    /// The matrix is pinned so the target can read all six of its values through a pointer.
    /// </summary>
    internal static unsafe void SetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* transformPtr = &transform)
        {
            @this.SetTransform(transformPtr);
        }
    }

    internal static unsafe void GetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, out global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
    {
        // The out matrix is pinned so GetTransform writes the current transform directly into the
        // caller's variable.
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* transformPtr = &transform)
        {
            @this.GetTransform(transformPtr);
        }
    }

    internal static void GetTags(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, out ulong tag1, out ulong tag2)
    {
        // Each tag is pinned separately and the callee fills both through the pointers; the pin
        // order differs from the argument order without effect.
        fixed (ulong* tag2Ptr = &tag2)
        fixed (ulong* tag1Ptr = &tag1)
        {
            @this.GetTags(tag1Ptr, tag2Ptr);
        }
    }

    /// <summary>
    /// Passing two null pointers asks for no tag values, for callers that do not need them.
    /// </summary>
    internal static void GetTags(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this) => @this.GetTags(null, null);

    /// <summary>
    /// Flush reports tags through the same pinned out parameters as GetTags.
    /// </summary>
    internal static unsafe void Flush(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, out ulong tag1, out ulong tag2)
    {
        fixed (ulong* tag2Ptr = &tag2)
        fixed (ulong* tag1Ptr = &tag1)
        {
            @this.Flush(tag1Ptr, tag2Ptr);
        }
    }

    /// <summary>
    /// Same null-pointer form as GetTags, for flushing without reading tags.
    /// </summary>
    internal static unsafe void Flush(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this) => @this.Flush(null, null);

    /// <summary>
    /// The clip rectangle is pinned for the call, while antialiasMode passes by value.
    /// </summary>
    internal static unsafe void PushAxisAlignedClip(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F clipRect, global::Windows.Win32.Graphics.Direct2D.D2D1_ANTIALIAS_MODE antialiasMode)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* clipRectPtr = &clipRect)
        {
            @this.PushAxisAlignedClip(clipRectPtr, antialiasMode);
        }
    }

    /// <summary>
    /// The HRESULT from the target is returned to the caller rather than handled here, so checking
    /// it is the caller's job.
    /// </summary>
    internal static global::Windows.Win32.Foundation.HRESULT EndDraw(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, out ulong tag1, out ulong tag2)
    {
        fixed (ulong* tag2Ptr = &tag2)
        fixed (ulong* tag1Ptr = &tag1)
        {
            return @this.EndDraw(tag1Ptr, tag2Ptr);
        }
    }

    /// <summary>
    /// Returns the same HRESULT while passing null tag pointers.
    /// </summary>
    internal static global::Windows.Win32.Foundation.HRESULT EndDraw(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this) => @this.EndDraw(null, null);

    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D1_PIXEL_FORMAT GetPixelFormat(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this)
    {
        // The result buffer starts as default and its address is handed to the call; the
        // dereference copies the struct out before the local goes out of scope.
        global::Windows.Win32.Graphics.Direct2D.Common.D2D1_PIXEL_FORMAT __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D1_PIXEL_FORMAT* __retValPtr = &__retVal;
        return *@this.GetPixelFormat_StructReturn(__retValPtr);
    }

    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F GetSize(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this)
    {
        // Same struct-return pattern, giving the size as floats.
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F* __retValPtr = &__retVal;
        return *@this.GetSize_StructReturn(__retValPtr);
    }

    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U GetPixelSize(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this)
    {
        // Same pattern with D2D_SIZE_U, so the size comes back as unsigned integers.
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U* __retValPtr = &__retVal;
        return *@this.GetPixelSize_StructReturn(__retValPtr);
    }

    /// <summary>
    /// Returns the BOOL result unchanged; the properties struct is pinned only for the query.
    /// </summary>
    internal static unsafe global::Windows.Win32.Foundation.BOOL IsSupported(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES* renderTargetPropertiesPtr = &renderTargetProperties)
        {
            return @this.IsSupported(renderTargetPropertiesPtr);
        }
    }

    /// <summary>
    /// The new pixel size is passed by pointer, so it is pinned for the call.
    /// </summary>
    internal static unsafe void Resize(this Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U pixelSize)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U* pixelSizePtr = &pixelSize)
        {
            @this.Resize(pixelSizePtr);
        }
    }
}
