using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.Direct2D.Common;

/// <summary>
/// Receives the figures of a geometry (d2d1.h). Slots stay in native order; ID2D1GeometrySink
/// repeats them before its own.
/// </summary>
[ComImport]
[Guid("2CD9069E-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1SimplifiedGeometrySink
{
    [PreserveSig]
    void SetFillMode(D2D1_FILL_MODE fillMode);
    [PreserveSig]
    void SetSegmentFlags(D2D1_PATH_SEGMENT vertexFlags);
    [PreserveSig]
    void BeginFigure(D2D_POINT_2F startPoint, D2D1_FIGURE_BEGIN figureBegin);
    [PreserveSig]
    void AddLines(D2D_POINT_2F* points, uint pointsCount);
    [PreserveSig]
    void AddBeziers(D2D1_BEZIER_SEGMENT* beziers, uint beziersCount);
    [PreserveSig]
    void EndFigure(D2D1_FIGURE_END figureEnd);
    void Close();
}
