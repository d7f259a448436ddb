/*
 * Reads a stroke style's dash pattern into a caller-supplied array, passing the array's length as
 * its capacity.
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
    internal static class Graphics_Direct2D_ID2D1StrokeStyle_Extensions
    {
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static void GetDashes(this Windows.Win32.Graphics.Direct2D.ID2D1StrokeStyle @this, float[] dashes)
        {
            // A null array is forwarded with a count of 0 instead of throwing. An array of 4
            // floats gives a count of 4.
            @this.GetDashes(dashes, (uint)(dashes != null ? dashes.Length : 0));
        }
    }
}
