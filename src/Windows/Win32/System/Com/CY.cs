using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com;

/// <summary>The OLE automation currency value: a 64-bit integer scaled by 10,000.</summary>
[StructLayout(LayoutKind.Explicit)]
internal partial struct CY
{
    [FieldOffset(0)]
    internal _Anonymous_e__Struct Anonymous;

    [FieldOffset(0)]
    internal long int64;

    internal partial struct _Anonymous_e__Struct
    {
        internal uint Lo;

        internal int Hi;
    }
}
