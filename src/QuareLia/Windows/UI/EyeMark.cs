/*
 * Draws an eye outline as two quadratic curves inside a 136×88 design box, scaled uniformly to fit
 * the element's rendered size and centred in it. The stroke brush and line width are dependency
 * properties that trigger a re-render when changed, and the pen width scales with the drawing.
 */
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>
/// QuareLia's correction mark: an eye outline drawn as a closed two-curve
/// path, normalized to its 136×88 design box.
/// </summary>
public sealed class EyeMark : FrameworkElement
{
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(
            nameof(Stroke),
            typeof(Brush),
            typeof(EyeMark),
            new FrameworkPropertyMetadata(
                Brushes.Black,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LineWidthProperty =
        DependencyProperty.Register(
            nameof(LineWidth),
            typeof(double),
            typeof(EyeMark),
            new FrameworkPropertyMetadata(
                11.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double LineWidth
    {
        get => (double)GetValue(LineWidthProperty);
        set => SetValue(LineWidthProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // With no laid-out size the scale would be zero or negative, so nothing is drawn.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        // Uniform fit: a 272×88 element gives scale min(2, 1) = 1, so the eye keeps its
        // proportions.
        var scale = Math.Min(ActualWidth / 136.0, ActualHeight / 88.0);
        // The path spans x 10..130, so its centre is 70 against the box centre 68; shifting left
        // by 2 design units centres it. For 272×88 this gives (272 − 136)/2 − 2 = 66.
        var translationX = (ActualWidth - 136.0 * scale) / 2.0 - 2.0 * scale;
        var translationY = (ActualHeight - 88.0 * scale) / 2.0;

        Point Transform(double x, double y) => new(
            x * scale + translationX,
            y * scale + translationY);

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure is closed and not filled. Each curve's peak lies halfway to its control
            // point, so the lids reach y 25 and 63.
            context.BeginFigure(Transform(10, 44), false, true);
            context.QuadraticBezierTo(Transform(70, 6), Transform(130, 44), true, false);
            context.QuadraticBezierTo(Transform(70, 82), Transform(10, 44), true, false);
        }
        geometry.Freeze();

        // The width is in design units, so the default 11 becomes 22 pixels at scale 2.
        var pen = new Pen(Stroke, LineWidth * scale)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        drawingContext.DrawGeometry(null, pen, geometry);
    }
}
