/*
 * Declares the callbacks through which the text analyzer pulls text, reading direction, locale and
 * number substitution from the caller, run by run.
 */
namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("688E1A58-5094-47C8-ADC8-FBCEA60AE92B")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteTextAnalysisSource
{
    /// <summary>
    /// textString receives a pointer to UTF-16 text starting at textPosition, and textLength its
    /// length; a length of 0 signals the end of the text.
    /// </summary>
    void GetTextAtPosition(uint textPosition, ushort** textString, out uint textLength);
    /// <summary>
    /// Returns the text that ends just before textPosition, which the analyzer reads for preceding
    /// context.
    /// </summary>
    void GetTextBeforePosition(uint textPosition, ushort** textString, out uint textLength);
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    DWRITE_READING_DIRECTION GetParagraphReadingDirection();
    /// <summary>
    /// textLength reports how far from textPosition the same locale continues.
    /// </summary>
    void GetLocaleName(uint textPosition, out uint textLength, ushort** localeName);
    void GetNumberSubstitution(uint textPosition, out uint textLength, out IDWriteNumberSubstitution numberSubstitution);
}
