/*
 * Shows a captured BGRA frame pixel for pixel in a borderless, transparent, top-most WPF window
 * placed over the captured rectangle. One static window is created lazily and reused by every
 * instance. Show runs on the application's dispatcher: it builds a frozen bitmap at the monitor's
 * DPI, positions the window, clears the surface before a first show, pins the window to physical
 * pixels, then waits for rendering and DWM composition before returning whether it is visible.
 * Dispose hides the shared window and drops its bitmap only if this instance showed it; the window
 * itself stays for the next use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using QuareLia.Windows.Monitoring;
using System.Windows.Media.Imaging;

namespace QuareLia.Windows.UI;

/// <summary>A short-lived pixel snapshot for live canvas editors. The helper
/// owns this transparent top-most window only while a decoded BGRA capture is
/// shown; pointer input passes through it to the host.</summary>
internal sealed class NativeCanvasSourceCover : IDisposable
{
    /// <summary>
    /// Extended-style bits, SetWindowPos flags, the no-affinity value and the DWM transitions
    /// attribute, passed to the user32 and dwmapi calls below.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsTransparent = 0x00000020;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const uint NoActivate = 0x0010;
    private const uint ShowWindow = 0x0040;
    private const uint WdaNone = 0;
    private const int DwmncrTransitionsForceDisabled = 3;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLongW(IntPtr window, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLongW(IntPtr window, int index, int value);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr window,
        int attribute,
        ref int value,
        int size);

    /// <summary>
    /// Static and shared across instances. The per-instance flag below only records whether this
    /// instance showed it.
    /// </summary>
    private static Window? shared;
    private bool shown;

    internal bool Show(NativeCanvasSourceFrame frame)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted) return false;
        // The work runs synchronously on the UI thread. With no application, or during dispatcher
        // shutdown, nothing is shown and false is returned.
        return dispatcher.Invoke(() =>
        {
            var image = frame.Image;
            var window = shared ??= Create();
            // Create always sets an Image as the content; anything else aborts without showing.
            if (window.Content is not Image element) return false;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
            // Declaring DPI as 96 × scale makes one image pixel one device pixel. At 150% this is
            // 144 DPI, and a 300-pixel-wide frame lays out as 200 DIPs. The stride is width × 4
            // for Bgra32.
            var source = BitmapSource.Create(image.Width, image.Height, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
                System.Windows.Media.PixelFormats.Bgra32, null, image.Pixels, image.Width * 4);
            source.Freeze();
            element.Source = source;
            // The frame bounds are physical pixels, so they are divided by the DPI scale to get
            // WPF units.
            window.Left = frame.Bounds.X / dpi.DpiScaleX;
            window.Top = frame.Bounds.Y / dpi.DpiScaleY;
            window.Width = image.Width / dpi.DpiScaleX;
            window.Height = image.Height / dpi.DpiScaleY;
            // The transparent clear is done only before the window first appears, matching
            // ClearBeforeShow's own refusal for visible windows.
            if (!window.IsVisible)
            {
                var handle = new WindowInteropHelper(window).Handle;
                LayeredWindowSurface.ClearBeforeShow(
                    handle,
                    (int)frame.Bounds.X,
                    (int)frame.Bounds.Y,
                    image.Width,
                    image.Height);
                window.Show();
            }
            // Pin the window to the captured rectangle in physical pixels,
            // whatever WPF's device-independent layout rounded to.
            var topmost = new WindowInteropHelper(window).Handle;
            // An after-handle of -1 is HWND_TOPMOST. Position and size are set again in raw pixels
            // without activating the window.
            SetWindowPos(
                topmost,
                new IntPtr(-1),
                (int)frame.Bounds.X,
                (int)frame.Bounds.Y,
                image.Width,
                image.Height,
                NoActivate | ShowWindow);
            // ContextIdle is below Render priority, so this nested Invoke returns only after the
            // pending layout and render work has run. DwmFlush then waits for composition, so the
            // cover is on screen when Show returns.
            dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            DwmFlush();
            shown = window.IsVisible;
            return shown;
        });
    }

    private static Window Create()
    {
        // With no stretching and nearest-neighbour scaling, the bitmap is never resampled, and its
        // top-left pixel sits on the window's origin.
        var image = new Image { Stretch = System.Windows.Media.Stretch.None, SnapsToDevicePixels = true,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            ShowInTaskbar = false,
            Focusable = false,
            Topmost = true,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            IsHitTestVisible = false,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            Content = image
        };
        // The extended style is only readable once WPF has created the HWND, which is why this
        // runs in SourceInitialized.
        window.SourceInitialized += (_, _) =>
        {
            // Read the style after WPF's HWND exists; pointer fall-through must
            // not carry activation, and DWM transitions stay off so an old
            // frame is not revealed.
            var handle = new WindowInteropHelper(window).Handle;
            // WS_EX_TRANSPARENT lets pointer input fall through, WS_EX_NOACTIVATE keeps focus with
            // the host, and WS_EX_TOOLWINDOW keeps the window off the taskbar and task switcher.
            // The existing bits are preserved.
            SetWindowLongW(handle, GwlExStyle,
                GetWindowLongW(handle, GwlExStyle) | WsTransparent
                | WsExNoActivate | WsExToolWindow);
            SetWindowDisplayAffinity(handle, WdaNone);
            var disableTransitions = 1;
            DwmSetWindowAttribute(handle, DwmncrTransitionsForceDisabled,
                ref disableTransitions, sizeof(int));
        };
        return window;
    }

    public void Dispose()
    {
        // An instance that never showed the window leaves it alone, and a second Dispose does
        // nothing.
        if (!shown) return;
        shown = false;
        var window = shared;
        window?.Dispatcher.Invoke(() =>
        {
            window.Hide();
            // The bitmap is released, but the window is only hidden so a later Show can reuse it.
            if (window.Content is Image image) image.Source = null;
        });
    }
}
