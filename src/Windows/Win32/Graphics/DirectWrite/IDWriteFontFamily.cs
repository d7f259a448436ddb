/*
 * Declares the COM import for a font family, which extends the font list with family names and
 * style matching.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("DA20D8EF-812A-4C43-9802-62EC4ABD7ADD")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal interface IDWriteFontFamily : IDWriteFontList
{
    /// <summary>
    /// ComImport interfaces do not inherit vtable slots. The three IDWriteFontList members are
    /// therefore redeclared with new, first and in the base order, so the family's own members land
    /// in their native slots.
    /// </summary>
    new void GetFontCollection(out IDWriteFontCollection fontCollection);
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    new uint GetFontCount();
    new void GetFont(uint index, out IDWriteFont font);
    void GetFamilyNames(out IDWriteLocalizedStrings names);
    /// <summary>
    /// GetFirstMatchingFont returns the single closest font for the given weight, stretch and
    /// style. GetMatchingFonts returns a list with closer matches first.
    /// </summary>
    void GetFirstMatchingFont(DWRITE_FONT_WEIGHT weight, DWRITE_FONT_STRETCH stretch, DWRITE_FONT_STYLE style, out IDWriteFont matchingFont);
    void GetMatchingFonts(DWRITE_FONT_WEIGHT weight, DWRITE_FONT_STRETCH stretch, DWRITE_FONT_STYLE style, out IDWriteFontList matchingFonts);
}
