/*
 * Rectangle from origin and size; X 10 with Width 5 gives MaxX 15.
 */
namespace QuareLia.Windows.Accessibility;

public readonly record struct ElementFrame(
    double X,
    double Y,
    double Width,
    double Height)
{
    public double MinX => X;
    public double MaxX => X + Width;
    public double MinY => Y;
    public double MaxY => Y + Height;
}
