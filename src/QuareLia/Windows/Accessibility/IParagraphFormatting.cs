namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Whether a span of one paragraph of the live field carries one formatting throughout.
/// </summary>
internal interface IParagraphFormatting
{
    bool IsUniform(string paragraphText, int start, int length);
}
