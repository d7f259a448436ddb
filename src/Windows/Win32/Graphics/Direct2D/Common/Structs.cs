using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct2D.Common;

/// <summary>Layouts as in d2dbasetypes.h and dcommon.h; the field order is the native one.</summary>
internal struct D2D_POINT_2F
{
    internal float x;
    internal float y;
}

internal struct D2D_SIZE_F
{
    internal float width;
    internal float height;
}

internal struct D2D_SIZE_U
{
    internal uint width;
    internal uint height;
}

internal struct D2D_RECT_F
{
    internal float left;
    internal float top;
    internal float right;
    internal float bottom;
}

/// <summary>
/// A 3x2 affine matrix: _11/_12 and _21/_22 are the linear part, _31/_32 the translation (the
/// header's union also names them m11, m12, m21, m22, dx, dy).
/// </summary>
internal struct D2D_MATRIX_3X2_F
{
    internal float _11;
    internal float _12;
    internal float _21;
    internal float _22;
    internal float _31;
    internal float _32;
}

/// <summary>Colour components from 0 to 1; D2D_COLOR_F in the header is the same type.</summary>
internal struct D2D1_COLOR_F
{
    internal float r;
    internal float g;
    internal float b;
    internal float a;
}

internal struct D2D1_GRADIENT_STOP
{
    internal float position;
    internal D2D1_COLOR_F color;
}

internal struct D2D1_BEZIER_SEGMENT
{
    internal D2D_POINT_2F point1;
    internal D2D_POINT_2F point2;
    internal D2D_POINT_2F point3;
}

internal struct D2D1_PIXEL_FORMAT
{
    internal DXGI_FORMAT format;
    internal D2D1_ALPHA_MODE alphaMode;
}
