/*
 * Screen-coordinate math for the coachmark: whether a caret rectangle can anchor it, where a frame
 * goes beside the anchor inside the screen margins, and whether that frame stays inside the field.
 */
using System;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.UI;

internal static class RephraseCoachmarkGeometry
{
    internal static bool IsUsableAnchor(ScreenRect caret, ScreenRect field)
    {
        return double.IsFinite(caret.X) && double.IsFinite(caret.Y) && double.IsFinite(caret.Height) &&
               caret.Height > 0 && caret.X > (field.Width > 0 ? field.X : double.NegativeInfinity) + 1;
    }

    internal static ScreenRect Frame(ScreenRect anchor, double width, double height,
        ScreenRect screen, double gap, double margin)
    {
        // The frame starts right of the anchor plus the gap and is pulled left to keep the right
        // margin, but the left margin wins when the frame is too wide.
        var x = Math.Max(Math.Min(anchor.Right + gap, screen.Right - width - margin), screen.X + margin);
        var y = anchor.Y + anchor.Height / 2 - height / 2;
        y = Math.Max(screen.Y + margin, Math.Min(y, screen.Bottom - height - margin));
        return new ScreenRect(x, y, width, height);
    }

    internal static bool Fits(ScreenRect frame, ScreenRect anchor, ScreenRect field, double rightMargin)
    {
        return field.Width <= 0 || (frame.X >= anchor.Right - 0.5 && frame.Right <= field.Right - rightMargin);
    }
}
