using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Windows.Win32;
using Windows.Win32.Graphics.Direct2D;
using Windows.Win32.Graphics.Direct2D.Common;
using Windows.Win32.Graphics.DirectWrite;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.Graphics.Imaging;
using Windows.Win32.System.Com;
using D2DColor = Windows.Win32.Graphics.Direct2D.Common.D2D_COLOR_F;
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
