/*
 * Builds and checks the text edits that replace one captured paragraph in a focused field.
 * AbsoluteParagraphRange lifts the paragraph's field-local range to document coordinates, and
 * MatchesPreparedSelection uses it to confirm that a later snapshot has exactly that paragraph
 * selected before anything is changed. The two paste-request builders and ReplacementSpans work
 * from the activation snapshot's text, never a later read, and MatchesAppliedResult compares the
 * after-snapshot with that same text spliced with the final text. All members are static and share
 * no state.
 */
namespace QuareLia.Windows.Monitoring;

using System.Globalization;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;

/// <summary>Transactional mutation adapter for an activation captured separately from its clipboard
/// snapshot. It revalidates the activation-time paragraph offset rather than trusting a later UIA
/// peek, replaces the existing range with clipboard-owned insertion, and then verifies absolute text
/// and selection. The controller owns the processing ↔ continuous-listening transition.</summary>
internal static class TextApplicationPolicy {
    /// <summary>
    /// Adds the snapshot's DocumentOffset to the paragraph's field-local start; checked makes an
    /// overflow throw instead of wrapping. For example, offset 100 and paragraph 12..17 give 112
    /// with length 5. The result is null when the offset is unknown.
    /// </summary>
    internal static TextRange? AbsoluteParagraphRange(WritingContext context) =>
        context.Snapshot.DocumentOffset is { } offset
            ? new TextRange(checked(offset + context.Paragraph.ParagraphRange.Location), context.Paragraph.ParagraphRange.Length)
            : null;
    /// <summary>
    /// Returns null for empty final text or a paragraph range outside the snapshot text. The
    /// plain-text side is the whole field with the paragraph swapped. The HTML payload keeps a null
    /// fragment null and falls back to the unchanged fragment when the rewrite returns null.
    /// </summary>
    internal static WholeFieldHtmlPaste.Request? HtmlPasteRequest(WritingContext origin, string finalText, bool includeFontFamily = false)
    {
        var currentText = origin.Snapshot.Text;
        var paragraph = origin.Paragraph.ParagraphRange;
        if (finalText.Length == 0 || paragraph.Location < 0 ||
            paragraph.End > currentText.Length) return null;
        var originalParagraph = currentText.Substring(paragraph.Location, paragraph.Length)
            .Replace("\uFEFF", "");
        return new WholeFieldHtmlPaste.Request(
            RichRunHtml.FieldReplacingParagraph(currentText, paragraph.Location, paragraph.Length, finalText),
            new WholeFieldHtmlPaste.Payload(fragment => fragment is null ? null :
                RichRunHtml.ReplacedHtml(fragment, originalParagraph, finalText, includeFontFamily) ?? fragment));
    }

    /// <summary>Baseless Slack delta blob for the revalidated authored paragraph.</summary>
    internal static (string Text, Func<byte[], byte[]>)? DeltaPasteRequest(
        WritingContext origin, string finalText,
        IReadOnlyList<string>? imageTexts = null)
    {
        var text = origin.Snapshot.Text;
        var paragraph = origin.Paragraph.ParagraphRange;
        // Same guards as the HTML request; the second element rewrites a clipboard blob against
        // the original paragraph.
        if (finalText.Length == 0 || paragraph.Location < 0 ||
            paragraph.End > text.Length) return null;
        var original = text.Substring(paragraph.Location, paragraph.Length)
            .Replace(ParagraphSuggestionPolicy.ByteOrderMark, "");
        return (RichRunHtml.FieldReplacingParagraph(
            text, paragraph.Location, paragraph.Length, finalText),
            blob => SlackDelta.ReplacedWebCustomData(blob, original, finalText, imageTexts));
    }

    /// <summary>
    /// False when either absolute selection end of the origin is unknown, whatever the given native
    /// offsets are.
    /// </summary>
    internal static bool MatchesNativeSelection(WritingContext origin, int start, int end) =>
        origin.Snapshot.AbsoluteSelectionStart is { } originStart && origin.Snapshot.AbsoluteSelectionEnd is { } originEnd &&
        start == originStart && end == originEnd;

    internal static bool MatchesPreparedSelection(WritingContext origin, WritingContext? prepared)
    {
        // A prepared snapshot counts only for the same field, offset and text, with no composition
        // in progress.
        if (prepared is null || prepared.Composition != CompositionState.Inactive ||
            prepared.Snapshot.Field != origin.Snapshot.Field ||
            prepared.Snapshot.DocumentOffset != origin.Snapshot.DocumentOffset ||
            prepared.Snapshot.Text != origin.Snapshot.Text) return false;
        var originRange = AbsoluteParagraphRange(origin);
        // The selection must cover exactly the absolute paragraph range, with the caret at either
        // end, so both selection directions pass.
        if (originRange is not { } range ||
            prepared.Snapshot.AbsoluteSelectionStart != range.Location ||
            prepared.Snapshot.AbsoluteSelectionEnd != range.End ||
            (prepared.Snapshot.AbsoluteCaretOffset != range.Location &&
             prepared.Snapshot.AbsoluteCaretOffset != range.End))
            return false;
        // The bounds checks run first so AsSpan cannot throw on a short or shifted text.
        var localStart = prepared.Snapshot.SelectionStart;
        return localStart >= 0 && prepared.Snapshot.SelectionLength == range.Length &&
            localStart + range.Length <= prepared.Snapshot.Text.Length &&
            prepared.Snapshot.Text.AsSpan(localStart, range.Length)
                .SequenceEqual(origin.Paragraph.ParagraphText);
    }

    /// <summary>Composer-relative grapheme-boundary replacement spans for a revalidated selected
    /// paragraph. Snapshotted editors allow multiple spans; activation-provenance editors use
    /// one span because their before snapshot exists only for the already-composed model.</summary>
    internal static IReadOnlyList<TextEdit> ReplacementSpans(
        TextRange paragraphRange, string paragraph, string finalText)
    {
        // No minimal edits means the paragraph already equals the final text, so nothing is
        // replaced.
        var minimal = TextEdits.Minimal(paragraph, finalText, 3);
        if (minimal.Count is 0) return [];

        var boundaries = TextElementBoundaries(paragraph);
        var edits = new List<TextEdit>(minimal.Count);
        // A cluster edit absorbs the text between its atoms so its match stays unique.
        var start = Floor(boundaries, minimal[0].Location);
        var replacement = new System.Text.StringBuilder().Append(paragraph, start, minimal[0].Location - start)
            .Append(minimal[0].Replacement);

        TextEdit Span(int from, int to)
        {
            var last = Ceiling(boundaries, to);
            replacement.Append(paragraph, to, last - to);
            return new TextEdit(checked(paragraphRange.Location + from), last - from, replacement.ToString());
        }

        var priorEnd = minimal[0].End;
        foreach (var edit in minimal.Skip(1))
        {
            var editStart = Floor(boundaries, edit.Location);
            // Edits whose element-aligned ranges touch are merged into one replacement, including
            // the original text between them.
            if (editStart < Ceiling(boundaries, priorEnd))
                // The previous edit's cluster reaches this atom: one absorbing cluster edit.
                replacement.Append(paragraph, priorEnd, edit.Location - priorEnd).Append(edit.Replacement);
            else
            {
                edits.Add(Span(start, priorEnd));
                start = editStart;
                replacement.Clear().Append(paragraph, start, edit.Location - start).Append(edit.Replacement);
            }
            priorEnd = edit.End;
        }
        edits.Add(Span(start, priorEnd));
        // Later spans come first, so applying them in order leaves earlier offsets valid.
        edits.Reverse(); // Right-to-left application accounts for length changes.
        return edits;
    }

    private static int[] TextElementBoundaries(string text)
    {
        // ParseCombiningCharacters gives the start of each text element. Appending text.Length
        // makes the end a boundary, so Ceiling of the end resolves; empty text yields just [0].
        var parsed = StringInfo.ParseCombiningCharacters(text);
        var boundaries = new int[parsed.Length + 1];
        parsed.AsSpan().CopyTo(boundaries);
        boundaries[^1] = text.Length;
        return boundaries;
    }

    /// <summary>The boundary at or before <paramref name="offset"/> (<paramref name="offset"/> itself when it is one).</summary>
    private static int Floor(int[] boundaries, int offset)
    {
        var match = Array.BinarySearch(boundaries, offset);
        // A miss gives the complement of the next larger index, so one less is the boundary before
        // the offset.
        return match >= 0 ? offset : boundaries[~match - 1];
    }

    /// <summary>The boundary at or after <paramref name="offset"/>.</summary>
    private static int Ceiling(int[] boundaries, int offset)
    {
        var match = Array.BinarySearch(boundaries, offset);
        return match >= 0 ? offset : boundaries[~match];
    }

    internal static bool MatchesAppliedResult(WritingContext origin, string finalText, WritingContext applied)
    {
        if (applied is null || applied.Composition != CompositionState.Inactive ||
            applied.Snapshot.Field != origin.Snapshot.Field ||
            applied.Snapshot.DocumentOffset != origin.Snapshot.DocumentOffset) return false;
        var range = origin.Paragraph.ParagraphRange;
        var text = origin.Snapshot.Text;
        // The expected text is the origin with the paragraph swapped. For example, "Hi there" with
        // paragraph 3..8 and final "you" gives "Hi you", and the caret must sit collapsed at 6.
        var expected = text[..range.Location] + finalText + text[range.End..];
        var caret = range.Location + finalText.Length;
        return applied.Snapshot.Text == expected && applied.Snapshot.SelectionStart == caret &&
            applied.Snapshot.SelectionLength == 0 && applied.Snapshot.CaretOffset == caret;
    }
}
