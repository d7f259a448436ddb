using System.Diagnostics;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A clipboard writer that owns its clipboard end to end: it captures every format, empties the
/// clipboard, selects and copies the field, writes a rebuilt payload, removes the selection, pastes,
/// and then writes the capture itself back.
/// </summary>
internal static class WholeFieldClipboardPaste
{
    /// <summary>
    /// The whole replacement, parameterised over how the field's export is recognised and how the
    /// payload is written.
    /// </summary>
    internal static EditOutcome Apply(string plain,
        IClipboardTransport clipboard, ISynthesizedKeys keys,
        Func<string?> readField, Action<int> wait, CancellationToken token,
        Func<bool> exportArrived, Func<bool> writePayload)
    {
        // An empty replacement has nothing to paste.
        if (plain.Length == 0)
            return EditOutcome.Rejected;
        // The capture happens before the clear, so every copyable format can be written back on
        // each exit path.
        IReadOnlyList<ClipboardFlavour> saved = clipboard.Capture();
        // Clearing first means any later rise in the sequence number comes from the copy or from
        // some other writer, and never from stale content.
        clipboard.Clear();
        // This value is taken after the clear, so it is the baseline for "nothing written since".
        int captured = clipboard.SequenceNumber;
        Timing watch = new();

        keys.SelectAll();
        keys.Copy();
        bool exported = false;
        // Up to 24 polls at 25 ms each, which is about 600 ms for the host to publish its export.
        for (int attempt = 0; attempt < 24 && !exported; attempt++)
        {
            if (token.IsCancellationRequested)
                return Abandon(clipboard, saved);
            wait(25);
            exported = exportArrived();
        }
        // Nothing recognised and nothing written since the clear: the copy produced nothing, so the
        // edit is abandoned with the field as the keys found it.
        watch.Copied();
        // A write seen without a recognised export does not abandon the edit: the payload writer
        // still runs, with whatever the export check left behind.
        if (!exported && clipboard.SequenceNumber == captured)
            return Abandon(clipboard, saved);

        // Every failed-payload path still puts the user's clipboard back. The field stays
        // selected, and one Right press collapses the selection without editing it.
        if (!writePayload())
        {
            // No payload: give the clipboard back and collapse the selection.
            clipboard.Restore(saved);
            keys.Right(1);
            return EditOutcome.FailedOrUnknown;
        }
        // This is taken after the payload write, so a later rise means someone other than this
        // code has written the clipboard.
        int payloadSequence = clipboard.SequenceNumber;
        string? fieldBeforeRemoval = readField();

        // Remove the selection and wait until the field shows the removal before pasting.
        watch.Start();
        // The selection is deleted before pasting, and the paste goes into an empty field.
        keys.Backspace(1);
        int clearPolls = 0;
        // The loop waits at most 20 polls of 10 ms for the field to change. If it never changes,
        // the paste goes ahead anyway once the polls run out.
        while (clearPolls < 20)
        {
            clearPolls++;
            wait(10);
            if (readField() != fieldBeforeRemoval)
                break;
        }
        watch.Cleared(clearPolls);
        string? fieldBeforePaste = readField();
        watch.Start();
        keys.Paste();

        // The verdict stays empty while the decision is neither Restore nor Abandon, and that
        // keeps the loop polling.
        string verdict = "";
        // Up to 40 polls at 50 ms each, about 2 s. On the last attempt, lastAttempt lets the
        // decision force a conclusion.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            // Read the clipboard's sequence number before the field, in the same poll.
            int paste = clipboard.SequenceNumber;
            bool progressed = readField() != fieldBeforePaste;
            switch (ClipboardRoundTrip.Restore(paste, payloadSequence, progressed,
                timedOut: attempt == 39))
            {
            case ClipboardRoundTrip.RestoreDecision.Restore:
                clipboard.Restore(saved);
                verdict = progressed ? "given back" : "given back unseen";
                break;
            case ClipboardRoundTrip.RestoreDecision.Abandon:
                verdict = "left to its new writer";
                break;
            }
            if (verdict.Length > 0)
            {
                watch.Pasted(attempt + 1, verdict);
                return EditOutcome.Applied;
            }
            wait(50);
        }
        // If no verdict is reached, the edit still reports Applied, and the saved clipboard is not
        // restored.
        return EditOutcome.Applied;
    }

    /// <summary>
    /// Used whenever the copy is cancelled or produced nothing: the clipboard is restored and the
    /// field is left selected as the keys left it.
    /// </summary>
    private static EditOutcome Abandon(IClipboardTransport clipboard, IReadOnlyList<ClipboardFlavour> saved)
    {
        clipboard.Restore(saved);
        return EditOutcome.Rejected;
    }

    /// <summary>
    /// Where a replacement's milliseconds went, for a diagnostics line.
    /// </summary>
    private sealed class Timing
    {
        /// <summary>
        /// Starting at construction means the copy timing covers the capture, the clear, the copy
        /// and the polling.
        /// </summary>
        private long startedAt = Stopwatch.GetTimestamp();
        private double copied;
        private double cleared;
        private int clearPolls;

        /// <summary>
        /// Stamp a step's start.
        /// </summary>
        internal void Start() => startedAt = Stopwatch.GetTimestamp();

        internal void Copied() => copied = Elapsed();

        internal void Cleared(int polls)
        {
            cleared = Elapsed();
            clearPolls = polls;
        }

        internal void Pasted(int polls, string clipboard)
        {
            double pasted = Elapsed();
            // The message is built lazily, so it costs nothing when diagnostics are off.
            DevelopmentDiagnostics.DevNoticeLineFor("apply", () =>
                $"whole-field paste: copied in {copied:0}ms, cleared in {cleared:0}ms " +
                $"({clearPolls} polls), pasted in {pasted:0}ms ({polls} polls), clipboard {clipboard}");
        }

        private double Elapsed() => Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
    }
}

/// <summary>
/// A rewrite of the whole field through its custom-formats export: copy the field, let the host
/// export its own structure, then paste a payload rebuilt from that export over the selection.
/// </summary>
internal static class WholeFieldDeltaPaste
{
    internal static EditOutcome Apply(string plain, Func<byte[], byte[]?> payload,
        IClipboardTransport clipboard, ISynthesizedKeys keys, Func<string?> readField,
        Action<int> wait, CancellationToken token)
    {
        byte[]? exported = null;
        bool fromGecko = false;

        return WholeFieldClipboardPaste.Apply(plain, clipboard, keys, readField, wait, token,
            exportArrived: () => TryReadExport(clipboard, out exported, out fromGecko),
            writePayload: () => WritePayload(plain, payload, clipboard, exported, fromGecko));
    }

    /// <summary>
    /// Place the caret after the rewritten paragraph, keeping the paragraph's list marker when the
    /// final text lacks it, and counting in the host's own coordinates when it has block breaks.
    /// </summary>
    internal static bool RestoreCaretToParagraphEnd(ITextSelection selection, TextSnapshot snapshot,
        TextRange paragraph, string finalText)
    {
        string block = snapshot.Text.Substring(paragraph.Location, paragraph.Length);
        // The head is whatever the list-marker strip removed from the front of the block, for
        // example "• " before "item". It is empty when the block has no marker.
        string head = block[..^SlackRichText.StrippingListMarker(block).Length];
        // The marker is put back only when the final text does not already begin with it, so it
        // never appears twice.
        string restored = head.Length > 0 && !finalText.StartsWith(head, StringComparison.Ordinal)
            ? head + SlackRichText.StrippingListMarker(finalText)
            : finalText;
        if (snapshot.BlockBreaks is not { } chat)
            return WholeFieldHtmlPaste.RestoreCaretToParagraphEnd(selection,
                snapshot.Text[..paragraph.Location], restored);
        // The host text has no newlines, so the prefix is measured in host offsets and the
        // newlines are dropped from the final text to match.
        return WholeFieldHtmlPaste.RestoreCaretToParagraphEnd(selection,
            chat.HostText[..chat.ToHost(paragraph.Location)],
            restored.Replace("\n", "", StringComparison.Ordinal));
    }

    private static bool WritePayload(string plain, Func<byte[], byte[]?> payload, IClipboardTransport clipboard, byte[]? exported, bool fromGecko)
    {
        // An empty payload, a null payload and no export at all are treated alike: nothing is
        // written and the edit fails.
        byte[]? rewritten = exported == null ? null : payload(exported);
        if (rewritten is not { Length: > 0 })
        {
            // No payload: nothing is written and the draft stays as it is.
            DevelopmentDiagnostics.DevNoticeLineFor("apply",
                () => "slack rich replace: no formatting-preserving payload; skipped, draft intact");
            return false;
        }
        // The clipboard is emptied before conversion, so the rejected-Gecko path returns false
        // with the clipboard empty; the caller then restores the saved clipboard.
        clipboard.Clear();
        if (fromGecko)
        {
            (string MimeType, string Value)[]? entries = SlackDelta.Entries(rewritten);
            if (entries != null)
                clipboard.WriteGeckoCustomData(GeckoCustomData.Container(entries), plain);
            else return false;
            return true;
        }

        // Only the blob and plain text are written, with no CF_HTML.
        clipboard.WriteCustomData(rewritten, plain);
        return true;
    }

    private static bool TryReadExport(IClipboardTransport clipboard, out byte[]? exported, out bool fromGecko)
    {
        // The Chromium custom-formats blob, taken as it is.
        byte[]? custom = clipboard.ReadCustomData();
        if (custom is { Length: > 0 })
        {
            exported = custom;
            fromGecko = false;
            return true;
        }

        // Otherwise a Gecko source's blob, converted into the Chromium layout.
        byte[]? gecko = clipboard.ReadGeckoCustomData();
        // A Gecko blob that parses to no entries is treated as no export.
        if (gecko is { Length: > 0 } &&
            GeckoCustomData.Entries(gecko) is { Length: > 0 } entries)
        {
            exported = SlackDelta.WebCustomData(entries);
            fromGecko = true;
            return true;
        }

        exported = null;
        fromGecko = false;
        return false;
    }
}
