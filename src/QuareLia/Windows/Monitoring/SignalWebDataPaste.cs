namespace QuareLia.Windows.Monitoring;

using Context;
using Accessibility;
using Controller;
using LLM;

/// <summary>
/// The paste path for a rich web view. The field's own rich clipboard data is copied, patched
/// with the new text and pasted back. The first attempt selects and verifies only the changed
/// span. If that fails, the whole field is selected and rebuilt.
/// The user's clipboard is captured first and restored after the paste, unless a newer item
/// has arrived in the meantime.
/// </summary>
internal static class SignalWebDataPaste
{
    /// <summary>
    /// The paragraph's single contiguous edit, placed in field coordinates. An empty edit takes
    /// in one neighbouring character. The span then grows over whitespace at either end, at
    /// most eight steps in total, and never across a line break. Returns null when there is no
    /// single edit, when the edit is too large, or when the span boundary is not safe.
    /// </summary>
    internal static (int Start, int Length, string Original, string Replacement)? Span(
        string field, TextRange paragraph, string finalText)
    {
        // The edit is computed on the paragraph alone, so its location is relative to the
        // paragraph and must be shifted by paragraph.Location below.
        var edit = TextEdits.Contiguous(field.Substring(paragraph.Location, paragraph.Length), finalText);
        // Edits above 8000 characters on either side are refused, so the whole-field rebuild
        // handles them instead.
        if (edit is not TextEdit made || made.Length > 8000 || SwiftText.Count(made.Replacement) > 8000)
        {
            return null;
        }

        var start = paragraph.Location + made.Location;
        var length = made.Length;
        var replacement = made.Replacement;
        if (length == 0)
        {
            // An empty span cannot be selected, so it takes in the following character, or the
            // preceding one at the field end. For example, an insertion at 10 becomes start 10,
            // length 1, with field[10] appended to the replacement.
            if (start < field.Length) { length = 1; replacement += field[start]; }
            else if (start > 0) { start--; length = 1; replacement = field[start] + replacement; }
        }

        // A span edge on whitespace is widened by one field character per step, capped at eight
        // steps in total across both ends.
        for (var grown = 0; grown < 8; grown++)
        {
            var leading = SwiftText.First(replacement);
            // The span never grows over a line break, so the selection stays inside one line.
            if (leading is not null && SwiftText.IsWhitespace(leading) && start > 0 && field[start - 1] != '\n')
            {
                start--;
                length++;
                replacement = field[start] + replacement;
                continue;
            }

            var trailing = SwiftText.Last(replacement);
            if (trailing is not null && SwiftText.IsWhitespace(trailing) && start + length < field.Length && field[start + length] != '\n')
            {
                replacement += field[start + length];
                length++;
                continue;
            }

            break;
        }
        // The original text is stripped of byte order marks so that it compares against the
        // read-back selection, which is stripped the same way.
        return length > 0 && start + length <= field.Length && replacement.Length != 0
            && InPlaceSpanPaste.SpanBoundarySafe(start + length, paragraph.End, field.Length)
            ? (start, length, SpanSelection.WithoutByteOrderMark(field.Substring(start, length)), replacement)
            : null;
    }

    internal static EditOutcome Apply(
        string field, TextRange paragraph, string finalText,
        ITextSelection selection, IClipboardTransport clipboard, ISynthesizedKeys keys,
        Func<string> readField, Action<int> wait,
        CancellationToken token)
    {
        if (finalText.Length == 0 || paragraph.Location < 0 || paragraph.End > field.Length)
        {
            return EditOutcome.Rejected;
        }
        var original = field.Substring(paragraph.Location, paragraph.Length);
        var fieldAfter = RichRunHtml.FieldReplacingParagraph(field, paragraph.Location, paragraph.Length, finalText);

        // The expected caret and field after the edit are computed once and shared by both paths.
        var caretAfter = paragraph.Location + finalText.Length;
        var spans = new SpanSelection(selection, field, wait);
        var writer = new Write(clipboard, keys, readField, wait);
        // The span path runs first. The whole-field rebuild runs only when no span could be formed
        // or the span patch returned false.
        if (Span(field, paragraph, finalText) is (var start, var length, var spanOriginal, var replacement)
            && PatchSpan((start, length, spanOriginal, replacement), spans, writer, (caretAfter, fieldAfter), selection))
        {
            return Logged(EditOutcome.Applied, "span patched in place");
        }

        // A stop requested while the span patch ran must not fall through to the whole-field rebuild.
        if (token.IsCancellationRequested)
        {
            // Once a selection has been made, the field may no longer match what was read, so the
            // outcome is unknown rather than rejected.
            return spans.Touched ? EditOutcome.FailedOrUnknown : EditOutcome.Rejected;
        }

        if (!RebuildField(original, finalText, writer, (caretAfter, fieldAfter), selection))
        {
            return Logged(EditOutcome.FailedOrUnknown, "no payload; draft left as it was");
        }

        return Logged(EditOutcome.Applied, "whole field rebuilt");
    }

    /// <summary>
    /// Selects and verifies the span, then pastes the patched copy of its rich data.
    /// If the selection does not match, the caret is collapsed at the span start and false is returned.
    /// </summary>
    private static bool PatchSpan(
        (int Start, int Length, string Original, string Replacement) span,
        SpanSelection spans, Write write, (int Caret, string After) caretAfter, ITextSelection selection)
    {
        // Canonical comparison tolerates differences in normalisation between the read-back text
        // and the field text.
        if (!SwiftText.CanonicallyEqual(
            spans.SelectVerified(span.Start, span.Length, span.Original), span.Original))
        {
            // Collapsing clears the wrong selection before the rebuild selects everything.
            spans.Collapse(span.Start);
            return false;
        }

        // The user's clipboard is captured before the copy overwrites it, and every path after
        // this either restores it or hands it to PasteAndRestore.
        var saved = write.Clipboard.Capture();
        if (write.Copy() is (var payload, var source)
            && SignalRichText.PatchedSpanWebCustomData(payload, span.Replacement) is byte[] customData)
        {
            // The copy source flavours are kept on the span paste. The field rebuild passes none.
            write.PasteAndRestore(saved, customData, span.Replacement, source, false,
                caretAfter, selection);
            return true;
        }
        write.Clipboard.Restore(saved);
        return false;
    }

    private static bool RebuildField(string rawParagraph, string finalText,
        Write write, (int Caret, string After) caretAfter, ITextSelection selection)
    {
        var saved = write.Clipboard.Capture();
        // The whole field must be selected before copying, so that the rebuild patches the
        // complete rich data.
        write.Keys.SelectAll();
        if (write.Copy() is (var payload, var source)
            && SignalRichText.ReplacedWebCustomData(payload, rawParagraph, finalText) is byte[] customData)
        {
            write.PasteAndRestore(saved, customData, finalText, Array.Empty<ClipboardFlavour>(), true,
                caretAfter, selection);
            return true;
        }
        // Leaving it selected would make the next real Backspace destroy the draft.
        write.Clipboard.Restore(saved);
        // Moving right once collapses the select-all selection to a caret.
        write.Keys.Right(1);
        return false;
    }

    private static EditOutcome Logged(EditOutcome outcome, string path)
    {
        DevelopmentDiagnostics.DevNoticeLineFor("apply", () => $"signal web data paste: {path} ({outcome})");

        return outcome;
    }

    /// <summary>
    /// The clipboard round-trip both the span row and the field row share.
    /// </summary>
    private sealed class Write(IClipboardTransport clipboard, ISynthesizedKeys keys, Func<string> readField, Action<int> wait)
    {
        internal IClipboardTransport Clipboard => clipboard;
        internal ISynthesizedKeys Keys => keys;

        /// <summary>
        /// The selection with its own web data attached, as the app wrote it when copying.
        /// Null when no new sequence appeared or the view recorded no custom type.
        /// </summary>
        internal (byte[] Payload, IReadOnlyList<ClipboardFlavour> Source)? Copy()
        {
            // The sequence number is read before the copy. A change in it is the only sign that
            // the copy landed.
            var sequence = clipboard.SequenceNumber;
            keys.Copy();
            // Polls 24 times at 25 ms, about 600 ms in total, before giving up.
            for (var attempt = 0; attempt < 24; attempt++)
            {
                wait(25);
                if (clipboard.SequenceNumber != sequence)
                {
                    // An empty custom payload counts as no copy, because nothing could be patched.
                    return clipboard.ReadCustomData() is byte[] payload and { Length: > 0 }
                        ? (payload, clipboard.ReadCopySource())
                        : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts the payload on the clipboard and pastes it. Then it watches the field and the
        /// clipboard, and lets the shared round-trip policy decide whether to restore the
        /// saved clipboard.
        /// </summary>
        internal void PasteAndRestore(IReadOnlyList<ClipboardFlavour> saved, byte[] payload, string plain, IReadOnlyList<ClipboardFlavour> source, bool selectAllFirst,
            (int Caret, string After) caretAfter, ITextSelection selection)
        {
            // The clipboard is cleared first so that no stale flavours from the copy sit alongside
            // the new payload.
            clipboard.Clear();
            clipboard.WriteCustomData(payload, plain, source);
            // This sequence identifies the clipboard item written here. A later number means
            // something else wrote to the clipboard.
            var payloadSequence = clipboard.SequenceNumber;
            // The field is read before the paste so that a change can be detected.
            var before = readField();
            if (selectAllFirst)
            {
                keys.SelectAll();
            }

            // The wait is longer after select-all, to let the selection settle before pasting.
            wait(selectAllFirst ? 45 : 30);
            keys.Paste();

            // Once the field shows the expected text, the caret is placed once after the edit.
            var placed = false;
            // Polls 40 times at 50 ms, about 2 s. On the last attempt the round-trip policy is
            // told that time has run out.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                var now = readField();
                var changed = now != before;
                // The caret is placed only when the field exactly matches the expected result, and
                // only once.
                if (!placed && changed && now == caretAfter.After)
                {
                    placed = selection.Select(caretAfter.Caret, 0, now);
                }

                // The restore decision is shared with the other clipboard round-trip paths.
                switch (ClipboardRoundTrip.Restore(clipboard.SequenceNumber, payloadSequence,
                    changed, attempt == 40 - 1))
                {
                    // The function returns as soon as a decision is made. Any other decision keeps
                    // polling.
                    case ClipboardRoundTrip.RestoreDecision.Restore:
                        clipboard.Restore(saved);
                        return;
                    case ClipboardRoundTrip.RestoreDecision.Abandon:
                        return;
                }
                wait(50);
            }
        }
    }
}
