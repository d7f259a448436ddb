/*
 * Wraps IDWriteFactory creation calls so callers can pass strings, byte spans and arrays instead
 * of raw pointers and explicit counts. Strings are pinned as char pointers. Spans are pinned
 * through GetPinnableReference, with their lengths as counts. The font-file array's length becomes
 * its count. Each created object comes back through an out parameter written by the interface.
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
    internal static class Graphics_DirectWrite_IDWriteFactory_Extensions
    {
        /// <summary>
        /// This span form is preferred by overload resolution when another overload could also
        /// bind.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void CreateCustomFontCollection(this Windows.Win32.Graphics.DirectWrite.IDWriteFactory @this, Windows.Win32.Graphics.DirectWrite.IDWriteFontCollectionLoader collectionLoader, global::System.ReadOnlySpan<byte> collectionKey, out Windows.Win32.Graphics.DirectWrite.IDWriteFontCollection fontCollection)
        {
            // An empty key gives a null pointer and size 0. A 16-byte key gives the address of its
            // first byte and 16.
            fixed (byte* pcollectionKey = &collectionKey.GetPinnableReference())
            {
                @this.CreateCustomFontCollection(collectionLoader, pcollectionKey, (uint)collectionKey.Length, out fontCollection);
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void CreateCustomFontFileReference(this Windows.Win32.Graphics.DirectWrite.IDWriteFactory @this, global::System.ReadOnlySpan<byte> fontFileReferenceKey, Windows.Win32.Graphics.DirectWrite.IDWriteFontFileLoader fontFileLoader, out Windows.Win32.Graphics.DirectWrite.IDWriteFontFile fontFile)
        {
            // Same key handling as above: the pointer and length come from the same span, so they
            // always agree.
            fixed (byte* pfontFileReferenceKey = &fontFileReferenceKey.GetPinnableReference())
            {
                @this.CreateCustomFontFileReference(pfontFileReferenceKey, (uint)fontFileReferenceKey.Length, fontFileLoader, out fontFile);
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static void CreateFontFace(this Windows.Win32.Graphics.DirectWrite.IDWriteFactory @this, Windows.Win32.Graphics.DirectWrite.DWRITE_FONT_FACE_TYPE fontFaceType, Windows.Win32.Graphics.DirectWrite.IDWriteFontFile[] fontFiles, uint faceIndex, Windows.Win32.Graphics.DirectWrite.DWRITE_FONT_SIMULATIONS fontFaceSimulationFlags, out Windows.Win32.Graphics.DirectWrite.IDWriteFontFace fontFace)
        {
            // A null array is forwarded with a count of 0. Three font files give a count of 3.
            @this.CreateFontFace(fontFaceType, (uint)(fontFiles != null ? fontFiles.Length : 0), fontFiles, faceIndex, fontFaceSimulationFlags, out fontFace);
        }

        internal static unsafe void CreateTextFormat(this Windows.Win32.Graphics.DirectWrite.IDWriteFactory @this, string fontFamilyName, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.DirectWrite.IDWriteFontCollection fontCollection, Windows.Win32.Graphics.DirectWrite.DWRITE_FONT_WEIGHT fontWeight, Windows.Win32.Graphics.DirectWrite.DWRITE_FONT_STYLE fontStyle, Windows.Win32.Graphics.DirectWrite.DWRITE_FONT_STRETCH fontStretch, float fontSize, string localeName, out Windows.Win32.Graphics.DirectWrite.IDWriteTextFormat textFormat)
        {
            // localeName and fontFamilyName are pinned in nested blocks so both stay fixed for the
            // whole call. A null string pins to a null pointer, which is forwarded unchanged.
            fixed (char* plocaleName = localeName)
            {
                fixed (char* pfontFamilyName = fontFamilyName)
                {
                    @this.CreateTextFormat(pfontFamilyName, fontCollection, fontWeight, fontStyle, fontStretch, fontSize, plocaleName, out textFormat);
                }
            }
        }

        /// <summary>
        /// stringLength is forwarded as given and is not compared to the string's length, so the
        /// caller must keep it within range.
        /// </summary>
        internal static unsafe void CreateTextLayout(this Windows.Win32.Graphics.DirectWrite.IDWriteFactory @this, string @string, uint stringLength, Windows.Win32.Graphics.DirectWrite.IDWriteTextFormat textFormat, float maxWidth, float maxHeight, out Windows.Win32.Graphics.DirectWrite.IDWriteTextLayout textLayout)
        {
            fixed (char* pstring = @string)
            {
                @this.CreateTextLayout(pstring, stringLength, textFormat, maxWidth, maxHeight, out textLayout);
            }
        }

        internal static unsafe void CreateNumberSubstitution(this Windows.Win32.Graphics.DirectWrite.IDWriteFactory @this, Windows.Win32.Graphics.DirectWrite.DWRITE_NUMBER_SUBSTITUTION_METHOD substitutionMethod, string localeName, Windows.Win32.Foundation.BOOL ignoreUserOverride, out Windows.Win32.Graphics.DirectWrite.IDWriteNumberSubstitution numberSubstitution)
        {
            // localeName is pinned for the call; a null locale becomes a null pointer.
            fixed (char* plocaleName = localeName)
            {
                @this.CreateNumberSubstitution(substitutionMethod, plocaleName, ignoreUserOverride, out numberSubstitution);
            }
        }
    }
}
