using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Com.StructuredStorage;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CABOOL
{
    internal uint cElems;

    internal unsafe Windows.Win32.Foundation.VARIANT_BOOL* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CABSTR
{
    internal uint cElems;

    internal unsafe Windows.Win32.Foundation.BSTR* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CABSTRBLOB
{
    internal uint cElems;

    internal unsafe BSTRBLOB* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAC
{
    internal uint cElems;

    internal Windows.Win32.Foundation.PSTR pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CACLIPDATA
{
    internal uint cElems;

    internal unsafe CLIPDATA* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CACLSID
{
    internal uint cElems;

    internal unsafe global::System.Guid* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CACY
{
    internal uint cElems;

    internal unsafe CY* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CADATE
{
    internal uint cElems;

    internal unsafe double* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CADBL
{
    internal uint cElems;

    internal unsafe double* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAFILETIME
{
    internal uint cElems;

    internal unsafe global::System.Runtime.InteropServices.ComTypes.FILETIME* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAFLT
{
    internal uint cElems;

    internal unsafe float* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAH
{
    internal uint cElems;

    internal unsafe long* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAI
{
    internal uint cElems;

    internal unsafe short* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAL
{
    internal uint cElems;

    internal unsafe int* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CALPSTR
{
    internal uint cElems;

    internal unsafe Windows.Win32.Foundation.PSTR* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CALPWSTR
{
    internal uint cElems;

    internal unsafe Windows.Win32.Foundation.PWSTR* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAPROPVARIANT_unmanaged
{
    internal uint cElems;

    internal unsafe PROPVARIANT_unmanaged* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CASCODE
{
    internal uint cElems;

    internal unsafe int* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAUB
{
    internal uint cElems;

    internal unsafe byte* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAUH
{
    internal uint cElems;

    internal unsafe ulong* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAUI
{
    internal uint cElems;

    internal unsafe ushort* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CAUL
{
    internal uint cElems;

    internal unsafe uint* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct CLIPDATA
{
    internal uint cbSize;

    internal int ulClipFmt;

    internal unsafe byte* pClipData;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
[ComImport]
[Guid("22F55882-280B-11D0-A8A9-00A0C90C2004")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPropertyBag2
{
    unsafe void Read(uint cProperties, PROPBAG2* pPropBag, IErrorLog pErrLog, [Out] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] object[] pvarValue, Windows.Win32.Foundation.HRESULT* phrError);

    unsafe void Write(uint cProperties, PROPBAG2* pPropBag, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] object[] pvarValue);

    void CountProperties(out uint pcProperties);

    unsafe void GetPropertyInfo(uint iProperty, uint cProperties, PROPBAG2* pPropBag, out uint pcProperties);

    void LoadObject(Windows.Win32.Foundation.PCWSTR pstrName, uint dwHint, [MarshalAs(UnmanagedType.IUnknown)] object pUnkObject, IErrorLog pErrLog);
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct PROPBAG2
{
    internal uint dwType;

    internal Windows.Win32.System.Variant.VARENUM vt;

    internal ushort cfType;

    internal uint dwHint;

    internal Windows.Win32.Foundation.PWSTR pstrName;

    internal global::System.Guid clsid;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct PROPVARIANT
{
    internal PROPVARIANT._Anonymous_e__Union Anonymous;

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal struct _Anonymous_e__Union
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal PROPVARIANT._Anonymous_e__Union._Anonymous_e__Struct_unmanaged Anonymous;

        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal Windows.Win32.Foundation.DECIMAL decVal;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _Anonymous_e__Struct_unmanaged
        {
            internal Windows.Win32.System.Variant.VARENUM vt;

            internal ushort wReserved1;

            internal ushort wReserved2;

            internal ushort wReserved3;

            internal PROPVARIANT._Anonymous_e__Union._Anonymous_e__Struct_unmanaged._Anonymous_e__Union_unmanaged Anonymous;

            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
            internal struct _Anonymous_e__Union_unmanaged
            {
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.CHAR cVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal byte bVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal short iVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ushort uiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int lVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint ulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int intVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint uintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal long hVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ulong uhVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal float fltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double dblVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.VARIANT_BOOL boolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.VARIANT_BOOL __OBSOLETE__VARIANT_BOOL;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int scode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CY cyVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double date;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::System.Runtime.InteropServices.ComTypes.FILETIME filetime;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::System.Guid* puuid;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe CLIPDATA* pclipdata;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.BSTR bstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal BSTRBLOB bstrblobVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal BLOB blob;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.PSTR pszVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.PWSTR pwszVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IUnknown* punkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IDispatch_unmanaged* pdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IStream_unmanaged* pStream;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IStorage_unmanaged* pStorage;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe VERSIONEDSTREAM_unmanaged* pVersionedStream;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe SAFEARRAY* parray;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAC cac;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUB caub;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAI cai;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUI caui;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAL cal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUL caul;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAH cah;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUH cauh;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAFLT caflt;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CADBL cadbl;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABOOL cabool;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CASCODE cascode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACY cacy;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CADATE cadate;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAFILETIME cafiletime;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACLSID cauuid;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACLIPDATA caclipdata;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABSTR cabstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABSTRBLOB cabstrblob;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CALPSTR calpstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CALPWSTR calpwstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAPROPVARIANT_unmanaged capropvar;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.PSTR pcVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe byte* pbVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe short* piVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe ushort* puiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* plVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* pulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* puintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe float* pfltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdblVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe Windows.Win32.Foundation.VARIANT_BOOL* pboolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe Windows.Win32.Foundation.DECIMAL* pdecVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pscode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe CY* pcyVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdate;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe Windows.Win32.Foundation.BSTR* pbstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IUnknown** ppunkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IDispatch_unmanaged** ppdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe SAFEARRAY** pparray;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe PROPVARIANT_unmanaged* pvarVal;
            }
        }
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct PROPVARIANT_unmanaged
{
    internal PROPVARIANT_unmanaged._Anonymous_e__Union_unmanaged Anonymous;

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal struct _Anonymous_e__Union_unmanaged
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal PROPVARIANT_unmanaged._Anonymous_e__Union_unmanaged._Anonymous_e__Struct_unmanaged Anonymous;

        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal Windows.Win32.Foundation.DECIMAL decVal;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _Anonymous_e__Struct_unmanaged
        {
            internal Windows.Win32.System.Variant.VARENUM vt;

            internal ushort wReserved1;

            internal ushort wReserved2;

            internal ushort wReserved3;

            internal PROPVARIANT_unmanaged._Anonymous_e__Union_unmanaged._Anonymous_e__Struct_unmanaged._Anonymous_e__Union_unmanaged Anonymous;

            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
            internal struct _Anonymous_e__Union_unmanaged
            {
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.CHAR cVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal byte bVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal short iVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ushort uiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int lVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint ulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int intVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal uint uintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal long hVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal ulong uhVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal float fltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double dblVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.VARIANT_BOOL boolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.VARIANT_BOOL __OBSOLETE__VARIANT_BOOL;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal int scode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CY cyVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal double date;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal global::System.Runtime.InteropServices.ComTypes.FILETIME filetime;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe global::System.Guid* puuid;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe CLIPDATA* pclipdata;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.BSTR bstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal BSTRBLOB bstrblobVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal BLOB blob;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.PSTR pszVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.PWSTR pwszVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IUnknown* punkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IDispatch_unmanaged* pdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IStream_unmanaged* pStream;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IStorage_unmanaged* pStorage;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe VERSIONEDSTREAM_unmanaged* pVersionedStream;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe SAFEARRAY* parray;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAC cac;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUB caub;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAI cai;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUI caui;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAL cal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUL caul;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAH cah;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAUH cauh;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAFLT caflt;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CADBL cadbl;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABOOL cabool;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CASCODE cascode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACY cacy;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CADATE cadate;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAFILETIME cafiletime;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACLSID cauuid;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CACLIPDATA caclipdata;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABSTR cabstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CABSTRBLOB cabstrblob;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CALPSTR calpstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CALPWSTR calpwstr;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal CAPROPVARIANT_unmanaged capropvar;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal Windows.Win32.Foundation.PSTR pcVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe byte* pbVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe short* piVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe ushort* puiVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* plVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* pulVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe uint* puintVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe float* pfltVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdblVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe Windows.Win32.Foundation.VARIANT_BOOL* pboolVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe Windows.Win32.Foundation.DECIMAL* pdecVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe int* pscode;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe CY* pcyVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe double* pdate;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe Windows.Win32.Foundation.BSTR* pbstrVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IUnknown** ppunkVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe IDispatch_unmanaged** ppdispVal;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe SAFEARRAY** pparray;

                [global::System.Runtime.InteropServices.FieldOffset(0)]
                internal unsafe PROPVARIANT_unmanaged* pvarVal;
            }
        }
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct VERSIONEDSTREAM_unmanaged
{
    internal global::System.Guid guidVersion;

    internal unsafe IStream_unmanaged* pStream;
}
