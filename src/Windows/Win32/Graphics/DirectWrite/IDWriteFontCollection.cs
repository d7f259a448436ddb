/*
 * Declares the COM import for a set of font families indexed from zero to GetFontFamilyCount minus
 * one. It supports lookup by family name and reverse lookup from a font face to its font.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("A84CEE02-3EEA-4EEE-A827-87C1A02A0FCC")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFontCollection
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    uint GetFontFamilyCount();
    void GetFontFamily(uint index, out IDWriteFontFamily fontFamily);
    /// <summary>
    /// Check exists before using index: when the name is absent, exists is false and index holds no
    /// valid family position.
    /// </summary>
    void FindFamilyName(PCWSTR familyName, out uint index, BOOL* exists);
    void GetFontFromFontFace(IDWriteFontFace fontFace, out IDWriteFont font);
}
