/*
 * Reads a fragment of an IDWriteFontFileStream. The interface writes two pointers, the fragment
 * start and a context value, into the caller's out variables through pinned addresses. fileOffset
 * and fragmentSize pass through by value.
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
    internal static class Graphics_DirectWrite_IDWriteFontFileStream_Extensions
    {
        internal static unsafe void ReadFileFragment(this Windows.Win32.Graphics.DirectWrite.IDWriteFontFileStream @this, out void* fragmentStart, ulong fileOffset, ulong fragmentSize, out void* fragmentContext)
        {
            fixed (void** pfragmentContext = &fragmentContext)
            {
                fixed (void** pfragmentStart = &fragmentStart)
                {
                    // Both out variables stay pinned until ReadFileFragment returns.
                    @this.ReadFileFragment(pfragmentStart, fileOffset, fragmentSize, pfragmentContext);
                }
            }
        }
    }
}
