using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Graphics.DirectWrite;
using Windows.Win32.Graphics.Imaging;

namespace Windows.Win32.Graphics.Direct2D;

/// <summary>
/// A render target bound to a window. It repeats every ID2D1Resource and ID2D1RenderTarget slot
/// before its own, in native order.
/// </summary>
[ComImport]
[Guid("2CD90698-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1HwndRenderTarget : ID2D1RenderTarget
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    new void CreateBitmap(D2D_SIZE_U size, void* srcData, uint pitch, D2D1_BITMAP_PROPERTIES* bitmapProperties, out ID2D1Bitmap bitmap);
    new void CreateBitmapFromWicBitmap(IWICBitmapSource wicBitmapSource, D2D1_BITMAP_PROPERTIES* bitmapProperties, out ID2D1Bitmap bitmap);
    new void CreateSharedBitmap(Guid* riid, void* data, D2D1_BITMAP_PROPERTIES* bitmapProperties, out ID2D1Bitmap bitmap);
    new void CreateBitmapBrush(ID2D1Bitmap bitmap, void* bitmapBrushProperties, D2D1_BRUSH_PROPERTIES* brushProperties, void** bitmapBrush);
    new void CreateSolidColorBrush(D2D1_COLOR_F* color, D2D1_BRUSH_PROPERTIES* brushProperties, out ID2D1SolidColorBrush solidColorBrush);
    new void CreateGradientStopCollection(D2D1_GRADIENT_STOP* gradientStops, uint gradientStopsCount, D2D1_GAMMA colorInterpolationGamma, D2D1_EXTEND_MODE extendMode, out ID2D1GradientStopCollection gradientStopCollection);
    new void CreateLinearGradientBrush(void* linearGradientBrushProperties, D2D1_BRUSH_PROPERTIES* brushProperties, ID2D1GradientStopCollection gradientStopCollection, out ID2D1LinearGradientBrush linearGradientBrush);
    new void CreateRadialGradientBrush(void* radialGradientBrushProperties, D2D1_BRUSH_PROPERTIES* brushProperties, ID2D1GradientStopCollection gradientStopCollection, out ID2D1RadialGradientBrush radialGradientBrush);
    new void CreateCompatibleRenderTarget(D2D_SIZE_F* desiredSize, D2D_SIZE_U* desiredPixelSize, D2D1_PIXEL_FORMAT* desiredFormat, uint options, void** bitmapRenderTarget);
    new void CreateLayer(D2D_SIZE_F* size, out ID2D1Layer layer);
    new void CreateMesh(void** mesh);
    [PreserveSig]
    new void DrawLine(D2D_POINT_2F point0, D2D_POINT_2F point1, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    new void DrawRectangle(D2D_RECT_F* rect, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    new void FillRectangle(D2D_RECT_F* rect, ID2D1Brush brush);
    [PreserveSig]
    new void DrawRoundedRectangle(D2D1_ROUNDED_RECT* roundedRect, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    new void FillRoundedRectangle(D2D1_ROUNDED_RECT* roundedRect, ID2D1Brush brush);
    [PreserveSig]
    new void DrawEllipse(D2D1_ELLIPSE* ellipse, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    new void FillEllipse(D2D1_ELLIPSE* ellipse, ID2D1Brush brush);
    [PreserveSig]
    new void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    new void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush, ID2D1Brush? opacityBrush);
    [PreserveSig]
    new void FillMesh(void* mesh, ID2D1Brush brush);
    [PreserveSig]
    new void FillOpacityMask(ID2D1Bitmap opacityMask, ID2D1Brush brush, uint content, D2D_RECT_F* destinationRectangle, D2D_RECT_F* sourceRectangle);
    [PreserveSig]
    new void DrawBitmap(ID2D1Bitmap bitmap, D2D_RECT_F* destinationRectangle, float opacity, uint interpolationMode, D2D_RECT_F* sourceRectangle);
    [PreserveSig]
    new void DrawText(PCWSTR @string, uint stringLength, IDWriteTextFormat textFormat, D2D_RECT_F* layoutRect, ID2D1Brush defaultFillBrush, D2D1_DRAW_TEXT_OPTIONS options, DWRITE_MEASURING_MODE measuringMode);
    [PreserveSig]
    new void DrawTextLayout(D2D_POINT_2F origin, IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush, D2D1_DRAW_TEXT_OPTIONS options);
    [PreserveSig]
    new void DrawGlyphRun(D2D_POINT_2F baselineOrigin, in DWRITE_GLYPH_RUN glyphRun, ID2D1Brush foregroundBrush, DWRITE_MEASURING_MODE measuringMode);
    [PreserveSig]
    new void SetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    new void GetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    new void SetAntialiasMode(D2D1_ANTIALIAS_MODE antialiasMode);
    [PreserveSig]
    new D2D1_ANTIALIAS_MODE GetAntialiasMode();
    [PreserveSig]
    new void SetTextAntialiasMode(D2D1_TEXT_ANTIALIAS_MODE textAntialiasMode);
    [PreserveSig]
    new D2D1_TEXT_ANTIALIAS_MODE GetTextAntialiasMode();
    [PreserveSig]
    new void SetTextRenderingParams(IDWriteRenderingParams? textRenderingParams);
    [PreserveSig]
    new void GetTextRenderingParams(out IDWriteRenderingParams textRenderingParams);
    [PreserveSig]
    new void SetTags(ulong tag1, ulong tag2);
    [PreserveSig]
    new void GetTags(ulong* tag1, ulong* tag2);
    [PreserveSig]
    new void PushLayer(void* layerParameters, ID2D1Layer layer);
    [PreserveSig]
    new void PopLayer();
    new void Flush(ulong* tag1, ulong* tag2);
    [PreserveSig]
    new void SaveDrawingState(void* drawingStateBlock);
    [PreserveSig]
    new void RestoreDrawingState(void* drawingStateBlock);
    [PreserveSig]
    new void PushAxisAlignedClip(D2D_RECT_F* clipRect, D2D1_ANTIALIAS_MODE antialiasMode);
    [PreserveSig]
    new void PopAxisAlignedClip();
    [PreserveSig]
    new void Clear(D2D1_COLOR_F* clearColor);
    [PreserveSig]
    new void BeginDraw();
    [PreserveSig]
    new HRESULT EndDraw(ulong* tag1, ulong* tag2);
    [PreserveSig]
    new D2D1_PIXEL_FORMAT* GetPixelFormat_StructReturn(D2D1_PIXEL_FORMAT* __retVal);
    [PreserveSig]
    new void SetDpi(float dpiX, float dpiY);
    [PreserveSig]
    new void GetDpi(float* dpiX, float* dpiY);
    [PreserveSig]
    new D2D_SIZE_F* GetSize_StructReturn(D2D_SIZE_F* __retVal);
    [PreserveSig]
    new D2D_SIZE_U* GetPixelSize_StructReturn(D2D_SIZE_U* __retVal);
    [PreserveSig]
    new uint GetMaximumBitmapSize();
    [PreserveSig]
    new BOOL IsSupported(D2D1_RENDER_TARGET_PROPERTIES* renderTargetProperties);
    [PreserveSig]
    uint CheckWindowState();
    void Resize(D2D_SIZE_U* pixelSize);
}

/// <summary>A render target that draws to a GDI device context; no method of its own is called.</summary>
[ComImport]
[Guid("1C51BC64-DE61-46FD-9899-63A5D8F03950")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID2D1DCRenderTarget : ID2D1RenderTarget
{
}
