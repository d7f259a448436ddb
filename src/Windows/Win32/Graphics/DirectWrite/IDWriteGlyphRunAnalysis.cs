/*
 * Declares the COM import that rasterizes a prepared glyph run into alpha coverage textures.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("7D97DBF7-E085-42D4-81E3-6A883BDED118")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteGlyphRunAnalysis
{
    /// <summary>
    /// Call this first to learn the bounds; an empty rectangle means nothing is drawn for that
    /// texture type.
    /// </summary>
    void GetAlphaTextureBounds(DWRITE_TEXTURE_TYPE textureType, RECT* textureBounds);
    /// <summary>
    /// alphaValues is the first byte of a caller buffer passed by reference. bufferSize must cover
    /// the bounds times the bytes per pixel of the texture type; a 10 by 4 rectangle needs 40 bytes
    /// at one byte per pixel.
    /// </summary>
    void CreateAlphaTexture(DWRITE_TEXTURE_TYPE textureType, RECT* textureBounds, [global::System.Runtime.InteropServices.Out] out byte alphaValues, uint bufferSize);
    void GetAlphaBlendParams(IDWriteRenderingParams renderingParams, out float blendGamma, out float blendEnhancedContrast, out float blendClearTypeLevel);
}
