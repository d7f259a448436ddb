using QuareLia.Windows.Context;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A source editor that holds raw markdown (Obsidian): the line is selected and copied as the
/// markdown it is, the edit grafted onto that source so its markers survive, and the result pasted
/// back over the line.
/// </summary>
internal static class MarkdownParagraphPaste
{
    private const int SelectionSettleMilliseconds = 30;

    /// <param name="analyzedParagraph">The paragraph as the rewrite was made of it, in the editor's rendered text.</param>
    internal static EditOutcome Apply(string analyzedParagraph, string finalText, ILineSelectionKeys line,
        ISynthesizedKeys keys, IClipboardTransport clipboard, Func<string> readField, Action<int> wait,
        CancellationToken token)
    {
        if (finalText.Length == 0 || analyzedParagraph.Length == 0 || token.IsCancellationRequested)
            return EditOutcome.Rejected;
        line.MoveToParagraphEnd();
        line.SelectToParagraphStart();
        wait(SelectionSettleMilliseconds);
        var saved = clipboard.Capture();
        // Clearing first means a copy that arrives can only be this line's.
        clipboard.Clear();
        keys.Copy();
        string? source = null;
        for (var attempt = 0; attempt < ClipboardRoundTrip.CopyMaximumPolls && source is null; attempt++)
        {
            if (token.IsCancellationRequested) return Bail(keys, clipboard, saved, "cancelled");
            wait(ClipboardRoundTrip.CopyPollMilliseconds);
            source = clipboard.ReadPlain() is { Length: > 0 } copied ? copied.Replace("\r\n", "\n") : null;
        }
        // The copy must be the paragraph's line; a paste over anything else would overwrite it.
        if (source is null || source.Contains('\n')
            || !ObsidianMarkdown.ParagraphsMatchIgnoringWhitespace(source, analyzedParagraph))
            return Bail(keys, clipboard, saved, "the copied line is not the paragraph");
        if (ObsidianMarkdown.Transplant(source, analyzedParagraph, finalText) is not { Length: > 0 } grafted)
            return Bail(keys, clipboard, saved, "the edit could not be placed in the line's markdown");
        if (grafted == source)
        {
            keys.Right(1);
            clipboard.Restore(saved);
            return EditOutcome.Applied;
        }
        clipboard.Clear();
        clipboard.Write(null, grafted);
        var written = clipboard.SequenceNumber;
        var before = readField();
        keys.Paste();
        return ComposerPaste.RestoreWhenLanded(saved, written, () => readField() != before, clipboard, wait);
    }

    /// <summary>Collapses the selection to its end and gives the user's clipboard back.</summary>
    private static EditOutcome Bail(ISynthesizedKeys keys, IClipboardTransport clipboard,
        IReadOnlyList<ClipboardFlavour> saved, string reason)
    {
        keys.Right(1);
        clipboard.Restore(saved);
        DevelopmentDiagnostics.NoticeLine("apply unconfirmed: markdown line paste: " + reason);
        return EditOutcome.FailedOrUnknown;
    }
}
