/*
 * Wraps ID2D1Factory creation calls so callers pass structs by in reference, arrays and spans, and
 * receive the created object through an out parameter. Each method pins the struct or span
 * arguments with fixed and forwards to the pointer-taking factory method of the same name, passing
 * the out parameter straight through. Span and array counts are taken from their lengths. Nothing
 * is stored between calls, and the pins last only for the single forwarded call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static unsafe class Graphics_Direct2D_ID2D1Factory_Extensions
{
    /// <summary>
    /// The in rectangle can sit anywhere, including inside a heap object, so it is pinned before
    /// its address is taken; the pointer is not valid once the block ends.
    /// </summary>
    internal static unsafe void CreateRectangleGeometry(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F rectangle, out global::Windows.Win32.Graphics.Direct2D.ID2D1RectangleGeometry rectangleGeometry)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* rectanglePtr = &rectangle)
        {
            @this.CreateRectangleGeometry(rectanglePtr, out rectangleGeometry);
        }
    }

    internal static unsafe void CreateRoundedRectangleGeometry(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT roundedRectangle, out global::Windows.Win32.Graphics.Direct2D.ID2D1RoundedRectangleGeometry roundedRectangleGeometry)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ROUNDED_RECT* roundedRectanglePtr = &roundedRectangle)
        {
            @this.CreateRoundedRectangleGeometry(roundedRectanglePtr, out roundedRectangleGeometry);
        }
    }

    internal static unsafe void CreateEllipseGeometry(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE ellipse, out global::Windows.Win32.Graphics.Direct2D.ID2D1EllipseGeometry ellipseGeometry)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ELLIPSE* ellipsePtr = &ellipse)
        {
            @this.CreateEllipseGeometry(ellipsePtr, out ellipseGeometry);
        }
    }

    /// <summary>
    /// A null geometries array sends a count of 0; otherwise the count equals the array length, so
    /// a four-element array sends 4.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal static void CreateGeometryGroup(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, global::Windows.Win32.Graphics.Direct2D.Common.D2D1_FILL_MODE fillMode, global::Windows.Win32.Graphics.Direct2D.ID2D1Geometry?[]? geometries, out global::Windows.Win32.Graphics.Direct2D.ID2D1GeometryGroup geometryGroup)
        => @this.CreateGeometryGroup(fillMode, geometries, (uint)(geometries?.Length ?? 0), out geometryGroup);

    /// <summary>
    /// Only the matrix is pinned; sourceGeometry is an interface reference and passes through
    /// unchanged.
    /// </summary>
    internal static unsafe void CreateTransformedGeometry(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, global::Windows.Win32.Graphics.Direct2D.ID2D1Geometry sourceGeometry, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform, out global::Windows.Win32.Graphics.Direct2D.ID2D1TransformedGeometry transformedGeometry)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* transformPtr = &transform)
        {
            @this.CreateTransformedGeometry(sourceGeometry, transformPtr, out transformedGeometry);
        }
    }

    /// <summary>
    /// dashes is optional: left at its default it is an empty span, which pins as a null pointer
    /// and sends a count of 0, so no dash array is given. A span of two floats, such as 2 and 1,
    /// sends a count of 2.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal static unsafe void CreateStrokeStyle(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_STROKE_STYLE_PROPERTIES strokeStyleProperties, [Optional] ReadOnlySpan<float> dashes, out global::Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle strokeStyle)
    {
        // Both pins must stay in force through the call, so the two fixed statements wrap it
        // together; the order in which they are taken does not matter.
        fixed (float* pdashes = &dashes.GetPinnableReference())
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_STROKE_STYLE_PROPERTIES* strokeStylePropertiesPtr = &strokeStyleProperties)
        {
            @this.CreateStrokeStyle(strokeStylePropertiesPtr, pdashes, (uint)dashes.Length, out strokeStyle);
        }
    }

    /// <summary>
    /// The WIC bitmap passes as an interface reference; only the properties struct needs pinning.
    /// </summary>
    internal static unsafe void CreateWicBitmapRenderTarget(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, global::Windows.Win32.Graphics.Imaging.IWICBitmap target, in global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, out global::Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget renderTarget)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES* renderTargetPropertiesPtr = &renderTargetProperties)
        {
            @this.CreateWicBitmapRenderTarget(target, renderTargetPropertiesPtr, out renderTarget);
        }
    }

    internal static unsafe void CreateHwndRenderTarget(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, in global::Windows.Win32.Graphics.Direct2D.D2D1_HWND_RENDER_TARGET_PROPERTIES hwndRenderTargetProperties, out global::Windows.Win32.Graphics.Direct2D.ID2D1HwndRenderTarget hwndRenderTarget)
    {
        // The pins are taken in the opposite order to the arguments, which has no effect, but the
        // call itself must keep render target properties first and HWND properties second.
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_HWND_RENDER_TARGET_PROPERTIES* hwndRenderTargetPropertiesPtr = &hwndRenderTargetProperties)
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES* renderTargetPropertiesPtr = &renderTargetProperties)
        {
            @this.CreateHwndRenderTarget(renderTargetPropertiesPtr, hwndRenderTargetPropertiesPtr, out hwndRenderTarget);
        }
    }

    /// <summary>
    /// Same pattern as the WIC variant, with a DXGI surface as the drawing target.
    /// </summary>
    internal static unsafe void CreateDxgiSurfaceRenderTarget(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, global::Windows.Win32.Graphics.Dxgi.IDXGISurface dxgiSurface, in global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, out global::Windows.Win32.Graphics.Direct2D.ID2D1RenderTarget renderTarget)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES* renderTargetPropertiesPtr = &renderTargetProperties)
        {
            @this.CreateDxgiSurfaceRenderTarget(dxgiSurface, renderTargetPropertiesPtr, out renderTarget);
        }
    }

    /// <summary>
    /// Only the render target properties are supplied here; no target surface is passed.
    /// </summary>
    internal static unsafe void CreateDCRenderTarget(this Windows.Win32.Graphics.Direct2D.ID2D1Factory @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, out global::Windows.Win32.Graphics.Direct2D.ID2D1DCRenderTarget dcRenderTarget)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_RENDER_TARGET_PROPERTIES* renderTargetPropertiesPtr = &renderTargetProperties)
        {
            @this.CreateDCRenderTarget(renderTargetPropertiesPtr, out dcRenderTarget);
        }
    }
}
