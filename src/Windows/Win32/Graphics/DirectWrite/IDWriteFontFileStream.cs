/*
 * Declares the stream DirectWrite reads font data from, in fragments that are each paired with a
 * release call.
 */
namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("6D4865FE-0AB8-4D91-8F62-5DD6BE34A3E0")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFontFileStream
{
    /// <summary>
    /// fileOffset plus fragmentSize must not exceed GetFileSize. The returned fragmentContext must
    /// be passed to ReleaseFileFragment once the fragment is no longer read.
    /// </summary>
    void ReadFileFragment(void** fragmentStart, ulong fileOffset, ulong fragmentSize, void** fragmentContext);
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    void ReleaseFileFragment(void* fragmentContext);
    void GetFileSize(out ulong fileSize);
    /// <summary>
    /// lastWriteTime uses the same 100-nanosecond tick format as FILETIME.
    /// </summary>
    void GetLastWriteTime(out ulong lastWriteTime);
}
