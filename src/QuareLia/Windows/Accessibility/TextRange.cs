namespace QuareLia.Windows.Accessibility;

/// <summary>
/// A UTF-16 half-open range within the complete native multiline value.
/// </summary>
public readonly record struct TextRange(int Location, int Length)
{
    /// <summary>
    /// Checked addition throws on overflow instead of wrapping to a negative end.
    /// </summary>
    public int End => checked(Location + Length);
}
