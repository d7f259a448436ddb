namespace QuareLia.Windows.Accessibility;

// Places the caret from the characters beside it, or inside its field when no character is known.
internal static class GeckoCaret
{
    // The caret takes the height of the neighbouring character and its own width. When the caret already
    // sits at a neighbour's spot, it keeps its own bounds.
    internal static ScreenRect Current(
        ScreenRect caret,
        ScreenRect? before,
        ScreenRect? after,
        ScreenRect field)
    {
        // The spot after the previous character starts at its right edge; the spot of the next
        // character starts at its left edge.
        ScreenRect? beforeSpot = before is { } a && a.IsValid
            ? new ScreenRect(a.Right, a.Y, caret.Width, a.Height)
            : null;
        ScreenRect? afterSpot = after is { } b && b.IsValid
            ? new ScreenRect(b.X, b.Y, caret.Width, b.Height)
            : null;
        return beforeSpot is null && afterSpot is null
            ? InField(caret, field)
            : SameSpot(caret, beforeSpot) || SameSpot(caret, afterSpot) ? caret : beforeSpot ?? afterSpot!.Value;
    }

    // Two spots are the same when they share a line and lie within a line's height of each other.
    private static bool SameSpot(ScreenRect caret, ScreenRect? spot) =>
        spot is { } found && caret.Y < found.Bottom && found.Y < caret.Bottom &&
        Math.Abs(caret.X - found.X) <= Math.Max(caret.Height, found.Height);

    // A caret inside the field, or within a line's height of it, keeps its spot; otherwise it is moved to
    // the start of the field.
    private static ScreenRect InField(ScreenRect caret, ScreenRect field)
    {
        if (!field.IsValid || field.Width <= 0)
        {
            return caret;
        }
        // The caret is not made taller than the field.
        double height = Math.Min(caret.Height, field.Height);
        bool at = caret.Y < field.Bottom && field.Y < caret.Bottom &&
            caret.X >= field.X - height && caret.X <= field.Right + height;
        return at ? caret : new ScreenRect(
            field.X,
            field.Height < height * 2 ? field.Y + (field.Height - height) / 2 : field.Y,
            caret.Width,
            height);
    }
}
