namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A plain paste into a chat composer or any field with a caret: the user's clipboard is captured,
/// the text written and pasted, and the capture given back once the field shows the paste landed.
/// </summary>
internal static class ComposerPaste
{
    /// <summary>
    /// Pastes <paramref name="text"/> at the caret or over the selection. Applied once the field
    /// shows it; FailedOrUnknown when the paste was sent but never seen.
    /// </summary>
    internal static EditOutcome PasteAndRestoreWhenLanded(string text, Func<bool> landed,
        IClipboardTransport clipboard, ISynthesizedKeys keys, Action<int> wait)
    {
        // An empty paste would write nothing, so nothing is touched.
        if (text.Length == 0)
            return EditOutcome.Rejected;
        // The capture comes before the clear, so every copyable format can be given back.
        var saved = clipboard.Capture();
        clipboard.Clear();
        clipboard.Write(null, text);
        // Taken after the write, so a later rise means someone else wrote the clipboard.
        var written = clipboard.SequenceNumber;
        keys.Paste();
        return RestoreWhenLanded(saved, written, landed, clipboard, wait);
    }

    /// <summary>
    /// After a paste: the saved clipboard is put back once the field shows the paste or the wait
    /// runs out, and never over a newer writer's content.
    /// </summary>
    internal static EditOutcome RestoreWhenLanded(IReadOnlyList<ClipboardFlavour> saved, int written,
        Func<bool> landed, IClipboardTransport clipboard, Action<int> wait)
    {
        for (var poll = 0; poll < ClipboardRoundTrip.RestoreMaximumPolls; poll++)
        {
            // The sequence number is read before the field, in the same poll.
            var sequence = clipboard.SequenceNumber;
            var arrived = landed();
            switch (ClipboardRoundTrip.Restore(sequence, written, arrived,
                        poll == ClipboardRoundTrip.RestoreMaximumPolls - 1))
            {
            case ClipboardRoundTrip.RestoreDecision.Restore:
                clipboard.Restore(saved);
                return arrived ? EditOutcome.Applied : EditOutcome.FailedOrUnknown;
            case ClipboardRoundTrip.RestoreDecision.Abandon:
                // Someone else wrote the clipboard: their content stays.
                return arrived ? EditOutcome.Applied : EditOutcome.FailedOrUnknown;
            }
            wait(ClipboardRoundTrip.RestorePollMilliseconds);
        }
        return EditOutcome.FailedOrUnknown;
    }
}
