using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

internal static class ObservationPolicy
{
    internal const string ChangedWhileRead = "ObservationChanged";
    internal static TimeSpan Interval { get; } = TimeSpan.FromMilliseconds(150);
    internal static TimeSpan MaximumAge { get; } = TimeSpan.FromMilliseconds(500);
    internal static TimeSpan SettlePatience { get; } = TimeSpan.FromSeconds(1);

    internal static AccessibilityObservation ReadSettled(Func<AccessibilityObservation> read, Action<TimeSpan> wait,
        Func<TimeSpan> elapsed, CancellationToken token)
    {
        var observation = read();
        // Re-reads every 150 ms while the read reports a change mid-read, stopping after one
        // second of elapsed time; the last observation is returned even if still changed.
        while (observation.Category == ChangedWhileRead && elapsed() < SettlePatience)
        {
            token.ThrowIfCancellationRequested();
            wait(Interval);
            observation = read();
        }
        return observation;
    }
}

/// <summary>
/// Writes an edit into a OneNote page paragraph. The paste region is computed from the paragraph and the page text,
/// not searched for. The selection is checked before the paste and the operation gives up if it is not the computed region;
/// the pasted fragment is OneNote's own html copy of the paragraph with its text replaced.
/// </summary>
internal static class OneNoteParagraphPaste
{
    internal static bool Supports(AccessibilityFieldSignals signals) => OneNotePage.IsPageText(signals);

    internal sealed record Target(string Paragraph, int Start, int Length, string Selected);

    /// <summary>
    /// The label and the range to select, computed from the paragraph's offsets, the heading label length and the surrounding article span.
    /// </summary>
    internal static Target? TargetFor(WritingContext origin)
    {
        var span = origin.Snapshot.WordText;
        if (span is null) return null;
        var paragraph = origin.Paragraph.ParagraphRange;
        var text = origin.Paragraph.ParagraphText;
        // The paragraph must be non-empty and lie inside a span paragraph, giving its raw offset
        // and rendered text.
        if (text.Length == 0 || span.ParagraphAround(paragraph) is not (int article, string spanText)) return null;
        var prefix = span.LabelLengthAt(paragraph.Location);
        // The start is in span text coordinates, after the label prefix. For example, raw 40,
        // article 30 and prefix 2 give 12.
        var startText = span.ToRaw(paragraph.Location) - article + prefix;
        // Confirmed against the rendered span before anything is selected: if the span does not show this paragraph exactly
        // where the offsets say, nothing is selected.
        if (startText < prefix || startText + text.Length > spanText.Length
            || !spanText.AsSpan(startText, text.Length).SequenceEqual(text)) return null;
        // The selection starts at the label, not the paragraph text, so the label is included.
        // With startText 12, prefix 2 and text length 5, the start is 10 and the length 7.
        var start = startText - prefix;
        var length = startText + text.Length - start;
        return new(spanText, start, length, spanText.Substring(start, length));
    }

    /// <summary>
    /// Selects the computed paragraph, copies it, and pastes the copy's html (<see cref="OneNoteClipboardHtml"/>) with the paragraph's text replaced by the edit.
    /// </summary>
    internal static EditOutcome Apply(WritingContext origin, AccessibilityObservation live, string finalText, WordDocumentWrite.EditKind kind,
        CancellationToken token, Func<bool> isFocusedField, IParagraphSelection selection, IClipboardTransport clipboard, ISynthesizedKeys keys,
        Func<string> readField, Func<WritingContext> readBack, Action<int> wait)
    {
        if (token.IsCancellationRequested) return Rejected("cancelled");
        if (!origin.SameInput(live.Context)) return Rejected("uia input changed");
        var eligible = kind switch
        {
            WordDocumentWrite.EditKind.Completion => origin.IsCompletionReconcileEligible,
            WordDocumentWrite.EditKind.Rephrase => origin.IsRephraseEligible,
            _ => origin.IsParagraphApplyEligible,
        };
        if (!eligible || !WritingContext.IsPlainParagraph(finalText) || finalText.Length == 0) return Rejected("ineligible edit");
        // Identical text counts as applied without touching the selection or clipboard.
        if (finalText == origin.Paragraph.ParagraphText) return EditOutcome.Applied;
        if (!isFocusedField()) return Rejected("focus changed");
        if (selection is null) return Rejected("no selection");
        if (TargetFor(origin) is not { } target) return Rejected("the paragraph is not where the read put it");
        if (!selection.Select(target.Paragraph, target.Start, target.Length)) return Rejected("paragraph not selected");
        // From here on, failures collapse the selection to its end before returning, so the
        // paragraph is not left selected for stray input.
        if (selection.SelectedText() != target.Selected) return Bail(selection, target, "the selection is not the paragraph");

        var saved = clipboard.Capture();
        // Clearing first ensures any html read back comes from this copy and not from an earlier
        // clipboard.
        clipboard.Clear();
        keys.Copy();
        string? htmlSource = null;
        for (var attempt = 0; attempt < 24 && htmlSource is null; attempt++)
        {
            if (token.IsCancellationRequested) return Bail(selection, target, "cancelled mid-write", clipboard, saved);
            wait(25);
            var copied = clipboard.ReadHtml();
            if (copied is { Length: > 0 }) htmlSource = copied;
        }
        // What the copy holds must be the paragraph, under the same normalization used to verify writes.
        var plain = (clipboard.ReadPlain() ?? "").Replace("\r\n", "\n", StringComparison.Ordinal);
        var paragraph = origin.Paragraph.ParagraphText;
        if (!SwiftText.CanonicallyEqual(ParagraphHtmlPaste.NormalizeForVerify(plain), ParagraphHtmlPaste.NormalizeForVerify(paragraph)))
            return Bail(selection, target, "the copy is not the paragraph", clipboard, saved);
        // Patched works from the copied html; a null result aborts and restores the user's
        // clipboard.
        if (OneNoteClipboardHtml.Patched(htmlSource, plain, finalText) is not { } html)
            return Bail(selection, target, "the copy's html does not spell the paragraph", clipboard, saved);

        clipboard.Clear();
        clipboard.Write(html: html, plain: finalText);
        var sequence = clipboard.SequenceNumber;
        // The field is read before the paste so the restore loop can detect that the paste took
        // effect.
        var original = readField();
        keys.Paste();
        for (var attempt = 0; attempt < 40; attempt++)
        {
            var decision = ClipboardRoundTrip.Restore(clipboard.SequenceNumber, sequence, readField() != original, attempt == 39);
            if (decision == ClipboardRoundTrip.RestoreDecision.KeepWaiting)
            {
                wait(50);
                continue;
            }
            if (decision == ClipboardRoundTrip.RestoreDecision.Restore) clipboard.Restore(saved);
            break;
        }

        DevelopmentDiagnostics.NoticeLine($"apply: paragraph pasted as the page's own html");
        // Success is claimed only if reading the field back matches the edit; otherwise the
        // outcome is FailedOrUnknown.
        return TextApplicationPolicy.MatchesAppliedResult(origin, finalText, readBack()) ? EditOutcome.Applied : Unconfirmed("result differs");
    }

    private static EditOutcome Bail(IParagraphSelection selection, Target target, string reason, IClipboardTransport? clipboard = null, IReadOnlyList<ClipboardFlavour>? saved = null)
    {
        // A zero-length selection at the paragraph's end drops the selection without changing the
        // text.
        selection.Select(target.Paragraph, target.Start + target.Length, 0);
        if (clipboard is not null && saved is not null) clipboard.Restore(saved);
        return Unconfirmed(reason);
    }

    private static EditOutcome Rejected(string reason)
    {
        DevelopmentDiagnostics.NoticeLine($"apply bail: {reason}");
        return EditOutcome.Rejected;
    }

    private static EditOutcome Unconfirmed(string reason)
    {
        DevelopmentDiagnostics.NoticeLine($"apply unconfirmed: {reason}");
        return EditOutcome.FailedOrUnknown;
    }
}
