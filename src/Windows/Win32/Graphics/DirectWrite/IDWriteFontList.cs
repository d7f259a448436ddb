/*
 * Declares the COM import for an ordered list of fonts; its three members also form the first
 * vtable slots of IDWriteFontFamily.
 */
namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("1A0D8438-1D97-4EC1-AEF9-A2FB86ED6ACB")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal interface IDWriteFontList
{
    void GetFontCollection(out IDWriteFontCollection fontCollection);
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    uint GetFontCount();
    /// <summary>
    /// index must be below GetFontCount; with a count of 3, the valid indices are 0, 1 and 2.
    /// </summary>
    void GetFont(uint index, out IDWriteFont font);
}
