/*
 * Declares the iterator that a custom collection loader returns to hand font files to DirectWrite
 * one at a time.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("72755049-5FF7-435D-8348-4BE97CFA6C7C")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFontFileEnumerator
{
    /// <summary>
    /// The enumerator starts before the first file. MoveNext must set hasCurrentFile to true before
    /// GetCurrentFontFile is valid, and false marks the end.
    /// </summary>
    void MoveNext(BOOL* hasCurrentFile);
    void GetCurrentFontFile(out IDWriteFontFile fontFile);
}
