/*
 * Forwards a collection key held in a byte span to
 * IDWriteFontCollectionLoader.CreateEnumeratorFromKey as a pinned pointer and length. The
 * resulting enumerator is returned through an out parameter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Windows.Win32.Graphics.Direct2D;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.DirectWrite;

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [SuppressMessage("Interoperability", "CA1421:代码使用 \"CA1422\" 所指示的某些 API，并将在未来版本中移除对这些 API 的支持", Justification = "CsWin32 manager-only")]
    internal static class Graphics_DirectWrite_IDWriteFontCollectionLoader_Extensions
    {
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void CreateEnumeratorFromKey(this Windows.Win32.Graphics.DirectWrite.IDWriteFontCollectionLoader @this, Windows.Win32.Graphics.DirectWrite.IDWriteFactory factory, global::System.ReadOnlySpan<byte> collectionKey, out Windows.Win32.Graphics.DirectWrite.IDWriteFontFileEnumerator fontFileEnumerator)
        {
            // An empty span pins to a null pointer with a length of 0. Otherwise the interface
            // sees the span's first byte and its exact length, valid only inside this block.
            fixed (byte* pcollectionKey = &collectionKey.GetPinnableReference())
            {
                @this.CreateEnumeratorFromKey(factory, pcollectionKey, (uint)collectionKey.Length, out fontFileEnumerator);
            }
        }
    }
}
