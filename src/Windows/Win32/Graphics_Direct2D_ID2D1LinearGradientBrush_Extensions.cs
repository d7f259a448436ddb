/*
 * Wraps linear gradient brush calls so the transform travels as an in or out struct and the start
 * and end points come back by value. The transform methods pin the caller's matrix for one call.
 * The point getters pass the address of a default local to a _StructReturn call and copy the
 * result out through the returned pointer.
 */
using System.Runtime.CompilerServices;

namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static unsafe class Graphics_Direct2D_ID2D1LinearGradientBrush_Extensions
{
    /// <summary>
    /// The in matrix is pinned only for the duration of the call.
    /// </summary>
    internal static unsafe void SetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1LinearGradientBrush @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* transformPtr = &transform)
        {
            @this.SetTransform(transformPtr);
        }
    }

    /// <summary>
    /// The out matrix is pinned so the brush writes its transform straight into the caller's
    /// variable.
    /// </summary>
    internal static unsafe void GetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1LinearGradientBrush @this, out global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* transformPtr = &transform)
        {
            @this.GetTransform(transformPtr);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F GetStartPoint(this Windows.Win32.Graphics.Direct2D.ID2D1LinearGradientBrush @this)
    {
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F* __retValPtr = &__retVal;
        return *@this.GetStartPoint_StructReturn(__retValPtr);
    }

    /// <summary>
    /// Reads the end point with the same copy-out pattern as GetStartPoint.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F GetEndPoint(this Windows.Win32.Graphics.Direct2D.ID2D1LinearGradientBrush @this)
    {
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F* __retValPtr = &__retVal;
        return *@this.GetEndPoint_StructReturn(__retValPtr);
    }
}
