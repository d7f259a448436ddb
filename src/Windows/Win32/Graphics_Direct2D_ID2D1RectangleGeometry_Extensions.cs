/*
 * Reads a rectangle geometry's rectangle into the caller's out D2D_RECT_F by pinning that variable
 * and passing its address to the pointer-taking GetRect.
 */
namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static unsafe class Graphics_Direct2D_ID2D1RectangleGeometry_Extensions
{
    internal static unsafe void GetRect(this Windows.Win32.Graphics.Direct2D.ID2D1RectangleGeometry @this, out global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F rect)
    {
        fixed (global::Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F* rectPtr = &rect)
        {
            @this.GetRect(rectPtr);
        }
    }
}
