using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.UI;

// The tray icon is the listening indicator. While someone is dictating it should be noticed
// from across the room, so this draws a soft halo around the icon's rect and nothing else.
// Two capsules are held to the icon's own aspect ratio. The outer one breathes between 100%
// and 145%.
//
// It is a separate window that is transparent, click-through and never activated. `Topmost`
// alone does not keep a window above the taskbar. `AboveTaskbar` handles that.
internal sealed class TrayIconHalo : Window
{
    // Generous headroom on every side: the halo has to go past the icon or it describes
    // nothing.
    internal const double Room = 16;

    internal TrayIconHalo(Rect icon)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // This only stops WPF hit testing. The OS still sends clicks to the window until
        // WS_EX_TRANSPARENT is added.
        IsHitTestVisible = false;
        Focusable = false;

        // Slightly larger than the icon and held to the icon's own aspect ratio: 6 wider in
        // total and 2 taller than the icon's shorter side.
        var haloWidth = icon.Width + 6;
        // For a tall icon, the halo's height is capped by the icon's width. Example: a 24×24 icon
        // gives a 30×26 halo in a 62×58 window.
        var haloHeight = Math.Min(icon.Height, icon.Width) + 2;
        Width = haloWidth + Room * 2;
        Height = haloHeight + Room * 2;
        // Centres the window on the icon's centre. With the 24×24 example, Left is icon.Left + 12
        // − 31, that is icon.Left − 19.
        Left = icon.Left + icon.Width / 2 - Width / 2;
        Top = icon.Top + icon.Height / 2 - Height / 2;

        var solid = Capsule(haloWidth, haloHeight, thickness: 1.5, opacity: 1);
        var breathing = Capsule(haloWidth, haloHeight, thickness: 1.25, opacity: 0.9);

        Content = new Grid { Children = { solid, breathing } };

        // A false value is the system's reduced-motion setting, so the pulsing capsule is not
        // shown.
        if (SystemParameters.ClientAreaAnimation)
        {
            // The breath starts at the solid capsule's own size and eases outward to 145% while
            // fading out.
            var beat = TimeSpan.FromSeconds(1.3);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var scale = new ScaleTransform(1, 1);
            breathing.RenderTransformOrigin = new Point(0.5, 0.5);
            breathing.RenderTransform = scale;
            // One animation drives both axes so the capsule scales evenly. A render transform
            // leaves layout alone. At 145% a 30×26 capsule reaches about 43.5×37.7, which stays
            // inside the 16 of Room on each side.
            var grow = new DoubleAnimation(1, 1.45, beat) { EasingFunction = ease, RepeatBehavior = RepeatBehavior.Forever };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            breathing.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0, beat) { EasingFunction = ease, RepeatBehavior = RepeatBehavior.Forever });
        }
        else
        {
            // Reduced motion: the solid ring alone, still there, no autoplay (WCAG 2.3.3).
            breathing.Visibility = Visibility.Collapsed;
        }

        // The window handle exists only from SourceInitialized on, so the extended styles cannot
        // be set earlier.
        SourceInitialized += MakeClickThrough;

        // Topmost alone does not hold against the taskbar.
        AboveTaskbar.Keep(this);
    }

    // Click-through and never activated, so the halo takes no input meant for what lies under it.
    private void MakeClickThrough(object? sender, EventArgs e)
    {
        var hwnd = new HWND(new WindowInteropHelper(this).Handle);
        var styles = PInvoke.GetWindowLong(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
        // The OR keeps the extended styles WPF has already set, which transparency depends on.
        PInvoke.SetWindowLong(
            hwnd,
            WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE,
            styles | (int)WINDOW_EX_STYLE.WS_EX_TRANSPARENT | (int)WINDOW_EX_STYLE.WS_EX_NOACTIVATE);
    }

    // Pill-shaped, stroked with the brand caret brush. Held at the *icon's* aspect ratio rather
    // than the window's, so the halo reads as a light pressed around the icon rather than a
    // second icon of its own.
    private static Rectangle Capsule(double width, double height, double thickness, double opacity)
    {
        // A corner radius of half the height makes the short ends full semicircles.
        var capsule = new Rectangle
        {
            Width = width,
            Height = height,
            RadiusX = height / 2,
            RadiusY = height / 2,
            StrokeThickness = thickness,
            Opacity = opacity,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        capsule.SetResourceReference(Shape.StrokeProperty, "BrandCaretBrush");
        return capsule;
    }
}
