using System.Diagnostics;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

// Fixes a paragraph, a bulleted item, a table cell, an email body line,
// keeping the editor's own rich text outside the edited words.
//
// The paragraph is selected and copied. The copy's HTML fragment is
// rebuilt around the final words, and the result is pasted over the
// selection.
internal static class ParagraphHtmlPaste
{
    private const int DroppedSelectionRetries = 4;
    private const int DroppedSelectionRetryMilliseconds = 150;

    internal static EditOutcome Apply(
        string field,
        TextRange paragraph,
        string finalText,
        bool explicitStyles,
        ITextSelection selection,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Func<string> readField,
        Action<int> wait,
        CancellationToken token,
        bool clearSelectionBeforePaste = false,
        bool copiedPlainIsHtml = false,
        bool telegramMarkup = false,
        bool lastLineTakesLineBreak = false,
        bool inPlaceEditsAroundTags = false)
    {
        // An empty final text, or a range outside the field, is refused before anything is
        // selected or copied.
        if (finalText.Length == 0 || paragraph.Location < 0 || paragraph.End > field.Length)
            return EditOutcome.Rejected;

        var startedAt = Stopwatch.GetTimestamp();
        // The list marker stays in the field; only the words after it are selected and replaced,
        // so the editor keeps its own bullet or number.
        int markerLength = Accessibility.ListMarker.LeadingLength(field.Substring(paragraph.Location, paragraph.Length));
        if (markerLength > 0)
            paragraph = new TextRange(paragraph.Location + markerLength, paragraph.Length - markerLength);

        // The paragraph without its list marker. On the field's last line,
        // when the editor wants it, the line break before the paragraph is
        // selected with it, and the written text carries that break too.
        string paragraphText = SpanSelection.WithoutByteOrderMark(field.Substring(paragraph.Location, paragraph.Length));
        // A last line needs a break before it, at an offset above zero, with the paragraph running
        // to the field's end; a paragraph at offset 0 never takes the break.
        bool lastLine = lastLineTakesLineBreak
            && paragraph.Location > 0 && paragraph.End == field.Length
            && field[paragraph.Location - 1] == '\n';
        var range = lastLine
            ? new TextRange(paragraph.Location - 1, paragraph.Length + 1)
            : paragraph;
        string expected = lastLine ? "\n" + paragraphText : paragraphText;

        string written = lastLine ? "\n" + finalText : finalText;

        var span = new SpanSelection(selection, field, wait);
        // A selection the editor dropped reads back empty; it is taken
        // again a few times before the result is judged.
        string selected = span.SelectVerified(range.Location, range.Length, expected, true);
        // Retries only while the selection was applied but reads back empty; a selection that
        // reads different text is not retried and is judged below.
        for (int attempt = 0;
            attempt < DroppedSelectionRetries && span.Touched && selected.Length == 0 && expected.Length > 0;
            attempt++)
        {
            wait(DroppedSelectionRetryMilliseconds);
            selected = span.SelectVerified(range.Location, range.Length, expected, true);
        }

        // Nothing has been touched yet, so the caller may still try another way of writing.
        if (!span.Touched)
            return EditOutcome.Rejected;

        // An empty read is let through here: the copy below is then the only check that the
        // paragraph is what was selected.
        if (selected.Length > 0 && !selected.CanonicallyEqual(expected))
        {
            DevelopmentDiagnostics.DevNoticeLineFor("apply", () => "paragraph html paste: the selection is not the paragraph; skipped, draft intact");
            span.Collapse(paragraph.End);
            return EditOutcome.FailedOrUnknown;
        }

        var selectedAt = Stopwatch.GetTimestamp();
        // The user's clipboard is captured before anything is cleared, and every return from here
        // on either restores it or leaves it to the round-trip decision.
        var saved = clipboard.Capture();
        // Clearing first means an HTML read that is not empty can only come from this copy, not
        // from what the user had.
        clipboard.Clear();
        keys.Copy();

        // Microsoft Word fills CF_HTML well after Ctrl+C returns, so one
        // read at a fixed instant races the copy.
        string? html = null;
        // Up to 24 reads 25 ms apart, about 600 ms, before the copy is taken as having no HTML.
        for (int poll = 0; poll < 24 && html == null; poll++)
        {
            if (token.IsCancellationRequested)
                return Bail(span, paragraph, clipboard, saved);
            wait(25);
            string? read = clipboard.ReadHtml();
            html = read != null && read.Length > 0 ? read : null;
        }
        var copiedAt = Stopwatch.GetTimestamp();
        string plain = (clipboard.ReadPlain() ?? "").Replace("\r\n", "\n");

        string copied = copiedPlainIsHtml
            ? NotionRichText.PlainText(plain)
            : plain;
        // The plain copy is the check: a paste over a wrong selection would overwrite other text.
        if (!CopyIsParagraph(copied, paragraphText, finalText))
        {
            DevelopmentDiagnostics.DevNoticeLineFor("apply", () => "paragraph html paste: the copy is not the paragraph; skipped, draft intact");
            return Bail(span, paragraph, clipboard, saved);
        }

        // A copy with no HTML reaches here with html null; the fragment is then empty and the
        // rebuild works from plain text alone.
        string fragment = ClipboardHtml.Fragment(html!) ?? "";

        // Where the rewrite comes down to edits between the paragraph's
        // tags, they are written in place instead of pasting the paragraph.
        if (inPlaceEditsAroundTags)
        {
            var (edits, badTag) = InPlaceEdits.ForParagraph(
                field.Substring(paragraph.Location, paragraph.Length), finalText, fragment);
            if (edits != null)
            {
                // The in-place path makes its own clipboard writes, so the user's clipboard is put
                // back before it starts.
                clipboard.Restore(saved);
                return InPlaceSpanPaste.ApplyEdits(
                    field,
                    paragraph.Location,
                    paragraph.Length,
                    edits,
                    selection,
                    clipboard,
                    keys,
                    () => new InPlaceSpanPaste.FieldRead(readField(), null, null),
                    wait,
                    token);
            }

            if (badTag)
            {
                DevelopmentDiagnostics.DevNoticeLineFor("apply", () => "paragraph html paste: a tag no paste keeps, which the rewrite cannot be written around; skipped, draft intact");
                return Bail(span, paragraph, clipboard, saved);
            }
        }

        // When no graft fits the copy, the plain final text is written, with its leading break on
        // a last line.
        string graftedText = GraftOnto(copied, paragraphText, finalText) ?? written;

        string? reformatted = telegramMarkup
            ? TelegramWebRichText.ReformattedHtml(fragment, graftedText)
            : explicitStyles
                ? RichRunHtml.ReformattedHtmlExplicit(fragment, graftedText, null, false)
                : NotionRichText.ReformattedHtml(fragment, graftedText, true, true);

        // The source markers are read before the clear below wipes them, then written back with
        // the rebuilt HTML.
        var sourceMarkers = explicitStyles
            ? clipboard.ReadSourceMarkers()
            : Array.Empty<ClipboardFlavour>();
        clipboard.Clear();
        // A rebuild that gave no HTML is written as plain text only.
        clipboard.Write(
            reformatted != null ? ClipboardHtml.Envelope(reformatted) : null,
            graftedText,
            sourceMarkers);
        // Read after this write; a different number later means something else wrote to the
        // clipboard.
        int sequence = clipboard.SequenceNumber;
        var rebuiltAt = Stopwatch.GetTimestamp();

        if (clearSelectionBeforePaste)
        {
            // The selection is cleared with Backspace first, and the field
            // is read until it shows the change.
            string before = readField();
            // Backspace removes the selection; the poll waits up to 20 × 10 ms for the field to
            // change, and goes on to paste even if it never does.
            keys.Backspace(1);
            for (int poll = 0; poll < 20; poll++)
            {
                wait(10);
                if (readField() != before)
                    break;
            }
        }

        var clearedAt = Stopwatch.GetTimestamp();

        // The field before the paste, to tell when the paste has landed.
        string fieldBefore = readField();
        var readAt = Stopwatch.GetTimestamp();
        keys.Paste();
        // Up to 40 checks 50 ms apart; the last one is marked final so the round-trip can decide
        // without another wait.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            var decision = ClipboardRoundTrip.Restore(
                clipboard.SequenceNumber, sequence,
                readField() != fieldBefore, attempt == 39);
            if (decision == ClipboardRoundTrip.RestoreDecision.Restore)
            {
                clipboard.Restore(saved);
                TimingLine(attempt + 1);
                return EditOutcome.Applied;
            }

            if (decision == ClipboardRoundTrip.RestoreDecision.Abandon)
            {
                TimingLine(attempt + 1);
                return EditOutcome.Applied;
            }

            wait(50);
        }

        // Reached only if no decision came in 40 checks; the paste was sent, so the write counts
        // as applied.
        TimingLine(40);
        return EditOutcome.Applied;

        // What each step of the write cost, for diagnosis.
        void TimingLine(int polls)
        {
            DevelopmentDiagnostics.DevNoticeLineFor("apply", () =>
                $"paragraph html paste: selectMs={Milliseconds(startedAt, selectedAt)} "
                + $"copyMs={Milliseconds(selectedAt, copiedAt)} "
                + $"rebuildMs={Milliseconds(copiedAt, rebuiltAt)}"
                + (clearSelectionBeforePaste ? $" clearMs={Milliseconds(rebuiltAt, clearedAt)}" : "")
                + $" readMs={Milliseconds(clearedAt, readAt)} "
                + $"landedMs={Milliseconds(readAt, Stopwatch.GetTimestamp())} polls={polls}");
        }
    }

    private static long Milliseconds(long from, long to) => (long)Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;

    /// <summary>
    /// Puts the caret at the paragraph's end, leaving nothing selected, and returns the user's
    /// clipboard.
    /// </summary>
    private static EditOutcome Bail(
        SpanSelection span,
        TextRange paragraph,
        IClipboardTransport clipboard,
        IReadOnlyList<ClipboardFlavour> saved)
    {
        span.Collapse(paragraph.End);
        clipboard.Restore(saved);
        return EditOutcome.FailedOrUnknown;
    }

    // A leading list marker, removed from both sides before the comparison.
    private static readonly string VerifyMarkerPattern = "^(\\[[ xX]?\\]|[*+-]|[0-9]+[.)]|[•◦▪‣⁃])\\s+";

    internal static bool CopyIsParagraph(string copied, string expected, string finalText)
    {
        // The copy is the paragraph when both read the same once normalized,
        // when the final text can be grafted onto the copy, or when each
        // restates the other.
        string copy = NormalizeForVerify(copied);
        string paragraph = NormalizeForVerify(expected);
        // Any one of the three tests is enough; restating is required both ways so a copy holding
        // only part of the paragraph does not pass.
        return copy.CanonicallyEqual(paragraph) || GraftOnto(copied, expected, finalText) != null
            || (SuggestionEngine.ParagraphRestates(paragraph, copy) && SuggestionEngine.ParagraphRestates(copy, paragraph));
    }

    // The text to paste: the copy with its last line replaced by the final
    // text, the copy with its trailing words replaced by it, or the final
    // text without its list marker when the copy carries none.
    internal static string? GraftOnto(string copied, string expected, string finalText) =>
        GraftedBlock(copied, expected, finalText) ?? SuffixGraft(copied, expected, finalText)
        ?? StrippedListMarker(copied, expected, finalText);

    // A copy without a list marker that is the paragraph takes the final
    // text without its marker.
    private static string? StrippedListMarker(string copied, string expected, string finalText)
    {
        int textMarker = ListMarker.LeadingLength(finalText);
        // Only a final text that adds a marker the copy lacks, over a copy that is otherwise the
        // paragraph.
        if (textMarker <= 0 || ListMarker.LeadingLength(copied) > 0
            || !NormalizeForVerify(copied).CanonicallyEqual(NormalizeForVerify(expected)))
            return null;
        return finalText.Substring(textMarker);
    }

    internal static string NormalizeForVerify(string text)
    {
        // These characters differ between the field and the copy without changing the text, so
        // they are dropped or made plain spaces before comparing.
        string normalized = text.Replace(ByteOrderMark, "").Replace(ZeroWidthSpace, "").Replace(NoBreakSpace, " ");
        normalized = IcuRegex.Replace(normalized, "\\s+", " ", false).TrimmingWhitespaces();
        // Only one leading marker is removed; the pattern is anchored at the start.
        return SwiftRegex.RangeOf(normalized, VerifyMarkerPattern, false) is (int, int) range
            ? normalized.Substring(0, range.Item1) + normalized.Substring(range.Item2)
            : normalized;
    }

    // A copy of several lines whose last non-blank line is the paragraph:
    // that line is replaced by the final text and the others are kept.
    private static string? GraftedBlock(string copied, string expected, string finalText)
    {
        // A single-line copy is left to the other grafts.
        string[] lines = copied.Replace(ByteOrderMark, "").Split('\n');
        if (lines.Length <= 1)
            return null;

        // Trailing blank lines are skipped, so a copy ending in a line break still matches its
        // last text line.
        int last = Array.FindLastIndex(lines, line => line.TrimmingWhitespaces().Length > 0);
        if (last < 0 || !NormalizeForVerify(lines[last]).CanonicallyEqual(NormalizeForVerify(expected)))
            return null;

        lines[last] = finalText;
        return string.Join("\n", lines);
    }

    private static string? SuffixGraft(string copied, string expected, string finalText)
    {
        // Words are letter runs with inner apostrophes, or digit runs; punctuation and spacing are
        // ignored in the match.
        var copyWords = IcuRegex.Matches(copied, "\\p{L}+(?:['’]\\p{L}+)*|\\p{N}+", false);
        var expectedWords = IcuRegex.Matches(NormalizeForVerify(expected), "\\p{L}+(?:['’]\\p{L}+)*|\\p{N}+", false)
            .Select(match => NormalizeForVerify(expected).Substring(match.Index, match.Length).Lowercased())
            .ToArray();
        // The copy's last words must be the paragraph's words, at least
        // three of them, with more before them: what comes before is kept
        // and the final text replaces the paragraph's words.
        if (expectedWords.Length < 3 || copyWords.Count <= expectedWords.Length)
            return null;

        int start = copyWords.Count - expectedWords.Length;
        for (int i = 0; i < expectedWords.Length; i++)
        {
            var match = copyWords[start + i];
            if (!copied.Substring(match.Index, match.Length).Lowercased().CanonicallyEqual(expectedWords[i]))
                return null;
        }

        // Everything after the first matched word is replaced, including any trailing punctuation
        // in the copy.
        return copied.Substring(0, copyWords[start].Index) + finalText;
    }

    // U+FEFF, U+200B and U+00A0, as strings.
    private static readonly string ByteOrderMark = '\uFEFF'.ToString();
    private static readonly string ZeroWidthSpace = '\u200B'.ToString();
    private static readonly string NoBreakSpace = '\u00A0'.ToString();
}
