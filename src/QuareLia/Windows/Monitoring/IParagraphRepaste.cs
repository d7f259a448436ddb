namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The select-and-paste retry of a paragraph whose native write could not be confirmed. A seam so
/// tests can turn the retry off or watch it.
/// </summary>
internal interface IParagraphRepaste
{
    EditOutcome Apply(string finalText, ParagraphSelectPaste.Selection selection, Func<string> readField, CancellationToken token);
}
