/*
 * Declares the bridge between DirectWrite and GDI. It converts between LOGFONTW and DirectWrite
 * fonts and faces, and creates bitmap render targets for drawing into a device context.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("1EDD9491-9853-4299-898F-6432983B6F3A")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteGdiInterop
{
    void CreateFontFromLOGFONT(LOGFONTW* logFont, out IDWriteFont font);
    /// <summary>
    /// isSystemFont reports whether the font belongs to the system font collection.
    /// </summary>
    void ConvertFontToLOGFONT(IDWriteFont font, LOGFONTW* logFont, BOOL* isSystemFont);
    void ConvertFontFaceToLOGFONT(IDWriteFontFace font, LOGFONTW* logFont);
    void CreateFontFaceFromHdc(HDC hdc, out IDWriteFontFace fontFace);
    /// <summary>
    /// hdc may be null, which gives a target compatible with the screen. width and height set the
    /// bitmap size in pixels.
    /// </summary>
    void CreateBitmapRenderTarget([global::System.Runtime.InteropServices.Optional] HDC hdc, uint width, uint height, out IDWriteBitmapRenderTarget renderTarget);
}
