/*
 * Win32 helpers for layered windows. ClearBeforeShow fills a not-yet-visible window with a fully
 * transparent bitmap through UpdateLayeredWindow, so the first frame DWM shows is empty, not
 * stale. It builds a top-down 32-bit DIB section, zeroes it, selects it into a memory DC
 * compatible with the screen, and commits it with per-pixel alpha. It then restores and frees
 * every GDI object in a finally block. DisableTransitions turns off DWM's animated show and hide
 * for a window.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace QuareLia.Windows.UI;

/// <summary>WPF layered windows do not promise an opaque first frame: DWM can
/// reveal stale pixels before Render and UpdateLayeredWindow commit. Keeping
/// transitions off makes that unrenderable frame transparent, then ownership
/// order makes the committed content appear as one visual state.</summary>
internal static class LayeredWindowSurface
{
    /// <summary>
    /// DWMWA_TRANSITIONS_FORCEDISABLED, set to 1 below.
    /// </summary>
    private const int DwmncrTransitionsForceDisabled = 3;
    private const int DibRgbColors = 0;
    private const byte AcSrcAlpha = 1;
    /// <summary>
    /// ULW_ALPHA: blend using the BlendFunction rather than a colour key.
    /// </summary>
    private const uint UlwAlpha = 0x00000002;

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint item);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(
        nint dc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        nint window, nint destination, ref NativePoint position, ref NativeSize size,
        nint source, ref NativePoint sourcePoint, uint key, ref BlendFunction blend, uint flags);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint window, int attribute, ref int value, int size);

    internal static unsafe bool ClearBeforeShow(
        nint window, int x, int y, int width, int height)
    {
        // This only acts on a hidden window, since the commit is meant to land before the first
        // show. A visible window or an empty rectangle returns false without touching GDI.
        if (window == 0 || width <= 0 || height <= 0 || IsWindowVisible(window)) return false;
        // A DC for the whole screen supplies the pixel format for the compatible memory DC and
        // DIB.
        var screen = GetDC(0);
        if (screen == 0) return false;

        nint memory = 0;
        nint bitmap = 0;
        nint previous = 0;
        try
        {
            memory = CreateCompatibleDC(screen);
            if (memory == 0) return false;
            // A negative height makes the DIB top-down. At 32 bits per pixel each row is width × 4
            // bytes. Compression stays 0, meaning uncompressed RGB.
            var info = new BitmapInfoHeader
            {
                Size = (uint)sizeof(BitmapInfoHeader),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
            };
            bitmap = CreateDIBSection(screen, ref info, DibRgbColors, out var bits, 0, 0);
            if (bitmap == 0 || bits == 0) return false;
            // All-zero bytes are fully transparent premultiplied pixels. The product is checked:
            // 100×50 gives 20 000 bytes, and a product that overflows int throws rather than
            // clearing a short span.
            new Span<byte>((void*)bits, checked(width * height * 4)).Clear();
            // The previous selection is kept so it can be restored before the bitmap is deleted.
            previous = SelectObject(memory, bitmap);

            var destination = new NativePoint { X = x, Y = y };
            var size = new NativeSize { Width = width, Height = height };
            var source = new NativePoint();
            // Constant alpha 255 with AC_SRC_ALPHA uses each pixel's own alpha unchanged. BlendOp
            // 0 is source-over.
            var blend = new BlendFunction
            {
                SourceConstantAlpha = byte.MaxValue,
                AlphaFormat = AcSrcAlpha,
            };
            // The result is the window update's own success, which the caller receives.
            return UpdateLayeredWindow(
                window,
                screen,
                ref destination,
                ref size,
                memory,
                ref source,
                0,
                ref blend,
                UlwAlpha);
        }
        finally
        {
            // The original object goes back into the DC before the bitmap is deleted, so a bitmap
            // still selected into a DC is never freed. The DC is deleted after that, and the
            // screen DC is released on every path past GetDC.
            if (previous != 0) SelectObject(memory, previous);
            if (bitmap != 0) DeleteObject(bitmap);
            if (memory != 0) DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    internal static void DisableTransitions(nint window)
    {
        if (window == 0) return;
        var disable = 1;
        // The HRESULT is ignored; a window whose attribute cannot be set simply keeps its
        // transitions.
        DwmSetWindowAttribute(window, DwmncrTransitionsForceDisabled, ref disable, sizeof(int));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BlendFunction
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize
    {
        public int Width;
        public int Height;
    }
}
