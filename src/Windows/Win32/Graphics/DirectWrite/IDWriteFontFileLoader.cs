/*
 * Declares the callback a custom font file loader implements to open a stream for a file reference
 * made with CreateCustomFontFileReference.
 */
namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("727CAD4E-D6AF-4C9E-8A08-D695B11CAA49")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFontFileLoader
{
    /// <summary>
    /// The key bytes are those passed to CreateCustomFontFileReference, and this is reached only
    /// for a loader registered with the factory.
    /// </summary>
    void CreateStreamFromKey(void* fontFileReferenceKey, uint fontFileReferenceKeySize, out IDWriteFontFileStream fontFileStream);
}
