using System.Runtime.InteropServices;

namespace Windows.Win32.System.Variant;

/// <summary>
/// The VARIANT of oaidl.h as native memory holds it: the type tag and reserved words, then an
/// 8-byte value or a record's two pointers, overlaid with a DECIMAL (16 bytes on x86, 24 on x64).
/// </summary>
internal partial struct VARIANT_unmanaged
{
    internal _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal partial struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        [FieldOffset(0)]
        internal Windows.Win32.Foundation.DECIMAL decVal;

        internal partial struct _Anonymous_e__Struct
        {
            internal VARENUM vt;

            internal ushort wReserved1;

            internal ushort wReserved2;

            internal ushort wReserved3;

            internal _Anonymous_e__Union Anonymous;

            [StructLayout(LayoutKind.Explicit)]
            internal unsafe partial struct _Anonymous_e__Union
            {
                [FieldOffset(0)]
                internal long llVal;

                [FieldOffset(0)]
                internal void* byref;

                [FieldOffset(0)]
                internal _Anonymous_e__Struct Anonymous;

                internal partial struct _Anonymous_e__Struct
                {
                    internal void* pvRecord;

                    internal void* pRecInfo;
                }
            }
        }
    }
}
