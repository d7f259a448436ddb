namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Qt's plain-text spelling of a document's raw text, as QTextDocument::toPlainText gives it.
/// </summary>
internal static class QtPlainText
{
    /// <summary>
    /// Paragraph and line separators and the frame marks become "\n", a no-break space becomes a
    /// space. One unit for one unit, so offsets into the raw text stay valid.
    /// </summary>
    internal static string Of(string text) => string.Create(text.Length, text, static (span, source) =>
    {
        for (var index = 0; index < source.Length; index++)
        {
            span[index] = source[index] switch
            {
                '\u2029' or '\u2028' or '\uFDD0' or '\uFDD1' => '\n',
                '\u00A0' => ' ',
                var unit => unit,
            };
        }
    });
}
