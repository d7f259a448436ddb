namespace QuareLia.Windows.Accessibility;

/// <summary>
/// The sole caret-scoped shape prepared from live accessibility evidence.
/// Reading this shape performs no accessibility, file, network or process work.
/// </summary>
public sealed record ParagraphDraftSnapshot(
    string FullText,
    int CaretUtf16,
    TextRange ParagraphRange,
    string ParagraphText,
    int CaretInParagraph,
    string BeforeCaret,
    string AfterCaret)
{
    public const int MaximumDraftLength = 4000;

    /// <summary>
    /// Prepares the current explicit paragraph demarcated by LF, CRLF, CR, VT,
    /// FF, NEL, LS or PS. An expanded selection utilizes its start endpoint.
    /// A caret inside a CRLF pair, or outside the text, is rejected.
    /// </summary>
    public static ParagraphDraftSnapshot? From(TextSnapshot field)
    {
        var text = field.Text;
        // With a nonempty selection the caret is taken as the selection start, whatever the
        // reported caret offset.
        var caret = field.SelectionLength > 0 ? field.SelectionStart : field.CaretOffset;
        var start = 0;
        var end = text.Length;
        for (var index = 0; index < text.Length;)
        {
            var separator = SeparatorLength(text, index);
            if (separator == 0)
            {
                index++;
                continue;
            }

            var separatorEnd = index + separator;
            // A caret strictly between CR and LF is ambiguous and gives no snapshot.
            if (caret > index && caret < separatorEnd) return null;
            // A separator ending at or before the caret begins the paragraph; the first one at or
            // after the caret ends it.
            if (separatorEnd <= caret) start = separatorEnd;
            else if (index >= caret)
            {
                end = index;
                break;
            }

            index = separatorEnd;
        }

        // These checks also reject a caret beyond the text, since end never exceeds the text
        // length.
        if (field.SelectionLength < 0 || start > caret || caret > end ||
            field.SelectionStart < start || field.SelectionStart > end)
            return null;

        var range = new TextRange(start, end - start);
        // Before and after caret span the full text, not only the paragraph, e.g. "ab\ncd" with
        // caret 4 gives paragraph "cd" and before "ab\nc".
        return new(text, caret, range, text[range.Location..range.End], caret - start,
            text[..caret], text[caret..]);
    }

    private static int SeparatorLength(string text, int index) => text[index] switch
    {
        '\r' when index + 1 < text.Length && text[index + 1] == '\n' => 2,
        '\n' or '\r' or '\u000B' or '\u000C' or '\u0085' or '\u2028' or '\u2029' => 1,
        _ => 0,
    };

    /// <summary>
    /// Text before the caret on its current paragraph.
    /// </summary>
    public string BeforeCaretParagraph =>
        // Clamping keeps the property valid even in safety fixtures that
        // deliberately test a broken paragraph's range/caret relation.
        ParagraphText[..Math.Clamp(CaretInParagraph, 0, ParagraphText.Length)];
}
