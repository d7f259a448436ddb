using QuareLia.Windows.Accessibility;
using QuareLia.Windows.UI;

namespace QuareLia.Windows.Monitoring;

internal sealed record NativeCanvasSourceFrame(ScreenRect Bounds, BgraImage Image)
{
    internal static NativeCanvasSourceFrame? Capture(NativeCanvasReadOrigin origin)
    { var captured = ScreenCapture.SourceWindow(origin.Source.WindowHandle, origin.Viewport);
      // A failed capture yields null instead of a frame.
      return captured is null ? null : new(captured.Value.Item1, captured.Value.Item2); }
    /// <summary>
    /// Frames with different bounds are never the same paint, whatever their pixels.
    /// </summary>
    internal bool SamePaint(NativeCanvasSourceFrame other, ScreenRect caret)
        => Bounds == other.Bounds && SamePixels(Image, other.Image, Bounds, caret);
    internal bool MatchesVisibleSource(ScreenRect caret)
        => ScreenCapture.VisibleImageEquals(Image, Bounds, caret);
    internal static bool SamePixels(BgraImage first, BgraImage second,
        ScreenRect bounds, ScreenRect caret)
        => ScreenCapture.ImagesEqual(first, second, bounds, caret);
    /// <summary>
    /// Takes the median of nine Rec. 709 luminance samples so a few odd pixels cannot flip the
    /// theme.
    /// </summary>
    internal HostThemePreference SurfaceTheme()
    {
        List<double> samples = new(9);
        for (int row = 0; row < 3; ++row) for (int column = 0; column < 3; ++column)
        {
            // Samples sit at odd sixths, e.g. for 600x300 at x=100, 300, 500 and y=50, 150, 250.
            int x = ((2 * row + 1) * Image.Height / 6) * Image.Width + (2 * column + 1) * Image.Width / 6;
            // Four bytes per BGRA pixel, so red is at +2 and blue at +0; this assumes rows with no
            // padding.
            int b = x * 4;
            samples.Add((0.2126 * Image.Pixels[b + 2] + 0.7152 * Image.Pixels[b + 1] + 0.0722 * Image.Pixels[b]) / 255);
        }
        samples.Sort();
        return HostThemeReading.ForSurface(samples[4]);
    }
}
