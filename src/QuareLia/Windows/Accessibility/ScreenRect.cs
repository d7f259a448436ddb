namespace QuareLia.Windows.Accessibility;

/// <summary>
/// A rectangle in screen pixels. Edges are X to X+Width and Y to Y+Height; a rect at 10,20 sized
/// 30x40 has Right 40 and Bottom 60.
/// </summary>
public record struct ScreenRect(
    double X,
    double Y,
    double Width,
    double Height)
{
    public readonly double Right => X + Width;

    public readonly double Bottom => Y + Height;

    /// <summary>
    /// Finite, with a height and no negative width. A caret of width 0 is valid; the default
    /// (empty) rect and an inverted one are not.
    /// </summary>
    public readonly bool IsValid =>
        double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Width) && double.IsFinite(Height) &&
        Width >= 0 && Height > 0;
}
