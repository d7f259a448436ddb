/*
 * Declares the callback a custom font collection loader implements. It turns the key given to
 * CreateCustomFontCollection into an enumerator over the collection's font files.
 */
namespace Windows.Win32.Graphics.DirectWrite;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("CCA920E4-52F0-492B-BFA8-29C72EE0A468")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
internal unsafe interface IDWriteFontCollectionLoader
{
    /// <summary>
    /// collectionKey and collectionKeySize arrive unchanged from CreateCustomFontCollection, and
    /// factory is the factory that call was made on.
    /// </summary>
    void CreateEnumeratorFromKey(IDWriteFactory factory, void* collectionKey, uint collectionKeySize, out IDWriteFontFileEnumerator fontFileEnumerator);
}
