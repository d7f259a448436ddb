/*
 * Looks up a family name in an IDWriteFontCollection. The name is pinned as a char pointer, with
 * null becoming a null pointer. index is passed straight through as out. exists is pinned so the
 * interface can write the found flag into the caller's variable.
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
    internal static class Graphics_DirectWrite_IDWriteFontCollection_Extensions
    {
        internal static unsafe void FindFamilyName(this Windows.Win32.Graphics.DirectWrite.IDWriteFontCollection @this, string familyName, out uint index, out Windows.Win32.Foundation.BOOL exists)
        {
            // Both the out flag and the name stay pinned until the interface returns.
            fixed (Windows.Win32.Foundation.BOOL* pexists = &exists)
            {
                fixed (char* pfamilyName = familyName)
                {
                    @this.FindFamilyName(pfamilyName, out index, pexists);
                }
            }
        }
    }
}
