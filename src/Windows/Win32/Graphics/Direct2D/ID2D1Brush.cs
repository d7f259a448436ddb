using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Direct2D.Common;

namespace Windows.Win32.Graphics.Direct2D;

/// <summary>
/// The brushes of d2d1.h. Each derived brush repeats the ID2D1Resource and ID2D1Brush slots before
/// its own, in native order.
/// </summary>
[ComImport]
[Guid("2CD906A8-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1Brush : ID2D1Resource
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    [PreserveSig]
    void SetOpacity(float opacity);
    [PreserveSig]
    void SetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    float GetOpacity();
    [PreserveSig]
    void GetTransform(D2D_MATRIX_3X2_F* transform);
}

[ComImport]
[Guid("2CD906A9-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1SolidColorBrush : ID2D1Brush
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    [PreserveSig]
    new void SetOpacity(float opacity);
    [PreserveSig]
    new void SetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    new float GetOpacity();
    [PreserveSig]
    new void GetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    void SetColor(D2D1_COLOR_F* color);
    /// <summary>
    /// Returns a struct the native way: the caller's buffer goes in and its address comes back.
    /// </summary>
    [PreserveSig]
    D2D1_COLOR_F* GetColor_StructReturn(D2D1_COLOR_F* __retVal);
}

[ComImport]
[Guid("2CD906AB-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1LinearGradientBrush : ID2D1Brush
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    [PreserveSig]
    new void SetOpacity(float opacity);
    [PreserveSig]
    new void SetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    new float GetOpacity();
    [PreserveSig]
    new void GetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    void SetStartPoint(D2D_POINT_2F startPoint);
    [PreserveSig]
    void SetEndPoint(D2D_POINT_2F endPoint);
    [PreserveSig]
    D2D_POINT_2F* GetStartPoint_StructReturn(D2D_POINT_2F* __retVal);
    [PreserveSig]
    D2D_POINT_2F* GetEndPoint_StructReturn(D2D_POINT_2F* __retVal);
}

[ComImport]
[Guid("2CD906AC-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1RadialGradientBrush : ID2D1Brush
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    [PreserveSig]
    new void SetOpacity(float opacity);
    [PreserveSig]
    new void SetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    new float GetOpacity();
    [PreserveSig]
    new void GetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    void SetCenter(D2D_POINT_2F center);
    [PreserveSig]
    void SetGradientOriginOffset(D2D_POINT_2F gradientOriginOffset);
    [PreserveSig]
    void SetRadiusX(float radiusX);
    [PreserveSig]
    void SetRadiusY(float radiusY);
    [PreserveSig]
    D2D_POINT_2F* GetCenter_StructReturn(D2D_POINT_2F* __retVal);
    [PreserveSig]
    D2D_POINT_2F* GetGradientOriginOffset_StructReturn(D2D_POINT_2F* __retVal);
}

[ComImport]
[Guid("2CD906A7-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1GradientStopCollection : ID2D1Resource
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    [PreserveSig]
    uint GetGradientStopCount();
    [PreserveSig]
    void GetGradientStops(D2D1_GRADIENT_STOP* gradientStops, uint gradientStopsCount);
}
