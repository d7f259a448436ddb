/*
 * Computes a wrapped grid of button cells from button widths, and a WPF panel uses that grid to
 * both measure and arrange its children. The panel sorts its children into buttons and separators
 * in child order and measures each button with no width limit to get a rounded-up width. Measure
 * reports the preferred width, capped by the space offered, and one fixed-height row per used row.
 * Arrange runs the same layout against the final width and places each separator just left of the
 * button that follows it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QuareLia.Windows.UI;

// Placement of the rephrase panel's buttons, computable from their widths alone so the panel's size
// can be known without arranging it.
internal static class RephraseActionLayout
{
    internal const double HorizontalInset = 4d;
    internal const double DelimiterWidth = 10d;
    internal const double RowHeight = 22d;

    /// <summary>
    /// Wraps greedily from left to right: a button that is not first on its row moves to a new row
    /// when it and its leading separator would cross the right inset. With widths 50 and 60 and 120
    /// available, the first button sits at x 4 and ends at 54. Then 54 + 10 + 60 = 124 exceeds 116,
    /// so the second button starts row 1 at x 4. A button that is first on its row is never
    /// wrapped, even if it is wider than the space.
    /// </summary>
    internal static IReadOnlyList<Position> Positions(IReadOnlyList<double> buttonWidths, double availableWidth)
    {
        var positions = new Position[buttonWidths.Count];
        var x = HorizontalInset;
        var row = 0;
        for (var index = 0; index < buttonWidths.Count; index++)
        {
            var width = Math.Ceiling(buttonWidths[index]);
            if (x > HorizontalInset && x + DelimiterWidth + width > availableWidth - HorizontalInset)
            {
                x = HorizontalInset;
                row++;
            }
            else if (x > HorizontalInset)
            {
                x += DelimiterWidth;
            }
            positions[index] = new Position(x, row, width);
            x += width;
        }
        return positions;
    }

    /// <summary>
    /// Adds both insets, every rounded-up width and one separator between each pair. Widths 50 and
    /// 60 give 8 + 50 + 60 + 10 = 128, and Positions at 128 keeps them on one row because 124 is
    /// not above 124.
    /// </summary>
    internal static double PreferredWidth(IReadOnlyList<double> buttonWidths)
    {
        var width = HorizontalInset * 2;
        for (var index = 0; index < buttonWidths.Count; index++)
        {
            width += Math.Ceiling(buttonWidths[index]);
            if (index > 0) width += DelimiterWidth;
        }
        return width;
    }

    // One cell of the panel's grid.
    internal readonly record struct Position(double X, int Row, double Width);
}

// Buttons and the separators between them, wrapped into rows of fixed height. A separator that would
// stand at the start of a new row is collapsed.
internal sealed class RephraseActionPanel : Panel
{
    private readonly List<UIElement> buttons = [];
    private readonly List<UIElement> delimiters = [];
    private readonly List<double> buttonWidths = [];

    protected override Size MeasureOverride(Size availableSize)
    {
        CollectChildren();
        buttonWidths.Clear();
        foreach (var button in buttons)
        {
            button.Measure(new Size(double.PositiveInfinity, RephraseActionLayout.RowHeight));
            buttonWidths.Add(Math.Ceiling(button.DesiredSize.Width));
        }
        foreach (var delimiter in delimiters) delimiter.Measure(new Size(RephraseActionLayout.DelimiterWidth, 16));

        var preferred = RephraseActionLayout.PreferredWidth(buttonWidths);
        var width = double.IsInfinity(availableSize.Width) ? preferred : Math.Min(preferred, availableSize.Width);
        var positions = RephraseActionLayout.Positions(buttonWidths, Math.Max(8, width));
        // Rows start at zero and only grow, so the last cell's row plus one is the row count; with
        // no buttons the height is zero.
        var rows = positions.Count == 0 ? 0 : positions[^1].Row + 1;
        return new Size(width, rows * RephraseActionLayout.RowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        CollectChildren();
        buttonWidths.Clear();
        foreach (var button in buttons) buttonWidths.Add(Math.Ceiling(button.DesiredSize.Width));
        var positions = RephraseActionLayout.Positions(buttonWidths, finalSize.Width);
        for (var index = 0; index < positions.Count; index++)
        {
            var (x, row, width) = positions[index];
            var y = row * RephraseActionLayout.RowHeight;
            buttons[index].Arrange(new Rect(x, y, width, RephraseActionLayout.RowHeight));
            if (index == 0) continue;
            var delimiter = delimiters[index - 1];
            if (positions[index - 1].Row != row)
                delimiter.Arrange(new Rect(0, 0, 0, 0));
            else
                delimiter.Arrange(new Rect(x - RephraseActionLayout.DelimiterWidth, y + 3,
                    RephraseActionLayout.DelimiterWidth, 16));
        }
        return finalSize;
    }

    private void CollectChildren()
    {
        buttons.Clear();
        delimiters.Clear();
        foreach (UIElement child in InternalChildren)
        {
            if (child is Button) buttons.Add(child);
            else delimiters.Add(child);
        }
    }
}
