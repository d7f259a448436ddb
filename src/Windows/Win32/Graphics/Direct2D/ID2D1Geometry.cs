using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D.Common;

namespace Windows.Win32.Graphics.Direct2D;

/// <summary>
/// The geometries of d2d1.h. Each derived geometry repeats the ID2D1Resource and ID2D1Geometry
/// slots before its own, in native order.
/// </summary>
[ComImport]
[Guid("2CD906A1-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1Geometry : ID2D1Resource
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    void GetBounds(D2D_MATRIX_3X2_F* worldTransform, D2D_RECT_F* bounds);
    void GetWidenedBounds(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_RECT_F* bounds);
    void StrokeContainsPoint(D2D_POINT_2F point, float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    void FillContainsPoint(D2D_POINT_2F point, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    void CompareWithGeometry(ID2D1Geometry inputGeometry, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, D2D1_GEOMETRY_RELATION* relation);
    void Simplify(D2D1_GEOMETRY_SIMPLIFICATION_OPTION simplificationOption, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    void Tessellate(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1TessellationSink tessellationSink);
    void CombineWithGeometry(ID2D1Geometry inputGeometry, D2D1_COMBINE_MODE combineMode, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    void Outline(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    void ComputeArea(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* area);
    void ComputeLength(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* length);
    void ComputePointAtLength(float length, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_POINT_2F* point, D2D_POINT_2F* unitTangentVector);
    void Widen(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
}

[ComImport]
[Guid("2CD906A2-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1RectangleGeometry : ID2D1Geometry
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    new void GetBounds(D2D_MATRIX_3X2_F* worldTransform, D2D_RECT_F* bounds);
    new void GetWidenedBounds(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_RECT_F* bounds);
    new void StrokeContainsPoint(D2D_POINT_2F point, float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void FillContainsPoint(D2D_POINT_2F point, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void CompareWithGeometry(ID2D1Geometry inputGeometry, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, D2D1_GEOMETRY_RELATION* relation);
    new void Simplify(D2D1_GEOMETRY_SIMPLIFICATION_OPTION simplificationOption, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Tessellate(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1TessellationSink tessellationSink);
    new void CombineWithGeometry(ID2D1Geometry inputGeometry, D2D1_COMBINE_MODE combineMode, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Outline(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void ComputeArea(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* area);
    new void ComputeLength(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* length);
    new void ComputePointAtLength(float length, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_POINT_2F* point, D2D_POINT_2F* unitTangentVector);
    new void Widen(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    [PreserveSig]
    void GetRect(D2D_RECT_F* rect);
}

[ComImport]
[Guid("2CD906A3-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1RoundedRectangleGeometry : ID2D1Geometry
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    new void GetBounds(D2D_MATRIX_3X2_F* worldTransform, D2D_RECT_F* bounds);
    new void GetWidenedBounds(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_RECT_F* bounds);
    new void StrokeContainsPoint(D2D_POINT_2F point, float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void FillContainsPoint(D2D_POINT_2F point, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void CompareWithGeometry(ID2D1Geometry inputGeometry, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, D2D1_GEOMETRY_RELATION* relation);
    new void Simplify(D2D1_GEOMETRY_SIMPLIFICATION_OPTION simplificationOption, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Tessellate(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1TessellationSink tessellationSink);
    new void CombineWithGeometry(ID2D1Geometry inputGeometry, D2D1_COMBINE_MODE combineMode, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Outline(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void ComputeArea(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* area);
    new void ComputeLength(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* length);
    new void ComputePointAtLength(float length, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_POINT_2F* point, D2D_POINT_2F* unitTangentVector);
    new void Widen(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    [PreserveSig]
    void GetRoundedRect(D2D1_ROUNDED_RECT* roundedRect);
}

[ComImport]
[Guid("2CD906BB-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1TransformedGeometry : ID2D1Geometry
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    new void GetBounds(D2D_MATRIX_3X2_F* worldTransform, D2D_RECT_F* bounds);
    new void GetWidenedBounds(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_RECT_F* bounds);
    new void StrokeContainsPoint(D2D_POINT_2F point, float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void FillContainsPoint(D2D_POINT_2F point, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void CompareWithGeometry(ID2D1Geometry inputGeometry, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, D2D1_GEOMETRY_RELATION* relation);
    new void Simplify(D2D1_GEOMETRY_SIMPLIFICATION_OPTION simplificationOption, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Tessellate(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1TessellationSink tessellationSink);
    new void CombineWithGeometry(ID2D1Geometry inputGeometry, D2D1_COMBINE_MODE combineMode, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Outline(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void ComputeArea(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* area);
    new void ComputeLength(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* length);
    new void ComputePointAtLength(float length, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_POINT_2F* point, D2D_POINT_2F* unitTangentVector);
    new void Widen(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    [PreserveSig]
    void GetSourceGeometry(out ID2D1Geometry sourceGeometry);
    [PreserveSig]
    void GetTransform(D2D_MATRIX_3X2_F* transform);
}

[ComImport]
[Guid("2CD906A6-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1GeometryGroup : ID2D1Geometry
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    new void GetBounds(D2D_MATRIX_3X2_F* worldTransform, D2D_RECT_F* bounds);
    new void GetWidenedBounds(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_RECT_F* bounds);
    new void StrokeContainsPoint(D2D_POINT_2F point, float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void FillContainsPoint(D2D_POINT_2F point, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, BOOL* contains);
    new void CompareWithGeometry(ID2D1Geometry inputGeometry, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, D2D1_GEOMETRY_RELATION* relation);
    new void Simplify(D2D1_GEOMETRY_SIMPLIFICATION_OPTION simplificationOption, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Tessellate(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1TessellationSink tessellationSink);
    new void CombineWithGeometry(ID2D1Geometry inputGeometry, D2D1_COMBINE_MODE combineMode, D2D_MATRIX_3X2_F* inputGeometryTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void Outline(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    new void ComputeArea(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* area);
    new void ComputeLength(D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, float* length);
    new void ComputePointAtLength(float length, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, D2D_POINT_2F* point, D2D_POINT_2F* unitTangentVector);
    new void Widen(float strokeWidth, ID2D1StrokeStyle? strokeStyle, D2D_MATRIX_3X2_F* worldTransform, float flatteningTolerance, ID2D1SimplifiedGeometrySink geometrySink);
    [PreserveSig]
    D2D1_FILL_MODE GetFillMode();
    [PreserveSig]
    uint GetSourceGeometryCount();
    /// <summary>SizeParamIndex = 1 ties the marshalled array length to geometriesCount.</summary>
    [PreserveSig]
    void GetSourceGeometries([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ID2D1Geometry?[]? geometries, uint geometriesCount);
}

/// <summary>An ellipse geometry; no method of its own is called.</summary>
[ComImport]
[Guid("2CD906A4-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID2D1EllipseGeometry : ID2D1Geometry
{
}

/// <summary>
/// Repeats the seven ID2D1SimplifiedGeometrySink slots before its own, in native order.
/// </summary>
[ComImport]
[Guid("2CD9069F-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1GeometrySink : ID2D1SimplifiedGeometrySink
{
    [PreserveSig]
    new void SetFillMode(D2D1_FILL_MODE fillMode);
    [PreserveSig]
    new void SetSegmentFlags(D2D1_PATH_SEGMENT vertexFlags);
    [PreserveSig]
    new void BeginFigure(D2D_POINT_2F startPoint, D2D1_FIGURE_BEGIN figureBegin);
    [PreserveSig]
    new void AddLines(D2D_POINT_2F* points, uint pointsCount);
    [PreserveSig]
    new void AddBeziers(D2D1_BEZIER_SEGMENT* beziers, uint beziersCount);
    [PreserveSig]
    new void EndFigure(D2D1_FIGURE_END figureEnd);
    new void Close();
    [PreserveSig]
    void AddLine(D2D_POINT_2F point);
    [PreserveSig]
    void AddBezier(D2D1_BEZIER_SEGMENT* bezier);
    [PreserveSig]
    void AddQuadraticBezier(D2D1_QUADRATIC_BEZIER_SEGMENT* bezier);
    [PreserveSig]
    void AddQuadraticBeziers(D2D1_QUADRATIC_BEZIER_SEGMENT* beziers, uint beziersCount);
    [PreserveSig]
    void AddArc(D2D1_ARC_SEGMENT* arc);
}
