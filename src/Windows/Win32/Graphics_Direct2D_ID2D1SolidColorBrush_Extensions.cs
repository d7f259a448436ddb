/*
 * Wraps ID2D1SolidColorBrush's transform and color members so callers can use `in` and `out`
 * structs instead of pointers. The setters pin the caller's struct for the duration of the call.
 * GetTransform lets the interface write into the pinned out variable. GetColor fills a stack local
 * through the struct-return member and copies it out.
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
    internal static class Graphics_Direct2D_ID2D1SolidColorBrush_Extensions
    {
        /// <summary>
        /// The transform is read through the pinned address while the interface runs.
        /// </summary>
        internal static unsafe void SetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1SolidColorBrush @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* ptransform = &transform)
            {
                @this.SetTransform(ptransform);
            }
        }

        internal static unsafe void GetTransform(this Windows.Win32.Graphics.Direct2D.ID2D1SolidColorBrush @this, out Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F transform)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F* ptransform = &transform)
            {
                @this.GetTransform(ptransform);
            }
        }

        /// <summary>
        /// The color is pinned only for the call to the interface.
        /// </summary>
        internal static unsafe void SetColor(this Windows.Win32.Graphics.Direct2D.ID2D1SolidColorBrush @this, in global::Windows.Win32.Graphics.Direct2D.Common.D2D1_COLOR_F color)
        {
            fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D1_COLOR_F* pcolor = &color)
            {
                @this.SetColor(pcolor);
            }
        }

        /// <summary>
        /// This form is preferred by overload resolution. The pointer returned by
        /// GetColor_StructReturn is dereferenced immediately, copying the color before __result
        /// goes out of scope.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D1_COLOR_F GetColor(this Windows.Win32.Graphics.Direct2D.ID2D1SolidColorBrush @this)
        {
            Windows.Win32.Graphics.Direct2D.Common.D2D1_COLOR_F __result = default;
            return *@this.GetColor_StructReturn(&__result);
        }
    }
}
