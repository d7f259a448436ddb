/*
 * Writes a rephrased rewrite back over the user's selection in another application's field,
 * picking one route per field. The routes are a native Rich Edit replace, a Word or Sticky Notes
 * document write, per-line in-place span or paragraph pastes, a plain paste, or a copy that is
 * rebuilt in the selection's own formats and pasted over. Apply first re-reads the focused field
 * until it matches the edit's origin and checks the text has not changed, then tries the routes in
 * a fixed order. Clipboard routes capture the clipboard before clearing it and restore it when
 * they give up or once the paste is seen landing. Multi-line routes walk lines from last to first,
 * and Declined and Unconfirmed turn failures into Rejected before anything is written and
 * FailedOrUnknown after.
 */
using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using SelectionBoundary = QuareLia.Windows.Context.GoogleDocsNativeClipboard.SelectionBoundary;

namespace QuareLia.Windows.Monitoring;

internal static class SelectionPaste
{
    /// <summary>
    /// Apply re-reads the field up to 6 times, 50 ms apart, so it waits about 300 ms beyond the
    /// first read before declining for lost focus.
    /// </summary>
    private const int FocusRetries = 6;
    private const int FocusRetryMilliseconds = 50;
    /// <summary>
    /// WriteCopiedLines pauses this long after each line lands, so the next line's copy is not
    /// taken while the previous paste is still settling.
    /// </summary>
    private const int LineSettleMilliseconds = 600;

    /// <summary>
    /// Used here after each one-character selection shrink or undo, and after a rich clipboard
    /// write, before the next copy or paste.
    /// </summary>
    internal const int RichSettleMilliseconds = 30;

    /// <summary>
    /// With a 25 ms poll, DeletedSelection waits up to about one second for the Backspace to change
    /// the field.
    /// </summary>
    private const int SelectionDeleteMaximumPolls = 40;

    /// A copy may not have landed by the time the read window opens: poll a few times before
    /// calling the selection empty.
    internal static string Copy(
        ISynthesizedKeys keys,
        IClipboardTransport clipboard,
        Action<int> wait)
    {
        // The user's clipboard is captured first so it can be put back whatever happens. Clearing
        // it means a non-empty read can only come from this copy.
        var before = clipboard.Capture();
        clipboard.Clear();
        keys.Copy();
        string text = null;
        // 24 polls 25 ms apart give the copy about 600 ms to arrive. An empty string counts as
        // nothing yet, so a selection that copies as "" returns null.
        for (int attempt = 0; attempt < 24 && text == null; attempt++)
        {
            wait(25);
            string read = clipboard.ReadPlain();
            text = read is { Length: > 0 } ? read : null;
        }
        // Restored on both outcomes, before the text is returned.
        clipboard.Restore(before);
        // CRLF is folded first, then any lone CR, so "a\r\nb\rc" becomes "a\nb\nc". Null passes
        // through when no copy arrived.
        return text?.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// The copied selection with every flavour the clipboard held, its plain line breaks as `\n`.
    internal static CopiedSelection CopyWithFlavours(
        ISynthesizedKeys keys,
        IClipboardTransport clipboard,
        Action<int> wait)
    {
        // Same capture, clear and poll as Copy, but each read goes through Copied, which also
        // gathers HTML, custom data and source markers.
        var before = clipboard.Capture();
        clipboard.Clear();
        keys.Copy();
        CopiedSelection copied = null;
        for (int attempt = 0; attempt < 24 && copied == null; attempt++)
        {
            wait(25);
            copied = Copied(clipboard);
        }

        clipboard.Restore(before);
        // Copied has already folded CRLF into LF, so only lone CRs are left to turn into LF here.
        // The other flavours are kept as read.
        return copied is null
            ? null
            : copied with { Plain = copied.Plain.Replace('\r', '\n') };
    }

    /// <summary>
    /// Production wiring: the Win32 clipboard, real synthesized keys, the Rich Edit transport and
    /// Thread.Sleep as the wait. The host is left null, so the full overload derives it from the
    /// live snapshot.
    /// </summary>
    internal static EditOutcome Apply(
        AccessibilityReader source,
        RephraseSelectionEdit edit,
        CancellationToken token)
        => Apply(
            source,
            edit,
            token,
            new Win32Clipboard(),
            new SynthesizedKeys(),
            new Win32RichEditTransport(),
            Thread.Sleep,
            openWordModel: null);

    /// <summary>
    /// Routes are tried in order: canvas copy-paste, native Rich Edit, Word or Sticky Notes, plain
    /// in-place spans, paragraph HTML, OneNote lines, plain paste, and finally copy-rebuild-paste.
    /// The first route that applies returns. Clipboard, keys, transport, wait and Word model are
    /// parameters, so each side effect can be supplied by the caller.
    /// </summary>
    internal static EditOutcome Apply(
        AccessibilityReader source,
        RephraseSelectionEdit edit,
        CancellationToken token,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        IRichEditTransport transport,
        Action<int> wait,
        SelectionHost host = null,
        Func<nint, IWordObjectModel> openWordModel = null)
    {
        // An empty rewrite is refused before any read, so a selection rewritten to nothing is
        // never written by this method.
        if (token.IsCancellationRequested || edit.Replacement.Length == 0)
            return EditOutcome.Rejected;
        TextSnapshot origin = edit.Origin;
        // Canvas targets give no readable field text, so they skip the text checks and go straight
        // to the copy-based paste.
        bool canvas = origin.FieldSignals.CanvasTextTarget;
        // The Docs document-body rules apply only to a canvas target whose browser path is a
        // document page.
        bool documentBody = canvas && GoogleDocsContextProvider.IsDocumentPage(origin.Application.BrowserPath);
        // Accepts a re-read when it is the same field. For a canvas target it also accepts any
        // canvas target in the same window and process. On a Docs document page the browser host
        // and path must also match the origin, so a read from another tab or document is rejected.
        bool Snapshot(TextSnapshot observed) =>
            observed != null &&
            (!documentBody ||
             (observed.Application.BrowserHost == origin.Application.BrowserHost &&
              observed.Application.BrowserPath == origin.Application.BrowserPath)) &&
            (observed.Field == origin.Field ||
             (canvas && observed.FieldSignals.CanvasTextTarget &&
              observed.Field.WindowHandle == origin.Field.WindowHandle &&
              observed.Field.ProcessId == origin.Field.ProcessId));

        // ReadForWrite can return null or a snapshot of another field while focus is still moving,
        // hence the bounded retry.
        AccessibilityObservation live = source.ReadForWrite();
        for (int attempt = 0; !Snapshot(live?.Snapshot) && attempt < FocusRetries; attempt++)
        {
            if (token.IsCancellationRequested) return EditOutcome.Rejected;
            wait(FocusRetryMilliseconds);
            live = source.ReadForWrite();
        }
        // Checked again after the loop because the last retry may still have been a miss.
        if (live is null || live.Snapshot is not { } snapshot || !Snapshot(snapshot))
            return Declined("the field no longer has focus");

        // No field text is compared for canvas targets, so expectedField is null there.
        string expectedField = canvas ? null : edit.Selection.FieldText;
        // The live text is read only when there is an expected field text to compare it with.
        string reported = expectedField is null ? null : RephraseSelection.LiveText(snapshot);
        // When the live text cannot be read, this check is skipped. Every later route that needs
        // reported is then skipped too, which leaves the plain copy-rebuild-paste.
        if (expectedField is not null && reported is not null &&
            !RephraseSelection.SameText(reported, expectedField))
        {
            return Declined("the selection changed after it was rephrased");
        }

        // An invalidated accessibility read is treated as not focused, so a stale element stops
        // the paste instead of throwing out of the write.
        bool DocumentMayPaste()
        {
            try { return source.IsFocusedCanvasTarget(origin); }
            catch (Exception exception)
            when (AccessibilityReader.IsInvalidatedRead(exception))
            { return false; }
        }

        // Checked again because the focus retries above may have spent a few hundred milliseconds.
        if (token.IsCancellationRequested) return EditOutcome.Rejected;

        // A host passed in by the caller wins. Otherwise it is derived from the live snapshot.
        host ??= SelectionFormat.HostFor(snapshot);
        if (canvas)
        {
            // The payload is ignored. Landing is judged only by a canvas target being readable
            // again with a valid caret, not by comparing text, since a canvas exposes none.
            Func<bool> PasteLanded(SelectionPayload _) => () =>
            {
                TextSnapshot current = source.ReadForWrite()?.Snapshot;
                return current?.FieldSignals is { CanvasTextTarget: true } &&
                    current.CaretBounds.IsValid;
            };
            // Canvas pastes never report field text, never delete first and never edit in place,
            // but they may give a trailing break back. Only a Docs document body gets the focus
            // check between keystrokes.
            return PasteKeepingFormat(edit, host, false, clipboard, keys, wait, token,
                PasteLanded, null, null, true, documentBody, documentBody ? (Func<bool>)DocumentMayPaste : null);
        }

        // Rechecked against the native handle before any of the non-canvas routes touch the field.
        bool fieldFocused() => source.IsFocusedField(snapshot, snapshot.NativeFieldHandle);
        if (!fieldFocused())
            return Declined("the field no longer has focus");

        // The native route needs the reported text and absolute selection offsets, because
        // ReplaceNatively checks the field's own selection against exactly these bounds.
        if (reported is not null && RichEditTextAdapter.Supports(snapshot.FieldSignals) &&
            snapshot.AbsoluteSelectionStart is int nativeStart &&
            snapshot.AbsoluteSelectionEnd is int nativeEnd)
            return ReplaceNatively(transport, snapshot.NativeFieldHandle, nativeStart, nativeEnd,
                reported, edit.Replacement, token);

        // DocumentWrite returns null when neither Word nor Sticky Notes applies, or when it finds
        // no route. A Rejected result also falls through to the clipboard routes below, while any
        // other outcome is final.
        if (reported is not null &&
            DocumentWrite(source, live, snapshot, edit.Replacement, token, clipboard, keys, wait,
            openWordModel) is { } usedWord)
        {
            if (usedWord != EditOutcome.Rejected) return usedWord;
        }

        // A host-specific change read may be registered. Otherwise a fresh snapshot's text is
        // used, falling back to the text first read.
        Func<string> readField = HostInputAdapterRegistry.ChangeRead(source, snapshot,
            () => source.ReadForWrite()?.Snapshot?.Text ?? snapshot.Text);
        // The field text is read when landedAfter is called, not when the predicate runs. So it
        // must be created before the paste, and the predicate then needs the text to have changed
        // and to contain the rewrite, the pasted text or one of its lines.
        Func<bool> landedAfter(string pasted, IReadOnlyList<string> lines = null)
        {
            string before = readField();
            return () =>
            {
                string now = readField();
                return !string.Equals(now, before, StringComparison.Ordinal) &&
                    (ClipboardRoundTrip.PastedTextLanded(edit.Replacement, now) ||
                     ClipboardRoundTrip.PastedTextLanded(pasted, now) ||
                     (lines?.Any(line => ClipboardRoundTrip.PastedTextLanded(line, now)) ?? false));
            };
        }

        // Adapter for PasteKeepingFormat's landing parameter, built from whatever plain text and
        // lines the payload will actually paste.
        Func<bool> pasteLandsAs(SelectionPayload payload) =>
            landedAfter(payload.Plain, payload.LandsAsLines);

        // Set when pasting over a select-all would keep leading text and the selection covers the
        // whole field. The selection is then deleted with a Backspace first, and the plain span
        // and OneNote routes are skipped.
        bool leaveTrailingBreaksUntouched = host.Apply.PasteOverSelectAllKeepsLeadingText &&
            expectedField is not null && RephraseSelection.CoversField(expectedField, snapshot.Text);
        // Only hosts that edit in place around tags, with known text, no image text or block
        // breaks, and an accessible text selection get an in-place writer.
        Func<CopiedSelection, EditOutcome?> inPlace = null;
        if (host.Apply.InPlaceEditsAroundTags && reported is not null &&
            snapshot.ImageText is null &&
            snapshot.BlockBreaks is null && source.TextSelection(snapshot) is { } fieldSelection)
            inPlace = copied =>
            {
                // The edits are computed against the HTML fragment the copy carried, and an empty
                // fragment is used when the copy had none.
                var (edits, heldTag) = InPlaceEdits.ForSelection(reported, edit.Selection.Text,
                    edit.Replacement, ClipboardHtml.Fragment(copied.Html) ?? "");
                // No edits and no held tag returns null, so PasteKeepingFormat goes on with its
                // ordinary rebuild and paste. A held tag that cannot be written around declines
                // instead.
                if (edits is null)
                {
                    if (!heldTag) return null;
                    return Declined("the selection holds a tag no paste keeps, and its rewrite cannot be written around it");
                }
                // The in-place writer re-reads the field through a fresh snapshot after its edits,
                // falling back to the snapshot's text.
                return InPlaceSpanPaste.ApplyEdits(snapshot.Text, snapshot.SelectionStart,
                    snapshot.SelectionLength, edits, fieldSelection, clipboard, keys,
                    () => new InPlaceSpanPaste.FieldRead(
                        source.ReadForWrite()?.Snapshot?.Text ?? snapshot.Text, null, null),
                    wait, token);
            };
        // The multi-line split is tried first and a single unbroken line second. When neither
        // fits, for example because the rewrite has a different number of breaks, the later routes
        // are tried.
        if (reported is not null && host.Apply.PlainInPlaceSpanReplace && !leaveTrailingBreaksUntouched)
        {
            IReadOnlyList<(int Start, string Before, string Final)> lines = SelectionLines(snapshot, edit.Replacement)
                ?? OneLine(snapshot.SelectionStart, reported, edit.Replacement);
            if (lines is not null && source.TextSelection(snapshot) is { } selection)
                return WriteSpanLines(lines, selection,
                    readField, clipboard, keys, wait, token, MarkdownMarker.IsMatch(edit.Selection.Text));
        }
        // Excluded for hosts that edit in place around tags, which the copy path's in-place writer
        // handles instead.
        if (reported is not null && host.Apply.RichParagraphViaHtmlClipboard &&
            !host.Apply.InPlaceEditsAroundTags &&
            snapshot.BlockBreaks is null && snapshot.ImageText is null)
        {
            IReadOnlyList<(int Start, string Before, string Final)> paragraphs =
                SelectionLines(snapshot, edit.Replacement);
            if (paragraphs is not null && source.TextSelection(snapshot) is { } selection)
                return WriteHtmlLines(paragraphs, snapshot, host.Apply, selection, readField, clipboard, keys,
                    wait, token);
        }
        // OneNote pages get each changed line copied and pasted on its own. When the lines do not
        // match up, the later routes are tried.
        if (reported is not null && host.OneNotePage && !leaveTrailingBreaksUntouched)
        {
            IReadOnlyList<(int Start, string Before, string Final)> lines = SelectionLines(snapshot, edit.Replacement);
            if (lines is not null && source.TextSelection(snapshot) is { } selection)
                return WriteCopiedLines(lines, snapshot, edit, host, selection, readField, clipboard, keys, wait, token);
        }

        // A host that does not need a copy for this rewrite gets a plain paste of text adjusted
        // for the host's apply profile.
        if (reported is not null && !SelectionFormat.UsesCopy(host, edit.Replacement))
        {
            string plain = SelectionFormat.PlainReplacement(edit.Selection.Text, edit.Replacement, host.Apply);
            // The delete must be seen before the paste, or the rewrite would land after text that
            // was never removed.
            if (leaveTrailingBreaksUntouched && !DeletedSelection(keys, readField, wait))
                return Declined("the Backspace never deleted the selection");
            return ComposerPaste.PasteAndRestoreWhenLanded(plain, landedAfter(plain), clipboard, keys, wait);
        }

        // The last route. fieldReported tells the copy check that the field text was read, and the
        // Backspace-first deletion is passed only in the covers-the-field case.
        return PasteKeepingFormat(edit, host, expectedField is not null, clipboard, keys,
            wait, token, pasteLandsAs, leaveTrailingBreaksUntouched ? readField : null,
            inPlace, false, documentBody, null);
    }

    /// Copies the selection, checks it is still the one rephrased, rebuilds the rewrite in the
    /// copy's own formats and pastes it over, restoring the clipboard once the paste has landed.
    private static EditOutcome PasteKeepingFormat(
        RephraseSelectionEdit edit,
        SelectionHost host,
        bool fieldReported,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Action<int> wait,
        CancellationToken token,
        Func<SelectionPayload, Func<bool>> landing,
        Func<string> deleteFirst = null,
        Func<CopiedSelection, EditOutcome?> inPlace = null,
        bool givesTrailingBreakBack = false,
        bool docsDocumentBody = false,
        Func<bool> mayPaste = null)
    {
        /// A write already under way is stopped with it, so that no queued keystroke runs after
        /// the owner declined.
        bool stillMayType() => !token.IsCancellationRequested && (mayPaste?.Invoke() ?? true) && !token.IsCancellationRequested;
        // On a Docs body, focus is checked before each clipboard change and keystroke so that
        // nothing is typed once the document is no longer focused.
        if (docsDocumentBody && !stillMayType()) return EditOutcome.Rejected;
        // The captured clipboard must be restored on every return that follows, and the returns
        // below do so.
        var before = clipboard.Capture();
        clipboard.Clear();
        if (docsDocumentBody && !stillMayType())
        {
            clipboard.Restore(before);
            return EditOutcome.Rejected;
        }
        keys.Copy();
        CopiedSelection copied = null;
        // Up to about 600 ms for the copy. Unlike the other polls, this one also stops on
        // cancellation.
        for (int attempt = 0; attempt < 24 && copied is null && !token.IsCancellationRequested; attempt++)
        {
            wait(25);
            copied = Copied(clipboard);
        }

        // && binds tighter than ||, so the focus check applies only to a Docs body, while
        // cancellation applies to every field.
        if (token.IsCancellationRequested || docsDocumentBody && !stillMayType())
        {
            clipboard.Restore(before);
            return EditOutcome.Rejected;
        }
        /// The copied selection must still be the one rephrased before anything is written over
        /// it; a Docs body also admits a copy whose literal text matches the selection.
        if (copied is null || (docsDocumentBody
            ? (!CanvasParagraphPaste.CopyIsExactParagraph(copied.Plain, edit.Selection.Text, false) &&
               !GoogleDocsNativeClipboard.LiteralCopyMatches(edit.Selection.Text, copied.Plain))
            : !SelectionFormat.CopyIsSelection(copied, edit.Selection.Text, fieldReported, host.Apply)))
        {
            clipboard.Restore(before);
            return Declined("the copied selection is not the one rephrased");
        }

        /// An in-place edit writes what it copied back where it copied it from, instead of
        /// round-tripping it through the editor's clipboard conversion and losing everything that
        /// conversion renders as an object rather than as text.
        if (inPlace is not null)
        {
            // Restored first because the in-place writer does its own clipboard work. A null
            // result leaves the ordinary rebuild and paste to go on from the same copy.
            clipboard.Restore(before);
            if (inPlace(copied) is { } changed) return changed;
        }

        // From here on replacement may lose trailing breaks, while edit.Replacement stays as
        // given.
        string replacement = edit.Replacement;
        // Only a Docs body classifies the boundary, from its native source text, plain copy and
        // HTML fragment. Every other field stays Unknown.
        var boundary = docsDocumentBody
            ? GoogleDocsNativeClipboard.Boundary(
                GoogleDocsNativeClipboard.SourceText(copied.CustomData), copied.Plain,
                ClipboardHtml.Fragment(copied.Html) ?? "")
            : SelectionBoundary.Unknown;
        // The selection took the paragraph's own ending break. It is shrunk by one character and
        // copied again, and the narrower selection is kept only when its source text still matches
        // and it now reads as an exact paragraph.
        if (boundary == SelectionBoundary.SelectedTerminalBreak)
        {
            // Shrinking needs keys that can also undo it with ShiftRight, so without them nothing
            // is attempted.
            if (!stillMayType() || keys is not ISelectionEndKeys shrink)
            {
                clipboard.Restore(before);
                return EditOutcome.Rejected;
            }
            // ShiftLeft(1) drops the selection's last character.
            keys.ShiftLeft(1);
            wait(RichSettleMilliseconds);
            if (!stillMayType())
            {
                clipboard.Restore(before);
                return EditOutcome.Rejected;
            }
            // Cleared again so that the poll below can only see the narrowed copy.
            clipboard.Clear();
            if (!stillMayType())
            {
                clipboard.Restore(before);
                return EditOutcome.Rejected;
            }
            keys.Copy();
            CopiedSelection narrowed = null;
            for (int attempt = 0; attempt < 24 && narrowed is null; attempt++)
            {
                wait(25);
                if (!stillMayType())
                {
                    clipboard.Restore(before);
                    return EditOutcome.Rejected;
                }
                narrowed = Copied(clipboard);
            }
            // The literal match compares the native source text before and after the shrink, so
            // dropping the break must not have changed what was selected.
            string beforeCopy = GoogleDocsNativeClipboard.SourceText(copied.CustomData);
            string afterCopy = narrowed is null ? null : GoogleDocsNativeClipboard.SourceText(narrowed.CustomData);
            // Declines when the second copy is missing, has no source text, differs literally,
            // shows the same boundary again, or is still not an exact paragraph.
            if (narrowed is null || afterCopy is null ||
                !GoogleDocsNativeClipboard.LiteralCopyMatches(beforeCopy, afterCopy) ||
                boundary == GoogleDocsNativeClipboard.Boundary(afterCopy, narrowed.Plain, ClipboardHtml.Fragment(narrowed.Html) ?? "") ||
                GoogleDocsNativeClipboard.Boundary(afterCopy, narrowed.Plain, ClipboardHtml.Fragment(narrowed.Html) ?? "") != SelectionBoundary.ExactParagraph)
            {
                // The break is handed back to the selection, but only while typing is still
                // allowed.
                if (stillMayType()) shrink.ShiftRight(1);
                clipboard.Restore(before);
                return Declined("the selected Docs break could not be safely excluded");
            }
            // From here the narrowed copy and a rewrite without its trailing break stand in for
            // the original pair.
            copied = narrowed;
            replacement = SelectionFormat.WithoutTrailingLineBreak(replacement);
            boundary = SelectionBoundary.ExactParagraph;
        }
        else if (givesTrailingBreakBack &&
                 boundary == SelectionBoundary.Unknown &&
                 copied.Plain.EndsWith('\n'))
        {
            // Only a rewrite that really ends in a line break is narrowed. Otherwise the selection
            // is left as copied.
            var narrowed = SelectionFormat.WithoutTrailingLineBreak(replacement);
            if (narrowed != replacement)
            {
                // The rewrite is narrowed even when the selection below is later restored to its
                // full length.
                replacement = narrowed;
                /// A field that collapses a paragraph boundary when its last character is deleted
                /// would do so here, so its copy is read back and only accepted when this really
                /// is the paragraph that was selected rather than the boundary with the next one.
                if (keys is ISelectionEndKeys extend)
                {
                    if (docsDocumentBody && !stillMayType())
                    {
                        clipboard.Restore(before);
                        return EditOutcome.Rejected;
                    }
                    // The same one-character shrink and second copy as for a Docs terminal break,
                    // but only the plain text is read back.
                    keys.ShiftLeft(1);
                    wait(RichSettleMilliseconds);
                    if (docsDocumentBody && !stillMayType())
                    {
                        clipboard.Restore(before);
                        return EditOutcome.Rejected;
                    }
                    clipboard.Clear();
                    keys.Copy();
                    // Only plain text is read here, compared by SameVisibleText.
                    string second = null;
                    for (int attempt = 0; attempt < 24 && second is null; attempt++)
                    {
                        wait(25);
                        if (docsDocumentBody && !stillMayType())
                        {
                            clipboard.Restore(before);
                            return EditOutcome.Rejected;
                        }

                        string text = clipboard.ReadPlain();
                        second = text is { Length: > 0 } ? text : null;
                    }

                    // For example, "Hello\n" and "Hello" have the same visible text, so the shrunk
                    // selection is kept. Any other second copy undoes the shrink with ShiftRight.
                    if (second is null || !SameVisibleText(second, copied.Plain))
                    {
                        if (docsDocumentBody && !stillMayType())
                        {
                            clipboard.Restore(before);
                            return EditOutcome.Rejected;
                        }

                        extend.ShiftRight(1);
                        wait(RichSettleMilliseconds);
                    }
                }
            }
        }

        /// A field that rewrites its copy through a delta format keeps the breaks the delta
        /// records beyond the replacement: the selection is shrunk by them first.
        if (host.Apply.RichReplaceViaClipboardDelta)
        {
            // Without custom data on the copy there is no delta to count breaks from, so the
            // selection is left as copied.
            if (copied.CustomData is { } selectedFormat)
            {
                // Counts the breaks the copied delta holds past the rewrite. The selection is
                // shrunk by that many characters, so those breaks stay out of the selection.
                int stranded = SlackDelta.TrailingBreaksBeyond(selectedFormat, replacement);
                if (stranded > 0)
                {
                    keys.ShiftLeft(stranded);
                    wait(RichSettleMilliseconds);
                }
            }
        }
        else if (!givesTrailingBreakBack)
        {
            /// Fields that collapse the breaks when the selection shrinks by its last characters
            /// deliver the breaks back inside their copy. Giving back for real rather than judging
            /// by the text is what takes those breaks out of the rewrite; every other field copies
            /// exactly the range it was asked for and is never asked again.
            int given = 0;
            // Gives back at most 3 characters, one at a time, and only while the copy still ends
            // in line breaks and the keys can undo a shrink.
            while (keys is ISelectionEndKeys give &&
                   given < 3 &&
                   SelectionFormat.TrailingLineBreaks(copied.Plain) > 0)
            {
                keys.ShiftLeft(1);
                wait(RichSettleMilliseconds);
                clipboard.Clear();
                keys.Copy();
                CopiedSelection asked = null;
                for (int attempt = 0; attempt < 24 && asked is null; attempt++)
                {
                    wait(25);
                    asked = Copied(clipboard);
                }

                /// Only breaks may have been given back: any other text on the copy means the
                /// field did not return the breaks here, and the selection is returned exactly.
                if (asked is null || !SelectionFormat.GaveBackOnlyBreaks(copied.Plain, asked.Plain))
                {
                    // Undoes only the last one-character shrink. Breaks already confirmed stay
                    // given back.
                    give.ShiftRight(1);
                    wait(RichSettleMilliseconds);
                    break;
                }

                // The new copy becomes the reference for the next round and for the rewrite's
                // break count below.
                copied = asked;
                ++given;
            }

            /// A replacement that stops short of the breaks a copy carries would otherwise leave
            /// them where the rewrite ends and leave the paragraph split in two.
            int past = SelectionFormat.TrailingLineBreaks(replacement) -
                       SelectionFormat.TrailingLineBreaks(copied.Plain);
            // For example, a rewrite ending "\n\n" over a copy ending "\n" gives past = 1, and the
            // rewrite keeps a single trailing break.
            replacement = SelectionFormat.WithoutTrailingLineBreaks(replacement, past);
            // The notice clamps a negative count to zero only in its text.
            if (given > 0 || past > 0)
                DevelopmentDiagnostics.DevNoticeLineFor("apply", () => $"selection write: gave back {given} line break(s), {Math.Max(0, past)} left off the rewrite");
        }

        // The payload rebuilds the rewrite in the flavours the copy carried and knows which lines
        // it lands as.
        SelectionPayload payload = SelectionFormat.Payload(copied, replacement, edit.Selection.Text, host, docsDocumentBody);
        byte[] googleDocsNativeData = null;
        if (docsDocumentBody)
        {
            // Prepare derives native clipboard data for the rewrite from the copied native data,
            // the copied text and HTML, and the payload's HTML and plain text.
            var native = GoogleDocsNativeClipboard.Prepare(
                copied.CustomData, copied.Plain,
                ClipboardHtml.Fragment(copied.Html) ?? "",
                ClipboardHtml.Fragment(payload.Html), payload.Plain);
            // When native data is required but could not be built, the paste is declined rather
            // than made without it.
            if (!stillMayType() || (native.Required && native.Data is null))
            {
                clipboard.Restore(before);
                return Declined("the selected Docs native reset is unproven");
            }
            byte[] data = native.Data;
            googleDocsNativeData = data;
            if (data is not null)
                payload = payload with { CustomData = data, Source = [] };
        }
        // Nothing is pasted when the rebuilt plain text is empty, and the clipboard is given back.
        if (payload.Plain.Length == 0)
        {
            clipboard.Restore(before);
            return Declined("nothing to paste over the copied selection");
        }

        // Only the covers-the-field case passes deleteFirst. The Backspace runs after the copy and
        // before the paste.
        if (deleteFirst is not null && !DeletedSelection(keys, deleteFirst, wait))
        {
            clipboard.Restore(before);
            return Declined("the Backspace never deleted the selection");
        }
        if (docsDocumentBody && !stillMayType())
        {
            clipboard.Restore(before);
            return EditOutcome.Rejected;
        }
        // Write order: Docs native data with HTML, then other custom data, then a Gecko container,
        // then plain HTML and text. The first that applies is the only one written.
        clipboard.Clear();
        if (googleDocsNativeData is { } paragraphData && payload.Html is { } paragraphHtml)
            clipboard.WriteHtmlWithCustomData(paragraphData, paragraphHtml, payload.Plain);
        else if (payload.CustomData is not null)
            clipboard.WriteCustomData(payload.CustomData, payload.Plain, payload.Source);
        else if (payload.GeckoContainer is not null)
            clipboard.WriteGeckoCustomData(payload.GeckoContainer, payload.Plain);
        else clipboard.Write(payload.Html, payload.Plain, payload.Source);
        // The sequence number right after the write marks this write as the clipboard's latest,
        // for the restore check below.
        int written = clipboard.SequenceNumber;

        /// A field reads the clipboard when the paste arrives, not when the keystroke is typed:
        /// give a rich write beyond the two-flavour one time to settle before it lands.
        if (payload.IsRich)
            wait(RichSettleMilliseconds);

        // Built before the paste keystroke, because landing predicates read the field's
        // before-text when they are built.
        Func<bool> landed = landing(payload);
        /// The clipboard is only restored while it still holds what was written here: another
        /// owner may have taken it in the meantime.
        if (docsDocumentBody && !stillMayType())
        {
            // Restored only if no other clipboard write has happened since this one.
            if (clipboard.SequenceNumber == written) clipboard.Restore(before);
            return EditOutcome.Rejected;
        }
        // Paste is the last keystroke. RestoreWhenLanded then decides the outcome from the landing
        // predicate.
        keys.Paste();
        DevelopmentDiagnostics.DevNoticeLineFor("apply", () => $"selection write: pasted {payload.Plain.Length} chars as {payload.Flavours}");
        // The clipboard is restored once the paste has landed, and only if the sequence number
        // still matches this write.
        return ComposerPaste.RestoreWhenLanded(before, written, landed, clipboard, wait);
    }
    /// A selection written in place, paragraph by paragraph, back to front, each one retyped
    /// from the clipboard in the paragraph format HTML the field gave it.
    private static EditOutcome WriteHtmlLines(
        IReadOnlyList<(int Start, string Before, string Final)> lines,
        TextSnapshot snapshot,
        ApplyProfile apply,
        ITextSelection selection,
        Func<string> read,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Action<int> wait,
        CancellationToken token)
    {
        /// Replacing a line with an empty paragraph (deletions rewrite a sentence to "") cannot
        /// be kept in HTML, whose `<p></p>` decodes back to no line at all: every line keeps a
        /// paragraph, whatever text it got.
        if (lines.Any(line => line.Before != line.Final && (line.Before.Length == 0 || line.Final.Length == 0)))
            return Declined("a blank line of the selection changed");

        // Once any line is written, later failures report FailedOrUnknown, because the field is
        // already partly changed.
        bool anyWritten = false;
        // Walking from the last line keeps each earlier line's start valid, since only text after
        // it changes.
        for (int index = lines.Count - 1; index >= 0; index--)
        {
            var (start, before, final) = lines[index];
            if (before == final) continue;

            /// Only a rewrite over text that moved is refused here.
            string field = read();
            // The line must still sit at its recorded start with its recorded text in a fresh read
            // before it is rewritten.
            if (start + before.Length > field.Length ||
                !string.Equals(field.Substring(start, before.Length), before, StringComparison.Ordinal))
            {
                return anyWritten
                    ? Unconfirmed("a line of the selection moved")
                    : Declined("a line of the selection moved");
            }

            // Each line is replaced as its own range, with host-specific flags taken from the
            // apply profile and the app context.
            EditOutcome outcome = ParagraphHtmlPaste.Apply(
                field,
                new TextRange(start, before.Length),
                final,
                apply.RichParagraphHtmlExplicitStyles,
                selection,
                clipboard,
                keys,
                read,
                wait,
                token,
                apply.YahooWholeParagraphPlainReplace,
                apply.CopiedPlainIsHtml,
                AppContextRegistry.RichParagraphHtmlTelegramMarkup(snapshot),
                AppContextRegistry.LastLineReplaceTakesLineBreak(snapshot),
                false);
            // A Rejected after earlier lines were written becomes FailedOrUnknown, and any other
            // outcome passes through.
            if (outcome != EditOutcome.Applied)
                return anyWritten && outcome == EditOutcome.Rejected ? EditOutcome.FailedOrUnknown : outcome;
            // Applied is not taken as proof. The field must show the rewritten line within about
            // 600 ms.
            if (!LineLanded(final, read, wait)) return Unconfirmed("a line's paste did not land");
            anyWritten = true;
        }

        DevelopmentDiagnostics.NoticeLineFor("apply", $"selection write: {lines.Count(line => line.Before != line.Final)} lines written by the paragraph HTML round trip");
        return EditOutcome.Applied;
    }

    /// Each changed paragraph of the selection is selected on its own, copied in the host's own
    /// format and pasted over with its rewrite, back to front.
    private static EditOutcome WriteCopiedLines(
        IReadOnlyList<(int Start, string Before, string Final)> lines,
        TextSnapshot snapshot,
        RephraseSelectionEdit edit,
        SelectionHost host,
        ITextSelection selection,
        Func<string> read,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Action<int> wait,
        CancellationToken token)
    {
        // Line starts are relative to the field, while selection offsets are document offsets, so
        // the snapshot's DocumentOffset is added, or 0 when absent.
        int origin = snapshot.DocumentOffset ?? 0;
        bool anyWritten = false;
        for (int index = lines.Count - 1; index >= 0; index--)
        {
            var (start, before, final) = lines[index];
            if (before == final) continue;
            if (token.IsCancellationRequested)
                return anyWritten ? Unconfirmed("cancelled between lines") : EditOutcome.Rejected;
            // Lines that become or were empty are refused. Each line must be selectable and must
            // read back as exactly its recorded text.
            if (before.Length == 0 || final.Length == 0 ||
                selection.FieldText() is not { } lineText || !selection.Select(origin + start, before.Length, lineText) ||
                selection.SelectedText() != before)
            {
                if (anyWritten) return Unconfirmed("a line of the selection was not reached");
                // Before anything is written, the user's original selection is put back before
                // declining.
                if (selection.FieldText() is { } current)
                    selection.Select(origin + snapshot.SelectionStart, snapshot.SelectionLength, current);
                return Declined("a line of the selection was not reached");
            }

            // The field is read before this line's paste, so its landing predicate can require a
            // change.
            string before1 = read();
            // Re-enters the copy path with a selection whose text and rewrite are this line alone,
            // and fieldReported set to true. The trailing-break give-back can therefore run for
            // each line.
            EditOutcome outcome = PasteKeepingFormat(
                new RephraseSelectionEdit(
                    edit.Origin,
                    new RephraseSelection(before, before),
                    final),
                host,
                true, clipboard, keys, wait, token,
                _ => () =>
                {
                    string now = read();
                    return !string.Equals(now, before1, StringComparison.Ordinal) &&
                        ClipboardRoundTrip.PastedTextLanded(final, now);
                });
            // Same rule as the other line writers: a Rejected after some writes becomes
            // FailedOrUnknown.
            if (outcome != EditOutcome.Applied)
                return anyWritten && outcome == EditOutcome.Rejected ? EditOutcome.FailedOrUnknown : outcome;
            if (!LineLanded(final, read, wait)) return Unconfirmed("a line's paste did not land");

            anyWritten = true;
            /// One line's own structure is still arriving after the read landed: the copy that
            /// follows must be of the line itself, not of the one that was just pasted.
            wait(LineSettleMilliseconds);
        }

        // Reached only when every changed line was written and seen landing.
        DevelopmentDiagnostics.NoticeLineFor("apply", $"selection write: {lines.Count(line => line.Before != line.Final)} lines copied, patched and pasted one by one");
        return EditOutcome.Applied;
    }

    /// <summary>
    /// Polls 24 times 25 ms apart and reads once more at the end, so a line gets about 600 ms to
    /// appear.
    /// </summary>
    private static bool LineLanded(string final, Func<string> read, Action<int> wait)
    {
        for (int attempt = 0; attempt < 24; attempt++)
        {
            if (ClipboardRoundTrip.PastedTextLanded(final, read())) return true;
            wait(25);
        }

        return ClipboardRoundTrip.PastedTextLanded(final, read());
    }

    /// The same check the selection read-back makes: visible line breaks are `\n` whether the
    /// field reports them as `\r\n` or `\r`, and a copied selection normally ends with one.
    private static bool SameVisibleText(string a, string b)
    {
        // Only CRLF is folded, and trailing CR and LF are trimmed. So "Hello\r\n" equals "Hello",
        // but a lone CR inside the text stays.
        static string visible(string text) =>
            text.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd('\n', '\r');
        return string.Equals(visible(a), visible(b), StringComparison.Ordinal);
    }

    /// Whether the Backspace actually removed text. A keystroke the field dropped would otherwise
    /// leave the replacement sitting after a selection nothing deleted.
    private static bool DeletedSelection(ISynthesizedKeys keys, Func<string> read, Action<int> wait)
    {
        // Any change to the field counts as deleted. The check does not look at what was removed.
        string before = read();
        keys.Backspace(1);
        for (int attempt = 0; attempt < SelectionDeleteMaximumPolls; attempt++)
        {
            wait(25);
            if (!string.Equals(read(), before, StringComparison.Ordinal)) return true;
        }

        return false;
    }

    /// <summary>
    /// An empty plain read returns null, so callers keep polling until the copy arrives.
    /// </summary>
    private static CopiedSelection Copied(IClipboardTransport clipboard)
    {
        string text = clipboard.ReadPlain();
        if (text is not { Length: > 0 }) return null;
        // When no custom data is on the clipboard, a Gecko container's entries are converted into
        // web custom data instead, and the copy is marked as coming from Gecko.
        byte[] custom = clipboard.ReadCustomData();
        bool fromGecko = false;
        if (custom is not { Length: > 0 })
        {
            byte[] container = clipboard.ReadGeckoCustomData();
            if (container is { Length: > 0 } &&
                GeckoCustomData.Entries(container) is { Length: > 0 } entries)
            {
                custom = SlackDelta.WebCustomData(entries);
                fromGecko = true;
            }
        }

        // Only CRLF is folded here. The HTML and the other flavours are kept exactly as read.
        return new CopiedSelection(text.Replace("\r\n", "\n", StringComparison.Ordinal))
        {
            Html = clipboard.ReadHtml(),
            CustomData = custom is { Length: > 0 } ? custom : null,
            CustomDataFromGecko = fromGecko,
            CopySource = clipboard.ReadCopySource(),
            SourceMarkers = clipboard.ReadSourceMarkers()
        };
    }

    /// <summary>
    /// Returns null when neither document route applies or no split fits, which Apply treats as try
    /// the clipboard routes.
    /// </summary>
    private static EditOutcome? DocumentWrite(
        AccessibilityReader source,
        AccessibilityObservation live,
        TextSnapshot snapshot,
        string replacement,
        CancellationToken token,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Action<int> wait,
        Func<nint, IWordObjectModel> openWordModel)
    {
        /// Word and Sticky Notes are written through their own routes. Any other field keeps the
        /// clipboard path.
        bool word = WordDocumentWrite.Supports(snapshot.FieldSignals);
        // A field that is neither Word nor Sticky Notes leaves here before any context is built.
        if (!word && !StickyNotesSpanPaste.Supports(snapshot.Application, snapshot.FieldSignals))
            return null;

        // The composition state of the observation's context wins over its own.
        CompositionState composition = live.Context?.Composition ?? live.Composition;
        // Checked against the native handle of the live observation, not the origin snapshot's.
        Func<bool> stillFocused = () =>
            source.IsFocusedField(snapshot, live.NativeFieldHandle);
        // Each successful live read updates lastField, so a failed read returns the most recent
        // text rather than the first.
        string lastField = snapshot.Text;
        // Word gets its fresh context from a plain Read, while Sticky Notes gets it from
        // ReadForWrite.
        Func<WritingContext> freshContext = () => source.Read().Context;
        Func<WritingContext> freshDocumentContext = () => source.ReadForWrite()?.Context;
        /// When the live read cannot be taken, the last known text stands: the owner's read-back
        /// decides whether the write happened.
        string currentField()
        {
            // Falls back to the last known text when the snapshot cannot be read.
            string fresh = source.ReadForWrite()?.Snapshot?.Text ?? lastField;
            lastField = fresh;
            return fresh;
        }
        // One writer for both routes. Each call gets the observation with that call's context, and
        // the Word object model is opened from the window handle unless a caller supplied its own
        // opener.
        Func<WritingContext, string, EditOutcome> write = (context, finalText) =>
        {
            var documentLive = live with { Context = context };
            return word
                ? WordDocumentWrite.Apply(
                    context, documentLive, finalText, WordDocumentWrite.EditKind.Correction,
                    token, stillFocused, source.ParagraphSelection(snapshot),
                    () => openWordModel is null
                        ? Win32WordObjectModel.Open(live.NativeFieldHandle)
                        : openWordModel(live.NativeFieldHandle), freshContext)
                : StickyNotesSpanPaste.Apply(
                    context, documentLive, finalText, WordDocumentWrite.EditKind.Correction,
                    token, stillFocused, source.ParagraphSelection(snapshot), source.ParagraphFormatting(snapshot),
                    clipboard, keys,
                    currentField, freshDocumentContext, wait);
        };
        // A selection whose lines and breaks match the rewrite goes paragraph by paragraph.
        // WriteLines returns null when there is no text selection, which ends the document route.
        if (SelectionLines(snapshot, replacement) is { } inParagraph)
            return WriteLines(source, snapshot, composition, inParagraph, replacement.Length, write, token);

        /// A selection that covers the whole paragraph takes the rewrite as that paragraph.
        if (AsParagraph(snapshot, composition, replacement) is { } paragraph)
            return write(paragraph.Context, paragraph.Replacement);

        // Neither fit: Apply continues with the clipboard routes.
        return null;
    }

    /// Markdown emphasis, strike-through, spoiler or code markers directly before text.
    private static readonly Regex MarkdownMarker = new(
        @"(\*|__|~~|\|\||`)\S", RegexOptions.Compiled);

    /// Line terminators: LF, CR and CRLF, plus vertical-tab, form-feed, NEL, LS and PS endings.
    private static readonly Regex LineBreak = new(
        @"(\r\n|[\n\r\v\f\x85\u2028\u2029])",
        RegexOptions.Compiled);

    /// The selection and its rewrite split into lines when both break in the same places and
    /// only those; each line keeps its start in the field.
    internal static IReadOnlyList<(int Start, string Before, string Final)> SelectionLines(
        TextSnapshot snapshot,
        string replacement)
    {
        // Regex.Split with a capturing group keeps each break in the array, so the elements
        // alternate text, break, text, and fewer than 3 means no break at all.
        string text = RephraseSelection.LiveText(snapshot);
        if (text is not { Length: > 0 }) return null;

        string[] before = LineBreak.Split(text);
        if (before.Length < 3) return null;
        // The rewrite must split into the same number of parts.
        string[] final = LineBreak.Split(replacement);
        if (final.Length != before.Length) return null;
        // Odd indices are the breaks, which must match exactly, so "\r\n" against "\n" refuses the
        // split.
        for (int index = 1; index < before.Length; index += 2)
            if (before[index] != final[index]) return null;

        var lines = new List<(int, string, string)>();
        // For example, "One\nTwo" rewritten to "Uno\nDos" from start s gives (s, "One", "Uno") and
        // (s + 4, "Two", "Dos").
        int start = snapshot.SelectionStart;
        for (int index = 0; index < before.Length; index++)
        {
            if (index % 2 == 0) lines.Add((start, before[index], final[index]));
            // Starts advance over both text and break elements, but only text elements become
            // lines.
            start += before[index].Length;
        }

        return lines;
    }

    /// <summary>
    /// The single-line form used when neither the selection nor the rewrite contains any break.
    /// </summary>
    private static IReadOnlyList<(int Start, string Before, string Final)> OneLine(
        int start,
        string selected,
        string replacement)
        => LineBreak.IsMatch(selected) || LineBreak.IsMatch(replacement)
            ? null
            : [(start, selected, replacement)];

    /// In-place writes for a multi-line selection whose replacement keeps the breaks every
    /// chunk-preserving rewrite did: each changed line is replaced where the host put it, back
    /// to front. An unchanged line is never reselected; later starts are unaffected either way.
    private static EditOutcome WriteSpanLines(
        IReadOnlyList<(int Start, string Before, string Final)> lines,
        ITextSelection selection,
        Func<string> read,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Action<int> wait,
        CancellationToken token,
        bool markdown)
    {
        // As in the other line writers, a failure after a write can no longer be called nothing
        // written.
        bool anyWritten = false;
        for (int index = lines.Count - 1; index >= 0; index--)
        {
            var (start, before, final) = lines[index];
            if (before == final) continue;
            // The field is read again before each line, so earlier writes are reflected in the
            // check.
            string field = read();
            if (before.Length == 0 || final.Length == 0 || start + before.Length > field.Length ||
                !string.Equals(field.Substring(start, before.Length), before, StringComparison.Ordinal))
                return anyWritten ? Unconfirmed("a line of the selection moved") : Declined("a line of the selection moved");

            // Rewrites with markdown markers replace the whole line in one paste. Others paste
            // only the changed spans, in reverse order, each carrying the text it replaces.
            EditOutcome outcome = markdown
                ? InPlaceSpanPaste.Apply(field, new(start, before.Length), final, selection, clipboard, keys, read, wait, token)
                : InPlaceSpanPaste.ApplyEdits(
                    field,
                    start,
                    before.Length,
                    [.. TextApplicationPolicy.ReplacementSpans(new TextRange(0, before.Length), before, final)
                        .Reverse()
                        .Select(span => new InPlaceEdits.Edit(span.Location, span.Length, span.Replacement,
                            before.Substring(span.Location, span.Length)))],
                    selection,
                    clipboard,
                    keys,
                    () => new InPlaceSpanPaste.FieldRead(read(), null, null),
                    wait,
                    token);
            // A Rejected after some lines were written becomes FailedOrUnknown.
            if (outcome != EditOutcome.Applied)
                return anyWritten && outcome == EditOutcome.Rejected ? EditOutcome.FailedOrUnknown : outcome;
            anyWritten = true;
        }

        // Reached only when every changed line returned Applied. This writer does not poll
        // LineLanded.
        DevelopmentDiagnostics.NoticeLineFor("apply", $"selection write: changed spans of {lines.Count(line => line.Before != line.Final)} lines pasted in place");
        return EditOutcome.Applied;
    }

    /// <summary>
    /// Returns null only when the field offers no text selection, so the caller can fall back.
    /// Every other exit is an outcome.
    /// </summary>
    private static EditOutcome? WriteLines(
        AccessibilityReader source,
        TextSnapshot snapshot,
        CompositionState composition,
        IReadOnlyList<(int Start, string Before, string Final)> lines,
        int replacementLength,
        Func<WritingContext, string, EditOutcome> write,
        CancellationToken token)
    {
        // Without a text selection this returns null, and DocumentWrite passes that null on to
        // Apply.
        if (source.TextSelection(snapshot) is not { } selection)
            return null;

        // Selection offsets are document offsets, so the snapshot's DocumentOffset is added to
        // each line start, or 0 when absent.
        int origin = snapshot.DocumentOffset ?? 0;
        // The view is kept in step with each rewrite so that earlier lines see the field as it now
        // reads.
        var view = snapshot;
        bool anyWritten = false;
        for (int index = lines.Count - 1; index >= 0; index--)
        {
            var (start, before, final) = lines[index];
            if (before == final) continue;
            // Cancellation is honoured only between lines.
            if (token.IsCancellationRequested)
                return anyWritten
                    ? Unconfirmed("cancelled between paragraphs")
                    : EditOutcome.Rejected;
            // An empty line on either side cannot be written as a paragraph.
            if (before.Length == 0 || final.Length == 0)
                return anyWritten
                    ? Unconfirmed("a line of the rewrite is not a paragraph")
                    : Declined("a line of the rewrite is not a paragraph");
            // The line is selected to check its text, then collapsed to a caret at its start,
            // which is where the write's context places it.
            string field = selection.FieldText();
            if (field == null || !selection.Select(origin + start, before.Length, field) ||
                selection.SelectedText() != before ||
                !selection.Select(origin + start, 0, field))
                return anyWritten ? Unconfirmed("a paragraph of the selection was not reached") : Declined("a paragraph of the selection was not reached");

            // The draft describes the untouched line as a paragraph ending at the caret after it,
            // with nothing drafted yet.
            var draft = new ParagraphDraftSnapshot(
                view.Text, start + before.Length, new TextRange(start, before.Length),
                before, before.Length, before, "");
            // The context's selection is a bare caret at the line's start.
            var lineContext = new WritingContext(
                view with { SelectionStart = start, SelectionLength = 0, CaretOffset = start },
                draft, "", composition, null);
            // The shared writer sends the line to the Word or Sticky Notes route.
            EditOutcome outcome = write(lineContext, final);
            if (outcome != EditOutcome.Applied)
                return anyWritten && outcome == EditOutcome.Rejected
                    ? EditOutcome.FailedOrUnknown
                    : outcome;
            // Applied, so the field now differs from the first snapshot.
            anyWritten = true;
            // For example, a view of "One\nTwo" with start 4, "Two" and "Dos" becomes "One\nDos".
            view = view with
            {
                Text = view.Text[..start] + final + view.Text[(start + before.Length)..]
            };
        }

        // The notice counts only the lines that changed.
        DevelopmentDiagnostics.NoticeLineFor("apply", $"selection write: {lines.Count(line => line.Before != line.Final)} paragraphs written one by one");

        /// Every paragraph was just written: the caret lands after the rewrite, as the host would leave it.
        if (selection.FieldText() is { } text)
            selection.Select(origin + snapshot.SelectionStart + replacementLength, 0, text);
        // Applied even when the final caret placement could not be made.
        return EditOutcome.Applied;
    }

    /// The document-side preconditions of a paragraph write: a selection covering the whole
    /// paragraph, and a replacement that is itself a whole paragraph. Leading and trailing
    /// whitespace the rewrite left untouched are tolerated (and kept by the patch afterwards).
    internal static (WritingContext Context, string Replacement)? AsParagraph(
        TextSnapshot snapshot,
        CompositionState composition,
        string replacement)
    {
        // An empty or unreadable selection is no paragraph.
        string selected = RephraseSelection.LiveText(snapshot);
        if (selected is not { Length: > 0 }) return null;

        int start = snapshot.SelectionStart;
        string before = selected;
        string after = replacement;
        if (!WritingContext.IsPlainParagraph(before) || !WritingContext.IsPlainParagraph(after))
        {
            // Runs only when either text fails the plain-paragraph check. It measures the leading
            // and trailing whitespace of the selection.
            int bodyStart = selected.Length - SwiftText.DroppingLeadingWhitespace(selected).Length;
            int bodyEnd = selected.Length - SwiftText.DroppingTrailingWhitespace(selected).Length;
            // For example, "  old  " and "  new text  " give 2 and 2, and the write narrows to
            // "old" becoming "new text". A selection that is all whitespace is left as it is.
            if (bodyStart + bodyEnd < selected.Length &&
                replacement.Length >= bodyStart + bodyEnd &&
                replacement.StartsWith(selected[..bodyStart], StringComparison.Ordinal) &&
                replacement.EndsWith(selected[^bodyEnd..], StringComparison.Ordinal))
            {
                start += bodyStart;
                before = selected[bodyStart..^bodyEnd];
                after = replacement[bodyStart..^bodyEnd];
            }
        }

        // The draft covers exactly the narrowed body, with the caret after it.
        var draft = new ParagraphDraftSnapshot(
            snapshot.Text,
            start + before.Length,
            new(start, before.Length),
            before,
            before.Length,
            before,
            "");
        return (new(snapshot, draft, "", composition, null), after);
    }

    /// <summary>
    /// Works in the field's own offsets. Writing is declined unless the field's selection is still
    /// exactly start to end.
    /// </summary>
    private static EditOutcome ReplaceNatively(
        IRichEditTransport transport,
        nint field,
        int start,
        int end,
        string selected,
        string replacement,
        CancellationToken token)
    {
        if (!transport.TryReadSelection(field, out var actualStart, out var actualEnd) ||
            actualStart != start || actualEnd != end)
            return Declined("the native selection is not the one read");
        // Typing is ended as its own undo step first. If that fails, nothing is written.
        if (token.IsCancellationRequested || !transport.StopGroupTyping(field))
            return EditOutcome.Rejected;

        /// Rich Edit is CR-only natively: both texts are compared and written in its line endings.
        string replacementText = RichEditText(replacement);
        // Both texts use CR-only line endings, so lengths can be compared with the native range.
        string selectedText = RichEditText(selected);
        // When the CR form's length differs from the native range, the whole range is replaced at
        // once. For example, "a\r\nb" becomes "a\rb", length 3, which matches a 3-character range,
        // so only the changed spans are written.
        IReadOnlyList<TextEdit> changedSpans =
            selectedText.Length != end - start
                ? [new(start, end - start, replacementText)]
                : TextApplicationPolicy.ReplacementSpans(new(start, end - start), selectedText, replacementText);
        bool wroteSpan = false;
        // Several spans are grouped so that one undo reverts the whole rewrite.
        IDisposable group = changedSpans.Count > 1 ? transport.BeginUndoGroup(field) : null;
        try
        {
            // Each span must be selected and read back exactly before it is replaced.
            foreach (var span in changedSpans)
            {
                if (!transport.SetSelection(field, span.Location, span.End) ||
                    !transport.TryReadSelection(field, out var spanStart, out var spanEnd) ||
                    spanStart != span.Location || spanEnd != span.End)
                    return Unconfirmed("a changed span was not selected");
                /// From here on a span may already have changed: no caller's failure return is sound
                /// unless the text is then checked and reported as changed.
                if (!transport.ReplaceSelection(field, span.Replacement))
                    return Unconfirmed("the selection was not replaced");
                wroteSpan = true;
            }
        }
        finally
        {
            // The undo group is closed whether the loop finished or returned early.
            group?.Dispose();
            // When nothing was written yet, the original selection is put back.
            if (!wroteSpan && changedSpans.Count > 0)
                transport.SetSelection(field, start, end);
        }

        // The caret goes after the rewrite and must read back there before the write counts as
        // Applied.
        int caret = start + replacementText.Length;
        transport.SetSelection(field, caret, caret);
        transport.StopGroupTyping(field);
        return transport.TryReadSelection(field, out var finalStart, out var finalEnd) &&
               finalStart == caret && finalEnd == caret
            ? EditOutcome.Applied
            : Unconfirmed("the caret is not after the rewrite");
    }

    /// `EM_REPLACESEL` is CR-only: an LF left in the replacement would break the paragraph
    /// inside itself.
    internal static string RichEditText(string text)
        => text.Replace("\r\n", "\r", StringComparison.Ordinal).Replace('\n', '\r');

    /// <summary>
    /// Describes the route the origin's signals select, checked in the same order as Apply. The
    /// copy-or-plain choice is judged with an empty replacement.
    /// </summary>
    internal static string Mechanism(TextSnapshot origin)
    {
        if (origin.FieldSignals.CanvasTextTarget) return "the selection copied, checked and pasted over";
        if (RichEditTextAdapter.Supports(origin.FieldSignals) && origin.DocumentOffset.HasValue)
            return "Win32 RichEdit EM_REPLACESEL over the selection's changed spans";
        if (WordDocumentWrite.Supports(origin.FieldSignals))
            return "the selection's changed spans written through Word's object model";
        if (StickyNotesSpanPaste.Supports(origin.Application, origin.FieldSignals))
            return "the selection's changed spans pasted over as plain text";
        return SelectionFormat.UsesCopy(SelectionFormat.HostFor(origin), "")
            ? "the selection copied, rebuilt in its own formatting and pasted over"
            : "the rewrite pasted over the selection";
    }

    /// <summary>
    /// Used only when nothing has been written yet: logs why and returns Rejected.
    /// </summary>
    private static EditOutcome Declined(string reason)
    {
        DevelopmentDiagnostics.NoticeLineFor("apply", "selection write: " + reason + "; nothing written");
        return EditOutcome.Rejected;
    }

    /// <summary>
    /// Used once the field may already have changed: logs why and returns FailedOrUnknown rather
    /// than Rejected.
    /// </summary>
    private static EditOutcome Unconfirmed(string reason)
    {
        DevelopmentDiagnostics.NoticeLineFor("apply", "selection write unconfirmed: " + reason);
        return EditOutcome.FailedOrUnknown;
    }
}
