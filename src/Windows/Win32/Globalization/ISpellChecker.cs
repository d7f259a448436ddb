using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.Globalization;

/// <summary>The slots of spellcheck.h in order, up to Ignore.</summary>
[Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface ISpellChecker
{
    PWSTR LanguageTag { get; }

    IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);

    IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);

    void Add([MarshalAs(UnmanagedType.LPWStr)] string word);

    void Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);
}
