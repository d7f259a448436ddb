/*
 * Draws a blurred, tinted rounded-rectangle shadow behind the element's content. OnRender snaps
 * the element's size to half units and looks up a bitmap for that size and the current settings in
 * a shared cache, painting a new one with Paint when it is missing. Paint computes antialiased
 * coverage from a signed distance to the rounded rectangle, then runs Blur once along rows and
 * once along columns. It then packs the result into premultiplied pixels. The bitmap is drawn
 * enlarged by the blur's reach on every side and shifted down by OffsetY.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuareLia.Windows.UI;

// A soft drop shadow drawn behind its host: a rounded rectangle offset by OffsetY,
// blurred and cached as a bitmap per size and settings.
public sealed class SoftShadow : FrameworkElement
{
    /// <summary>
    /// Guards Painted, which every SoftShadow instance shares.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Bitmaps keyed by every input that changes the pixels. The key excludes OffsetY because it
    /// only moves where the image is drawn.
    /// </summary>
    private static readonly Dictionary<(double width, double height, double corner, double radius,
            double opacity, Color color), BitmapSource> Painted = new();

    public static readonly DependencyProperty ShadowOpacityProperty = Register(nameof(ShadowOpacity), .18);
    public static readonly DependencyProperty RadiusProperty = Register(nameof(Radius), 6);
    public static readonly DependencyProperty OffsetYProperty = Register(nameof(OffsetY), 0);
    public static readonly DependencyProperty CornerRadiusProperty = Register(nameof(CornerRadius), 0);

    // Tint of the shadow; black by default.
    public static readonly DependencyProperty ShadowColorProperty = DependencyProperty.Register(
        nameof(ShadowColor), typeof(Color), typeof(SoftShadow),
        new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Turning off hit testing lets clicks pass through the shadow to whatever lies under it.
    /// </summary>
    public SoftShadow() => IsHitTestVisible = false;

    private static DependencyProperty Register(string name, double value) => DependencyProperty.Register(
        name, typeof(double), typeof(SoftShadow), new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsRender));

    public double ShadowOpacity { get => (double)GetValue(ShadowOpacityProperty); set => SetValue(ShadowOpacityProperty, value); }
    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    public double OffsetY { get => (double)GetValue(OffsetYProperty); set => SetValue(OffsetYProperty, value); }
    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public Color ShadowColor { get => (Color)GetValue(ShadowColorProperty); set => SetValue(ShadowColorProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth <= 0 || ActualHeight <= 0 || ShadowOpacity <= 0) return;

        // Rounds to the nearest half unit so near-identical sizes share a cache entry, e.g. 100.3
        // → Round(200.6) = 201 → 100.5.
        double width = Math.Round(ActualWidth * 2) / 2, height = Math.Round(ActualHeight * 2) / 2;
        var key = (width, height, CornerRadius, Radius, ShadowOpacity, ShadowColor);
        BitmapSource image;
        lock (Lock)
            if (!Painted.TryGetValue(key, out image!)) {
                // When the cache reaches 16 entries it is emptied entirely rather than evicting
                // single entries.
                if (Painted.Count >= 16) Painted.Clear();
                image = Paint(width, height, CornerRadius, Radius, ShadowOpacity, ShadowColor);
                Painted[key] = image;
            }

        double spread = Reach(Radius);
        // Covers the bitmap's full extent, so the shape sits `spread` in from each side and is
        // moved down by OffsetY.
        drawingContext.DrawImage(image, new Rect(-spread, OffsetY - spread, width + spread * 2, height + spread * 2));
    }

    /// <summary>
    /// Margin around the shape that the blur can reach: about three sigma plus one. For example,
    /// radius 6 gives Ceiling(18) + 1 = 19.
    /// </summary>
    private static double Reach(double radius) => Math.Ceiling(radius * 3) + 1;

    // Small radii are sampled twice per point so the edge stays smooth.
    private static int SamplesPerPoint(double radius) => radius < 2 ? 2 : 1;

    internal static BitmapSource Paint(double width, double height, double corner, double radius, double opacity,
        Color? color = null)
    {
        Color rgb = color ?? Colors.Black;
        int samples = SamplesPerPoint(radius);
        double spread = Reach(radius);
        // For example, width 100 with radius 6 (spread 19, one sample) gives Ceiling(138) = 138
        // columns, so stepX is 1.
        int columns = (int)Math.Ceiling((width + spread * 2) * samples),
            rows = (int)Math.Ceiling((height + spread * 2) * samples);
        double stepX = (width + spread * 2) / columns, stepY = (height + spread * 2) / rows;
        // Caps the corner at half the shorter side so the rounded ends cannot overlap.
        corner = Math.Min(corner, Math.Min(width, height) / 2);

        // Coverage of each sample from its signed distance to the rounded rectangle.
        var coverage = new double[columns * rows];
        for (int r = 0; r < rows; r++) {
            double py = (r + .5) * stepY - spread - height / 2;
            for (int c = 0; c < columns; c++) {
                // Folds the point into one quadrant about the centre. A positive px or qy means
                // the point lies beyond the straight part of that edge.
                double px = Math.Abs((c + .5) * stepX - spread - width / 2) - (width / 2 - corner),
                    qy = Math.Abs(py) - (height / 2 - corner);
                double ox = Math.Max(px, 0), oy = Math.Max(qy, 0);
                // Rounded-box signed distance, negative inside, positive outside.
                double distance = Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(px, qy), 0) - corner;
                // A sample exactly on the edge gets 0.5. Coverage ramps from 0 to 1 over one
                // sample's width, which gives the edge its antialiasing.
                coverage[r * columns + c] = Math.Clamp(.5 - distance * samples, 0, 1);
            }
        }

        // Separable Gaussian blur, horizontal then vertical.
        double[] blurred = radius > 0
            ? Blur(Blur(coverage, columns, rows, radius / stepX, true), columns, rows, radius / stepY, false)
            : coverage;

        byte[] pixels = new byte[columns * rows * 4];
        for (int i = 0; i < blurred.Length; i++) {
            // Multiplying by the colour below premultiplies it, as Pbgra32 expects. Alpha and
            // channels scale together, and the byte order is B, G, R, A.
            double shade = Math.Clamp(blurred[i] * opacity, 0, 1);
            pixels[i * 4] = (byte)Math.Round(rgb.B * shade);
            pixels[i * 4 + 1] = (byte)Math.Round(rgb.G * shade);
            pixels[i * 4 + 2] = (byte)Math.Round(rgb.R * shade);
            pixels[i * 4 + 3] = (byte)Math.Round(shade * 255);
        }

        // The DPI scales with samples, so a doubly sampled bitmap keeps the same size in layout
        // units.
        var image = BitmapSource.Create(columns, rows, 96 * samples, 96 * samples, PixelFormats.Pbgra32, null, pixels, columns * 4);
        // Freezing makes the bitmap read-only, so cached entries can be shared across drawings.
        image.Freeze();
        return image;
    }

    private static double[] Blur(double[] source, int columns, int rows, double sigma, bool horizontal)
    {
        // The kernel spans three sigma each side. Sigma arrives in samples, having been divided by
        // the step size.
        int extent = (int)Math.Ceiling(sigma * 3);
        var weights = new double[extent * 2 + 1];
        double total = 0;
        for (int i = -extent; i <= extent; i++) total += weights[i + extent] = Math.Exp(-i * i / (2 * sigma * sigma));
        // Weights are normalised to sum to 1, so a uniform interior keeps its value.
        for (int i = 0; i < weights.Length; i++) weights[i] /= total;

        var result = new double[source.Length];
        int lengthInDirection = horizontal ? columns : rows, across = horizontal ? rows : columns;
        for (int line = 0; line < across; line++)
            for (int position = 0; position < lengthInDirection; position++) {
                double sum = 0;
                for (int offset = -extent; offset <= extent; offset++) {
                    int neighbour = position + offset;
                    // Near the ends, skipped neighbours lower the sum, which fades values toward
                    // the bitmap border.
                    if (neighbour < 0 || neighbour >= lengthInDirection) continue; // outside contributes nothing
                    sum += weights[offset + extent] * source[horizontal ? line * columns + neighbour : neighbour * columns + line];
                }
                result[horizontal ? line * columns + position : position * columns + line] = sum;
            }
        return result;
    }
}
