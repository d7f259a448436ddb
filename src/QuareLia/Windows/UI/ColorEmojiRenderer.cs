using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Win32;
using Windows.Win32.Graphics.Direct2D;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Graphics.DirectWrite;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.Graphics.Imaging;
using Windows.Win32.System.Com;
using D2DColor = Windows.Win32.Graphics.Direct2D.Common.D2D1_COLOR_F;
using D2DMatrix = Windows.Win32.Graphics.Direct2D.Common.D2D_MATRIX_3X2_F;
using D2DPoint = Windows.Win32.Graphics.Direct2D.Common.D2D_POINT_2F;
using D2DRange = Windows.Win32.Graphics.DirectWrite.DWRITE_TEXT_RANGE;
using D2DRect = Windows.Win32.Graphics.Direct2D.Common.D2D_RECT_F;
using D2DSize = Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_U;

namespace QuareLia.Windows.UI;

/// <summary>
/// Renders one color-font emoji glyph to a bitmap. Results are cached per thread, keyed by
/// glyph, font size, <c>pixelsPerDip</c> and ink color.
/// </summary>
internal static partial class ColorEmojiRenderer
{
    /// <summary>
    /// Rendering uses the fixed color emoji family whatever font the surrounding text uses.
    /// </summary>
    private const string FontFamily = "Segoe UI Emoji";
    private const int CacheLimit = 512;

    // COM is apartment-affine and WPF dispatchers each own one apartment: renderers running on
    // different threads must not share object graphs.
    [ThreadStatic] private static Factories? factories;
    [ThreadStatic] private static Dictionary<(string Emoji, double Size, double Ppd, Color Ink), DrawnEmoji?>? cache;
    // Set when the factories could not be created; not retried, the caller falls back to text.
    [ThreadStatic] private static bool unavailable;

    internal static DrawnEmoji? Draw(string emoji, double fontSize, double pixelsPerDip, Color ink)
    {
        if (unavailable)
        {
            return null;
        }

        // The cache is created lazily because a ThreadStatic initializer would run only on the
        // first thread.
        cache ??= new Dictionary<(string, double, double, Color), DrawnEmoji?>();
        // Ink is part of the key because the same glyph drawn with different ink gives different
        // pixels.
        var key = (emoji, fontSize, pixelsPerDip, ink);
        if (cache.TryGetValue(key, out var value))
        {
            return value;
        }

        // The whole cache is dropped at the limit rather than evicting single entries, so memory
        // stays bounded at CacheLimit bitmaps per thread.
        if (cache.Count >= CacheLimit)
        {
            cache.Clear();
        }

        DrawnEmoji? image;
        try
        {
            image = Render(emoji, fontSize, pixelsPerDip, ink);
        }
        catch (Exception e)
        {
            // Factories still null means the failure came before the factories existed, so every
            // later call on this thread would fail the same way.
            if (factories is null)
            {
                unavailable = true;
            }

            DevelopmentDiagnostics.Error(
                "colorEmoji",
                "draw failed",
                $"error={e.GetType().Name} hresult=0x{e.HResult:X8}");
            image = null;
        }

        // Failures are cached as null too, so a glyph that cannot be drawn is not re-rendered on
        // every call until the cache is cleared.
        cache[key] = image;
        return image;
    }

    /// <summary>
    /// Lays the cluster out with DirectWrite in the colour emoji family and draws it with Direct2D
    /// into a premultiplied BGRA WIC bitmap at device resolution, colour glyphs enabled; ink colours
    /// any part the font draws without its own colours. The bitmap also covers the ink's overhang
    /// past the layout box, and the negative margin takes that overhang back out, so the inline
    /// advances by the layout width only. Null when the layout has no area.
    /// </summary>
    private static unsafe DrawnEmoji? Render(string emoji, double fontSize, double pixelsPerDip, Color ink)
    {
        var com = factories ??= new Factories();
        IDWriteTextFormat? format = null;
        IDWriteTextLayout? layout = null;
        IWICBitmap? bitmap = null;
        ID2D1RenderTarget? target = null;
        ID2D1SolidColorBrush? brush = null;
        try
        {
            com.DWrite.CreateTextFormat(FontFamily, null, DWRITE_FONT_WEIGHT.DWRITE_FONT_WEIGHT_NORMAL,
                DWRITE_FONT_STYLE.DWRITE_FONT_STYLE_NORMAL, DWRITE_FONT_STRETCH.DWRITE_FONT_STRETCH_NORMAL,
                (float)fontSize, "", out format);
            format.SetWordWrapping(DWRITE_WORD_WRAPPING.DWRITE_WORD_WRAPPING_NO_WRAP);
            com.DWrite.CreateTextLayout(emoji, (uint)emoji.Length, format, 0, 0, out layout);

            DWRITE_TEXT_METRICS metrics;
            layout.GetMetrics(&metrics);
            DWRITE_LINE_METRICS line;
            layout.GetLineMetrics(&line, 1, out _);
            // Overhangs are measured from the layout box, so the box is first shrunk to the text.
            var width = metrics.widthIncludingTrailingWhitespace;
            var height = metrics.height;
            layout.SetMaxWidth(width);
            layout.SetMaxHeight(height);
            DWRITE_OVERHANG_METRICS overhang;
            layout.GetOverhangMetrics(&overhang);

            // Everything below is in device pixels: DIPs times pixelsPerDip.
            var scale = (float)pixelsPerDip;
            var left = Pad(overhang.left * scale);
            var top = Pad(overhang.top * scale);
            var size = new D2DSize
            {
                width = (uint)(left + (int)Math.Ceiling(width * scale) + Pad(overhang.right * scale)),
                height = (uint)(top + (int)Math.Ceiling(height * scale) + Pad(overhang.bottom * scale)),
            };
            if (size.width == 0 || size.height == 0)
            {
                return null;
            }

            var pixelFormat = PInvoke.GUID_WICPixelFormat32bppPBGRA;
            com.Wic.CreateBitmap(size.width, size.height, &pixelFormat, WICBitmapCreateCacheOption.WICBitmapCacheOnLoad, out bitmap);
            // An unknown pixel format takes the bitmap's own; 96 DPI makes one DIP one pixel, and the
            // transform applies the display scale and the overhang offset instead.
            var properties = new D2D1_RENDER_TARGET_PROPERTIES { dpiX = 96, dpiY = 96 };
            com.D2D.CreateWicBitmapRenderTarget(bitmap, in properties, out target);
            var color = new D2DColor { r = ink.R / 255f, g = ink.G / 255f, b = ink.B / 255f, a = ink.A / 255f };
            target.CreateSolidColorBrush(&color, null, out brush);

            var clear = default(D2DColor);
            var transform = new D2DMatrix { _11 = scale, _22 = scale, _31 = left, _32 = top };
            target.BeginDraw();
            target.Clear(&clear);
            target.SetTransform(in transform);
            target.DrawTextLayout(default(D2DPoint), layout, brush, D2D1_DRAW_TEXT_OPTIONS.D2D1_DRAW_TEXT_OPTIONS_ENABLE_COLOR_FONT);
            target.EndDraw().ThrowOnFailure();

            var stride = (int)size.width * 4;
            var pixels = new byte[stride * (int)size.height];
            bitmap.CopyPixels(null, (uint)stride, (uint)pixels.Length, pixels);
            var source = BitmapSource.Create((int)size.width, (int)size.height, 96 * pixelsPerDip, 96 * pixelsPerDip,
                PixelFormats.Pbgra32, null, pixels, stride);
            // Frozen so the cached bitmap can be shared by every inline that shows it.
            source.Freeze();

            var imageWidth = size.width / pixelsPerDip;
            var imageHeight = size.height / pixelsPerDip;
            var margin = new Thickness(
                -left / pixelsPerDip,
                -top / pixelsPerDip,
                width - imageWidth + left / pixelsPerDip,
                height - imageHeight + top / pixelsPerDip);
            return new DrawnEmoji(source, imageWidth, imageHeight, margin, line.baseline);
        }
        finally
        {
            Release(brush);
            Release(target);
            Release(bitmap);
            Release(layout);
            Release(format);
        }
    }

    /// <summary>
    /// Rounds a positive overhang up to whole pixels and ignores negative or zero ones, e.g. 2.3
    /// gives 3 and -1.5 gives 0.
    /// </summary>
    private static int Pad(float overhang) =>
        overhang > 0 ? (int)Math.Ceiling(overhang) : 0;

    private static void Release(object? com)
    {
        // Non-COM objects and null are ignored, so callers can release every field without
        // checking.
        if (com is not null && Marshal.IsComObject(com))
        {
            // Drops every runtime reference at once; the object must not be used afterwards on
            // this thread.
            Marshal.FinalReleaseComObject(com);
        }
    }

    /// The per-apartment COM objects, created once and kept for the thread's lifetime.
    private sealed class Factories
    {
        internal readonly ID2D1Factory D2D;
        internal readonly IDWriteFactory DWrite;
        internal readonly IWICImagingFactory Wic;

        internal Factories()
        {
            var iid = typeof(ID2D1Factory).GUID;
            // The single-threaded factory matches the per-thread ownership and skips internal
            // locking.
            PInvoke.D2D1CreateFactory(D2D1_FACTORY_TYPE.D2D1_FACTORY_TYPE_SINGLE_THREADED, in iid, null, out object d2d).ThrowOnFailure();
            PInvoke.DWriteCreateFactory(DWRITE_FACTORY_TYPE.DWRITE_FACTORY_TYPE_SHARED, out IDWriteFactory dwrite).ThrowOnFailure();
            PInvoke.CoCreateInstance(PInvoke.CLSID_WICImagingFactory, null, CLSCTX.CLSCTX_INPROC_SERVER, out IWICImagingFactory wic).ThrowOnFailure();
            D2D = (ID2D1Factory)d2d;
            DWrite = dwrite;
            Wic = wic;
        }
    }
}
