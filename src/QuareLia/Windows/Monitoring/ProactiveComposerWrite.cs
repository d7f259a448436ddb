using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A proactive reply written into the empty composer it was offered for: only while the composer
/// is still that field, still focused and still holds no draft of the user's, the reply is pasted
/// and the user's clipboard given back once it shows.
/// </summary>
internal static class ProactiveComposerWrite
{
    /// <summary>
    /// A draft with nothing typed in it: empty once the byte order marks, zero-width fillers and
    /// whitespace an empty editor keeps are taken out.
    /// </summary>
    internal static bool IsEmptyDraft(string text) =>
        SwiftText.TrimmingWhitespacesAndNewlines(text
            .Replace(ParagraphSuggestionPolicy.ByteOrderMark, "", StringComparison.Ordinal)
            .Replace("\u200B", "", StringComparison.Ordinal)
            .Replace("\u2060", "", StringComparison.Ordinal)).Length == 0;

    internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live, ProactiveEdit edit,
        CancellationToken token, IClipboardTransport clipboard, ISynthesizedKeys keys, Action<int> wait)
    {
        if (token.IsCancellationRequested || edit.FinalText.Length == 0 || live.Snapshot is not { } snapshot)
            return EditOutcome.Rejected;
        // The reply goes only into the composer it was asked for, and never over a draft.
        if (snapshot.Field != edit.LiveOrigin.Snapshot.Field
            || !snapshot.ShowingPlaceholder && !IsEmptyDraft(snapshot.Text)
            || live.Context is { Composition: not CompositionState.Inactive })
            return EditOutcome.Rejected;
        if (!source.IsFocusedField(snapshot, live.NativeFieldHandle))
            return EditOutcome.Rejected;
        // Fillers an empty editor keeps are selected, so the reply replaces them.
        if (!snapshot.ShowingPlaceholder && snapshot.Text.Length > 0)
            keys.SelectAll();
        var before = snapshot.ShowingPlaceholder ? "" : snapshot.Text;
        string Field() => source.FieldTextDuringWrite(snapshot) ?? source.ReadForWrite()?.Snapshot?.Text ?? before;
        return ComposerPaste.PasteAndRestoreWhenLanded(edit.FinalText,
            () => Field() is var now && now != before && ClipboardRoundTrip.PastedTextLanded(edit.FinalText, now),
            clipboard, keys, wait);
    }
}
