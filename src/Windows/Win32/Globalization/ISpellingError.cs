using System.Runtime.InteropServices;

namespace Windows.Win32.Globalization;

/// <summary>The slots of spellcheck.h in order, up to CorrectiveAction.</summary>
[Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
internal interface ISpellingError
{
    uint StartIndex { get; }

    uint Length { get; }

    CORRECTIVE_ACTION CorrectiveAction { get; }
}
