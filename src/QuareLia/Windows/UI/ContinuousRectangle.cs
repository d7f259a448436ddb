/*
 * Draws a filled and/or stroked rounded rectangle whose corners are smooth curves instead of
 * circular arcs. OnRender rebuilds the outline from the element's actual size and corner radius on
 * every render pass. Geometry walks the four corners clockwise, and Corner rotates one shared
 * table of corner offsets into each corner, so all four corners have the same shape.
 */
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>
/// A rounded rectangle whose corners, sized by <see cref="CornerRadius"/>, follow a continuous
/// (squircle) curve instead of circular arcs.
/// </summary>
public sealed class ContinuousRectangle : FrameworkElement
{
    /// <summary>
    /// Registered with AffectsRender only, so changing any of these four properties re-runs
    /// OnRender without asking for a new layout pass.
    /// </summary>
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(ContinuousRectangle),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(ContinuousRectangle),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(ContinuousRectangle),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(double), typeof(ContinuousRectangle),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Nothing to draw for an empty frame or when there is neither fill nor stroke.
        if (ActualWidth <= 0 || ActualHeight <= 0 || (Fill is null && Stroke is null))
        {
            return;
        }

        // A zero or negative thickness drops the stroke and keeps only the fill; WPF centres the
        // pen on the outline, so half the stroke falls outside the element's bounds.
        var pen = Stroke is null || StrokeThickness <= 0
            ? null
            : new Pen(Stroke, StrokeThickness);
        drawingContext.DrawGeometry(Fill, pen, Geometry(new Rect(0, 0, ActualWidth, ActualHeight), CornerRadius));
    }

    /// <summary>
    /// Builds the closed outline clockwise: each corner is three cubic Bézier arcs joined by short
    /// lines, with points given in corner radii measured from the corner's two edges.
    /// </summary>
    internal static Geometry Geometry(Rect bounds, double radius)
    {
        // Clamp the radius so each corner's full extent fits within half the shorter side.
        var r = Math.Max(0, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2 / 1.52866483));
        (double A, double B)[] corner =
        {
            (1.52866483, 0), (1.08849323, 0), (0.86840689, 0), (0.66993427, 0.06549600),
            (0.63149399, 0.07491100), (0.37282392, 0.16270325), (0.16270325, 0.37282392),
            (0.07491100, 0.63149399), (0.06549600, 0.66993427), (0, 0.86840689),
            (0, 1.08849323), (0, 1.52866483),
        };
        // Entry i mirrors entry 11 − i with A and B swapped, so each corner is symmetric about its
        // diagonal; the figure starts where the top-left corner ends, on the left edge 1.52866483
        // r below the top.
        var figure = new PathFigure { IsClosed = true, IsFilled = true, StartPoint = Corner(3, corner[^1].A, corner[^1].B, bounds, r) };
        // In each quadrant the line to entry 0 is the straight edge, then three curves joined by
        // short lines (entries 3 to 4 and 7 to 8). For 100×40 bounds and radius 20, r clamps to
        // about 13.08, so each corner spans 20 along each edge and the short sides have no
        // straight part.
        for (var quadrant = 0; quadrant < 4; quadrant++)
        {
            figure.Segments.Add(new LineSegment(Corner(quadrant, corner[0].A, corner[0].B, bounds, r), true));
            figure.Segments.Add(Segment(quadrant, 1, corner, bounds, r));
            figure.Segments.Add(new LineSegment(Corner(quadrant, corner[4].A, corner[4].B, bounds, r), true));
            figure.Segments.Add(Segment(quadrant, 5, corner, bounds, r));
            figure.Segments.Add(new LineSegment(Corner(quadrant, corner[8].A, corner[8].B, bounds, r), true));
            figure.Segments.Add(Segment(quadrant, 9, corner, bounds, r));
        }

        var geometry = new PathGeometry { Figures = { figure } };
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Quadrants 0 to 3 are top-right, bottom-right, bottom-left and top-left; along runs back from
    /// the corner over the edge the outline reaches first, and into runs inward from that edge.
    /// </summary>
    private static Point Corner(int quadrant, double along, double into, Rect b, double r) => quadrant switch
    {
        0 => new(b.Right - along * r, b.Top + into * r),
        1 => new(b.Right - into * r, b.Bottom - along * r),
        2 => new(b.Left + along * r, b.Bottom - into * r),
        _ => new(b.Left + into * r, b.Top + along * r),
    };

    /// <summary>
    /// The curve starts at the current point; entries from and from + 1 are its control points and
    /// from + 2 its end point.
    /// </summary>
    private static BezierSegment Segment(int quadrant, int from, (double A, double B)[] corner, Rect b, double r) =>
        new(Corner(quadrant, corner[from].A, corner[from].B, b, r), Corner(quadrant, corner[from + 1].A, corner[from + 1].B, b, r), Corner(quadrant, corner[from + 2].A, corner[from + 2].B, b, r), true);
}
