using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A paragraph selected with the arrow keys and pasted over: Right moves the caret to the
/// paragraph's end, Shift+Left selects back to its start, and the rewrite is pasted as plain text.
/// </summary>
internal static class ParagraphSelectPaste
{
    /// <summary>The presses that select the paragraph from where the caret is.</summary>
    /// <param name="Forward">Right presses that take the caret to the paragraph's end.</param>
    /// <param name="Backward">Shift+Left presses that select back to its start.</param>
    internal sealed record Selection(int Forward, int Backward);

    /// <summary>The field's own text, read directly while the write holds it, and what it held before.</summary>
    internal sealed record OwnText(Func<string?> Read, string Before);

    /// <summary>The field's own selected text, read directly, and the paragraph it must be.</summary>
    internal sealed record OwnSelection(Func<string?> Read, string Paragraph);

    /// <summary>How long the selection is given to settle before it is checked and pasted over.</summary>
    private const int SelectionSettleMilliseconds = 30;

    /// <summary>
    /// A selection is first collapsed to its end by one Right press; from there the caret walks to
    /// the paragraph's end and the selection is drawn back over the whole paragraph.
    /// </summary>
    internal static Selection Select(TextRange paragraph, int caret, TextRange? selection)
    {
        var collapse = selection is { Length: not 0 } ? 1 : 0;
        // A reversed selection reads with a negative length; its end is the larger offset.
        var from = selection is { Length: not 0 } selected
            ? Math.Max(selected.Location, selected.Location + selected.Length)
            : caret;
        return new Selection(collapse + Math.Max(0, paragraph.End - from), paragraph.Length);
    }

    internal static EditOutcome Apply(string finalText, Selection selection, IClipboardTransport clipboard,
        ISynthesizedKeys keys, Func<string> readField, Action<int> wait, CancellationToken token,
        OwnText? staleRead = null, OwnSelection? ownSelection = null)
    {
        // Nothing has been pressed yet, so the caller may still write another way.
        if (finalText.Length == 0 || token.IsCancellationRequested)
            return EditOutcome.Rejected;
        var before = readField();
        keys.Right(selection.Forward);
        keys.ShiftLeft(selection.Backward);
        wait(SelectionSettleMilliseconds);
        // The field's own selection must be the paragraph, or the paste would overwrite other
        // text; an unreadable selection is let through to the landing check.
        if (ownSelection?.Read() is { } selected
            && !SpanSelection.WithoutByteOrderMark(selected).CanonicallyEqual(SpanSelection.WithoutByteOrderMark(ownSelection.Paragraph)))
        {
            DevelopmentDiagnostics.NoticeLine("apply bail: the arrow selection is not the paragraph");
            keys.Right(1);
            return EditOutcome.FailedOrUnknown;
        }
        if (token.IsCancellationRequested)
        {
            keys.Right(1);
            return EditOutcome.FailedOrUnknown;
        }
        // The paste has landed once either read of the field shows the rewrite where it did not.
        bool Landed()
        {
            var field = readField();
            if (field != before && ClipboardRoundTrip.PastedTextLanded(finalText, field))
                return true;
            return staleRead?.Read() is { } own && own != staleRead.Before
                && ClipboardRoundTrip.PastedTextLanded(finalText, own);
        }
        return ComposerPaste.PasteAndRestoreWhenLanded(finalText, Landed, clipboard, keys, wait);
    }
}
