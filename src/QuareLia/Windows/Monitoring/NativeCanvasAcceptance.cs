using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// An edit accepted against a draft read natively from a canvas editor: the paragraph is selected
/// with the editor's own keys, proven to be the snapshot's paragraph by the editor's own copy of
/// it, and the rewrite pasted over it. Nothing is written once the editor has moved on from the
/// origin the draft was read at.
/// </summary>
internal static class NativeCanvasAcceptance
{
    /// <summary>Whether the editor's own copy is the snapshot's paragraph, with or without its break.</summary>
    internal static bool IsSnapshotParagraph(string? native, string expected) =>
        native is not null && expected.Length > 0 && GoogleDocsNativeClipboard.LiteralCopyMatches(native, expected);

    /// <summary>
    /// How a copy that is not the paragraph differs from it, for a diagnostics line: lengths and
    /// where they part, never the text.
    /// </summary>
    internal static string MismatchShape(string? native, string expected, bool copiedHtml, long copyMilliseconds)
    {
        if (native is null)
            return $"native=none expected={expected.Length} html={copiedHtml.ToString().ToLowerInvariant()} copyMs={copyMilliseconds}";
        var common = 0;
        while (common < native.Length && common < expected.Length && native[common] == expected[common]) common++;
        return $"native={native.Length} expected={expected.Length} commonPrefix={common} " +
            $"html={copiedHtml.ToString().ToLowerInvariant()} copyMs={copyMilliseconds}";
    }

    internal static EditOutcome Apply(AccessibilityReader source, NativeCanvasDraftSnapshot native, string finalText,
        CancellationToken token)
    {
        if (token.IsCancellationRequested || finalText.Length == 0) return EditOutcome.Rejected;
        // The draft holds only while the editor is where it was read: same source, caret,
        // viewport and input, focus and viewport epochs.
        var live = source.ReadForWrite();
        if (live.Snapshot is not { } snapshot || snapshot.NativeCanvasOrigin is not { } origin || !native.Matches(origin))
        {
            DevelopmentDiagnostics.Skipped("native_canvas.accept", "origin_moved");
            return EditOutcome.Rejected;
        }
        bool StillFocused()
        {
            try { return source.IsFocusedCanvasTarget(snapshot); }
            catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error)) { return false; }
        }
        var keys = new SynthesizedKeys();
        EditOutcome outcome;
        // The window events this write causes are the app's own, not the user's.
        using (NativeCanvasMutationScope.Begin(origin.Source.WindowHandle))
            outcome = CanvasParagraphPaste.Apply(native.Paragraph.ParagraphText, finalText, keys, keys,
                new Win32Clipboard(),
                () => source.ReadForWrite()?.Snapshot is { FieldSignals.CanvasTextTarget: true, CaretBounds.IsValid: true },
                Thread.Sleep, token,
                caretAtParagraphStart: native.Paragraph.CaretInParagraph == 0,
                requireExactParagraph: true, stillFocused: StillFocused, brailleMirror: false,
                preserveMovedTokens: true, nativeStyleReset: true, nativeSourceExact: true);
        // Whatever happened, the draft no longer describes the editor.
        NativeCanvasDraftRegistry.Shared.Invalidate("accepted");
        return outcome;
    }
}
