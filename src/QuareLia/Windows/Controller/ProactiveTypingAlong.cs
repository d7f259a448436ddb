using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// A proactive reply the user types along with: the ghost starts as the whole reply over an empty
/// draft, and each typed character that matches moves from the ghost into the typed run
/// (<see cref="GhostKeystrokeReducer"/>).
/// </summary>
internal static class ProactiveTypingAlong
{
    /// <summary>A fresh reply: all ghost, nothing typed, anchored on the empty draft.</summary>
    internal static GhostKeystrokeReducer.Shown Start(string finalText) => new(finalText, "", "", false);

    /// <summary>The composer holds exactly what was typed along: nothing, or the typed run.</summary>
    internal static bool BoxHolds(WritingContext live, GhostKeystrokeReducer.Shown typedAlong)
    {
        var draft = live.Snapshot.ShowingPlaceholder
            ? ""
            : live.Snapshot.Text.Replace(ParagraphSuggestionPolicy.ByteOrderMark, "", StringComparison.Ordinal);
        return typedAlong.Original.Length == 0
            ? ProactiveComposerWrite.IsEmptyDraft(draft)
            : SwiftText.CanonicallyEqual(draft, typedAlong.Original);
    }

    /// <summary>A reply put away with something typed comes back only while there is ghost left to show.</summary>
    internal static bool ComesBack(GhostKeystrokeReducer.Shown typed) => typed.Pending;

    /// <summary>
    /// The rest of a reply the user has already typed part of, as a completion at the caret; null
    /// when nothing was typed, and the whole reply is written.
    /// </summary>
    internal static CompletionEdit? OverTypedText(ProactiveEdit edit, WritingContext observed, GhostKeystrokeReducer.Shown typedAlong)
    {
        if (typedAlong.Original.Length == 0 || !typedAlong.Pending) return null;
        return new CompletionEdit(
            new CompletionAnalysisRequest(edit.Request.Id, edit.Request.Origin),
            observed,
            edit.FinalText,
            typedAlong.Ghost,
            [],
            edit.FinalText,
            false,
            edit.SuggestionId)
        {
            IssuesCleared = false,
            RecordedFromRequest = false,
        };
    }

    /// <summary>
    /// Whether the composer's draft is empty: with a reply shown, nothing was typed along; without
    /// one, the live text reads as no draft.
    /// </summary>
    internal static bool PendingDraftIsEmpty(bool proactivePending, GhostKeystrokeReducer.Shown typedAlong, string? liveText) =>
        proactivePending
            ? typedAlong.Original.Length == 0
            : liveText is not null && ProactiveComposerWrite.IsEmptyDraft(liveText);

    /// <summary>The texts the visibility tracker holds the reply to: the typed run and the text before the caret.</summary>
    internal static (string Visible, string Settlement) VisibilityTexts(GhostKeystrokeReducer.Shown typedAlong) =>
        (typedAlong.Original, typedAlong.Anchor);
}
