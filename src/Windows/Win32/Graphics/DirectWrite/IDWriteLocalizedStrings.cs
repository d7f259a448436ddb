/*
 * Declares the COM import for a locale-indexed table of strings, such as family or face names.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("08256209-099A-4B34-B86D-C22B110E7771")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteLocalizedStrings
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    uint GetCount();
    /// <summary>
    /// When exists comes back false the locale is absent, and index is not a valid entry.
    /// </summary>
    void FindLocaleName(PCWSTR localeName, out uint index, BOOL* exists);
    void GetLocaleNameLength(uint index, out uint length);
    void GetLocaleName(uint index, PWSTR localeName, uint size);
    /// <summary>
    /// Lengths exclude the terminating null, so the size passed to GetString or GetLocaleName must
    /// be the length plus one; a five-character name needs 6.
    /// </summary>
    void GetStringLength(uint index, out uint length);
    void GetString(uint index, PWSTR stringBuffer, uint size);
}
