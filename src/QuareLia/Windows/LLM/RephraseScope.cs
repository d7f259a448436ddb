namespace QuareLia.Windows.LLM;

/// What a rephrase covers: the paragraph, or the text the user selected.
public enum RephraseScope
{
    Paragraph,
    WholeParagraph,
    Selection,
    ExplicitSelection,
}
