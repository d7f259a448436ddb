using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Direct2D.Common;

namespace Windows.Win32.Graphics.Direct2D;

[ComImport]
[Guid("2CD9069D-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID2D1StrokeStyle : ID2D1Resource
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    [PreserveSig]
    D2D1_CAP_STYLE GetStartCap();
    [PreserveSig]
    D2D1_CAP_STYLE GetEndCap();
    [PreserveSig]
    D2D1_CAP_STYLE GetDashCap();
    [PreserveSig]
    float GetMiterLimit();
    [PreserveSig]
    D2D1_LINE_JOIN GetLineJoin();
    [PreserveSig]
    float GetDashOffset();
    [PreserveSig]
    D2D1_DASH_STYLE GetDashStyle();
    [PreserveSig]
    uint GetDashesCount();
    /// <summary>SizeParamIndex = 1 ties the marshalled array length to dashesCount.</summary>
    [PreserveSig]
    void GetDashes([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] dashes, uint dashesCount);
}

[ComImport]
[Guid("2CD9069B-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1Layer : ID2D1Resource
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    [PreserveSig]
    D2D_SIZE_F* GetSize_StructReturn(D2D_SIZE_F* __retVal);
}

[ComImport]
[Guid("2CD906C1-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1TessellationSink
{
    [PreserveSig]
    void AddTriangles(D2D1_TRIANGLE* triangles, uint trianglesCount);
}
