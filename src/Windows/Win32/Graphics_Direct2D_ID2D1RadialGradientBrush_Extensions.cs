/*
 * Wraps radial gradient brush calls so the transform travels as an in or out struct and the center
 * and gradient origin offset come back by value. The transform methods pin the caller's matrix for
 * one call. The point getters hand a default local's address to a _StructReturn call and
 * dereference the returned pointer to copy the point out.
 */
using System.Runtime.CompilerServices;

namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static unsafe class Graphics_Direct2D_ID2D1RadialGradientBrush_Extensions
{
    internal static unsafe void SetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1RadialGradientBrush @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* transformPtr = &transform)
        {
            @this.SetTransform(transformPtr);
        }
    }

    /// <summary>
    /// The out matrix is pinned so the brush fills the caller's variable directly.
    /// </summary>
    internal static unsafe void GetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1RadialGradientBrush @this, out global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* transformPtr = &transform)
        {
            @this.GetTransform(transformPtr);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F GetCenter(this Windows.Win32.Graphics.Direct2D.ID2D1RadialGradientBrush @this)
    {
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F* __retValPtr = &__retVal;
        return *@this.GetCenter_StructReturn(__retValPtr);
    }

    /// <summary>
    /// The offset returns as a D2D_POINT_2F through the same copy-out pattern as GetCenter.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F GetGradientOriginOffset(this Windows.Win32.Graphics.Direct2D.ID2D1RadialGradientBrush @this)
    {
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F* __retValPtr = &__retVal;
        return *@this.GetGradientOriginOffset_StructReturn(__retValPtr);
    }
}
