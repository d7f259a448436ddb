using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Writes a rewrite where it differs and nowhere else: each changed span is selected in the field,
/// checked, and pasted over as plain text, rightmost first so the earlier offsets stay valid. The
/// user's clipboard is captured once and given back when the last paste has landed.
/// </summary>
internal static class InPlaceSpanPaste
{
    /// <summary>The field as a read gives it, with what maps its text onto the host's own offsets.</summary>
    internal sealed record FieldRead(string Text, InlineImageText? ImageText, BlockBreaks? BlockBreaks);

    /// <summary>How long a selection is given to settle before it is pasted over.</summary>
    private const int SelectionSettleMilliseconds = 30;

    /// <summary>
    /// Whether a span ending at <paramref name="spanEnd"/> stays inside its paragraph: one that
    /// reaches past the paragraph's end takes its break along, and a plain paste over a break joins
    /// two paragraphs.
    /// </summary>
    internal static bool SpanBoundarySafe(int spanEnd, int paragraphEnd, int fieldLength) =>
        spanEnd <= paragraphEnd && spanEnd <= fieldLength;

    /// <summary>The paragraph's changed spans written in place.</summary>
    internal static EditOutcome Apply(string text, InlineImageText? imageText, BlockBreaks? blockBreaks,
        TextRange paragraph, string finalText, ITextSelection selection, IClipboardTransport clipboard,
        ISynthesizedKeys keys, Func<FieldRead> fieldRead, Action<int> wait, CancellationToken token,
        bool lastLineTakesLineBreak = false)
    {
        if (finalText.Length == 0 || paragraph.Location < 0 || paragraph.End > text.Length)
            return EditOutcome.Rejected;
        var paragraphText = text.Substring(paragraph.Location, paragraph.Length);
        var edits = TextApplicationPolicy.ReplacementSpans(new TextRange(0, paragraph.Length), paragraphText, finalText)
            .Select(span => new InPlaceEdits.Edit(span.Location, span.Length, span.Replacement,
                paragraphText.Substring(span.Location, span.Length)))
            .ToList();
        // On the field's last line, a span that opens the paragraph takes the break before it,
        // where the host wants that break selected with the line.
        var start = paragraph.Location;
        var length = paragraph.Length;
        if (lastLineTakesLineBreak && start > 0 && paragraph.End == text.Length && text[start - 1] == '\n')
        {
            start--;
            length++;
            edits = edits.Select(edit => edit.Location == 0
                    ? new InPlaceEdits.Edit(0, edit.Length + 1, "\n" + edit.Replacement, "\n" + edit.Expected)
                    : edit with { Location = edit.Location + 1 })
                .ToList();
        }
        return Write(new FieldRead(text, imageText, blockBreaks), start, length, edits, selection, clipboard, keys,
            fieldRead, wait, token);
    }

    /// <summary>The whole span pasted over as plain text, so markers typed with it are written with it.</summary>
    internal static EditOutcome Apply(string field, TextRange span, string finalText, ITextSelection selection,
        IClipboardTransport clipboard, ISynthesizedKeys keys, Func<string> readField, Action<int> wait,
        CancellationToken token)
    {
        if (finalText.Length == 0 || span.Location < 0 || span.End > field.Length)
            return EditOutcome.Rejected;
        return ApplyEdits(field, span.Location, span.Length,
            [new InPlaceEdits.Edit(0, span.Length, finalText, field.Substring(span.Location, span.Length))],
            selection, clipboard, keys, () => new FieldRead(readField(), null, null), wait, token);
    }

    /// <summary>
    /// The edits, in offsets from <paramref name="start"/>, each selected, checked against what it
    /// expects to replace and pasted over. Rejected while nothing has been selected;
    /// FailedOrUnknown once something may have changed.
    /// </summary>
    internal static EditOutcome ApplyEdits(string field, int start, int length,
        IReadOnlyList<InPlaceEdits.Edit> edits, ITextSelection selection, IClipboardTransport clipboard,
        ISynthesizedKeys keys, Func<FieldRead> fieldRead, Action<int> wait, CancellationToken token)
        => Write(new FieldRead(field, null, null), start, length, edits, selection, clipboard, keys, fieldRead, wait, token);

    /// <summary>The edits written from the field as <paramref name="current"/> first reads it.</summary>
    private static EditOutcome Write(FieldRead current, int start, int length,
        IReadOnlyList<InPlaceEdits.Edit> edits, ITextSelection selection, IClipboardTransport clipboard,
        ISynthesizedKeys keys, Func<FieldRead> fieldRead, Action<int> wait, CancellationToken token)
    {
        if (token.IsCancellationRequested || start < 0 || start + length > current.Text.Length
            || edits.Any(edit => edit.Location < 0 || edit.End > length))
            return EditOutcome.Rejected;
        if (edits.Count == 0)
            return EditOutcome.Applied;
        // Rightmost first: writing a later span never moves the start of an earlier one.
        var ordered = edits.OrderByDescending(edit => edit.Location).ToList();
        var touched = false;
        var saved = clipboard.Capture();
        var written = clipboard.SequenceNumber;
        foreach (var edit in ordered)
        {
            if (token.IsCancellationRequested)
                return Stop(touched, clipboard, saved, written, "cancelled between spans");
            var (host, range) = Host(current, new TextRange(start + edit.Location, edit.Length));
            if (range.Location < 0 || range.End > host.Length)
                return Stop(touched, clipboard, saved, written, "a span is outside the field");
            var spans = new SpanSelection(selection, host, wait);
            var expected = SpanSelection.WithoutByteOrderMark(edit.Expected);
            var selected = spans.SelectVerified(range.Location, range.Length, expected);
            touched |= spans.Touched;
            if (!spans.Touched)
                return Stop(touched, clipboard, saved, written, "a span could not be selected");
            if (!selected.CanonicallyEqual(expected))
            {
                spans.Collapse(range.End);
                return Stop(true, clipboard, saved, written, "the selection is not the span");
            }
            wait(SelectionSettleMilliseconds);
            var before = fieldRead().Text;
            if (edit.Replacement.Length == 0)
            {
                // Nothing to paste: the selection is deleted.
                keys.Backspace(1);
            }
            else
            {
                clipboard.Clear();
                clipboard.Write(null, edit.Replacement);
                written = clipboard.SequenceNumber;
                keys.Paste();
            }
            // The next span is selected only once this one shows, since its selection reads the
            // field as this paste leaves it.
            if (!Changed(before, fieldRead, wait, out var after))
                return Stop(true, clipboard, saved, written, "a span's paste did not land");
            current = after;
        }
        GiveBack(clipboard, saved, written);
        DevelopmentDiagnostics.NoticeLine($"apply: {ordered.Count} span(s) pasted in place");
        return EditOutcome.Applied;
    }

    /// <summary>The field's text and a range of it in the host's own offsets.</summary>
    private static (string Host, TextRange Range) Host(FieldRead read, TextRange range)
    {
        if (read.BlockBreaks is { } breaks)
            return (breaks.HostText, breaks.ToHost(range));
        if (read.ImageText is { } images && images.SelectionRange(range) is { } selected)
            return (images.SelectionText, selected);
        return (read.Text, range);
    }

    /// <summary>Polls until the field reads differently from <paramref name="before"/>.</summary>
    private static bool Changed(string before, Func<FieldRead> fieldRead, Action<int> wait, out FieldRead after)
    {
        for (var poll = 0; poll < ClipboardRoundTrip.RestoreMaximumPolls; poll++)
        {
            after = fieldRead();
            if (after.Text != before)
                return true;
            wait(ClipboardRoundTrip.RestorePollMilliseconds);
        }
        after = fieldRead();
        return after.Text != before;
    }

    /// <summary>The user's clipboard goes back unless someone else has written it since.</summary>
    private static void GiveBack(IClipboardTransport clipboard, IReadOnlyList<ClipboardFlavour> saved, int written)
    {
        if (clipboard.SequenceNumber == written)
            clipboard.Restore(saved);
    }

    private static EditOutcome Stop(bool touched, IClipboardTransport clipboard, IReadOnlyList<ClipboardFlavour> saved,
        int written, string reason)
    {
        GiveBack(clipboard, saved, written);
        DevelopmentDiagnostics.NoticeLine((touched ? "apply unconfirmed: " : "apply bail: ") + reason);
        return touched ? EditOutcome.FailedOrUnknown : EditOutcome.Rejected;
    }
}
