/*
 * Declares the COM import for a read-only set of text rendering settings. Each getter carries
 * PreserveSig because the native method returns its value directly rather than an HRESULT. The
 * values mirror the arguments of CreateCustomRenderingParams, or the settings chosen when the
 * object comes from CreateRenderingParams or CreateMonitorRenderingParams.
 */
namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("2F0DA53A-2ADD-47CD-82EE-D9EC34688E75")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal interface IDWriteRenderingParams
{
    /// <summary>
    /// Gamma, enhanced contrast and ClearType level are plain floats read back as stored, with no
    /// HRESULT and so no failure path.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    float GetGamma();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    float GetEnhancedContrast();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    float GetClearTypeLevel();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_PIXEL_GEOMETRY GetPixelGeometry();
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_RENDERING_MODE GetRenderingMode();
}
