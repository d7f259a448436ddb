/*
 * Declares the COM import for a font file reference: the loader and key that locate the file, plus
 * analysis of its format.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("739D886A-CEF5-47DC-8769-1A8B41BEBBB0")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFontFile
{
    /// <summary>
    /// The key pointer refers to memory owned by the font file object, so it is valid only while
    /// that object is alive.
    /// </summary>
    void GetReferenceKey(void** fontFileReferenceKey, out uint fontFileReferenceKeySize);
    void GetLoader(out IDWriteFontFileLoader fontFileLoader);
    /// <summary>
    /// numberOfFaces reports how many faces the file holds, which can be more than one for a
    /// collection file. fontFaceType may be null.
    /// </summary>
    void Analyze(BOOL* isSupportedFontType, DWRITE_FONT_FILE_TYPE* fontFileType, [global::System.Runtime.InteropServices.Optional] DWRITE_FONT_FACE_TYPE* fontFaceType, out uint numberOfFaces);
}
