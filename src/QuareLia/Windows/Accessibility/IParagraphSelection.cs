namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Selects a span of one paragraph of the live field, located by the paragraph's text, and reads
/// the selection back.
/// </summary>
internal interface IParagraphSelection
{
    bool Select(string paragraphText, int start, int length);

    string SelectedText();
}
