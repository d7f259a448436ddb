using System.Globalization;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

// Writes a rewritten paragraph into a Sticky Notes editor span by span: each changed span is
// selected in the note and its replacement pasted over it.
internal static class StickyNotesSpanPaste
{
    internal const string EditorClassName = "RichEditBox";

    private const char ParagraphMark = '\r';

    internal static bool Supports(AppIdentity application, AccessibilityFieldSignals signals)
    {
        return (string.Equals(application.Id, "microsoft.microsoftstickynotes_8wekyb3d8bbwe", StringComparison.OrdinalIgnoreCase)
                && signals.ClassName == EditorClassName)
            || OneNoteStickyNote.IsNoteEditor(signals);
    }

    // Where the paragraph holding the range begins in the note's text, and that paragraph
    // with its closing mark.
    internal static (int TextStart, string Unit)? ParagraphUnit(TextSnapshot snapshot, TextRange paragraph)
    {
        string story = snapshot.Text;
        if (paragraph.Location < 0 || paragraph.End > story.Length) return null;
        // LastIndexOf returns -1 when no mark precedes the range, so the +1 makes the paragraph
        // start at 0. For example, story "ab\rcd" with Location 3 gives 2 + 1 = 3.
        int lastBreak = paragraph.Location == 0 ? 0 : story.LastIndexOf(ParagraphMark, paragraph.Location - 1) + 1;
        // The story's first character is where it starts only when nothing offers to scroll;
        // a scrolled control's snapshot is only its window.
        if (lastBreak == 0 && snapshot.DocumentOffset is > 0) return null;
        int nextBreak = story.IndexOf(ParagraphMark, paragraph.End);
        // The unit includes its closing mark; the last paragraph without a mark runs to the
        // story's end.
        int end = nextBreak < 0 ? story.Length : nextBreak + 1;
        return (lastBreak, story[lastBreak..end]);
    }

    // The paragraph unit the read paragraph sits in, and where its text starts in that unit.
    internal static NoteParagraph? ParagraphFor(WritingContext origin)
    {
        TextRange range = origin.Paragraph.ParagraphRange;
        string paragraph = origin.Paragraph.ParagraphText;

        string unit;
        int caretLocation;
        int label = 0;
        if (origin.Snapshot.WordText is { } word)
        {
            // The Word path works in raw offsets, where a numbering label sits in the unit before
            // the paragraph's text.
            if (word.ParagraphAround(range) is not (var rawStart, var body)) return null;
            // A numbering string is measured once, at the place the selection starts.
            label = word.LabelLengthAt(range.Location);
            // This maps the read location into the raw unit and steps past the label, so
            // caretLocation is where the text proper starts.
            caretLocation = word.ToRaw(range.Location) - rawStart + label;
            unit = body;
        }
        else
        {
            if (ParagraphUnit(origin.Snapshot, range) is not (var start, var story)) return null;
            caretLocation = range.Location - start;
            unit = story;
        }

        // The text must sit after the label and match the read paragraph exactly; any drift since
        // the read means offsets into the unit would select the wrong characters.
        if (caretLocation < label || caretLocation + paragraph.Length > unit.Length
            || !unit.AsSpan(caretLocation, paragraph.Length).SequenceEqual(paragraph.AsSpan()))
        {
            // The unit is not where this paragraph was read.
            return null;
        }

        return new NoteParagraph(unit, caretLocation, label);
    }

    // A span at a labelled paragraph's start is selected from the label on; an empty one there
    // is a caret before the label.
    internal static (int Start, int Length) Selection(NoteParagraph paragraph,
        int start, int length)
    {
        // Taking the label with a span at offset 0 keeps a selection from starting inside the
        // numbering. For example, with TextStart 5, Label 3, start 0 and length 4, the selection
        // is (2, 7).
        return start == 0 && paragraph.Label > 0
            ? (paragraph.TextStart - paragraph.Label, length == 0 ? 0 : paragraph.Label + length)
            : (paragraph.TextStart + start, length);
    }

    // The spans run from the paragraph's end back, so the offsets of those not yet written
    // still hold. Neighbouring spans are joined into one where the formatting over them is
    // uniform.
    internal static Plan? PlanFor(WritingContext origin, string finalText, Func<string, int, int, bool> isUniform)
    {
        string paragraph = origin.Paragraph.ParagraphText;
        NoteParagraph? note = ParagraphFor(origin);
        if (note is null) return null;
        string unit = note.Unit;
        int textStart = note.TextStart;
        Func<int, int, bool> isUniformAt = (start, length) =>
        {
            var (selectStart, selectLength) = Selection(note, start, length);
            return isUniform(unit, selectStart, selectLength);
        };
        // Spans are computed on the paragraph alone, from 0 to its length, and mapped into the
        // unit only at selection time.
        IReadOnlyList<TextEdit> spans = Joined(TextApplicationPolicy.ReplacementSpans(
                new TextRange(0, paragraph.Length), paragraph, finalText),
            paragraph,
            isUniformAt);
        // Widening applies only to the OneNote note editor.
        if (OneNoteStickyNote.IsNoteEditor(origin.Snapshot.FieldSignals)) spans = Widened(spans, paragraph, isUniformAt);

        var steps = new List<Step>(spans.Count);
        string current = unit;
        foreach (TextEdit span in spans)
        {
            var (selected, selectLength) = Selection(note, span.Location, span.Length);
            // Each step's after text is built from the previous one. This works because spans run
            // back to front, so the earlier offsets in current are still unshifted.
            string after = string.Concat(current.AsSpan(0, textStart + span.Location), span.Replacement.AsSpan(), current.AsSpan(textStart + span.End));
            // The text under the selection is kept so Apply can refuse to paste when the note no
            // longer holds it.
            steps.Add(new Step(selected, selectLength, current[selected..(selected + selectLength)], span.Replacement, current, after));
            current = after;
        }

        // The caret goes to the end of the new text; the old text's end is kept for a write
        // that stops before any span lands.
        return new Plan(steps, current, TextPlace(note, finalText.Length), TextPlace(note, paragraph.Length));
    }

    // A place in the paragraph as a place in the unit; the paragraph's start is before its label.
    private static int TextPlace(NoteParagraph paragraph, int offset)
    {
        return offset == 0 && paragraph.Label > 0 ? paragraph.TextStart - paragraph.Label : paragraph.TextStart + offset;
    }

    // A span is joined with the one before it in the list, and the text between them, when
    // the formatting over the whole is uniform.
    internal static IReadOnlyList<TextEdit> Joined(IReadOnlyList<TextEdit> spans, string paragraph,
        Func<int, int, bool> isUniform)
    {
        var joined = new List<TextEdit>(spans.Count);
        foreach (TextEdit next in spans)
        {
            if (joined.Count > 0)
            {
                TextEdit previous = joined[^1];
                // An insert has no characters of its own, so its formatting is judged from the
                // character before it.
                var place = next.Length == 0 && next.Location > 0 ? next.Location - 1 : next.Location;
                if (isUniform(place, previous.End - place))
                {
                    // The next span lies before the previous one. The merged span covers both, the
                    // gap text is carried into the replacement, and the gap is rewritten with its
                    // own text.
                    joined[^1] = new TextEdit(next.Location, previous.End - next.Location,
                        next.Replacement + paragraph[next.End..previous.Location] + previous.Replacement);
                    continue;
                }
            }

            joined.Add(next);
        }

        return joined;
    }

    // A one-character replacement is widened by one text element: back over the element before
    // it where that stays clear of the next span and is uniform (or the span is an insert),
    // otherwise forward over the element after it, otherwise back where that stays clear.
    internal static IReadOnlyList<TextEdit> Widened(IReadOnlyList<TextEdit> spans, string paragraph, Func<int, int, bool> isUniform)
    {
        var widened = new List<TextEdit>(spans.Count);
        for (var index = 0; index < spans.Count; index++)
        {
            TextEdit span = spans[index];
            if (span.Replacement.Length != 1)
            {
                widened.Add(span);
                continue;
            }

            // The next span in the list lies earlier in the paragraph. Its End is the lowest
            // offset a backward widening may reach without overlapping it.
            var following = index + 1 < spans.Count ? spans[index + 1].End : 0;
            // The previous span lies later, so forward widening must stop at its Location.
            var preceding = index > 0 ? spans[index - 1].Location : paragraph.Length;
            var backward = span.Location > 0 ? TextElementStartBefore(paragraph, span.Location) : -1;
            if (backward >= Math.Max(0, following))
            {
                // An insert takes the formatting of what is before it, so widening it backward
                // needs no uniformity check.
                if (span.Length == 0 || isUniform(backward, span.Location - backward + 1))
                {
                    widened.Add(new TextEdit(backward, span.End - backward,
                        paragraph[backward..span.Location] + span.Replacement));
                    continue;
                }
            }

            var forward = span.End < preceding ? TextElementEndAfter(paragraph, span.End) : -1;
            if (forward > span.End && forward <= preceding)
            {
                widened.Add(new TextEdit(span.Location, forward - span.Location,
                    span.Replacement + paragraph[span.End..forward]));
                continue;
            }

            // When neither widening held, a clear backward widening is still used even if the
            // formatting is not uniform. Otherwise the span stays as it was.
            widened.Add(backward >= Math.Max(0, following)
                ? new TextEdit(backward, span.End - backward, paragraph[backward..span.Location] + span.Replacement)
                : span);
        }

        return widened;
    }

    private static int TextElementStartBefore(string text, int place)
    {
        var start = 0;
        // ParseCombiningCharacters yields the start index of each text element, so a surrogate
        // pair or combining sequence is never split.
        foreach (var element in StringInfo.ParseCombiningCharacters(text))
        {
            if (element >= place) break;
            start = element;
        }

        return start;
    }

    private static int TextElementEndAfter(string text, int place)
    {
        foreach (var element in StringInfo.ParseCombiningCharacters(text))
        {
            if (element > place) return element;
        }

        // No element starts past the place, so the widening reaches the paragraph's end.
        return text.Length;
    }

    // Each planned span is selected, checked and pasted over; the result is read back and
    // compared with the text that was meant.
    internal static EditOutcome Apply(
        WritingContext origin,
        AccessibilityObservation live,
        string finalText,
        WordDocumentWrite.EditKind kind,
        CancellationToken token,
        Func<bool> isFocusedField,
        IParagraphSelection? selection,
        IParagraphFormatting? formatting,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Func<string> readField,
        Func<WritingContext> readBack,
        Action<int> wait)
    {
        if (token.IsCancellationRequested) return Rejected("cancelled");
        if (!origin.SameInput(live.Context)) return Rejected("uia input changed");
        bool proofreads = kind == WordDocumentWrite.EditKind.Completion
            ? origin.IsCompletionReconcileEligible
            : kind == WordDocumentWrite.EditKind.Rephrase
                ? origin.IsRephraseEligible
                : origin.IsParagraphApplyEligible;
        // One paragraph at a time: an edit that cannot be held to its region is not written.
        if (!proofreads || !WritingContext.IsPlainParagraph(finalText)) return Rejected("ineligible edit");
        // An unchanged paragraph needs no write and counts as applied without touching the note.
        if (finalText == origin.Paragraph.ParagraphText) return EditOutcome.Applied;
        if (!isFocusedField()) return Rejected("focus changed");
        if (selection is null) return Rejected("no selection");

        // Without formatting information nothing counts as uniform, so no spans are joined.
        Plan? plan = PlanFor(origin, finalText, formatting is null
            ? (_, _, _) => false
            : formatting.IsUniform);
        if (plan is null) return Rejected("the paragraph is not where the read put it");
        if (plan.Steps.Count == 0) return EditOutcome.Applied;
        var written = false;
        var landed = false;
        try
        {
            foreach (Step step in plan.Steps)
            {
                if (token.IsCancellationRequested) return written ? Unconfirmed("cancelled mid-write") : Rejected("cancelled");
                // A failed selection before anything was written leaves the note untouched, so the
                // edit is rejected rather than unconfirmed.
                if (!selection.Select(step.ParagraphBefore, step.SelectStart, step.SelectLength)) return written ? Unconfirmed("span not selected") : Rejected("span not selected");
                // From the first selection on, the note's selection has moved. Any later stop is
                // therefore reported as unconfirmed.
                written = true;
                // Pasting over text other than the expected text would corrupt the note, so the
                // write stops here.
                if (selection.SelectedText() != step.Selected) return Unconfirmed("selected span changed");
                if (!Write(step.Replacement, clipboard, keys, readField, wait)) return Unconfirmed("the paste did not land");
                landed = true;
            }
        }
        finally
        {
            // A span was selected but none was written: the caret goes back to the end of the
            // original text.
            if (written && !landed) selection.Select(plan.Steps[0].ParagraphBefore, plan.TextEnd, 0);
        }

        DevelopmentDiagnostics.NoticeLine(
            $"apply: spans={plan.Steps.Count} undo={(plan.Steps.Count < 2 ? "single" : "per_span")}");
        // The caret is placed against the final unit at the end of the new text.
        selection.Select(plan.FinalParagraph, plan.Caret, 0);
        return TextApplicationPolicy.MatchesAppliedResult(origin, finalText, readBack())
            ? EditOutcome.Applied
            : Unconfirmed("result differs");
    }

    // A span's text is pasted through the clipboard, which is put back once the paste has been
    // read; a span with nothing to write is taken with the backspace.
    private static bool Write(string replacement, IClipboardTransport clipboard, ISynthesizedKeys keys, Func<string> readField, Action<int> wait)
    {
        string before = readField();
        if (replacement.Length == 0)
        {
            // With an empty replacement, the selected span is removed by one backspace.
            keys.Backspace(1);
            // Polling runs up to 40 times with 50 ms waits, about 2 seconds, until the field text
            // differs.
            for (var check = 0; check < 40; check++)
            {
                if (readField() != before) return true;
                wait(50);
            }

            return false;
        }

        // The text stays on the clipboard until the paste is seen or the wait runs out.
        IReadOnlyList<ClipboardFlavour> previous = clipboard.Capture();
        // The clipboard is cleared first so no earlier flavour rides along with the paste.
        clipboard.Clear();
        clipboard.Write(null, replacement);
        // The sequence number after this write marks the clipboard as ours. A later change by
        // anyone else shows up as a different number, and ClipboardRoundTrip decides from that
        // whether restoring is still right.
        int scratch = clipboard.SequenceNumber;
        keys.Paste();
        for (var check = 0; check < 40; check++)
        {
            var landed = readField() != before;
            // On the last check the decision is forced, so the clipboard is either restored or
            // abandoned before giving up.
            switch (ClipboardRoundTrip.Restore(clipboard.SequenceNumber, scratch, landed, check == 39))
            {
                case ClipboardRoundTrip.RestoreDecision.Restore:
                    clipboard.Restore(previous);
                    return landed;
                case ClipboardRoundTrip.RestoreDecision.Abandon:
                    return landed;
            }

            wait(50);
        }

        // This point is reached only if Restore never decided within the checks.
        return false;
    }

    // One step: the selection in the unit, the text it should hold, its replacement, and the
    // unit before and after the step.
    internal sealed record Step(
        int SelectStart,
        int SelectLength,
        string Selected,
        string Replacement,
        string ParagraphBefore,
        string ParagraphAfter);

    internal sealed record Plan(IReadOnlyList<Step> Steps, string FinalParagraph, int Caret, int TextEnd);

    // The paragraph unit, where the paragraph's text starts in it, and the width of its
    // numbering label.
    internal sealed record NoteParagraph(string Unit, int TextStart, int Label);

    private static EditOutcome Rejected(string reason)
    {
        DevelopmentDiagnostics.NoticeLine("apply bail: " + reason);
        return EditOutcome.Rejected;
    }

    private static EditOutcome Unconfirmed(string reason)
    {
        DevelopmentDiagnostics.NoticeLine("apply unconfirmed: " + reason);
        return EditOutcome.FailedOrUnknown;
    }
}
