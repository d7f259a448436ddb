/*
 * Lets callers hand Direct2D geometry calls managed arrays, spans and in-structs instead of raw
 * pointers and counts. Each extension method pins its argument with fixed, takes the element count
 * from the array or span length, and forwards to the interface method of the same name that takes
 * pointers. The pointer is valid only inside the fixed block, so the forwarded call must finish
 * using it before the method returns. The two classes share no state and need no particular call
 * order.
 */
using System;
using System.Runtime.CompilerServices;

namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static class Graphics_Direct2D_ID2D1GeometryGroup_Extensions
{
    /// <summary>
    /// The count comes from the array itself, so a null array passes a count of 0, and a
    /// three-element array passes 3 for the callee to fill those slots.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal static void GetSourceGeometries(this Windows.Win32.Graphics.Direct2D.ID2D1GeometryGroup @this, global::Windows.Win32.Graphics.Direct2D.ID2D1Geometry?[]? geometries)
        => @this.GetSourceGeometries(geometries, (uint)(geometries?.Length ?? 0));
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static unsafe class Graphics_Direct2D_ID2D1GeometrySink_Extensions
{
    [OverloadResolutionPriority(1)]
    internal static void AddLines(this Windows.Win32.Graphics.Direct2D.ID2D1GeometrySink @this, scoped ReadOnlySpan<global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F> points)
    {
        // An empty span pins as a null pointer, so the call then receives null with a count of 0.
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F* ppoints = &points.GetPinnableReference())
        {
            @this.AddLines(ppoints, (uint)points.Length);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static void AddBeziers(this Windows.Win32.Graphics.Direct2D.ID2D1GeometrySink @this, scoped ReadOnlySpan<global::Windows.Win32.Graphics.Direct2D.Common.D2D1_BEZIER_SEGMENT> beziers)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D1_BEZIER_SEGMENT* pbeziers = &beziers.GetPinnableReference())
        {
            @this.AddBeziers(pbeziers, (uint)beziers.Length);
        }
    }

    internal static void AddBezier(this Windows.Win32.Graphics.Direct2D.ID2D1GeometrySink @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D1_BEZIER_SEGMENT bezier)
    {
        // Pinning the in argument holds its address steady for the call, even when the struct
        // lives inside a heap object.
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D1_BEZIER_SEGMENT* bezierPtr = &bezier)
        {
            @this.AddBezier(bezierPtr);
        }
    }

    internal static void AddQuadraticBezier(this Windows.Win32.Graphics.Direct2D.ID2D1GeometrySink @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_QUADRATIC_BEZIER_SEGMENT bezier)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_QUADRATIC_BEZIER_SEGMENT* bezierPtr = &bezier)
        {
            @this.AddQuadraticBezier(bezierPtr);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static void AddQuadraticBeziers(this Windows.Win32.Graphics.Direct2D.ID2D1GeometrySink @this, scoped ReadOnlySpan<global::Windows.Win32.Graphics.Direct2D.D2D1_QUADRATIC_BEZIER_SEGMENT> beziers)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_QUADRATIC_BEZIER_SEGMENT* pbeziers = &beziers.GetPinnableReference())
        {
            @this.AddQuadraticBeziers(pbeziers, (uint)beziers.Length);
        }
    }

    internal static void AddArc(this Windows.Win32.Graphics.Direct2D.ID2D1GeometrySink @this, in global::Windows.Win32.Graphics.Direct2D.D2D1_ARC_SEGMENT arc)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.D2D1_ARC_SEGMENT* arcPtr = &arc)
        {
            @this.AddArc(arcPtr);
        }
    }
}
