/*
 * Sizes WinForms drop-down menus with fixed, DPI-scaled row heights and edges, and gives positions
 * and colors for painting their text, shortcuts and submenu chevrons. Fit measures visible items
 * to choose one shared width, then turns off auto-sizing and sets each item's size and the menu's
 * size. The bounds and chevron helpers work from the current item and menu sizes when painting.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace QuareLia.Windows.UI;

internal static class NativeMenuSpacing
{
	private const double LineHeight = 28;
	private const double SeparatorHeight = 17;
	private const double Edge = 12;
	private const double TextInset = 20;
	private const double TextClearance = 30;
	private const double ArrowInset = 28;
	private const double ChevronWidth = 4;
	private const double ChevronHeight = 7.5;
	private const double ChevronStroke = 1.2;
	private const double ChevronStrength = 0.62;
	private const double ShortcutGap = 18;
	private const double ShortcutInset = 22;

	/// <summary>
	/// Converts 96-dpi units to pixels with rounding; for example, 28 at 144 dpi gives 42.
	/// </summary>
	private static int Px(double dips, int dpi) => (int)Math.Round(dips * dpi / 96);

	/// <summary>
	/// Keeps the base left and right padding and replaces top and bottom with the scaled Edge.
	/// </summary>
	internal static Padding MenuPadding(Padding padding, int dpi)
		=> new(padding.Left, Px(Edge, dpi), padding.Right, Px(Edge, dpi));

	internal static void Fit(ToolStripDropDownMenu dropDown)
	{
		var dpi = dropDown.DeviceDpi;
		var text = 0;
		var shortcut = 0;

		foreach (ToolStripItem item in dropDown.Items)
		{
			// Separators and hidden items do not affect the width.
			if (item is ToolStripSeparator || !item.Available)
				continue;
			text = Math.Max(text, Measure(item.Text, item.Font));
			if (Shortcut(item) is { } keys)
				shortcut = Math.Max(shortcut, Measure(keys, item.Font));
		}

		// At 96 dpi, text 100 wide with no shortcuts gives 20 + 100 + 30 = 150.
		var width = Px(TextInset, dpi) + text +
			(shortcut == 0 ? Px(TextClearance, dpi) : Px(ShortcutGap, dpi) + shortcut + Px(ShortcutInset, dpi));
		// Starts with the same top and bottom Edge that MenuPadding adds.
		var height = 2 * Px(Edge, dpi);
		foreach (ToolStripItem item in dropDown.Items)
		{
			// Every item gets a fixed size, but only available items add to the height.
			item.AutoSize = false;
			item.Size = new Size(width, Px(item is ToolStripSeparator ? SeparatorHeight : LineHeight, dpi));
			if (item.Available)
				height += item.Height;
		}

		dropDown.AutoSize = false;
		dropDown.Size = new(width, height);
	}

	private static int Measure(string text, Font font)
		=> TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding).Width;

	private static string? Shortcut(ToolStripItem item)
		=> item is ToolStripMenuItem { ShowShortcutKeys: true, ShortcutKeys: not Keys.None } menuItem
			? menuItem.ShortcutKeyDisplayString ?? TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(null, CultureInfo.CurrentUICulture, menuItem.ShortcutKeys)
			: null;

	internal static Rectangle TextBounds(Rectangle text, ToolStripItem item, int dpi)
		=> new(Px(TextInset, dpi) - item.Bounds.X, (item.Height - text.Height + 1) / 2, text.Width, text.Height);

	internal static Rectangle ShortcutBounds(Rectangle text, ToolStripItem item, ToolStrip menu)
		=> new(0, (item.Height - text.Height + 1) / 2, menu.Width - Px(ShortcutInset, menu.DeviceDpi) - item.Bounds.X, text.Height);

	internal static void DrawChevron(Graphics graphics, ToolStripItem item, ToolStrip menu, Color color)
	{
		var dpi = menu.DeviceDpi;
		var scale = dpi / 96f;
		var x = (float)menu.Width - Px(ArrowInset, dpi) - item.Bounds.X;
		var y = item.Height / 2f;
		var dx = (float)(ChevronWidth * scale / 2);
		var dy = (float)(ChevronHeight * scale / 2);
		using var pen = new Pen(color, (float)(ChevronStroke * scale)) { LineJoin = LineJoin.Miter };
		// Saving and restoring the state keeps these smoothing modes from affecting later drawing.
		var state = graphics.Save();
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		graphics.DrawLines(pen, new PointF[] { new(x - dx, y - dy), new(x + dx, y), new(x - dx, y + dy) });
		graphics.Restore(state);
	}

	internal static Color ChevronColor(Color text, Color background)
	{
		// Moves 62% from background toward text: text 0 on background 255 gives round(96.9) = 97.
		int Mix(int over, int under) => (int)Math.Round(under + (over - under) * ChevronStrength);
		return Color.FromArgb(Mix(text.R, background.R), Mix(text.G, background.G), Mix(text.B, background.B));
	}
}

internal sealed class NativeSpacedMenu : ContextMenuStrip
{
	protected override Padding DefaultPadding => NativeMenuSpacing.MenuPadding(base.DefaultPadding, DeviceDpi);
}

internal sealed class NativeSpacedDropDown : ToolStripDropDownMenu
{
	protected override Padding DefaultPadding => NativeMenuSpacing.MenuPadding(base.DefaultPadding, DeviceDpi);
}
