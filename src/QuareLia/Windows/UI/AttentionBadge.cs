using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace QuareLia.Windows.UI;

/// <summary>An attention mark painted onto an icon.</summary>
internal static class AttentionBadge
{
	/// <summary>
	/// Paints the attention mark onto the icon. A slightly larger disc is
	/// cleared first, so the mark stands apart from the icon beneath it;
	/// then a ring and an exclamation mark are drawn in the ink.
	/// </summary>
	internal static void Paint(Graphics g, RectangleF disc, Color ink)
	{
		ArgumentNullException.ThrowIfNull(g);
		var size = disc.Width;
		if (size <= 0)
			return;
		// SourceCopy makes the fill write transparency itself, punching a hole instead of painting
		// nothing.
		var mode = g.CompositingMode;
		g.CompositingMode = CompositingMode.SourceCopy;
		// Sizes are fractions of a 26 unit design, so on a 26 pixel disc the cut is 1.2 pixels and
		// the ring 3.4.
		var cut = size * (1.2f / 26f);
		using (var clear = new SolidBrush(Color.Transparent))
			g.FillEllipse(clear, RectangleF.Inflate(disc, cut, cut));
		// The earlier mode is restored so the ring and mark blend normally.
		g.CompositingMode = mode;
		var width = size * 3.4f / 26f;
		var inset = size * 2f / 26f;
		using (var ring = new Pen(ink, width))
			g.DrawEllipse(ring, RectangleF.Inflate(disc, -inset, -inset));
		using var mark = new SolidBrush(ink);
		var centerX = disc.X + size / 2;
		var centerY = disc.Y + disc.Height / 2;
		var stemWidth = size * 3.8f / 26f;
		var stemHeight = size * 7f / 26f;
		var gap = size * 2.2f / 26f;
		var dotSize = size * 3.8f / 26f;
		// Stem, gap and dot are stacked and centred together as one block.
		var stackHeight = stemHeight + gap + dotSize;
		using (var stem = RoundedStem(
			centerX - stemWidth / 2, centerY - stackHeight / 2,
			stemWidth, stemHeight))
			g.FillPath(mark, stem);
		g.FillEllipse(mark, centerX - dotSize / 2,
			centerY + stackHeight / 2 - dotSize, dotSize, dotSize);
	}

	/// <summary>A rectangle whose ends are semicircles.</summary>
	private static GraphicsPath RoundedStem(float x, float y, float width, float height)
	{
		var path = new GraphicsPath();
		var cap = width;
		// The cap diameter equals the width, so each end is a full semicircle.
		path.AddArc(x, y, cap, cap, 180, 180);
		path.AddArc(x, y + height - cap, cap, cap, 0, 180);
		path.CloseFigure();
		return path;
	}
}
