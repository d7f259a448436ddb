/*
 * Reads gradient stops into a caller span: the span is pinned and its length sent as the count of
 * slots available, and an empty span pins as a null pointer with a count of 0.
 */
using System;
using System.Runtime.CompilerServices;

namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static unsafe class Graphics_Direct2D_ID2D1GradientStopCollection_Extensions
{
    [OverloadResolutionPriority(1)]
    internal static void GetGradientStops(this Windows.Win32.Graphics.Direct2D.ID2D1GradientStopCollection @this, scoped Span<global::Windows.Win32.Graphics.Direct2D.Common.D2D1_GRADIENT_STOP> gradientStops)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D1_GRADIENT_STOP* pgradientStops = &gradientStops.GetPinnableReference())
        {
            @this.GetGradientStops(pgradientStops, (uint)gradientStops.Length);
        }
    }
}
