using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D.Common;

namespace Windows.Win32.Graphics.Direct2D;

/// <summary>Layouts as in d2d1.h; the field order is the native one.</summary>
internal struct D2D1_ARC_SEGMENT
{
    internal D2D_POINT_2F point;
    internal D2D_SIZE_F size;
    internal float rotationAngle;
    internal D2D1_SWEEP_DIRECTION sweepDirection;
    internal D2D1_ARC_SIZE arcSize;
}

internal struct D2D1_QUADRATIC_BEZIER_SEGMENT
{
    internal D2D_POINT_2F point1;
    internal D2D_POINT_2F point2;
}

internal struct D2D1_TRIANGLE
{
    internal D2D_POINT_2F point1;
    internal D2D_POINT_2F point2;
    internal D2D_POINT_2F point3;
}

internal struct D2D1_ELLIPSE
{
    internal D2D_POINT_2F point;
    internal float radiusX;
    internal float radiusY;
}

internal struct D2D1_ROUNDED_RECT
{
    internal D2D_RECT_F rect;
    internal float radiusX;
    internal float radiusY;
}

internal struct D2D1_BITMAP_PROPERTIES
{
    internal D2D1_PIXEL_FORMAT pixelFormat;
    internal float dpiX;
    internal float dpiY;
}

internal struct D2D1_BRUSH_PROPERTIES
{
    internal float opacity;
    internal D2D_MATRIX_3X2_F transform;
}

internal struct D2D1_STROKE_STYLE_PROPERTIES
{
    internal D2D1_CAP_STYLE startCap;
    internal D2D1_CAP_STYLE endCap;
    internal D2D1_CAP_STYLE dashCap;
    internal D2D1_LINE_JOIN lineJoin;
    internal float miterLimit;
    internal D2D1_DASH_STYLE dashStyle;
    internal float dashOffset;
}

/// <summary>
/// A dpiX and dpiY of 0 take the system DPI; 96 makes one DIP one pixel.
/// </summary>
internal struct D2D1_RENDER_TARGET_PROPERTIES
{
    internal D2D1_RENDER_TARGET_TYPE type;
    internal D2D1_PIXEL_FORMAT pixelFormat;
    internal float dpiX;
    internal float dpiY;
    internal D2D1_RENDER_TARGET_USAGE usage;
    internal D2D1_FEATURE_LEVEL minLevel;
}

internal struct D2D1_HWND_RENDER_TARGET_PROPERTIES
{
    internal HWND hwnd;
    internal D2D_SIZE_U pixelSize;
    internal D2D1_PRESENT_OPTIONS presentOptions;
}

internal struct D2D1_FACTORY_OPTIONS
{
    internal D2D1_DEBUG_LEVEL debugLevel;
}
