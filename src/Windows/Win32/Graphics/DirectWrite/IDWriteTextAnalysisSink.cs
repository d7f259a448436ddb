/*
 * Declares the callbacks the text analyzer uses to deliver results, each covering the run that
 * starts at textPosition and spans textLength UTF-16 units.
 */
namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("5810CD44-0CA0-4701-B3FA-BEC5182AE4F6")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteTextAnalysisSink
{
    void SetScriptAnalysis(uint textPosition, uint textLength, DWRITE_SCRIPT_ANALYSIS* scriptAnalysis);
    void SetLineBreakpoints(uint textPosition, uint textLength, DWRITE_LINE_BREAKPOINT* lineBreakpoints);
    /// <summary>
    /// Odd bidi levels are right-to-left and even levels left-to-right, so a resolvedLevel of 1
    /// marks a right-to-left run inside a left-to-right paragraph at level 0.
    /// </summary>
    void SetBidiLevel(uint textPosition, uint textLength, byte explicitLevel, byte resolvedLevel);
    void SetNumberSubstitution(uint textPosition, uint textLength, IDWriteNumberSubstitution numberSubstitution);
}
