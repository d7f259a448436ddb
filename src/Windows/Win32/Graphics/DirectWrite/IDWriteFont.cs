/*
 * Declares the COM import for one font within a family. It exposes the font's weight, stretch,
 * style, names, metrics and character coverage, and creates its font face. Simple getters carry
 * PreserveSig and return native values directly; the other methods turn a failing HRESULT into an
 * exception.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D.Common;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("ACD16696-8C14-4F5D-877E-FE3FC1D32737")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFont
{
    void GetFontFamily(out IDWriteFontFamily fontFamily);
    /// <summary>
    /// PreserveSig is needed because the native method returns the enum value itself rather than an
    /// HRESULT.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_FONT_WEIGHT GetWeight();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_FONT_STRETCH GetStretch();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_FONT_STYLE GetStyle();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    BOOL IsSymbolFont();
    void GetFaceNames(out IDWriteLocalizedStrings names);
    /// <summary>
    /// exists receives false when the font lacks the requested string, and informationalStrings is
    /// then null.
    /// </summary>
    void GetInformationalStrings(DWRITE_INFORMATIONAL_STRING_ID informationalStringID, out IDWriteLocalizedStrings informationalStrings, BOOL* exists);
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_FONT_SIMULATIONS GetSimulations();
    /// <summary>
    /// The native GetMetrics returns void, so PreserveSig stops the marshaller from expecting an
    /// HRESULT. fontMetrics must point at a caller-owned DWRITE_FONT_METRICS.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    void GetMetrics(DWRITE_FONT_METRICS* fontMetrics);
    /// <summary>
    /// unicodeValue is a full UTF-32 code point, so a character outside the BMP such as U+1F600 is
    /// passed as 128512 rather than as two surrogates.
    /// </summary>
    void HasCharacter(uint unicodeValue, BOOL* exists);
    void CreateFontFace(out IDWriteFontFace fontFace);
}
