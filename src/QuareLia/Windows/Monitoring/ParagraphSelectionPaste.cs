/*
 * Rewrites a paragraph either by pasting over a verified selection or, failing that, through
 * ParagraphBackspacePaste. Apply first selects the paragraph and accepts the selection only when
 * it reads back equal to the paragraph once whitespace is squashed. On success, PasteOverSelection
 * puts the text on the clipboard, pastes, and polls ClipboardRoundTrip.SelectionStep, reselecting
 * and pasting again when told to. When the selection step never touched the field, the Backspace
 * write starts at the caller's caret. Otherwise the selection is collapsed to the paragraph's end,
 * and the Backspace write runs only after CaretSettlesAt confirms the caret sits there.
 */
using QuareLia.Windows.Controller;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

// Fixes a paragraph by selecting it and pasting the final text over it.
// When the selection does not hold the paragraph, the caret is put at the
// paragraph's end and the text is written with Backspace from there.
internal static class ParagraphSelectionPaste
{
    /// <summary>
    /// Twelve polls of 25 ms give CaretSettlesAt about 300 ms of waiting before it gives up.
    /// </summary>
    internal const int CaretPolls = 12;
    internal const int CaretPollMilliseconds = 25;

    /// <summary>
    /// A null BrowserHost makes this false whatever the framework id is.
    /// </summary>
    internal static bool Takes(TextSnapshot snapshot) =>
        snapshot.Application.BrowserHost != null && snapshot.FieldSignals.FrameworkId == "Chrome";

    internal static bool SelectionHoldsParagraph(string selected, string paragraph)
    {
        // An empty squashed paragraph never counts as held, so a whitespace-only paragraph cannot
        // pass by matching an empty selection.
        string squashed = ClipboardRoundTrip.WhitespaceSquashed(paragraph);
        return squashed.Length > 0 && ClipboardRoundTrip.WhitespaceSquashed(selected) == squashed;
    }

    internal static EditOutcome Apply(
        string field, int caret, TextRange paragraph, string finalText, bool moveToParagraphEnd,
        ITextSelection selection, IClipboardTransport clipboard, ISynthesizedKeys keys,
        Func<ParagraphBackspacePaste.FieldCaret?> read, Action<int> wait, CancellationToken token)
    {
        // Rejected before any selection, clipboard or key is touched.
        if (finalText.Length == 0 || paragraph.Location < 0 || paragraph.End > field.Length)
            return EditOutcome.Rejected;

        string expected = SpanSelection.WithoutByteOrderMark(field.Substring(paragraph.Location, paragraph.Length));
        var span = new SpanSelection(selection, field, wait);

        // Also serves as PasteOverSelection's reselect callback, so each repaste selects and
        // verifies the paragraph again at the original offsets.
        bool SelectParagraph() =>
            SelectionHoldsParagraph(span.SelectVerified(paragraph.Location, paragraph.Length, expected, true), expected);

        // A null read yields the field as captured at the start, which the paste polls take as no
        // change.
        string ReadField() => read()?.Text ?? field;

        if (SelectParagraph())
        {
            var (landed, writes) = PasteOverSelection(
                finalText, SelectParagraph, () => span.Collapse(paragraph.End), clipboard, keys, ReadField, wait, token);
            DevelopmentDiagnostics.DevNoticeLineFor("apply", () =>
                $"paragraph select+paste: −{SwiftText.Count(expected)}/+{SwiftText.Count(finalText)}, "
                + $"writes={writes}, landed={landed}");
            return landed ? EditOutcome.Applied : EditOutcome.FailedOrUnknown;
        }

        // Here the caller's caret is still where it was, so the Backspace write can start from it.
        if (!span.Touched)
            return ParagraphBackspacePaste.Apply(field, caret, paragraph, finalText, moveToParagraphEnd, clipboard, keys, read, wait, token);

        // Backspace from any other place would remove the wrong characters, so the caret must
        // first read at the paragraph's end.
        span.Collapse(paragraph.End);
        if (!CaretSettlesAt(field, paragraph.End, selection, read, wait, token))
        {
            DevelopmentDiagnostics.DevNoticeLineFor("apply", () => "paragraph select+paste: the selection did not hold the paragraph and the caret did not read at its end; nothing written");
            return EditOutcome.FailedOrUnknown;
        }

        DevelopmentDiagnostics.DevNoticeLineFor("apply", () => "paragraph select+paste: the selection did not hold the paragraph; Backspace write from its end");
        return ParagraphBackspacePaste.Apply(field, paragraph.End, paragraph, finalText, moveToParagraphEnd, clipboard, keys, read, wait, token);
    }

    // The caret reads at the offset in the unchanged field, with nothing
    // selected.
    private static bool CaretSettlesAt(
        string field, int offset, ITextSelection selection,
        Func<ParagraphBackspacePaste.FieldCaret?> read, Action<int> wait, CancellationToken token)
    {
        // The first check comes one wait after the collapse; a cancelled token ends the polling
        // with false.
        for (int poll = 0; poll < CaretPolls; poll++)
        {
            wait(CaretPollMilliseconds);
            if (token.IsCancellationRequested)
                return false;
            // The field must still equal the one Apply began with, the caret must be at the
            // offset, and the selection must read empty once byte order marks are removed.
            if (read() is { } now
                && now.Text == field
                && now.Caret == offset
                && SpanSelection.WithoutByteOrderMark(selection.SelectedText()).Length == 0)
                return true;
        }

        return false;
    }

    // Pastes the text over the selection and polls the field until the
    // paste lands, pasting again over a fresh selection when it does not;
    // the user's clipboard is put back unless something else wrote to it.
    private static (bool Landed, int Writes) PasteOverSelection(
        string text, Func<bool> reselect, Action collapse,
        IClipboardTransport clipboard, ISynthesizedKeys keys,
        Func<string> readField, Action<int> wait, CancellationToken token)
    {
        string fieldBefore = readField();
        // The user's clipboard is captured before Clear, and the sequence number is taken after
        // Write, so any later change means another writer.
        var saved = clipboard.Capture();
        clipboard.Clear();
        clipboard.Write(null, text);
        int sequence = clipboard.SequenceNumber;
        keys.Paste();
        int writes = 1;
        int polls = 0;
        bool landed = false;
        while (true)
        {
            wait(50);
            polls++;
            string field = readField();

            ClipboardRoundTrip.SelectionPasteStep Step(bool canRewrite) =>
                ClipboardRoundTrip.SelectionStep(text, field, fieldBefore, polls, writes, canRewrite);

            // A repaste is asked for again without rewriting when the token is cancelled or the
            // clipboard no longer holds this text.
            var step = Step(true);
            if (step == ClipboardRoundTrip.SelectionPasteStep.Repaste
                && (token.IsCancellationRequested || clipboard.SequenceNumber != sequence))
                step = Step(false);

            if (step == ClipboardRoundTrip.SelectionPasteStep.Landed)
            {
                landed = true;
                break;
            }

            if (step == ClipboardRoundTrip.SelectionPasteStep.Stop)
            {
                // The caret is collapsed only when the field is unchanged, so a partial change
                // keeps its own caret.
                if (readField() == fieldBefore)
                    collapse();
                break;
            }

            if (step == ClipboardRoundTrip.SelectionPasteStep.Repaste)
            {
                writes++;
                // Polls restart at zero so SelectionStep judges the new paste on its own timing.
                polls = 0;
                // When reselection fails nothing is pasted, but polling continues until
                // SelectionStep decides.
                if (!reselect())
                    DevelopmentDiagnostics.DevNoticeLineFor("apply", () => "paragraph select+paste: the paste did not land and the paragraph could not be selected again");
                else
                {
                    DevelopmentDiagnostics.DevNoticeLineFor("apply", () => "paragraph select+paste: the paste did not land; pasting again");
                    keys.Paste();
                }
            }
        }

        // When another writer has changed the clipboard, its contents are left as they are.
        if (clipboard.SequenceNumber == sequence)
            clipboard.Restore(saved);

        return (landed, writes);
    }
}
