/*
 * Draws a soft shadow around a rounded card that sits inset by CardMargin within the element's
 * bounds. OnRender reuses a cached bitmap for the current pixel size and IsActive, or calls Paint
 * to make one. Paint computes each pixel's alpha from the active or inactive set of alpha
 * profiles. Changing IsActive triggers a new render because the property affects rendering.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuareLia.Windows.UI;

public sealed class WindowShadow : FrameworkElement
{
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive),
        typeof(bool),
        typeof(WindowShadow),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The card's frame, inside the full window frame the host sizes this surface to. Largest on the
    /// bottom, where the shadow reaches furthest.</summary>
    public static readonly Thickness CardMargin = new(40, 32, 40, 64);

    /// <summary>Shadow alpha by distance from the card's edge, interpolated linearly between samples and
    /// zero beyond the last one.</summary>
    private sealed record Profile((double distance, byte alpha)[] Samples)
    {
        /// <summary>
        /// Samples must rise in distance. For example, the active Top profile at distance 3.75 lies
        /// between (2.5, 27) and (5, 22), giving 27 + (22 − 27) × 1.25 / 2.5 = 24.5.
        /// </summary>
        internal double Alpha(double distance)
        {
            if (distance <= Samples[0].distance) return Samples[0].alpha;
            for (var i = 1; i < Samples.Length; i++)
            {
                var (far, farAlpha) = Samples[i];
                if (distance <= far)
                {
                    var (near, nearAlpha) = Samples[i - 1];
                    return nearAlpha + (farAlpha - nearAlpha) * (distance - near) / (far - near);
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// Each active profile's last sample matches its CardMargin side (32, 40, 64), so the alpha
    /// reaches zero at the bitmap edge.
    /// </summary>
    private static readonly (Profile Top, Profile Side, Profile Bottom) Active = (
        new([(0, 40), (2.5, 27), (5, 22), (7.5, 18), (10, 14), (12.5, 11), (15, 8),
             (17.5, 6), (20, 4), (22.5, 3), (25, 2), (32, 0)]),
        new([(0, 125), (1, 119), (3.5, 78), (6, 69), (8.5, 61), (11, 53), (13.5, 45),
             (16, 38), (18.5, 32), (21, 27), (23.5, 22), (26, 17), (28.5, 14), (31, 10),
             (33.5, 8), (36, 6), (40, 0)]),
        new([(0, 150), (1, 143), (4, 136), (7, 127), (10, 117), (13, 107), (16, 96),
             (19, 85), (22, 74), (25, 64), (28, 54), (31, 45), (34, 37), (37, 30),
             (40, 23), (43, 18), (46, 14), (49, 10), (52, 7), (55, 5), (58, 3), (64, 0)]));

    private static readonly (Profile Top, Profile Side, Profile Bottom) Inactive = (
        new([(0, 65), (1, 59), (2.5, 14), (5, 8), (7.5, 4), (10, 2), (14, 0)]),
        new([(0, 95), (1, 87), (3.5, 39), (6, 27), (8.5, 17), (11, 10), (13.5, 5), (16, 2), (20, 0)]),
        new([(0, 125), (1, 118), (4, 76), (7, 59), (10, 42), (13, 27), (16, 15), (19, 8), (22, 3), (25, 1), (28, 0)]));

    /// <summary>
    /// Bitmaps are keyed by pixel width, pixel height and active state.
    /// </summary>
    private readonly Dictionary<(int width, int height, bool active), BitmapSource> painted = new();

    public WindowShadow()
    {
        // Lets clicks pass through the shadow to whatever lies beneath it.
        IsHitTestVisible = false;
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var width = (int)Math.Ceiling(ActualWidth);
        var height = (int)Math.Ceiling(ActualHeight);
        // Draws nothing when the margins leave no room for a card.
        if (width <= CardMargin.Left + CardMargin.Right || height <= CardMargin.Top + CardMargin.Bottom) return;

        var key = (width, height, IsActive);
        if (!painted.TryGetValue(key, out var bitmap))
        {
            // The cache is emptied once it holds more than eight bitmaps, which bounds memory
            // while the window is resized.
            if (painted.Count > 8) painted.Clear();
            bitmap = Paint(width, height, IsActive, radius: 16, CardMargin);
            painted[key] = bitmap;
        }
        drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
    }

    /// <summary>Paints the shadow outside the card's rounded rectangle: each pixel's alpha blends the side
    /// profile and the top or bottom profile by the direction pointing away from the nearest edge.</summary>
    internal static BitmapSource Paint(int width, int height, bool active, double radius, Thickness margin)
    {
        var (top, side, bottom) = active ? Active : Inactive;
        var cardWidth = width - margin.Left - margin.Right;
        var cardHeight = height - margin.Top - margin.Bottom;
        // Clamping the radius to half the shorter card side keeps halfX and halfY non-negative.
        radius = Math.Min(radius, Math.Min(cardWidth, cardHeight) / 2);
        var centerX = margin.Left + cardWidth / 2.0;
        var centerY = margin.Top + cardHeight / 2.0;
        // halfX and halfY are the half-extents of the card's straight-edged core; a pixel beyond
        // both lies beside a rounded corner.
        var halfX = cardWidth / 2.0 - radius;
        var halfY = cardHeight / 2.0 - radius;
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Offsets are taken from pixel centres, and taking absolute values folds all four
                // quadrants into one.
                var relativeX = x + 0.5 - centerX;
                var relativeY = y + 0.5 - centerY;
                var deltaX = Math.Abs(relativeX) - halfX;
                var deltaY = Math.Abs(relativeY) - halfY;
                double distance, outwardX, outwardY;
                // In a corner region, the distance is measured to the corner arc and the outward
                // direction is the unit vector from the arc's centre.
                if (deltaX > 0 && deltaY > 0)
                {
                    var hypotenuse = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                    distance = hypotenuse - radius;
                    outwardX = deltaX / hypotenuse;
                    outwardY = deltaY / hypotenuse;
                }
                else if (deltaX > deltaY)
                {
                    distance = deltaX - radius;
                    outwardX = 1;
                    outwardY = 0;
                }
                else
                {
                    distance = deltaY - radius;
                    outwardX = 0;
                    outwardY = 1;
                }
                // Pixels inside the card stay fully transparent.
                if (distance < 0) continue;
                // Example: at 280×196 with CardMargin and radius 16, the card is 200×100 with
                // centre (140, 82), halfX 84 and halfY 34. Pixel (140, 140) then has deltaY 24.5
                // and distance 8.5. The bottom profile gives 127 + (117 − 127) × 1.5 / 3 = 122.
                var vertical = relativeY < 0 ? top : bottom;
                // The squared outward components sum to one, so the side and vertical profiles
                // blend smoothly around corners.
                var alpha = side.Alpha(distance) * outwardX * outwardX + vertical.Alpha(distance) * outwardY * outwardY;
                var offset = (y * width + x) * 4;
                // Only the alpha byte is set; the colour bytes stay zero, which in premultiplied
                // Pbgra32 means black at that opacity.
                pixels[offset + 3] = (byte)Math.Clamp(Math.Round(alpha), 0, 255);
            }
        }
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
        // Freezing makes the bitmap immutable so it can be cached and redrawn across renders.
        bitmap.Freeze();
        return bitmap;
    }
}
