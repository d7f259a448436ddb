using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Graphics.DirectWrite;
using Windows.Win32.Graphics.Dxgi;
using Windows.Win32.Graphics.Imaging;

namespace Windows.Win32.Graphics.Direct2D;

/// <summary>
/// Creates Direct2D resources (d2d1.h). COM maps methods to vtable slots by declaration order, so
/// the methods stay in native order; slots no caller uses keep their place with untyped pointers.
/// Methods without PreserveSig turn a failing HRESULT into an exception.
/// </summary>
[ComImport]
[Guid("06152247-6F50-465A-9245-118BFD3B6007")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1Factory
{
    void ReloadSystemMetrics();
    [PreserveSig]
    void GetDesktopDpi(float* dpiX, float* dpiY);
    void CreateRectangleGeometry(D2D_RECT_F* rectangle, out ID2D1RectangleGeometry rectangleGeometry);
    void CreateRoundedRectangleGeometry(D2D1_ROUNDED_RECT* roundedRectangle, out ID2D1RoundedRectangleGeometry roundedRectangleGeometry);
    void CreateEllipseGeometry(D2D1_ELLIPSE* ellipse, out ID2D1EllipseGeometry ellipseGeometry);
    void CreateGeometryGroup(D2D1_FILL_MODE fillMode, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] ID2D1Geometry?[]? geometries, uint geometriesCount, out ID2D1GeometryGroup geometryGroup);
    void CreateTransformedGeometry(ID2D1Geometry sourceGeometry, D2D_MATRIX_3X2_F* transform, out ID2D1TransformedGeometry transformedGeometry);
    void CreatePathGeometry(void** pathGeometry);
    void CreateStrokeStyle(D2D1_STROKE_STYLE_PROPERTIES* strokeStyleProperties, float* dashes, uint dashesCount, out ID2D1StrokeStyle strokeStyle);
    void CreateDrawingStateBlock(void* drawingStateDescription, IDWriteRenderingParams? textRenderingParams, void** drawingStateBlock);
    void CreateWicBitmapRenderTarget(IWICBitmap target, D2D1_RENDER_TARGET_PROPERTIES* renderTargetProperties, out ID2D1RenderTarget renderTarget);
    void CreateHwndRenderTarget(D2D1_RENDER_TARGET_PROPERTIES* renderTargetProperties, D2D1_HWND_RENDER_TARGET_PROPERTIES* hwndRenderTargetProperties, out ID2D1HwndRenderTarget hwndRenderTarget);
    void CreateDxgiSurfaceRenderTarget(IDXGISurface dxgiSurface, D2D1_RENDER_TARGET_PROPERTIES* renderTargetProperties, out ID2D1RenderTarget renderTarget);
    void CreateDCRenderTarget(D2D1_RENDER_TARGET_PROPERTIES* renderTargetProperties, out ID2D1DCRenderTarget dcRenderTarget);
}
