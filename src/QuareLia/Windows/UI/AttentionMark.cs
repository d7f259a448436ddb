using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>Draws one of a few built-in symbols, scaled into its bounds.</summary>
public sealed class AttentionMark : FrameworkElement
{
	public static readonly DependencyProperty SymbolProperty =
		DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(AttentionMark),
			new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty ForegroundProperty =
		DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(AttentionMark),
			new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>The name of the symbol to draw.</summary>
	public string Symbol
	{
		get => (string)GetValue(SymbolProperty);
		set => SetValue(SymbolProperty, value);
	}

	/// <summary>The fill for the symbol.</summary>
	public Brush Foreground
	{
		get => (Brush)GetValue(ForegroundProperty);
		set => SetValue(ForegroundProperty, value);
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		base.OnRender(drawingContext);
		// Unknown symbol names, including the empty default, draw nothing.
		if (ActualWidth <= 0 || ActualHeight <= 0 || !Geometries.TryGetValue(Symbol, out var geometry))
			return;
		// Scales the 54 unit tile uniformly to the shorter side and centres it on the longer one.
		var scale = Math.Min(ActualWidth, ActualHeight) / Tile;
		drawingContext.PushTransform(new MatrixTransform(scale, 0, 0, scale,
			(ActualWidth - Tile * scale) / 2, (ActualHeight - Tile * scale) / 2));
		drawingContext.DrawGeometry(Foreground, null, geometry);
		drawingContext.Pop();
	}

	// Symbols are laid out on a 54-point tile, their outlines as filled geometry.
	private const double Tile = 54;

	private static readonly Dictionary<string, System.Windows.Media.Geometry> Geometries = new(StringComparer.Ordinal)
	{
		["person.crop.circle"] = PersonCropCircle(),
		["sparkles"] = Sparkles(),
		["creditcard"] = CreditCard(),
		["hourglass"] = Hourglass(),
	};

	private static System.Windows.Media.Geometry PersonCropCircle()
	{
		// A 2.5 point ring around the head and shoulders.
		var center = new Point(27, 27);
		var ring = new CombinedGeometry(GeometryCombineMode.Exclude,
			new EllipseGeometry(center, 15, 15), new EllipseGeometry(center, 12.5, 12.5));
		var head = new EllipseGeometry(new Point(27, 24), 5, 5.5);
		// The shoulders are clipped to the disc.
		var body = new CombinedGeometry(GeometryCombineMode.Intersect,
			new EllipseGeometry(new Point(27, 41), 13, 9), new EllipseGeometry(center, 15, 15));
		// Nonzero fill keeps the ring hole open, since the head and body do not overlap it.
		var disc = new GeometryGroup { FillRule = FillRule.Nonzero };
		disc.Children.Add(ring);
		disc.Children.Add(head);
		disc.Children.Add(body);
		return Freeze(disc);
	}

	private static System.Windows.Media.Geometry Sparkles()
	{
		var marks = new GeometryGroup { FillRule = FillRule.Nonzero };
		marks.Children.Add(Star(29, 32.5, 11.5));
		marks.Children.Add(Star(19.25, 22, 5.8));
		marks.Children.Add(Star(26, 14, 3.6));
		return Freeze(marks);
	}

	/// <summary>
	/// A four-pointed sparkle with concave sides: rounded tips joined by
	/// curves that pinch in towards the centre.
	/// </summary>
	internal static System.Windows.Media.Geometry Star(double x, double y, double radius)
	{
		// Each side is a piece of the hyperbola x * y = a around the centre.
		var a = 0.076 * radius * radius;
		// The dip and the reach of a tip satisfy dip * reach = a and
		// dip + reach = radius.
		var dip = (radius - Math.Sqrt(radius * radius - 4 * a)) / 2;
		var reach = radius - dip;
		var start = new Point(x + reach, y - dip);
		var figure = new PathFigure { StartPoint = start, IsClosed = true, IsFilled = true };
		// For each quadrant, a small arc rounds the tip, then the hyperbola
		// runs on to the next tip.
		(int X, int Y)[] quadrants = [(1, 1), (-1, 1), (-1, -1), (1, -1)];
		foreach (var quadrant in quadrants)
		{
			var vertex = quadrant.X == quadrant.Y
				? new Point(x + quadrant.X * reach, y + quadrant.Y * dip)
				: new Point(x + quadrant.X * dip, y + quadrant.Y * reach);
			// Dip is used as the arc radius, giving a rounded tip between the neighbouring points.
			figure.Segments.Add(new ArcSegment(vertex, new Size(dip, dip), 0, false, SweepDirection.Clockwise, true));
			var curve = new PolyLineSegment { IsStroked = true };
			const int pieces = 24;
			for (var step = 1; step <= pieces; step++)
			{
				// Steps are geometric from reach down to dip so the points stay even along the
				// steep and flat parts of the curve.
				var m = Math.Pow(dip / reach, (double)step / pieces);
				var r = reach * m;
				// Holds r times t equal to a, keeping each point on the hyperbola.
				var t = a / r;
				curve.Points.Add(quadrant.X == quadrant.Y ? new Point(x + quadrant.X * r, y + quadrant.Y * t) : new Point(x + quadrant.X * t, y + quadrant.Y * r));
			}
			figure.Segments.Add(curve);
		}
		var geometry = new PathGeometry();
		geometry.Figures.Add(figure);
		return geometry;
	}

	private static System.Windows.Media.Geometry CreditCard()
	{
		// The rounded card outline, its stripe and the chip.
		var card = new CombinedGeometry(GeometryCombineMode.Exclude,
			new RectangleGeometry(new Rect(10, 15, 34.5, 25), 4, 4),
			new RectangleGeometry(new Rect(12.5, 17.5, 29.5, 20), 1.5, 1.5));
		var stripe = new RectangleGeometry(new Rect(10, 20.7, 34.5, 3.1));
		var chip = new RectangleGeometry(new Rect(15, 29, 6.7, 6), 1.3, 1.3);
		var marks = new GeometryGroup { FillRule = FillRule.Nonzero };
		marks.Children.Add(card);
		marks.Children.Add(stripe);
		marks.Children.Add(chip);
		return Freeze(marks);
	}

	private static System.Windows.Media.Geometry Hourglass()
	{
		// The rounded rim and the sand, filled even-odd.
		var rim = Figure(new Point(20, 13.5),
			Line(34, 13.5), Arc(35.5, 15), Line(35.5, 17.5),
			Cubic(35.5, 21, 29.1, 23.5, 29.1, 27),
			Cubic(29.1, 30.5, 35.5, 32.5, 35.5, 37),
			Line(35.5, 39), Arc(34, 40.5), Line(20, 40.5), Arc(18.5, 39),
			Line(18.5, 37), Cubic(18.5, 32.5, 24.9, 30.5, 24.9, 27),
			Cubic(24.9, 23.5, 18.5, 21, 18.5, 17.5), Line(18.5, 15), Arc(20, 13.5));
		var sand = Figure(new Point(22.75, 20.5),
			Line(31.25, 20.5), Cubic(31.1, 22.5, 27.8, 24, 27.5, 25.2),
			Line(27.5, 32.5), Cubic(28.5, 33.2, 32.2, 36, 32.5, 38.5),
			Line(21.5, 38.5), Cubic(21.8, 36, 25.5, 33.2, 26.5, 32.5),
			Line(26.5, 25.2), Cubic(26.2, 24, 22.9, 22.5, 22.75, 20.5));
		// Even-odd leaves the space between rim and sand open, since both figures are nested.
		var marks = new PathGeometry { FillRule = FillRule.EvenOdd };
		marks.Figures.Add(rim);
		marks.Figures.Add(sand);
		return Freeze(marks);
	}

	private static PathFigure Figure(Point start, params PathSegment[] segments)
	{
		var figure = new PathFigure { StartPoint = start, IsClosed = true, IsFilled = true };
		foreach (var segment in segments)
			figure.Segments.Add(segment);
		return figure;
	}

	private static LineSegment Line(double x, double y) => new(new Point(x, y), true);

	private static ArcSegment Arc(double x, double y) =>
		new(new Point(x, y), new Size(1.5, 1.5), 0, false, SweepDirection.Clockwise, true);

	private static BezierSegment Cubic(double x1, double y1, double x2, double y2, double x, double y) =>
		new(new Point(x1, y1), new Point(x2, y2), new Point(x, y), true);

	private static System.Windows.Media.Geometry Freeze(System.Windows.Media.Geometry geometry)
	{
		// Frozen so the shared static geometry can be drawn from any render without copying.
		geometry.Freeze();
		return geometry;
	}
}
