using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuareLia.Windows.Monitoring;

// Paragraph replacement on fields that reject direct writes. The caret is
// first moved to the paragraph's end, and the move is checked against the
// field before anything is deleted. Then the paragraph is backspaced, any
// over- or under-deletion is repaired, and the replacement is pasted. The
// user's clipboard is restored once the paste is known to have landed.
// Nothing is deleted unless the caret sits exactly at the paragraph's end.
// All counts are in characters as SwiftText splits them, not UTF-16 units.
internal static class ParagraphBackspacePaste
{
    internal readonly record struct Keystrokes(int MoveRightCount, int BackspaceCount);

    internal readonly record struct Repair(int ExtraBackspaceCount, string PastePrefix);

    internal readonly record struct FieldCaret(string Text, int Caret);

    internal const int CaretPollMilliseconds = 25;
    internal const int CaretPolls = 8;        // 200 ms: a host reads the caret back within a few frames
    internal const int SettlePollMilliseconds = 25;
    // Extra backspaces are held back until the text before the caret has
    // read the same four times in a row, for at most sixteen polls.
    internal const int StrandedStableReads = 4;
    internal const int StrandedHoldPolls = 16;
    // Pause between single Right presses when the caret lags behind them.
    internal const int SpacedRightMilliseconds = 20;

    internal static Keystrokes ReplaceKeystrokes(int caret, TextRange paragraph, bool moveToParagraphEnd = true)
    {
        // The caret is clamped into the paragraph and brought to its end
        // before the whole paragraph is backspaced; callers whose caret
        // already sits there pass false and send no Right presses.
        int end = paragraph.Location + paragraph.Length;
        int selection = Math.Max(paragraph.Location, Math.Min(caret, end));
        return new Keystrokes(MoveRightCount: moveToParagraphEnd ? Math.Max(0, end - selection) : 0,
                              BackspaceCount: paragraph.Length);
    }

    // The delete counts as settled unless more than eight characters
    // still follow the expected prefix and they begin like the
    // replacement, i.e. the old paragraph is still in place.
    internal static bool DeleteLooksSettled(string beforeCaretAfterDelete, string expectedPrefixBeforeParagraph, string finalText)
    {
        if (!beforeCaretAfterDelete.HasPrefix(expectedPrefixBeforeParagraph)) return true;
        string after = beforeCaretAfterDelete.DroppingFirst(expectedPrefixBeforeParagraph.Count());
        // Eight characters or fewer left over are taken as the settled state and handed to
        // PostDeleteRepair.
        if (after.Count() <= 8) return true;
        return !after.Prefix(8).FoldingDiacriticsAndCase().CanonicallyEqual(
               finalText.Prefix(8).FoldingDiacriticsAndCase());
    }

    internal static Repair PostDeleteRepair(string beforeCaretAfterDelete, string expectedPrefixBeforeParagraph, string finalText)
    {
        // With nothing before the paragraph and nothing before the caret, no repair is
        // needed.
        if (expectedPrefixBeforeParagraph.Length == 0 && beforeCaretAfterDelete.Length == 0) return new Repair(0, "");
        if (beforeCaretAfterDelete.CanonicallyEqual(expectedPrefixBeforeParagraph)) return new Repair(0, "");
        if (beforeCaretAfterDelete.HasPrefix(expectedPrefixBeforeParagraph))
        {
            // Too little was deleted: the leftover is backspaced only when
            // it is short and reads like the start of the replacement.
            string extra = beforeCaretAfterDelete.DroppingFirst(expectedPrefixBeforeParagraph.Count());
            int count = extra.Count();
            // More than eight leftover characters is treated as an unfinished delete rather than
            // under-deletion, and left alone.
            if (extra.Length == 0 || count > 8) return new Repair(0, "");
            return extra.FoldingDiacriticsAndCase().CanonicallyEqual(
                finalText.Prefix(count).FoldingDiacriticsAndCase())
                ? new Repair(ExtraBackspaceCount: count, PastePrefix: "") : new Repair(0, "");
        }
        if (expectedPrefixBeforeParagraph.HasPrefix(beforeCaretAfterDelete))
        {
            // Too much was deleted: only line breaks that went missing
            // before the paragraph are pasted back in front of it.
            string missing = expectedPrefixBeforeParagraph.DroppingFirst(beforeCaretAfterDelete.Count());
            // Anything other than newlines missing means the deletion reached unknown text, which
            // is not rebuilt.
            if (missing.Length > 0 && missing.Characters().All(SwiftText.IsNewline)) return new Repair(0, missing);
        }
        return new Repair(0, "");
    }

    internal static Keystrokes Presses(Keystrokes keystrokes, string text, int caret, TextRange paragraph)
    {
        // Counts characters as SwiftText splits them over a UTF-16 slice; an empty or inverted
        // slice counts as zero.
        int Characters(int first, int last) => last <= first ? 0 : text[first..last].Count();
        int end = Math.Min(paragraph.Location + paragraph.Length, text.Length);
        int start = Math.Max(0, Math.Min(paragraph.Location, end));
        int selection = Math.Max(start, Math.Min(caret, end));
        return new Keystrokes(MoveRightCount: keystrokes.MoveRightCount > 0 ? Characters(selection, end) : 0,
                              BackspaceCount: Characters(start, end));
    }

    private static string DroppingFirst(this string value, int count) =>
        string.Concat(value.Characters().Skip(count));

    internal static EditOutcome Apply(
        string field, int caret, TextRange paragraph, string finalText,
        bool moveToParagraphEnd,
        IClipboardTransport clipboard, ISynthesizedKeys keys,
        Func<FieldCaret?> read, Action<int> wait, CancellationToken token)
    {
        // With no reading, the prefix is empty, which DeleteLooksSettled treats as settled because
        // the expected prefix no longer matches.
        string Prefix() { var f = read(); return f is { } v ? v.Text[..Math.Clamp(v.Caret, 0, v.Text.Length)] : ""; }
        // Falls back to the field as first captured when no reading is available.
        string FieldText() => read()?.Text ?? field;
        // A paragraph outside the captured text is refused before any key is sent.
        if (paragraph.Location < 0 || paragraph.End > field.Length) return EditOutcome.Rejected;
        string expectedPrefix = field[..paragraph.Location];

        // ReplaceKeystrokes gives the press plan in UTF-16 offsets and Presses recounts both
        // counts in characters, clamped to the field, so a surrogate pair costs one press, not
        // two.
        Keystrokes keystrokes = Presses(ReplaceKeystrokes(caret, paragraph, moveToParagraphEnd), field, caret, paragraph);
        int spacedRights = 0;
        if (keystrokes.MoveRightCount > 0)
        {
            keys.Right(keystrokes.MoveRightCount);
            if (!CaretReachesParagraphEnd(field, paragraph.End, keys, read, wait, token, out spacedRights))
            {
                DevelopmentDiagnostics.DevNoticeLineFor("apply", () =>
                    "paragraph backspace+paste: the caret never held at the paragraph's end " +
                    $"(→{keystrokes.MoveRightCount}+{spacedRights}); nothing deleted");
                return EditOutcome.FailedOrUnknown;
            }
        }
        keys.Backspace(keystrokes.BackspaceCount);
        // The field may apply the backspaces asynchronously: the text
        // before the caret is re-read until the delete looks settled.
        wait.Invoke(30);
        // Checked after the first wait and before any read, so a cancelled edit leaves the field
        // with the paragraph deleted but nothing pasted.
        if (token.IsCancellationRequested) return EditOutcome.FailedOrUnknown;
        string beforePaste = Prefix();
        int settlePolls = 0;
        // At most six polls of 25 ms after the first 30 ms, about 180 ms in all.
        while (!DeleteLooksSettled(beforePaste, expectedPrefix, finalText) &&
               settlePolls < 6 && !token.IsCancellationRequested)
        {
            settlePolls++; wait.Invoke(SettlePollMilliseconds);
            beforePaste = Prefix();
        }
        // The field reads exactly this when the backspaces removed precisely the paragraph;
        // Classify compares the whole field against it before trusting the prefix heuristics.
        string exactlyDeleted = expectedPrefix + field[paragraph.End..];
        bool drained = false;
        // Classify also records whether the field already matched the exact deletion; a drained
        // field needs no repair and, with no extra backspaces, puts no keys ahead of the paste.
        Repair Classify() => (drained = FieldText() == exactlyDeleted)
            ? new Repair(0, "") : PostDeleteRepair(beforePaste, expectedPrefix, finalText);
        Repair repair = Classify();
        // Extra backspaces wait until the text before the caret holds
        // still, re-classifying whenever it changes.
        int same = 0;
        // Stops once four equal reads pass, after sixteen polls (about 400 ms), or when no extra
        // backspaces remain; a change resets the count and re-runs Classify on the new prefix.
        for (int i = 0; repair.ExtraBackspaceCount > 0 && same < StrandedStableReads && i < StrandedHoldPolls && !token.IsCancellationRequested; i++)
        {
            wait.Invoke(SettlePollMilliseconds);
            string now = Prefix();
            if (now == beforePaste) same++;
            else { same = 0; beforePaste = now; repair = Classify(); }
        }
        // Sent only after the hold, so backspaces still in flight from the first batch are not
        // doubled.
        if (repair.ExtraBackspaceCount > 0) keys.Backspace(repair.ExtraBackspaceCount);
        string pasted = repair.PastePrefix + finalText;
        // Keys still queued ahead of the paste decide how long the clipboard is held; every Right,
        // respaced Right and backspace sent so far counts, or zero when the delete is already seen
        // complete.
        int keysAhead = drained && repair.ExtraBackspaceCount == 0
            ? 0 : keystrokes.MoveRightCount + spacedRights + keystrokes.BackspaceCount + repair.ExtraBackspaceCount;
        // An empty replacement with no missing line breaks skips the clipboard entirely.
        if (pasted.Length > 0) PasteAndRestoreWhenLanded(
            pasted, expectedPrefix + finalText + field[paragraph.End..], field,
            keysAhead, clipboard, keys, FieldText, wait);
        DevelopmentDiagnostics.DevNoticeLineFor("apply", () =>
            $"paragraph backspace+paste: →{keystrokes.MoveRightCount}" +
            (spacedRights > 0 ? $"+{spacedRights}" : "") +
            $" −{keystrokes.BackspaceCount + repair.ExtraBackspaceCount}/+{pasted.Count()}, " +
            $"settlePolls={settlePolls}");
        // Success is judged only on the final text reaching the field, not on the clipboard
        // restore.
        return ClipboardRoundTrip.PastedTextLanded(finalText, FieldText())
            ? EditOutcome.Applied : EditOutcome.FailedOrUnknown;
    }

    // Polls until the caret reads exactly at the paragraph's end; false if
    // the text changed, the caret went past the end, or it never got there.
    private static bool CaretReachesParagraphEnd(string field, int paragraphEnd, ISynthesizedKeys keys, Func<FieldCaret?> read, Action<int> wait, CancellationToken token, out int spacedRights)
    {
        spacedRights = 0;
        int? stuck = null;
        for (int i = 0; i < CaretPolls && !token.IsCancellationRequested; i++)
        {
            wait.Invoke(CaretPollMilliseconds);
            if (read() is not { } f) continue;
            // Any text change means keys went somewhere unexpected, and a caret past the end would
            // make the backspaces eat following text; both abort before deleting.
            if (f.Text != field || f.Caret > paragraphEnd) return false;
            if (f.Caret == paragraphEnd) return true;
            // Still short on two reads in a row: the missing presses are
            // sent again, one at a time and spaced.
            if (f.Caret == stuck)
            {
                // Counted in characters, so each Right moves over one character, as with the first
                // batch.
                int missing = field[f.Caret..paragraphEnd].Count();
                for (; missing > 0; missing--)
                {
                    keys.Right(1); spacedRights++;
                    wait.Invoke(SpacedRightMilliseconds);
                }
                // Cleared so the next reading starts a fresh stuck comparison instead of resending
                // at once.
                stuck = null;
            }
            else stuck = f.Caret;
        }
        return false;
    }

    private static void PasteAndRestoreWhenLanded(
        string text, string expectedField, string fieldBefore, int keysAhead,
        IClipboardTransport clipboard, ISynthesizedKeys keys, Func<string> readField, Action<int> wait)
    {
        // Captured before Clear so every flavour can be put back after the paste.
        IReadOnlyList<ClipboardFlavour> saved = clipboard.Capture();
        clipboard.Clear();
        clipboard.Write(null, text);
        // Read after the write; a later change in the sequence number means someone else wrote the
        // clipboard, which BurstRestore weighs before restoring.
        int sequenceNumber = clipboard.SequenceNumber;
        keys.Paste();
        // The saved clipboard is restored once the paste has landed and
        // the synthesized keys ahead of it have drained; BurstRestore
        // decides when to restore and when to give up.
        string last = readField();
        int lastChange = 0;
        // No bound here; only a Restore or Abandon decision from BurstRestore ends the loop.
        for (int polls = 1; ; polls++)
        {
            wait.Invoke(50);
            string now = readField();
            if (now != last) { last = now; lastChange = polls; }
            switch (ClipboardRoundTrip.BurstRestore(clipboard.SequenceNumber, sequenceNumber,
                landed: ClipboardRoundTrip.BurstPasteLanded(now, expectedField, fieldBefore),
                polls, pollsSinceFieldChanged: polls - lastChange, keysAhead))
            {
                case ClipboardRoundTrip.RestoreDecision.Restore:
                    // 40 polls of 50 ms is two seconds; only longer holds are noted.
                    if (polls > 40)
                        DevelopmentDiagnostics.DevNoticeLineFor("apply", () =>
                            $"burst paste: clipboard held {polls * 50} ms " +
                            $"while {keysAhead} keys drained");
                    clipboard.Restore(saved);
                    return;
                case ClipboardRoundTrip.RestoreDecision.Abandon: return;
            }
        }
    }
}
