/*
 * Reads and replaces the paragraph under the caret in a canvas-rendered browser editor by sending
 * synthesized keystrokes and round-tripping text through the clipboard. Each read selects a range,
 * saves the user's clipboard with Capture, clears it, copies, and polls up to 24 times at 25 ms
 * for non-empty text. Apply first checks that the copied selection really is the expected
 * paragraph, then writes the rebuilt HTML (and optional custom data) and pastes it, watching the
 * clipboard sequence number to decide when to put the user's clipboard back. Most keystrokes are
 * preceded by a cancellation or focus check, so an early stop leaves no stray keys. The geometry
 * helpers compare start, end and live snapshots to choose which screen rectangle, if any, can be
 * shown for the paragraph.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

internal static class CanvasParagraphPaste
{
    /// <summary>
    /// Pause after each selection keystroke before copying, so the editor has repainted the
    /// selection.
    /// </summary>
    internal const int SelectionSettleMilliseconds = 30;
    /// <summary>
    /// Background colour passed to the HTML rebuild so the pasted runs carry no highlight.
    /// </summary>
    internal const string UnhighlightedBackground = "#ffffff";

    /// <summary>
    /// These three are used only by Normalize: the first two are removed and the no-break space
    /// becomes a plain space.
    /// </summary>
    private static readonly string ByteOrderMark = "\uFEFF";
    private static readonly string ZeroWidthSpace = "\u200B";
    private static readonly string NoBreakSpace = "\u00A0";

    /// <summary>
    /// A whitespace-only copy counts as a failure, so a copy of "  \n" returns false even when it
    /// completed.
    /// </summary>
    internal static bool CanReadFromVisualLine(string? copied, bool copyCompleted, bool canceled) =>
        copyCompleted && !canceled && !string.IsNullOrWhiteSpace(copied);

    // Move to the visual line end first, then select back across the whole visual
    // line. A small settle delay covers slower span repainting without adding wait
    // time after small documents copy on the first poll.
    private static bool PrepareCurrentParagraph(
        ICanvasVisualLineKeys line, ISynthesizedKeys keys, IClipboardTransport clipboard,
        Action<int> wait, Func<bool> current)
    {
        if (!current()) return false;
        // Captured before any key or clear, so the finally block restores the user's clipboard
        // even on an early false return.
        var held = clipboard.Capture();
        try
        {
            if (!current()) return false;
            line.MoveToVisualLineEnd();
            if (!current()) return false;
            line.SelectToVisualLineStart();
            wait(SelectionSettleMilliseconds);
            if (!current()) return false;
            clipboard.Clear();
            if (!current()) return false;
            keys.Copy();
            string? copied = null;
            // 24 polls of 25 ms give about a 600 ms ceiling; an empty string is treated like null,
            // so polling continues until real text arrives.
            for (var attempt = 0; attempt < 24 && copied == null; attempt++)
            {
                wait(25);
                if (!current()) return false;
                var text = clipboard.ReadPlain();
                copied = text is { Length: > 0 } ? text : null;
            }
            // The copied text itself stands in for completion, and a failed focus check stands in
            // for cancellation.
            if (!CanReadFromVisualLine(copied, copied != null, !current())) return false;
            // Collapses the backward visual-line selection, so the paragraph keys that follow
            // start from a plain caret.
            keys.Right(1);
            return current();
        }
        finally { clipboard.Restore(held); }
    }

    /// <summary>
    /// Runs the visual-line preparation first (which restores its own clipboard capture), then
    /// selects and copies the whole paragraph. It returns "" on cancellation, focus loss, a failed
    /// start check or an empty copy, and otherwise returns the copied text without one trailing
    /// break.
    /// </summary>
    internal static string ReadCurrentParagraph(
        ICanvasParagraphKeys paragraph, ICanvasVisualLineKeys line, ISynthesizedKeys keys,
        IClipboardTransport clipboard, Action<int> wait, CancellationToken token,
        Func<bool> stillFocused, Func<bool>? atParagraphStart = null,
        Action<string, string?>? copiedSource = null)
    {
        // Re-evaluated before each step, so a cancel or focus change between keystrokes stops the
        // sequence.
        bool Current() => !token.IsCancellationRequested && stillFocused() && !token.IsCancellationRequested;
        if (!PrepareCurrentParagraph(line, keys, clipboard, wait, Current)) return "";
        var held = clipboard.Capture();
        try
        {
            if (!Current()) return "";
            paragraph.MoveToParagraphStart();
            if (!Current()) return "";
            // && binds tighter than ||, so this reads (check supplied and not at start) or not
            // current; a null atParagraphStart skips only the first part.
            if (atParagraphStart != null && !atParagraphStart() || !Current()) return "";
            paragraph.SelectToParagraphEnd();
            wait(SelectionSettleMilliseconds);
            if (!Current()) return "";
            clipboard.Clear();
            if (!Current()) return "";
            keys.Copy();
            string? copied = null;
            for (var attempt = 0; attempt < 24 && copied == null; attempt++)
            {
                wait(25);
                if (!Current()) return "";
                var text = clipboard.ReadPlain();
                copied = text is { Length: > 0 } ? text : null;
            }
            if (!Current()) return "";
            // Nothing was copied, but the selection still exists: shrink it by one and collapse
            // it, so the caret does not stay on a selection.
            if (copied == null)
            {
                keys.ShiftLeft(1);
                if (Current()) keys.Right(1);
                return "";
            }
            // The callback receives the raw plain text, trailing break included, along with
            // whatever HTML the clipboard holds.
            copiedSource?.Invoke(copied, clipboard.ReadHtml());
            // If the selection took in the paragraph break, shrinking it by one makes the
            // following Right(1) land before the break and stay in this paragraph.
            if (EndsWithBreak(LineFeeds(copied))) keys.ShiftLeft(1);
            if (!Current()) return "";
            keys.Right(1);
            // For example "Hello\r\n" returns "Hello"; only one break is removed.
            return WithoutCopiedParagraphBreak(copied);
        }
        finally { clipboard.Restore(held); }
    }

    /// <summary>
    /// Unconditional read with no cancellation or focus checks. The clipboard is captured only
    /// after the selection keys and is restored right after polling. The result is trimmed, so an
    /// empty copy returns "".
    /// </summary>
    internal static string Read(
        ICanvasParagraphKeys paragraph, ISynthesizedKeys keys,
        IClipboardTransport clipboard, Action<int> wait)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        paragraph.MoveToParagraphStart();
        paragraph.SelectToParagraphEnd();
        wait(SelectionSettleMilliseconds);
        var held = clipboard.Capture();
        clipboard.Clear();
        keys.Copy();
        string? copied = null;
        for (var attempt = 0; attempt < 24 && copied == null; attempt++)
        {
            wait(25);
            var formatted = clipboard.ReadPlain();
            copied = formatted is { Length: > 0 } ? formatted : null;
        }
        clipboard.Restore(held);
        // A failed copy becomes "", which Collapse handles like text without a break.
        var text = LineFeeds(copied ?? "");
        Collapse(text, keys);
        DevelopmentDiagnostics.DevNoticeLineFor("rephrase",
            () => "canvas read: chars=" + text.Length + " copied=" + (copied != null).ToString().ToLowerInvariant() +
                " breakSelected=" + EndsWithBreak(text).ToString().ToLowerInvariant() +
                " ms=" + (long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        return SwiftText.TrimmingWhitespacesAndNewlines(text);
    }

    /// <summary>
    /// Returns Rejected only before any key is sent (empty finalText, or an early cancel when an
    /// exact match or a focus check is requested). It returns FailedOrUnknown once keys have run
    /// and a step fails. It returns Applied as soon as the paste key has been sent, whether or not
    /// the landing was confirmed.
    /// </summary>
    internal static EditOutcome Apply(
        string expectedParagraph, string finalText, ICanvasParagraphKeys paragraph,
        ISynthesizedKeys keys, IClipboardTransport clipboard, Func<bool> caretPublished,
        Action<int> wait, CancellationToken token, bool caretAtParagraphStart = false,
        bool requireExactParagraph = false, Func<bool>? stillFocused = null,
        ICanvasVisualLineKeys? visualLine = null, bool brailleMirror = true,
        bool preserveMovedTokens = false, bool nativeStyleReset = false,
        bool nativeSourceExact = false)
    {
        // A null stillFocused never cancels, because only an explicit false result counts as lost
        // focus.
        bool Cancelled() => token.IsCancellationRequested || stillFocused?.Invoke() == false || token.IsCancellationRequested;
        // Read as: empty text, or (exact match or focus check wanted) and already cancelled.
        if (finalText.Length == 0 || (requireExactParagraph || stillFocused != null) && Cancelled()) return EditOutcome.Rejected;
        if (visualLine != null && !PrepareCurrentParagraph(
            visualLine, keys, clipboard, wait, () => !Cancelled())) return EditOutcome.FailedOrUnknown;
        // An exact page copy is a live, page-sized clipboard rather than one
        // local paragraph. Keep page-sized copies on one shared 3 s budget
        // while local copies remain on the 600 ms budget.
        var copyPolls = nativeSourceExact ? 120 : 24;
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // Exact mode compares untrimmed text, so surrounding whitespace must match too; the other
        // modes compare a trimmed paragraph.
        var expected = requireExactParagraph
            ? expectedParagraph
            : SwiftText.TrimmingWhitespacesAndNewlines(expectedParagraph);
        // The publisher's verified paragraph start is the authority when it
        // captured one. A native web caret legitimately reports local offset
        // 0 inside an inline span, so repeating Home here can select the
        // heading's preceding text instead of the heading itself.
        if (!caretAtParagraphStart) paragraph.MoveToParagraphStart();
        // The extra cancel check between the two selection keys applies only in nativeStyleReset
        // mode.
        if (nativeStyleReset && Cancelled()) return EditOutcome.FailedOrUnknown;
        paragraph.SelectToParagraphEnd();
        wait(SelectionSettleMilliseconds);
        if (Cancelled()) return EditOutcome.FailedOrUnknown;
        var held = clipboard.Capture();
        clipboard.Clear();
        keys.Copy();
        string? copiedHtml = null;
        // HTML is polled here; plain text and custom data are read once afterwards, with no
        // further waiting.
        for (var attempt = 0; attempt < copyPolls && copiedHtml == null; attempt++)
        {
            wait(25);
            var formatted = clipboard.ReadHtml();
            copiedHtml = formatted is { Length: > 0 } ? formatted : null;
        }
        var copiedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        string? rawCopied = clipboard.ReadPlain() ?? "";
        // Custom data is read only when a mode below needs it; otherwise it stays null.
        byte[]? nativeCopy = brailleMirror || nativeStyleReset ? clipboard.ReadCustomData() : null;
        var copied = LineFeeds(rawCopied ?? "");
        if (Cancelled())
        {
            clipboard.Restore(held);
            return EditOutcome.FailedOrUnknown;
        }
        var copiedFragment = ClipboardHtml.Fragment(copiedHtml) ?? "";
        // Three acceptance modes: native source text compared to the snapshot; an ordinal exact
        // match (optionally with mirrored spaces or a rich-mirror fallback); or the looser
        // normalised match. Only a passing copy may be replaced.
        if (!(nativeSourceExact
            ? NativeCanvasAcceptance.IsSnapshotParagraph(
                GoogleDocsNativeClipboard.SourceText(nativeCopy), expected)
            : requireExactParagraph
                ? CopyIsExactParagraph(rawCopied, expected, brailleMirror)
                    || brailleMirror && GoogleDocsNativeClipboard.RichMirrorMatches(
                        expected, rawCopied, GoogleDocsNativeClipboard.SourceText(nativeCopy),
                        copiedFragment, (plain, mirror) => CopyIsExactParagraph(plain, mirror, true))
                : CopyIsParagraph(copied, expected)))
        {
            DevelopmentDiagnostics.NoticeLineFor("apply", "canvas paste: the copy is not the paragraph; skipped, draft intact");
            if (nativeSourceExact)
                DevelopmentDiagnostics.Notice(
                    "native_canvas.accept",
                    "copy_mismatch",
                    NativeCanvasAcceptance.MismatchShape(
                        GoogleDocsNativeClipboard.SourceText(nativeCopy),
                        expected,
                        copiedHtml != null,
                        Milliseconds(started, copiedAt)));
            clipboard.Restore(held);
            // Collapsing is skipped after cancellation, so no key goes to a window that has lost
            // focus.
            if (!Cancelled()) Collapse(copied, keys);
            return EditOutcome.FailedOrUnknown;
        }
        if (Cancelled())
        {
            clipboard.Restore(held);
            return EditOutcome.FailedOrUnknown;
        }
        // A real browser selection of a paragraph followed by its break puts
        // the break at the start of the next range. The break must be in the
        // replacement, or pasting removes that break and joins the next item.
        var boundary = nativeStyleReset
            ? GoogleDocsNativeClipboard.Boundary(
                GoogleDocsNativeClipboard.SourceText(nativeCopy), rawCopied, copiedFragment)
            : GoogleDocsNativeClipboard.SelectionBoundary.ExactParagraph;
        // The selection ended on the paragraph break: shrink it by one, copy again, and accept it
        // only if the new copy passes the same check and now ends exactly at the paragraph.
        if (boundary == GoogleDocsNativeClipboard.SelectionBoundary.SelectedTerminalBreak)
        {
            keys.ShiftLeft(1);
            wait(SelectionSettleMilliseconds);
            if (Cancelled())
            {
                clipboard.Restore(held);
                return EditOutcome.FailedOrUnknown;
            }
            clipboard.Clear();
            if (Cancelled())
            {
                clipboard.Restore(held);
                return EditOutcome.FailedOrUnknown;
            }
            keys.Copy();
            // Reset so the poll loop waits for the new copy instead of reusing the first HTML.
            copiedHtml = null;
            for (var attempt = 0; attempt < copyPolls && copiedHtml == null; attempt++)
            {
                wait(25);
                if (Cancelled())
                {
                    clipboard.Restore(held);
                    return EditOutcome.FailedOrUnknown;
                }
                var formatted = clipboard.ReadHtml();
                copiedHtml = formatted is { Length: > 0 } ? formatted : null;
            }
            rawCopied = clipboard.ReadPlain() ?? "";
            // Read unconditionally here because Boundary below always needs it.
            nativeCopy = clipboard.ReadCustomData();
            copied = LineFeeds(rawCopied);
            copiedFragment = ClipboardHtml.Fragment(copiedHtml) ?? "";
            copiedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            boundary = GoogleDocsNativeClipboard.Boundary(
                GoogleDocsNativeClipboard.SourceText(nativeCopy), rawCopied, copiedFragment);
            if (Cancelled() || !(nativeSourceExact
                ? NativeCanvasAcceptance.IsSnapshotParagraph(
                    GoogleDocsNativeClipboard.SourceText(nativeCopy), expected)
                : requireExactParagraph
                    ? CopyIsExactParagraph(rawCopied, expected, brailleMirror)
                        || brailleMirror && GoogleDocsNativeClipboard.RichMirrorMatches(
                            expected, rawCopied, GoogleDocsNativeClipboard.SourceText(nativeCopy),
                            copiedFragment, (plain, mirror) => CopyIsExactParagraph(plain, mirror, true))
                    : CopyIsParagraph(copied, expected))
                || boundary != GoogleDocsNativeClipboard.SelectionBoundary.ExactParagraph)
            {
                clipboard.Restore(held);
                if (!Cancelled()) keys.Right(1); // restore the caret
                return EditOutcome.FailedOrUnknown;
            }
        }
        // Without nativeStyleReset the boundary is always ExactParagraph, so a plain copy that
        // ends in "\n" still shrinks the selection by one.
        if (boundary == GoogleDocsNativeClipboard.SelectionBoundary.ExactParagraph
            && EndsWithBreak(copied))
            keys.ShiftLeft(1); // exclude the break, keep the caret tidy
        // Rebuilds HTML from the copied fragment's runs with the new text and a white background;
        // a null result leads to a text-only paste.
        string? payload = RichRunHtml.ReformattedHtmlExplicit(
            copiedFragment, finalText, UnhighlightedBackground, preserveMovedTokens);
        // The default value leaves Required false and Data null, so the ordinary HTML write path
        // is used.
        var native = nativeStyleReset
            ? GoogleDocsNativeClipboard.Prepare(nativeCopy, rawCopied, copiedFragment, payload, finalText)
            : default;
        // The mode requires native data but none could be built, so the step stops before anything
        // is written.
        if (native.Required && native.Data == null)
        {
            clipboard.Restore(held);
            if (!Cancelled()) keys.Right(1);
            DevelopmentDiagnostics.NoticeLineFor("apply", "docs native reset: unsupported copy; skipped");
            return EditOutcome.FailedOrUnknown;
        }
        DevelopmentDiagnostics.NoticeLineFor("apply",
            "docs apply: copied background=[" + Backgrounds(copiedFragment) +
            "] pasted background=[" + (payload == null ? "<plain paste>" : Backgrounds(payload)) + "]");
        if (Cancelled())
        {
            clipboard.Restore(held);
            return EditOutcome.FailedOrUnknown;
        }
        clipboard.Clear();
        // Custom data is written only together with an HTML payload; otherwise the plain or HTML
        // write is used.
        if (native.Data is { } gdocsData && payload != null)
            clipboard.WriteHtmlWithCustomData(gdocsData, ClipboardHtml.Envelope(payload), finalText);
        else clipboard.Write(payload == null ? null : ClipboardHtml.Envelope(payload), finalText);
        // The sequence number right after our write marks the clipboard as holding our payload; a
        // later change means another writer.
        var placed = clipboard.SequenceNumber;
        var pastedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        if (Cancelled())
        {
            // Restore only if nobody else has written since, so another program's clipboard
            // content is not overwritten.
            if (clipboard.SequenceNumber == placed) clipboard.Restore(held);
            return EditOutcome.FailedOrUnknown;
        }
        keys.Paste();
        // 40 polls of 50 ms, about 2 s; ClipboardRoundTrip decides from the sequence number and
        // the caret signal, and the last poll is flagged as final.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            wait(50);
            var decision = ClipboardRoundTrip.Restore(
                clipboard.SequenceNumber, placed, caretPublished(), attempt == 39);
            if (decision == ClipboardRoundTrip.RestoreDecision.Restore)
            {
                clipboard.Restore(held);
                EmitTiming(started, copiedAt, pastedAt, attempt + 1, payload != null);
                return EditOutcome.Applied;
            }
            // Abandon returns without restoring, leaving the pasted payload on the clipboard.
            if (decision == ClipboardRoundTrip.RestoreDecision.Abandon)
            {
                EmitTiming(started, copiedAt, pastedAt, attempt + 1, payload != null);
                return EditOutcome.Applied;
            }
        }
        // The polls ran out without a decision; the clipboard is not restored and the paste still
        // counts as Applied.
        EmitTiming(started, copiedAt, pastedAt, 40, payload != null);
        return EditOutcome.Applied;
    }

    /// <summary>
    /// Logs three phases: select and copy, payload rebuild and write, and time from paste until the
    /// loop ended.
    /// </summary>
    private static void EmitTiming(
        long started, long copiedAt,
        long pastedAt, int polls, bool html) =>
        DevelopmentDiagnostics.DevNoticeLineFor("apply",
            () => "canvas paste: selectCopyMs=" + Milliseconds(started, copiedAt) + " rebuildMs=" +
                Milliseconds(copiedAt, pastedAt) + " landedMs=" +
                Milliseconds(pastedAt, System.Diagnostics.Stopwatch.GetTimestamp()) +
                " polls=" + polls + " html=" + html.ToString().ToLowerInvariant());

    /// <summary>
    /// Selects to the paragraph end, shrinks the selection by one and collapses it to the right,
    /// leaving the caret one character before the selection end, which is before a selected break.
    /// </summary>
    internal static bool MoveToCurrentParagraphEnd(
        ICanvasParagraphKeys paragraph, ISynthesizedKeys keys, Action<int> wait,
        CancellationToken token, Func<bool> stillFocused)
    {
        bool Current() => !token.IsCancellationRequested && stillFocused() && !token.IsCancellationRequested;
        if (!Current()) return false;
        paragraph.SelectToParagraphEnd();
        wait(SelectionSettleMilliseconds);
        if (!Current()) return false;
        keys.ShiftLeft(1);
        if (!Current()) return false;
        keys.Right(1);
        return Current();
    }

    /// <summary>
    /// Requires the later context to be a readable canvas in the same process, window, browser and
    /// text with the same paragraph text. The paragraph start offsets must then agree: a caret at
    /// 120 that is 20 into the paragraph and a caret at 105 that is 5 in both give a start of 100.
    /// </summary>
    internal static bool IsSameCanvasParagraph(WritingContext? origin, WritingContext? after)
    {
        if (after is not { Snapshot.FieldSignals: { CanvasTextTarget: true, ReadableCanvasDocument: true } } ||
            after.Snapshot.Field.ProcessId != origin.Snapshot.Field.ProcessId ||
            after.Snapshot.Field.WindowHandle != origin.Snapshot.Field.WindowHandle ||
            after.Snapshot.Application.BrowserHost != origin.Snapshot.Application.BrowserHost ||
            after.Snapshot.Application.BrowserPath != origin.Snapshot.Application.BrowserPath ||
            after.Snapshot.Text != origin.Snapshot.Text ||
            after.Paragraph.ParagraphText != origin.Paragraph.ParagraphText) return false;
        return after.Snapshot.CaretOffset - after.Paragraph.CaretInParagraph ==
            origin.Snapshot.CaretOffset - origin.Paragraph.CaretInParagraph;
    }

    // The idle movement proves where the current paragraph ends; the keyboard
    // selection does not prove a second browser walk. After the verified empty
    // selection, refresh only this paragraph's endpoint and require continuity
    // from the pre-copy observation.
    internal static bool IsResolvedEndAnchor(WritingContext? origin, WritingContext? after) =>
        IsSameCanvasParagraph(origin, after) &&
        after!.Paragraph.CaretInParagraph == after.Paragraph.ParagraphText.Length &&
        after.Snapshot.CaretBounds.IsValid;

    /// <summary>
    /// Returns the field-wide vertical span between the start and end carets when both sit on one
    /// stable page; otherwise it falls back to the visible page part or the viewport, or null.
    /// </summary>
    internal static ScreenRect? ProvenParagraphBounds(TextSnapshot start, TextSnapshot end)
    {
        bool WithinWebPage(ScreenRect caret, ScreenRect page) =>
            caret.Y >= page.Y && caret.Bottom <= page.Bottom;
        // Both carets must share a non-empty page identity and each must lie vertically inside its
        // own page bounds.
        var hasBrowserPage = !string.IsNullOrEmpty(start.CanvasPageIdentity)
            && end.CanvasPageIdentity == start.CanvasPageIdentity
            && start.CanvasPageBounds is { } startPage
            && WithinWebPage(start.CaretBounds, startPage)
            && end.CanvasPageBounds is { } endPage
            && WithinWebPage(end.CaretBounds, endPage);
        // The stricter branch also needs identical page bounds, an end caret no higher than the
        // start caret, and unchanged field x and width.
        if (hasBrowserPage && start.CanvasPageBounds is { } b && b.IsValid &&
            end.CanvasPageBounds == b && start.CaretBounds.IsValid &&
            end.CaretBounds.IsValid && WithinWebPage(start.CaretBounds, b) &&
            WithinWebPage(end.CaretBounds, b) && end.CaretBounds.Y >= start.CaretBounds.Y &&
            start.FieldBounds.X == end.FieldBounds.X && start.FieldBounds.Width == end.FieldBounds.Width)
        {
            // A wrapped paragraph has two browser lines. The y union is the
            // complete rendered tunnel while x comes from the stable CanvasWeb
            // text field, not the one-pixel caret column on either end.
            return new ScreenRect(
                end.FieldBounds.X, start.CaretBounds.Y, end.FieldBounds.Width,
                end.CaretBounds.Bottom - start.CaretBounds.Y);
        }

        if (end.CanvasViewportBounds is not { IsValid: true } viewport)
            return null; // viewport ownership unknown → withhold
        // The visible part of the page inside the viewport, or the whole viewport when no span is
        // found.
        if (hasBrowserPage && end.CanvasPageBounds is { IsValid: true } page)
            return CorrectionPresentationPolicy.VisibleSpan(page, viewport, null) ?? viewport;
        return viewport;
    }

    // The corrected text can take a few seconds to arrive. If the user is
    // still in that scroll region, keep the material start/end tunnel. Once
    // their caret is independently resolved on a different scroll region, use
    // the current viewport instead of painting a visually stale region.
    internal static ScreenRect? LiveParagraphBounds(TextSnapshot origin, TextSnapshot live)
    {
        // With no recorded origin bounds, the live selection bounds are used as they are.
        if (origin.SelectionBounds == null) return live.SelectionBounds;
        // An unchanged page, viewport and caret mean the view has not moved, so the origin tunnel
        // is still accurate.
        if (origin.CanvasPageIdentity is { Length: > 0 } page &&
            live.CanvasPageIdentity == page &&
            origin.CanvasPageBounds == live.CanvasPageBounds &&
            origin.CanvasViewportBounds == live.CanvasViewportBounds &&
            origin.CaretBounds == live.CaretBounds) return origin.SelectionBounds;
        return live.CanvasViewportBounds is { IsValid: true } viewport ? viewport : null;
    }

    /// <summary>
    /// Returns the start caret only when the page and viewport did not change between the two
    /// snapshots, the end caret is not above it, and the start caret lies inside the page
    /// horizontally and the carets vertically.
    /// </summary>
    internal static ScreenRect? ProvenParagraphStart(TextSnapshot start, TextSnapshot end)
    {
        if (start.CanvasPageIdentity is { Length: > 0 } identity &&
            end.CanvasPageIdentity == identity &&
            start.CanvasPageBounds == end.CanvasPageBounds &&
            start.CanvasViewportBounds == end.CanvasViewportBounds &&
            start.CaretBounds.IsValid &&
            end.CaretBounds.IsValid &&
            start.CaretBounds.Y <= end.CaretBounds.Y &&
            start.CanvasPageBounds is { } page &&
            start.CaretBounds.Y >= page.Y &&
            end.CaretBounds.Bottom <= page.Bottom &&
            start.CaretBounds.X >= page.X &&
            start.CaretBounds.X <= page.Right) return start.CaretBounds;
        return null;
    }

    internal static ScreenRect? LiveParagraphStart(TextSnapshot origin, TextSnapshot live)
    {
        // Unlike the other helpers, only a null identity is ruled out here; an empty identity can
        // still match.
        if (origin.CanvasPageIdentity != null &&
            origin.CanvasPageIdentity == live.CanvasPageIdentity &&
            origin.CanvasPageBounds == live.CanvasPageBounds &&
            origin.CanvasViewportBounds == live.CanvasViewportBounds &&
            origin.CaretBounds == live.CaretBounds) return origin.SourceLeadingCaret;
        return null;
    }

    private static long Milliseconds(long from, long to) =>
        (long)System.Diagnostics.Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;

    internal static bool CopyIsParagraph(string copied, string expected)
    {
        // Already-blank paragraphs have no proof to compare.
        if (expected.Length == 0) return true;
        var raw = Normalize(copied);
        var paragraph = Normalize(expected);
        // Exact equality is the natural case: the range is one paragraph and
        // selection copies carry no break. A paragraph followed by a line
        // break makes browsers copy the next line's start too.
        return SwiftText.CanonicallyEqual(raw, paragraph) ||
            (SuggestionEngine.ParagraphRestates(paragraph, raw) &&
             SuggestionEngine.ParagraphRestates(raw, paragraph));
    }

    /// <summary>
    /// An empty expected paragraph fails here, while CopyIsParagraph accepts it. For example
    /// "Hi\r\n" or "Hi\n" still matches "Hi", but only one trailing break is forgiven.
    /// </summary>
    internal static bool CopyIsExactParagraph(
        string? copied, string expected, bool brailleMirror = false)
    {
        if (expected.Length == 0) return false;
        // In mirror mode both sides go through MirrorSpaces, so space runs compare the same
        // whether they hold plain or no-break spaces.
        var comparable = brailleMirror ? MirrorSpaces(expected) : expected;
        bool Matches(string candidate) => string.Equals(
            brailleMirror ? MirrorSpaces(candidate) : candidate,
            comparable, StringComparison.Ordinal);
        if (Matches(copied!)) return true;
        // Browsers often copy a final line break when the selected paragraph's
        // end is followed by a new line. This still names exactly one paragraph.
        return copied!.EndsWith("\r\n", StringComparison.Ordinal) && Matches(copied[..^2]) ||
            copied.EndsWith("\n", StringComparison.Ordinal) && Matches(copied[..^1]);
    }

    private static string WithoutCopiedParagraphBreak(string value) =>
        value.EndsWith("\r\n", StringComparison.Ordinal) ? value[..^2] :
        value.EndsWith("\n", StringComparison.Ordinal) ? value[..^1] : value;

    private static string MirrorSpaces(string value)
    {
        var chars = value.ToCharArray();
        for (var index = 0; index < chars.Length;)
        {
            if (chars[index] is ' ' or '\u00a0')
            {
                var end = index + 1;
                while (end < chars.Length && chars[end] is ' ' or '\u00a0') end++;
                if (end == chars.Length || index > 0 && end - index >= 2)
                    for (var changed = index; changed < end; changed++) chars[changed] = ' ';
                index = end;
            }
            else index++;
        }
        return new string(chars);
    }

    internal static string Normalize(string text) =>
        SwiftText.TrimmingWhitespaces(
            IcuRegex.Replace(
                SwiftText.ReplacingOccurrences(
                    SwiftText.ReplacingOccurrences(
                        SwiftText.ReplacingOccurrences(text, ByteOrderMark, ""),
                        ZeroWidthSpace, ""),
                    NoBreakSpace, " "),
                "\\s+", " ", false));

    internal static string Backgrounds(string html)
    {
        var found = new List<string>();
        foreach (var match in IcuRegex.Matches(html, "background-color\\s*:\\s*([^;\"']+)", true))
        {
            var value = match.Group(html, 1);
            if (value == null) continue;
            var color = SwiftText.TrimmingWhitespaces(value);
            if (!found.Contains(color)) found.Add(color);
        }
        return found.Count == 0 ? "<none>" : string.Join(",", found);
    }

    /// <summary>
    /// Shrinks off a trailing copied break first, so the collapse leaves the caret inside the
    /// paragraph and not after its break.
    /// </summary>
    private static void Collapse(string? copied, ISynthesizedKeys keys)
    {
        if (EndsWithBreak(copied!)) keys.ShiftLeft(1);
        keys.Right(1);
    }

    // Browsers and the clipboard disagree on newline conventions; normalise to
    // \n so the paragraph ends compare correctly.
    private static string LineFeeds(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Only "\n" is checked, so callers run LineFeeds first; a lone "\r" there has already become
    /// "\n".
    /// </summary>
    private static bool EndsWithBreak(string text) => text.Length > 0 && text[^1] == '\n';
}
