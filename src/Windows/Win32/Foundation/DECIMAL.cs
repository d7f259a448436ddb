using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

/// <summary>The OLE automation DECIMAL: 16 bytes, as in wtypes.h.</summary>
internal partial struct DECIMAL
{
    internal ushort wReserved;

    internal _Anonymous1_e__Union Anonymous1;

    internal uint Hi32;

    internal _Anonymous2_e__Union Anonymous2;

    [StructLayout(LayoutKind.Explicit)]
    internal partial struct _Anonymous1_e__Union
    {
        [FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        [FieldOffset(0)]
        internal ushort signscale;

        internal partial struct _Anonymous_e__Struct
        {
            internal byte scale;

            internal byte sign;
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    internal partial struct _Anonymous2_e__Union
    {
        [FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        [FieldOffset(0)]
        internal ulong Lo64;

        internal partial struct _Anonymous_e__Struct
        {
            internal uint Lo32;

            internal uint Mid32;
        }
    }
}
