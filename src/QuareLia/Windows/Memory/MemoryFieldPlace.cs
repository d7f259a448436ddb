/*
 * Names a field's role and its rectangle, where Bottom adds Height to Y.
 */
namespace QuareLia.Windows.Memory;

internal readonly record struct MemoryFieldPlace(
    string Role,
    double X,
    double Y,
    double Width,
    double Height)
{
    internal double Bottom => Y + Height;
}
