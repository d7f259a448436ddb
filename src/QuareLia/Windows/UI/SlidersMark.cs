using System;
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

// A sliders icon drawn as vectors: two tracks with a ring handle each, scaled to fit
// and centred in the element.
public sealed class SlidersMark : FrameworkElement
{
    // Drawn on a 100-unit square.
    private const double ViewBox = 100;

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke),
        typeof(Brush), typeof(SlidersMark),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // With no size yet there is nothing to draw, and a zero scale would collapse every point
        // onto the offset.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        // Uniform scale from the shorter side keeps the icon square: a 200x100 element gives scale
        // 1 and offsetX 50.
        double scale = Math.Min(ActualWidth, ActualHeight) / ViewBox;
        double offsetX = (ActualWidth - ViewBox * scale) / 2;
        double offsetY = (ActualHeight - ViewBox * scale) / 2;
        Point At(double x, double y) => new(x * scale + offsetX, y * scale + offsetY);

        // Upper track, broken around its handle at x=63.
        var line = new Pen(Stroke, 6 * scale) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        drawingContext.DrawLine(line, At(18, 36), At(50, 36));   // left of the handle
        drawingContext.DrawLine(line, At(76, 36), At(82, 36));   // right of the handle

        // Lower track, broken around its handle at x=37.
        drawingContext.DrawLine(line, At(18, 64), At(24, 64));   // left of the handle
        drawingContext.DrawLine(line, At(50, 64), At(82, 64));   // right of the handle

        // Rings are unfilled, so the gap left in each track is what keeps the track from showing
        // through the handle.
        var ring = new Pen(Stroke, 5.5 * scale);
        drawingContext.DrawEllipse(null, ring, At(63, 36), 9 * scale, 9 * scale);
        drawingContext.DrawEllipse(null, ring, At(37, 64), 9 * scale, 9 * scale);
    }
}
