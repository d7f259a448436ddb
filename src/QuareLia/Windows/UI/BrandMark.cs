/*
 * Draws a small named glyph in Foreground and redraws whenever Symbol or Foreground changes. Two
 * names get fixed-size paths centred in the element. The other recognised names are drawn in a
 * 100-by-100 design frame, scaled uniformly to the shorter side and centred, from static geometry
 * builders passed to Stroke. Any other Symbol pushes and pops the transforms but draws nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

public sealed class BrandMark : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes a new Symbol trigger OnRender, and so does a new Foreground. The empty
    /// default matches no case, so nothing is drawn.
    /// </summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(string), typeof(BrandMark), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    public string Symbol { get => (string)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(BrandMark), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // An element that is collapsed or not yet laid out has no size to scale into, so drawing
        // is skipped.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // These two are drawn in element units around the centre, unscaled. They return before the
        // frame transforms are pushed, so they need no Pop.
        if (Symbol == "arrow.clockwise" || Symbol == "arrow.up.right")
        {
            SfSymbol(drawingContext);
            return;
        }
        // The 100 frame fits the shorter side: a 40 by 24 element gives scale 0.24 and a
        // translation of (8, 0), which centres a 24-unit square.
        double scale = Math.Min(ActualWidth, ActualHeight) / 100;
        drawingContext.PushTransform(new TranslateTransform((ActualWidth - 100 * scale) / 2, (ActualHeight - 100 * scale) / 2));
        // Scale is pushed after the translation, so it applies inside it: the offsets stay in
        // element units while the shapes below use frame units.
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        switch (Symbol)
        {
            case "download":
                Stroke(drawingContext, 8, round: true, Lines((50, 20, 50, 58), (28, 74, 72, 74)), Polyline((33, 44), (50, 61), (67, 44)));
                break;
            case "wifi.off":
                Stroke(drawingContext, 7, round: true, Arc(50, 71.6, 28), Arc(50, 73.8, 14), Lines((22, 24, 80, 84)));
                drawingContext.DrawEllipse(Foreground, null, new(50, 77), 3.5, 3.5);
                break;
            case "cloud.off":
                Stroke(drawingContext, 6, round: true, Cloud());
                Stroke(drawingContext, 7, round: true, Lines((24, 24, 80, 82)));
                break;
            case "alert": // 100 frame: triangle (50,22)-(82,76)-(18,76), bar (50,43)-(50,54), dot (50,64.5)
                Stroke(drawingContext, 7, round: true, Closed((50, 22), (82, 76), (18, 76)), Lines((50, 43, 50, 54)));
                drawingContext.DrawEllipse(Foreground, null, new(50, 64.5), 3.5, 3.5);
                break;
            case "person":
                // A closed circle has no ends, so flat caps make no difference here.
                Stroke(drawingContext, 6, round: false, new EllipseGeometry(new(50, 35), 13, 13));
                Stroke(drawingContext, 6, round: true, Shoulders());
                break;
            case "check": // verbatim polyline (solictation #50, msg 434)
                Stroke(drawingContext, 9, round: true, Polyline((23, 53), (42, 72), (79, 31)));
                break;
        }
        // Both pops run for every symbol, unmatched ones included, balancing the two pushes above.
        drawingContext.Pop(); drawingContext.Pop();
    }

    // SF Symbols "arrow.clockwise" / "arrow.up.right", drawn at a fixed size.
    void SfSymbol(DrawingContext context)
    {
        // The 1.5 pen width is in element units and does not grow with the element.
        var pen = new Pen(Foreground, 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        if (Symbol == "arrow.clockwise")
        {
            // Open circle (270-degree arc, gap upper-right) plus an arrowhead at its top end.
            var center = new Point(ActualWidth / 2d + 0.15, ActualHeight / 2d + 1.75);
            var circle = new PathFigure { StartPoint = new Point(center.X + 5, center.Y) };
            circle.Segments.Add(new ArcSegment(new Point(center.X, center.Y - 5), new Size(5, 5), 0, true, SweepDirection.Clockwise, true));
            context.DrawGeometry(null, pen, new PathGeometry { Figures = { circle } });
            // The head is an open chevron whose middle point sits just right of the arc's top end,
            // so the arrow points clockwise.
            var head = new PathFigure { StartPoint = new Point(center.X - 0.25, center.Y - 5 - 2.6) };
            head.Segments.Add(new PolyLineSegment([new Point(center.X + 2.1, center.Y - 5 + 0.1), new Point(center.X - 0.25, center.Y - 5 + 2.8)], true));
            context.DrawGeometry(null, pen, new PathGeometry { Figures = { head } });
        }
        else
        {
            var center = new Point(ActualWidth / 2d, ActualHeight / 2d + 0.75);
            // The shaft runs 3.75 units each way from the centre, from lower-left to upper-right,
            // and the head's two legs meet at that upper-right end.
            var shaft = new PathFigure { StartPoint = new Point(center.X - 3.75, center.Y + 3.75) };
            shaft.Segments.Add(new LineSegment(new Point(center.X + 3.75, center.Y - 3.75), true));
            var head = new PathFigure { StartPoint = new Point(center.X - 2, center.Y - 3.75) };
            head.Segments.Add(new PolyLineSegment([new Point(center.X + 3.75, center.Y - 3.75), new Point(center.X + 3.75, center.Y + 2)], true));
            context.DrawGeometry(null, pen, new PathGeometry { Figures = { shaft, head } });
        }
    }

    void Stroke(DrawingContext context, double width, bool round, params Geometry[] geometries)
    {
        // Round mode gives round caps and joins; otherwise caps are flat and joins mitred.
        var pen = new Pen(Foreground, width) { StartLineCap = round ? PenLineCap.Round : PenLineCap.Flat, EndLineCap = round ? PenLineCap.Round : PenLineCap.Flat, LineJoin = round ? PenLineJoin.Round : PenLineJoin.Miter };
        foreach (var geometry in geometries) context.DrawGeometry(null, pen, geometry);
    }

    static Geometry Lines(params (double x1, double y1, double x2, double y2)[] lines)
    {
        var group = new PathGeometry();
        foreach (var (x1, y1, x2, y2) in lines)
        {
            var figure = new PathFigure { StartPoint = new(x1, y1) };
            figure.Segments.Add(new LineSegment(new(x2, y2), true));
            group.Figures.Add(figure);
        }
        return group;
    }

    static Geometry Polyline(params (double x, double y)[] points) => Path(false, points);
    static Geometry Closed(params (double x, double y)[] points) => Path(true, points);

    static Geometry Path(bool closed, (double x, double y)[] points)
    {
        // At least one point is required. The first point is the start, each later point adds a
        // straight segment, and closed adds the edge back to the start.
        var figure = new PathFigure { StartPoint = new(points[0].x, points[0].y), IsClosed = closed };
        for (int i = 1; i < points.Length; i++) figure.Segments.Add(new LineSegment(new(points[i].x, points[i].y), true));
        return new PathGeometry { Figures = { figure } };
    }

    // Arc over the top, from 224.42 to 315.58 degrees.
    static Geometry Arc(double x, double y, double radius)
    {
        // Angles are taken in WPF's y-down space, so the range lies above the centre: at 270
        // degrees, radius 28 about (50, 71.6) gives (50, 43.6).
        Point At(double degrees) => new(x + radius * Math.Cos(degrees * Math.PI / 180), y + radius * Math.Sin(degrees * Math.PI / 180));
        var figure = new PathFigure { StartPoint = At(224.42) };
        // The span is 91.16 degrees, under 180, so the small arc swept clockwise passes over the
        // top.
        figure.Segments.Add(new ArcSegment(At(315.58), new Size(radius, radius), 0, isLargeArc: false, SweepDirection.Clockwise, true));
        return new PathGeometry { Figures = { figure } };
    }

    // cloud.fill approximated in a 100 frame.
    static Geometry Cloud()
    {
        // Three quadratic bumps climb from (30, 64) to (72, 64), and a straight base closes the
        // shape.
        var figure = new PathFigure { StartPoint = new(30, 64), IsClosed = true };
        figure.Segments.Add(new QuadraticBezierSegment(new(27, 47), new(41, 44), true));
        figure.Segments.Add(new QuadraticBezierSegment(new(50, 29), new(62, 43), true));
        figure.Segments.Add(new QuadraticBezierSegment(new(77, 47), new(72, 64), true));
        figure.Segments.Add(new LineSegment(new(30, 64), true));
        return new PathGeometry { Figures = { figure } };
    }

    // person.fill body silhouette.
    static Geometry Shoulders()
    {
        var figure = new PathFigure { StartPoint = new(27, 79) };
        // The chord from 27 to 73 is 46, twice the radius, so this is a half circle centred at
        // (50, 79) that bulges up to y 56.
        figure.Segments.Add(new ArcSegment(new(73, 79), new Size(23, 23), 0, false, SweepDirection.Clockwise, true));
        return new PathGeometry { Figures = { figure } };
    }
}
