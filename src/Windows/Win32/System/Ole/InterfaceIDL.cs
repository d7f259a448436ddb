using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.System.Ole;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct PARAMDESCEX_unmanaged
{
    internal uint cBytes;

    internal Windows.Win32.System.Variant.VARIANT_unmanaged varDefaultValue;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct PARAMDESC_unmanaged
{
    internal unsafe PARAMDESCEX_unmanaged* pparamdescex;

    internal PARAMFLAGS wParamFlags;
}

[Flags]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal enum PARAMFLAGS : ushort
{
    PARAMFLAG_NONE = 0x0000,

    PARAMFLAG_FIN = 0x0001,

    PARAMFLAG_FOUT = 0x0002,

    PARAMFLAG_FLCID = 0x0004,

    PARAMFLAG_FRETVAL = 0x0008,

    PARAMFLAG_FOPT = 0x0010,

    PARAMFLAG_FHASDEFAULT = 0x0020,

    PARAMFLAG_FHASCUSTDATA = 0x0040,
}
