using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Graphics.DirectWrite;
using Windows.Win32.Graphics.Imaging;

namespace Windows.Win32.Graphics.Direct2D;

/// <summary>
/// Draws into a target (d2d1.h). COM maps methods to vtable slots by declaration order, so every
/// slot stays in native order; slots no caller uses keep their place with untyped pointers, and
/// getters that return a struct take the native hidden result buffer (the _StructReturn names).
/// Between BeginDraw and EndDraw failures are reported by EndDraw's HRESULT, not by the draw calls.
/// </summary>
[ComImport]
[Guid("2CD90694-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface ID2D1RenderTarget : ID2D1Resource
{
    [PreserveSig]
    new void GetFactory(out ID2D1Factory factory);
    void CreateBitmap(D2D_SIZE_U size, void* srcData, uint pitch, D2D1_BITMAP_PROPERTIES* bitmapProperties, out ID2D1Bitmap bitmap);
    void CreateBitmapFromWicBitmap(IWICBitmapSource wicBitmapSource, D2D1_BITMAP_PROPERTIES* bitmapProperties, out ID2D1Bitmap bitmap);
    void CreateSharedBitmap(Guid* riid, void* data, D2D1_BITMAP_PROPERTIES* bitmapProperties, out ID2D1Bitmap bitmap);
    void CreateBitmapBrush(ID2D1Bitmap bitmap, void* bitmapBrushProperties, D2D1_BRUSH_PROPERTIES* brushProperties, void** bitmapBrush);
    void CreateSolidColorBrush(D2D1_COLOR_F* color, D2D1_BRUSH_PROPERTIES* brushProperties, out ID2D1SolidColorBrush solidColorBrush);
    void CreateGradientStopCollection(D2D1_GRADIENT_STOP* gradientStops, uint gradientStopsCount, D2D1_GAMMA colorInterpolationGamma, D2D1_EXTEND_MODE extendMode, out ID2D1GradientStopCollection gradientStopCollection);
    void CreateLinearGradientBrush(void* linearGradientBrushProperties, D2D1_BRUSH_PROPERTIES* brushProperties, ID2D1GradientStopCollection gradientStopCollection, out ID2D1LinearGradientBrush linearGradientBrush);
    void CreateRadialGradientBrush(void* radialGradientBrushProperties, D2D1_BRUSH_PROPERTIES* brushProperties, ID2D1GradientStopCollection gradientStopCollection, out ID2D1RadialGradientBrush radialGradientBrush);
    void CreateCompatibleRenderTarget(D2D_SIZE_F* desiredSize, D2D_SIZE_U* desiredPixelSize, D2D1_PIXEL_FORMAT* desiredFormat, uint options, void** bitmapRenderTarget);
    void CreateLayer(D2D_SIZE_F* size, out ID2D1Layer layer);
    void CreateMesh(void** mesh);
    [PreserveSig]
    void DrawLine(D2D_POINT_2F point0, D2D_POINT_2F point1, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    void DrawRectangle(D2D_RECT_F* rect, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    void FillRectangle(D2D_RECT_F* rect, ID2D1Brush brush);
    [PreserveSig]
    void DrawRoundedRectangle(D2D1_ROUNDED_RECT* roundedRect, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    void FillRoundedRectangle(D2D1_ROUNDED_RECT* roundedRect, ID2D1Brush brush);
    [PreserveSig]
    void DrawEllipse(D2D1_ELLIPSE* ellipse, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    void FillEllipse(D2D1_ELLIPSE* ellipse, ID2D1Brush brush);
    [PreserveSig]
    void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle);
    [PreserveSig]
    void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush, ID2D1Brush? opacityBrush);
    [PreserveSig]
    void FillMesh(void* mesh, ID2D1Brush brush);
    [PreserveSig]
    void FillOpacityMask(ID2D1Bitmap opacityMask, ID2D1Brush brush, uint content, D2D_RECT_F* destinationRectangle, D2D_RECT_F* sourceRectangle);
    [PreserveSig]
    void DrawBitmap(ID2D1Bitmap bitmap, D2D_RECT_F* destinationRectangle, float opacity, uint interpolationMode, D2D_RECT_F* sourceRectangle);
    [PreserveSig]
    void DrawText(PCWSTR @string, uint stringLength, IDWriteTextFormat textFormat, D2D_RECT_F* layoutRect, ID2D1Brush defaultFillBrush, D2D1_DRAW_TEXT_OPTIONS options, DWRITE_MEASURING_MODE measuringMode);
    [PreserveSig]
    void DrawTextLayout(D2D_POINT_2F origin, IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush, D2D1_DRAW_TEXT_OPTIONS options);
    [PreserveSig]
    void DrawGlyphRun(D2D_POINT_2F baselineOrigin, in DWRITE_GLYPH_RUN glyphRun, ID2D1Brush foregroundBrush, DWRITE_MEASURING_MODE measuringMode);
    [PreserveSig]
    void SetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    void GetTransform(D2D_MATRIX_3X2_F* transform);
    [PreserveSig]
    void SetAntialiasMode(D2D1_ANTIALIAS_MODE antialiasMode);
    [PreserveSig]
    D2D1_ANTIALIAS_MODE GetAntialiasMode();
    [PreserveSig]
    void SetTextAntialiasMode(D2D1_TEXT_ANTIALIAS_MODE textAntialiasMode);
    [PreserveSig]
    D2D1_TEXT_ANTIALIAS_MODE GetTextAntialiasMode();
    [PreserveSig]
    void SetTextRenderingParams(IDWriteRenderingParams? textRenderingParams);
    [PreserveSig]
    void GetTextRenderingParams(out IDWriteRenderingParams textRenderingParams);
    [PreserveSig]
    void SetTags(ulong tag1, ulong tag2);
    [PreserveSig]
    void GetTags(ulong* tag1, ulong* tag2);
    [PreserveSig]
    void PushLayer(void* layerParameters, ID2D1Layer layer);
    [PreserveSig]
    void PopLayer();
    void Flush(ulong* tag1, ulong* tag2);
    [PreserveSig]
    void SaveDrawingState(void* drawingStateBlock);
    [PreserveSig]
    void RestoreDrawingState(void* drawingStateBlock);
    [PreserveSig]
    void PushAxisAlignedClip(D2D_RECT_F* clipRect, D2D1_ANTIALIAS_MODE antialiasMode);
    [PreserveSig]
    void PopAxisAlignedClip();
    [PreserveSig]
    void Clear(D2D1_COLOR_F* clearColor);
    [PreserveSig]
    void BeginDraw();
    [PreserveSig]
    HRESULT EndDraw(ulong* tag1, ulong* tag2);
    [PreserveSig]
    D2D1_PIXEL_FORMAT* GetPixelFormat_StructReturn(D2D1_PIXEL_FORMAT* __retVal);
    [PreserveSig]
    void SetDpi(float dpiX, float dpiY);
    [PreserveSig]
    void GetDpi(float* dpiX, float* dpiY);
    [PreserveSig]
    D2D_SIZE_F* GetSize_StructReturn(D2D_SIZE_F* __retVal);
    [PreserveSig]
    D2D_SIZE_U* GetPixelSize_StructReturn(D2D_SIZE_U* __retVal);
    [PreserveSig]
    uint GetMaximumBitmapSize();
    [PreserveSig]
    BOOL IsSupported(D2D1_RENDER_TARGET_PROPERTIES* renderTargetProperties);
}
