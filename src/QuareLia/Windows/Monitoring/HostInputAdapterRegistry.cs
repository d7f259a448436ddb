/*
 * Writes a finished correction, completion, rephrase or proactive edit into the focused host field
 * through whichever writer fits that field, and reads the field's composition state. The
 * correction, completion and rephrase overloads share one order: a native canvas draft wins, then
 * a canvas target, then the RichEdit, object-model, page and note writers chosen from field
 * signals, and only then ClipboardPaste. ClipboardPaste picks one clipboard-and-keys strategy from
 * the host's Apply flags in a fixed priority order, and the first match returns. Mechanism
 * describes that choice in words by testing the same conditions in the same order. Live reads
 * during a write go through closures that keep the last text read, so a failed read hands the
 * writer the previous text.
 */
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
namespace QuareLia.Windows.Monitoring;

/// <summary>The input adapter for each host editor, named once.</summary>
internal static class HostInputAdapterRegistry {
    /// <summary>
    /// Upper bound on focus polls in CanvasParagraph. With the 50 ms step below, a canvas that
    /// never regains focus costs at most 6 × 50 = 300 ms of sleeping before the write is rejected.
    /// </summary>
    private const int CanvasFocusRetries = 6;
    private const int CanvasFocusRetryMilliseconds = 50;

    /// <summary>
    /// RichEdit fields answer through their native handle and win over every other test. The listed
    /// kinds of field answer from the input-method status of the field's window. Any other field
    /// yields Unknown rather than a guessed state.
    /// </summary>
    internal static CompositionState Composition(TextSnapshot snapshot, IntPtr nativeFieldHandle) {
        if (RichEditTextAdapter.Supports(snapshot.FieldSignals))
            return RichEditTextAdapter.Composition(nativeFieldHandle);
        // Apps whose fields expose nothing of composition state answer their own process's IMM state.
        return AppContextRegistry.ReadsCompositionFromInputMethod(snapshot.Application, snapshot.FieldSignals)
            || WordDocumentText.Spells(snapshot.FieldSignals) || OneNotePage.IsPageText(snapshot.FieldSignals)
            || OneNoteStickyNote.IsNoteEditor(snapshot.FieldSignals) || IsFirefoxField(snapshot.FieldSignals)
            ? InputMethodStatus.Composition(snapshot.Field.WindowHandle) : CompositionState.Unknown;
    }

    /// <summary>
    /// Exact, case-sensitive comparison of the window class name; no other field signal is
    /// consulted.
    /// </summary>
    private static bool IsFirefoxField(AccessibilityFieldSignals signals) =>
        signals.WindowClassName == "MozillaWindowClass";

    /// <summary>
    /// Correction writer. The order of the tests decides which writer a field gets when it matches
    /// several, so a new writer must be placed with that in mind. The request origin's paragraph
    /// text is passed on as recordedText, and the markdown path analyses it alongside the live
    /// paragraph.
    /// </summary>
    internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live, ParagraphEdit edit,
        CancellationToken token, bool focused = true) {
        // The live origin's draft is preferred; the request origin's draft is the fallback when
        // the live origin carries none.
        var native = edit.LiveOrigin.Snapshot.NativeCanvasDraft ?? edit.Request.Origin.Snapshot.NativeCanvasDraft;
        if (native is not null)
            return NativeCanvasAcceptance.Apply(source, native, edit.FinalText, token);
        var snapshot = live.Snapshot;
        // Without a live snapshot neither focus nor field kind can be checked, so nothing is
        // written.
        if (snapshot is null) return EditOutcome.Rejected;
        // A canvas flag on either the live field or the origin is enough. The trailing true makes
        // CanvasParagraph also demand a readable canvas document showing the same input.
        if (IsCanvasTarget(snapshot, edit.LiveOrigin))
            return CanvasParagraph(source, live, edit.LiveOrigin, edit.LiveOrigin.Paragraph.ParagraphText, edit.FinalText, token,
                true);
        // RichEdit is tested before the object-model, page and note writers, so a field that
        // matches more than one of them goes to RichEdit.
        if (RichEditTextAdapter.Supports(snapshot.FieldSignals))
            return RichEditTextAdapter.Apply(source, live, edit, token, focused);
        if (WordDocumentWrite.Supports(snapshot.FieldSignals))
            return WordDocument(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Correction, token,
                focused);
        if (OneNoteParagraphPaste.Supports(snapshot.FieldSignals))
            return OneNotePageWrite(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Correction, token,
                focused);
        if (StickyNotesSpanPaste.Supports(snapshot.Application, snapshot.FieldSignals))
            return StickyNote(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Correction, token,
                focused);
        // Only the clipboard-delta strategy inside ClipboardPaste uses the visible image texts; a
        // null visible input passes null.
        return ClipboardPaste(source, live, edit.LiveOrigin, edit.FinalText, token,
            RephrasePresentationPolicy.VisibleInputOf(edit.LiveOrigin)?.ImageTexts, edit.Request.Origin.Paragraph.ParagraphText);
    }

    /// <summary>The host's own clipboard copy of the paragraph, carried onto the pasted text.</summary>
    private static EditOutcome ClipboardPaste(AccessibilityReader source, AccessibilityObservation live, WritingContext origin,
        string finalText, CancellationToken token, IReadOnlyList<string>? imageTexts = null,
        string recordedText = "") {
        // All of these checks run before any clipboard or key activity. They require the field to
        // still show the origin's input, the origin to allow a paragraph apply, and the snapshot's
        // field to hold focus.
        var snapshot = live.Snapshot;
        if (snapshot is null || !origin.SameInput(live.Context) || !origin.IsParagraphApplyEligible
            || !source.IsFocusedField(snapshot, live.NativeFieldHandle)) return EditOutcome.Rejected;
        // Seeds LiveField, so a read that fails on the very first call returns the snapshot's
        // text.
        var lastField = snapshot.Text;
        // When ReadForWrite returns null, the previous answer is reused. When it returns an
        // observation without a snapshot, the original snapshot text is returned. Each answer
        // becomes the new fallback; for example, reads giving "ab", then null, yield "ab" twice.
        string LiveField() {
            var read = source.ReadForWrite();
            var next = read is null ? lastField : read.Snapshot?.Text ?? snapshot.Text;
            lastField = next;
            return next;
        }
        // A mention plan exists only when the paragraph is the whole field and the host's provider
        // reports a mention prefix. That path takes priority over every Apply flag below.
        if (live.Context is { } mentionContext && MentionPrefixPlan(mentionContext, finalText) is { } mentionPlan) {
            var mentionLive = source.TextSelection(snapshot);
            if (mentionLive is null) return EditOutcome.Rejected;
            // For hosts that rebuild paragraphs through HTML, the typed span is pasted as HTML
            // first. Any outcome other than Applied, or a cancellation, ends the write there. An
            // Applied outcome without cancellation continues to the mention paste below.
            if (origin.Host.Apply.RichParagraphViaHtmlClipboard)
                if (MentionPrefixPaste.TypedSpan(mentionPlan) is { } mentionSpan) {
                    var htmlOutcome = ParagraphHtmlPaste.Apply(snapshot.BlockBreaks?.HostText ?? snapshot.Text,
                        mentionSpan, mentionPlan.Body, origin.Host.Apply.RichParagraphHtmlExplicitStyles,
                        mentionLive, new Win32Clipboard(), new SynthesizedKeys(), ChangeRead(source, snapshot, LiveField),
                        Thread.Sleep, token, true, origin.Host.Apply.CopiedPlainIsHtml);
                    if (htmlOutcome != EditOutcome.Applied || token.IsCancellationRequested) return htmlOutcome;
                }
            // Focus is passed as a closure, not a value, so it is evaluated each time the mention
            // paste calls it rather than once here.
            return MentionPrefixPaste.Apply(mentionPlan, mentionLive,
                () => source.IsFocusedField(snapshot, live.NativeFieldHandle),
                new Win32Clipboard(), new SynthesizedKeys(), Thread.Sleep, token);
        }
        // The recorded paragraph and the live paragraph are both given to the analysis. Separate
        // synthesizer instances fill the two key parameters.
        if (origin.Host.Apply.MarkdownClipboardTransplant)
            return MarkdownParagraphPaste.Apply(ObsidianMarkdown.AnalyzedParagraph(recordedText, origin.Paragraph.ParagraphText), finalText,
                new SynthesizedKeys(), new SynthesizedKeys(), new Win32Clipboard(), LiveField, Thread.Sleep, token);
        // When the paragraph is only part of the field, it is backspaced from the origin caret and
        // the rewrite pasted as plain text. Only a whole-field paragraph goes through the web-data
        // paste. The caret reader returns null when a fresh read has no snapshot.
        if (origin.Host.Apply.ReconstructInlineFormat && origin.Host.Apply.RichReplaceViaNotionWebData) {
            if (!NotionWebDataPaste.IsWholeField(origin.Snapshot.Text, origin.Paragraph.ParagraphRange))
                return ParagraphBackspacePaste.Apply(origin.Snapshot.Text, origin.Snapshot.CaretOffset,
                    origin.Paragraph.ParagraphRange, finalText, origin.Host.Apply.MoveToParagraphEndBeforeDelete,
                    new Win32Clipboard(), new SynthesizedKeys(),
                    () => source.ReadForWrite() is { Snapshot: { } s } ? new ParagraphBackspacePaste.FieldCaret(s.Text, s.CaretOffset) : null,
                    Thread.Sleep, token);
            return NotionWebDataPaste.Apply(finalText, new Win32Clipboard(), new SynthesizedKeys(),
                ChangeRead(source, snapshot, LiveField), Thread.Sleep, token, origin.Snapshot.Text);
        }
        // A collapsed caret with nothing, or only a single line break, after the paragraph takes
        // the caret-extension paste. Otherwise the paragraph is selected starting from the
        // origin's caret and selection and pasted over. The select paste also receives direct
        // field-text and selection reads, paired with the snapshot text and the expected paragraph
        // text.
        if (origin.Host.Apply.CorrectionWritePreference == CorrectionWritePreference.Ranged) {
            if (RangedCaretAddition(origin, snapshot, finalText) is { } addition)
                return CaretExtensionPaste.ApplyChecked(addition, finalText, snapshot.Text, LiveField,
                    new Win32Clipboard(), new SynthesizedKeys(), Thread.Sleep, token);
            return ParagraphSelectPaste.Apply(finalText,
                ParagraphSelectPaste.Select(origin.Paragraph.ParagraphRange, origin.Snapshot.CaretOffset,
                    new TextRange(origin.Snapshot.SelectionStart, origin.Snapshot.SelectionLength)),
                new Win32Clipboard(), new SynthesizedKeys(), LiveField, Thread.Sleep, token,
                staleRead: new ParagraphSelectPaste.OwnText(
                    () => source.FieldTextDuringWrite(snapshot), snapshot.Text),
                ownSelection: new ParagraphSelectPaste.OwnSelection(
                    () => source.SelectedTextDuringWrite(snapshot), origin.Paragraph.ParagraphText));
        }
        // The retype reader yields text, caret and placeholder state from a fresh read, or null
        // when that read has no snapshot. The origin's selection handle is looked up once, here.
        if (origin.Host.Apply.CorrectionWritePreference == CorrectionWritePreference.SelectAllRetype)
            return SelectAllClearPaste.Retype(origin, finalText, () => source.ReadForWrite() is { Snapshot: { } s }
                    ? (s.Text, s.CaretOffset, s.ShowingPlaceholder) : null,
                snapshot.Text, new Win32Clipboard(), new SynthesizedKeys(), Thread.Sleep, token,
                source.TextSelection(origin.Snapshot));
        // Needs a selection handle on the origin snapshot. Without one, the write is rejected
        // rather than tried with a later strategy.
        if (origin.Host.Apply.RichReplaceViaSignalWebData)
            return source.TextSelection(origin.Snapshot) is { } signalLive
                ? SignalWebDataPaste.Apply(origin.Snapshot.Text, origin.Paragraph.ParagraphRange, finalText, signalLive,
                    new Win32Clipboard(), new SynthesizedKeys(), LiveField, Thread.Sleep, token)
                : EditOutcome.Rejected;
        // A null delta request rejects outright. After an Applied paste the caret is put back at
        // the rewritten paragraph's end. If the selection lookup fails, the caret stays wherever
        // the paste left it, and the outcome is still returned unchanged.
        if (origin.Host.Apply.RichReplaceViaClipboardDelta) {
            if (TextApplicationPolicy.DeltaPasteRequest(origin, finalText, imageTexts) is not (var deltaHtml, var deltaPatch))
                return EditOutcome.Rejected;
            var deltaOutcome = WholeFieldDeltaPaste.Apply(deltaHtml, deltaPatch,
                new Win32Clipboard(), new SynthesizedKeys(), ChangeRead(source, snapshot, LiveField),
                Thread.Sleep, token);
            if (deltaOutcome == EditOutcome.Applied && source.TextSelection(origin.Snapshot) is { } deltaAfter)
                WholeFieldDeltaPaste.RestoreCaretToParagraphEnd(deltaAfter, origin.Snapshot, origin.Paragraph.ParagraphRange, finalText);
            return deltaOutcome;
        }
        // The field-read closure falls back to the snapshot's own text, image text and block
        // breaks when a fresh read has no snapshot, so the span paste always receives a value. The
        // last argument tells it whether replacing the last line also takes the line break.
        if (origin.Host.Apply.PlainInPlaceSpanReplace)
            return source.TextSelection(origin.Snapshot) is { } spanSelection
                ? InPlaceSpanPaste.Apply(origin.Snapshot.Text, origin.Snapshot.ImageText, origin.Snapshot.BlockBreaks,
                    origin.Paragraph.ParagraphRange, finalText, spanSelection, new Win32Clipboard(), new SynthesizedKeys(),
                    fieldRead: () => source.ReadForWrite()?.Snapshot is { } read
                        ? new InPlaceSpanPaste.FieldRead(read.Text, read.ImageText, read.BlockBreaks)
                        : new InPlaceSpanPaste.FieldRead(snapshot.Text, snapshot.ImageText, snapshot.BlockBreaks),
                    Thread.Sleep, token, AppContextRegistry.LastLineReplaceTakesLineBreak(origin.Snapshot))
                : EditOutcome.Rejected;
        // Taken only when the rewrite can be pasted as an extension at the caret, measured against
        // the paragraph's end offset. Otherwise control goes on to the HTML paragraph path, which
        // receives the same flag again.
        if (origin.Host.Apply.YahooWholeParagraphPlainReplace
            && CaretExtensionPaste.Extension(origin.Paragraph.ParagraphText, finalText, snapshot.CaretOffset,
                origin.Paragraph.ParagraphRange.Location + origin.Paragraph.ParagraphRange.Length, snapshot.SelectionLength) is { } extension)
            return CaretExtensionPaste.Apply(extension, LiveField, new Win32Clipboard(), new SynthesizedKeys(), Thread.Sleep);
        if (origin.Host.Apply.RichParagraphViaHtmlClipboard) {
            if (source.TextSelection(origin.Snapshot) is not { } htmlLive) return EditOutcome.Rejected;
            // Text and range are mapped into the host's own coordinates. Block-break mapping is
            // tried first, then image-text mapping, and otherwise the plain text and range are
            // used unchanged.
            var hostText = origin.Snapshot.BlockBreaks?.HostText ?? origin.Snapshot.ImageText?.SelectionText ?? origin.Snapshot.Text;
            var hostRange = origin.Snapshot.BlockBreaks?.ToHost(origin.Paragraph.ParagraphRange)
                ?? origin.Snapshot.ImageText?.SelectionRange(origin.Paragraph.ParagraphRange)
                ?? origin.Paragraph.ParagraphRange;
            return ParagraphHtmlPaste.Apply(hostText, hostRange, finalText,
                origin.Host.Apply.RichParagraphHtmlExplicitStyles, htmlLive, new Win32Clipboard(),
                new SynthesizedKeys(), LiveField, Thread.Sleep, token,
                origin.Host.Apply.YahooWholeParagraphPlainReplace,
                origin.Host.Apply.CopiedPlainIsHtml,
                AppContextRegistry.RichParagraphHtmlTelegramMarkup(origin.Snapshot),
                AppContextRegistry.LastLineReplaceTakesLineBreak(origin.Snapshot),
                origin.Host.Apply.InPlaceEditsAroundTags);
        }
        // Zero-width fillers are cut from both ends of the paragraph range and of the rewrite
        // before the range is mapped to host coordinates. The false turns off explicit styles for
        // this rebuild.
        if (KeepsQuoteCard(snapshot, origin) && origin.Snapshot.BlockBreaks is { } quoteBreaks)
            return source.TextSelection(origin.Snapshot) is { } quoteSelection
                ? ParagraphHtmlPaste.Apply(quoteBreaks.HostText, quoteBreaks.ToHost(
                        WithoutEdgeFiller(origin.Snapshot.Text, origin.Paragraph.ParagraphRange)),
                    WithoutEdgeFiller(finalText), false, quoteSelection,
                    new Win32Clipboard(), new SynthesizedKeys(), LiveField, Thread.Sleep, token)
                : EditOutcome.Rejected;
        // Reached only when every earlier flag is off or declined. A null HTML request falls
        // through to the rejection below.
        if (origin.Host.Apply.RichReplaceViaHtmlClipboard
            && TextApplicationPolicy.HtmlPasteRequest(origin, finalText,
                    origin.Host.Apply.RichReplaceHtmlPreservesFontFamily) is { } htmlRequest) {
            var htmlOutcome = WholeFieldHtmlPaste.Apply(htmlRequest,
                new Win32Clipboard(), new SynthesizedKeys(), ChangeRead(source, snapshot, LiveField),
                Thread.Sleep, token);
            // Some editors collapse the caret after the paste, so the caret is restated.
            if (htmlOutcome == EditOutcome.Applied && source.TextSelection(origin.Snapshot) is { } htmlAfter)
                WholeFieldHtmlPaste.RestoreCaretToParagraphEnd(htmlAfter, origin.Snapshot,
                    origin.Paragraph.ParagraphRange, finalText);
            return htmlOutcome;
        }
        // No strategy matched, so the field has no writer; Mechanism reports this same case as "no
        // writer".
        return EditOutcome.Rejected;
    }

    /// <summary>
    /// Completion writer, in the same order as the correction overload. One difference: the
    /// recorded text handed to the clipboard path is the text before the caret, not a paragraph.
    /// </summary>
    internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live, CompletionEdit edit,
        CancellationToken token, bool focused = true) {
        var native = edit.LiveOrigin.Snapshot.NativeCanvasDraft ?? edit.Request.Origin.Snapshot.NativeCanvasDraft;
        if (native is not null)
            return NativeCanvasAcceptance.Apply(source, native, edit.FinalText, token);
        var snapshot = live.Snapshot;
        if (snapshot is null) return EditOutcome.Rejected;
        if (IsCanvasTarget(snapshot, edit.LiveOrigin))
            return CanvasParagraph(source, live, edit.LiveOrigin, edit.LiveOrigin.Paragraph.ParagraphText, edit.FinalText, token,
                true);
        if (RichEditTextAdapter.Supports(snapshot.FieldSignals))
            return RichEditTextAdapter.Apply(source, live, edit, token, focused);
        if (WordDocumentWrite.Supports(snapshot.FieldSignals))
            return WordDocument(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Completion, token,
                focused);
        if (OneNoteParagraphPaste.Supports(snapshot.FieldSignals))
            return OneNotePageWrite(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Completion, token,
                focused);
        if (StickyNotesSpanPaste.Supports(snapshot.Application, snapshot.FieldSignals))
            return StickyNote(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Completion, token,
                focused);
        // Takes the text before the caret from the request origin when the edit was recorded from
        // the request, otherwise from the live origin.
        var request = edit.RecordedFromRequest ? edit.Request.Origin : edit.LiveOrigin;
        return ClipboardPaste(source, live, edit.LiveOrigin, edit.FinalText, token,
            RephrasePresentationPolicy.VisibleInputOf(edit.LiveOrigin)?.ImageTexts, BeforeCaret(request));
    }

    /// <summary>Through Word's own object model, one undo record.</summary>
    private static EditOutcome WordDocument(AccessibilityReader source, AccessibilityObservation live,
        WritingContext origin, string finalText, WordDocumentWrite.EditKind kind, CancellationToken token, bool focused) {
        // An unfocused request or a missing snapshot is refused before any object-model call.
        // Focus, the object model and the current context are closures evaluated when the writer
        // calls them, while the paragraph selection is read once here.
        if (!focused || live.Snapshot is not { } snapshot) return EditOutcome.Rejected;
        return WordDocumentWrite.Apply(origin, live, finalText, kind, token,
            () => source.IsFocusedField(snapshot, live.NativeFieldHandle),
            source.ParagraphSelection(snapshot), () => Win32WordObjectModel.Open(live.NativeFieldHandle),
            () => source.Read().Context);
    }

    /// <summary>Through the page's own HTML, carried onto the rewrite and pasted back.</summary>
    private static EditOutcome OneNotePageWrite(AccessibilityReader source, AccessibilityObservation live,
        WritingContext origin, string finalText, WordDocumentWrite.EditKind kind, CancellationToken token, bool focused) {
        if (!focused || live.Snapshot is not { } snapshot) return EditOutcome.Rejected;
        // Same last-text fallback as LiveField in ClipboardPaste, held locally for this write
        // only.
        string lastField = snapshot.Text;
        return OneNoteParagraphPaste.Apply(origin, live, finalText, kind, token,
            () => source.IsFocusedField(snapshot, live.NativeFieldHandle),
            source.ParagraphSelection(snapshot), new Win32Clipboard(), new SynthesizedKeys(),
            () => {
                var read = source.ReadForWrite();
                var next = read is null ? lastField : read.Snapshot?.Text ?? snapshot.Text;
                lastField = next;
                return next;
            },
            () => source.ReadForWrite()?.Context, Thread.Sleep);
    }

    /// <summary>The changed spans pasted over as plain text, each styled as what it replaces.</summary>
    private static EditOutcome StickyNote(AccessibilityReader source, AccessibilityObservation live, WritingContext origin,
        string finalText, WordDocumentWrite.EditKind kind, CancellationToken token, bool focused) {
        if (!focused || live.Snapshot is not { } snapshot) return EditOutcome.Rejected;
        // Same last-text fallback as in OneNotePageWrite. Paragraph selection and formatting are
        // both read once, before the writer runs.
        string lastField = snapshot.Text;
        return StickyNotesSpanPaste.Apply(origin, live, finalText, kind, token,
            () => source.IsFocusedField(snapshot, live.NativeFieldHandle),
            source.ParagraphSelection(snapshot), source.ParagraphFormatting(snapshot), new Win32Clipboard(),
            new SynthesizedKeys(), () => {
                var read = source.ReadForWrite();
                var next = read is null ? lastField : read.Snapshot?.Text ?? snapshot.Text;
                lastField = next;
                return next;
            }, () => source.ReadForWrite()?.Context, Thread.Sleep);
    }

    /// <summary>The plan for a field that opens with the page's own mention: the typed text after it is replaced and
    /// the mention kept. Null where the paragraph is not the whole field or the page names no mention.</summary>
    internal static MentionPrefixPaste.Plan? MentionPrefixPlan(WritingContext context, string finalText) {
        // The paragraph must start at offset 0 of a field with no positive document offset, and
        // only blank text may follow it. For example, "Hi\n" with paragraph (0,2) passes because
        // "\n" trims to empty. A paragraph at offset 1 returns null.
        var snapshot = context.Snapshot;
        var paragraph = context.Paragraph.ParagraphRange;
        // The paragraph must be the entire field.
        var paragraphEnd = paragraph.Location + paragraph.Length;
        if ((snapshot.DocumentOffset is > 0)
            || paragraph.Location != 0 || paragraphEnd > snapshot.Text.Length
            || snapshot.Text.Substring(paragraphEnd).TrimmingWhitespacesAndNewlines().Length > 0)
            return null;
        // Byte order marks are removed everywhere and trailing line breaks cut, and the provider
        // searches this text for the prefix. The plan is then built from the same text.
        var field = snapshot.Text.ReplacingOccurrences(ParagraphSuggestionPolicy.ByteOrderMark, "")
            .TrimEnd('\n', '\r');
        // No provider, or a provider that reports no prefix, yields null.
        var prefix = AppContextRegistry.ProviderFor(snapshot)?.AutoMentionPrefix(field, new ProviderRead(snapshot, context.Tree));
        return prefix is null ? null : MentionPrefixPaste.PlanFor(field, prefix, finalText);
    }

    /// <summary>The text to paste at the caret when nothing but a line break follows the paragraph and the caret is
    /// collapsed; null otherwise.</summary>
    internal static string? RangedCaretAddition(WritingContext origin, TextSnapshot live, string finalText)
        => origin.Host.Apply.CorrectionWritePreference != CorrectionWritePreference.Ranged
            || live.SelectionStart != live.CaretOffset
            ? null
            : origin.Snapshot.Text.Substring(origin.Paragraph.ParagraphRange.End) is "" or "\n" or "\r" or "\r\n"
                ? CaretExtensionPaste.Extension(origin.Paragraph.ParagraphText, finalText, live.CaretOffset,
                    origin.Paragraph.ParagraphRange.End, live.SelectionLength)
                : null;

    /// <summary>The field's text read directly, the last read kept when one fails; the full read where the field gives
    /// no direct text.</summary>
    internal static Func<string?> ChangeRead(AccessibilityReader source, TextSnapshot snapshot, Func<string?> fullRead) {
        // If the first direct read fails, the caller's full read serves for the whole write.
        // Otherwise each call reads directly and keeps the previous text on failure, so after that
        // first success the closure never returns null.
        var last = source.FieldTextDuringWrite(snapshot);
        if (last is null) return fullRead;
        return () => last = source.FieldTextDuringWrite(snapshot) ?? last;
    }

    /// <summary>
    /// The caret is clamped into 0..length so an out-of-range offset cannot throw. For example,
    /// text "abc" with caret 5 gives "abc", and caret −1 gives "".
    /// </summary>
    private static string BeforeCaret(WritingContext context)
        => context.Snapshot.Text[..Math.Clamp(context.Snapshot.CaretOffset, 0, context.Snapshot.Text.Length)];

    /// <summary>
    /// Rephrase writer. Unlike the other two overloads, the canvas test reads only the request
    /// origin's signals. A readable canvas document both picks the live origin and requires
    /// readability; otherwise the request origin is written without that requirement.
    /// </summary>
    internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live, RephraseEdit edit,
        CancellationToken token, bool focused = true) {
        var native = edit.LiveOrigin.Snapshot.NativeCanvasDraft ?? edit.Request.Origin.Snapshot.NativeCanvasDraft;
        if (native is not null)
            return NativeCanvasAcceptance.Apply(source, native, edit.FinalText, token);
        var snapshot = live.Snapshot;
        if (snapshot is null) return EditOutcome.Rejected;
        if (edit.Request.Origin.Snapshot.FieldSignals.CanvasTextTarget)
            return CanvasParagraph(source, live, edit.Request.Origin.Snapshot.FieldSignals.ReadableCanvasDocument
                    ? edit.LiveOrigin : edit.Request.Origin,
                edit.Request.Origin.Paragraph.ParagraphText, edit.FinalText, token,
                edit.Request.Origin.Snapshot.FieldSignals.ReadableCanvasDocument);
        if (RichEditTextAdapter.Supports(snapshot.FieldSignals))
            return RichEditTextAdapter.Apply(source, live, edit, token, focused);
        if (WordDocumentWrite.Supports(snapshot.FieldSignals))
            return WordDocument(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Rephrase, token,
                focused);
        if (OneNoteParagraphPaste.Supports(snapshot.FieldSignals))
            return OneNotePageWrite(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Rephrase, token,
                focused);
        if (StickyNotesSpanPaste.Supports(snapshot.Application, snapshot.FieldSignals))
            return StickyNote(source, live, edit.LiveOrigin, edit.FinalText, WordDocumentWrite.EditKind.Rephrase, token, focused);
        return ClipboardPaste(source, live, edit.LiveOrigin, edit.FinalText, token,
            RephrasePresentationPolicy.VisibleInputOf(edit.LiveOrigin)?.ImageTexts, edit.Request.Origin.Paragraph.ParagraphText);
    }

    /// <summary>
    /// A canvas flag on either side is enough; the correction and completion overloads use this
    /// test.
    /// </summary>
    private static bool IsCanvasTarget(TextSnapshot live, WritingContext origin)
        => live.FieldSignals.CanvasTextTarget || origin.Snapshot.FieldSignals.CanvasTextTarget;

    /// <summary>The canvas editor's paragraph replaced through its own keys and clipboard, once the canvas is the
    /// focused target again.</summary>
    private static EditOutcome CanvasParagraph(AccessibilityReader source, AccessibilityObservation live,
        WritingContext origin, string paragraph, string finalText, CancellationToken token, bool requireReadable = false) {
        // Polls until the canvas is the focused target again, at most CanvasFocusRetries times. A
        // failed read keeps the previous observation, and cancellation during the wait rejects the
        // write.
        for (var attempt = 0; !CanvasNow(live) && attempt < CanvasFocusRetries; attempt++) {
            if (token.IsCancellationRequested) return EditOutcome.Rejected;
            Thread.Sleep(CanvasFocusRetryMilliseconds);
            live = source.ReadForWrite() ?? live;
        }
        // After the polls run out the canvas still isn't focused, so nothing is written. The
        // snapshot below is non-null because CanvasNow has just matched one.
        if (!CanvasNow(live)) return EditOutcome.Rejected;
        var writeTarget = live.Snapshot!;
        // Requires a canvas target in the same window and process as the origin. With readability
        // required, the field must also be readable and show the same input; read is non-null
        // there because its snapshot already matched.
        bool CanvasNow(AccessibilityObservation? read) => read?.Snapshot is { } snap
            && snap.FieldSignals is { CanvasTextTarget: true }
            && snap.Field.WindowHandle == origin.Snapshot.Field.WindowHandle
            && snap.Field.ProcessId == origin.Snapshot.Field.ProcessId
            && (!requireReadable
                || snap.FieldSignals.ReadableCanvasDocument && origin.SameInput(read!.Context));
        // On a document page, focus is tested with the canvas-target check; elsewhere it is tested
        // with the field focus check and the native handle.
        var documentBody = GoogleDocsContextProvider.IsDocumentPage(writeTarget.Application.BrowserPath);
        // One synthesizer instance fills both key parameters. On a document page without the
        // readability requirement, it also fills the optional key parameter.
        var keys = new SynthesizedKeys();
        // A read invalidated while being checked counts as lost focus rather than letting the
        // exception escape; other exceptions still propagate.
        bool FocusStillTarget() {
            try {
                return documentBody
                    ? source.IsFocusedCanvasTarget(writeTarget)
                    : source.IsFocusedField(writeTarget, live.NativeFieldHandle);
            } catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error)) {
                // The editor frame's window can outlive its UIA element.
                return false;
            }
        }
        // Requires a fresh read that is still a canvas target with valid caret bounds. A failed
        // read counts as lost.
        bool OverlayStillTarget() => source.ReadForWrite()?.Snapshot is { FieldSignals.CanvasTextTarget: true, CaretBounds.IsValid: true };
        // The caret-at-start flag is set only for readable canvases whose live context has the
        // caret at offset 0 in the paragraph.
        return CanvasParagraphPaste.Apply(paragraph, finalText, keys, keys, new Win32Clipboard(),
            OverlayStillTarget, Thread.Sleep, token,
            requireReadable && live.Context is { } context && context.Paragraph.CaretInParagraph == 0,
            requireReadable | documentBody, FocusStillTarget,
            !requireReadable & documentBody ? keys : null,
            requireReadable, documentBody, documentBody, false);
    }

    /// <summary>The range without the zero-width fillers at its ends.</summary>
    private static TextRange WithoutEdgeFiller(string text, TextRange range) {
        int start = range.Location, end = range.End;
        while (start < end && IsFiller(text[start])) start++;
        while (end > start && IsFiller(text[end - 1])) end--;
        return new TextRange(start, end - start);
    }

    /// <summary>The text without the zero-width fillers at its ends.</summary>
    private static string WithoutEdgeFiller(string text) => text.Trim('\u2060', '\u200B', '\uFEFF');

    /// <summary>
    /// Names the same three characters as the string overload's Trim, so a trimmed range and a
    /// trimmed text stay aligned.
    /// </summary>
    private static bool IsFiller(char unit) => unit is '\u200B' or '\u2060' or '\uFEFF';

    /// <summary>A description of how an edit is written into the host, by the same choices the writers make.</summary>
    internal static string Mechanism(TextSnapshot snapshot, WritingContext origin, string? finalText = null)
        => origin.Snapshot.FieldSignals.CanvasTextTarget ? "the paragraph selected with the editor's keys, its own HTML copied, rebuilt and pasted back"
        : RichEditTextAdapter.Supports(snapshot.FieldSignals) ? "Win32 RichEdit EM_REPLACESEL"
        : WordDocumentWrite.Supports(snapshot.FieldSignals) ? "the changed spans written through Word's object model, one undo record"
        : OneNoteParagraphPaste.Supports(snapshot.FieldSignals) ? "the paragraph selected, the page's own HTML copied, carried onto the rewrite and pasted back"
        : StickyNotesSpanPaste.Supports(snapshot.Application, snapshot.FieldSignals) ? "the changed spans selected and pasted over as plain text, each styled as what it replaces"
        : MentionPrefixPlan(origin, "") is not null ? "the typed text after the page's mention deleted and the reply pasted after it"
        : origin.Host.Apply.MarkdownClipboardTransplant ? "the line's markdown source copied, the edit grafted onto it and pasted back"
        : origin.Host.Apply.ReconstructInlineFormat && origin.Host.Apply.RichReplaceViaNotionWebData
            ? NotionWebDataPaste.IsWholeField(origin.Snapshot.Text, origin.Paragraph.ParagraphRange)
                ? "the block selected, its own rich text copied, patched and pasted back"
                : "the paragraph backspaced and the rewrite pasted as plain text"
        : origin.Host.Apply.CorrectionWritePreference == CorrectionWritePreference.Ranged
            ? finalText is not null && RangedCaretAddition(origin, snapshot, finalText) is not null
                ? "an addition pasted at the caret" : "the paragraph selected with the arrows and pasted over"
        : origin.Host.Apply.CorrectionWritePreference == CorrectionWritePreference.SelectAllRetype
            ? SelectAllClearPaste.IsWholeField(origin.Snapshot.Text, origin.Paragraph.ParagraphRange)
                ? "the field selected, emptied and the rewrite pasted into it as plain text"
                : "the paragraph backspaced and the rewrite pasted as plain text"
        : origin.Host.Apply.RichReplaceViaSignalWebData ? "the host's own copy of the changed span patched and pasted back, else of the field"
        : origin.Host.Apply.RichReplaceViaClipboardDelta ? "the host's own editor data, pasted whole"
        : origin.Host.Apply.PlainInPlaceSpanReplace ? "the changed span selected and pasted over as plain text"
        : origin.Host.Apply.YahooWholeParagraphPlainReplace ? "an addition pasted at the caret, else the paragraph selected, its own HTML copied and rebuilt, the paragraph deleted and the rebuild pasted in its place"
        : origin.Host.Apply.RichParagraphViaHtmlClipboard ? "the paragraph selected, its own HTML copied, rebuilt and pasted back"
        : KeepsQuoteCard(snapshot, origin) ? "the reply's paragraph selected, its own HTML copied, rebuilt and pasted back, the quote card untouched"
        : origin.Host.Apply.RichReplaceViaHtmlClipboard ? "the host's own HTML, pasted whole"
        : "no writer";

    /// <summary>A reply being composed in a Gecko field with block breaks: only the reply's paragraph is rebuilt, so the
    /// quote card keeps its own block.</summary>
    private static bool KeepsQuoteCard(TextSnapshot snapshot, WritingContext origin)
        => origin.Host.Apply.RichReplaceViaHtmlClipboard && snapshot.FieldSignals.FrameworkId == "Gecko"
            && origin.Snapshot.BlockBreaks is not null
            && AppContextRegistry.ProviderFor(origin.Snapshot) is {
                } appContextProvider && appContextProvider.IsComposingReply(new ProviderRead(origin.Snapshot, origin.Tree));

    /// <summary>
    /// Fills in the real clipboard, key synthesizer and sleep for the overload below.
    /// </summary>
    internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live, ProactiveEdit edit,
        CancellationToken token)
        => Apply(source, live, edit, token, new Win32Clipboard(), new SynthesizedKeys(), Thread.Sleep);

    /// <summary>Only fields whose host has a context provider; never a RichEdit or canvas field.</summary>
    internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live, ProactiveEdit edit,
        CancellationToken token, IClipboardTransport clipboard, ISynthesizedKeys keys, Action<int> wait)
    {
        // Missing snapshots, RichEdit fields, canvas targets and hosts without a context provider
        // are all rejected before the composer writer runs.
        if (live.Snapshot is not { } snapshot) return EditOutcome.Rejected;
        if (RichEditTextAdapter.Supports(snapshot.FieldSignals) || snapshot.FieldSignals.CanvasTextTarget
            || !AppContextRegistry.HasProvider(snapshot))
            return EditOutcome.Rejected;
        return ProactiveComposerWrite.Apply(source, live, edit, token, clipboard, keys, wait);
    }
}
