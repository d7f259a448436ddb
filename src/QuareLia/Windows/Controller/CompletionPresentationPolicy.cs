using System.Text.RegularExpressions;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The presentation rule for a completion: keeping a suggestion that went stale while the LLM was
/// thinking, shedding ghost text for characters already typed, and deciding whether a later
/// revision may re-anchor a typing burst. It owns both rule sets so the engine can just ask it for
/// its decision.
/// </summary>
public static partial class CompletionPresentationPolicy
{
    /// <summary>
    /// Whether a suggestion for this context should replace the one shown, given what the user
    /// typed afterwards.
    /// </summary>
    /// <remarks>
    /// - A different field, document offset or paragraph start: no reconcile.
    /// - Without draft normalisation, any change to the text outside the paragraph: no reconcile.
    /// - A result with corrections whose before-caret draft still matches the one the model saw:
    ///   applied as recorded from the request.
    /// - Document composition: the ghost is presented as it came, unless it is blank.
    /// - Otherwise the ghost must follow the characters typed since the request; it sheds those
    ///   already typed and is dropped when nothing visible remains.
    /// </remarks>
    public static bool TryReconcile(
        CompletionAnalysisRequest request,
        CompletionResult result,
        WritingContext live,
        out CompletionEdit edit)
    {
        // Null until a rule accepts the suggestion, so every false return leaves the caller with
        // no edit.
        edit = null;
        var analyzed = request.Origin;
        if (!live.IsCompletionReconcileEligible
            || live.Snapshot.Field != analyzed.Snapshot.Field
            || live.Snapshot.DocumentOffset != analyzed.Snapshot.DocumentOffset
            || live.Paragraph.ParagraphRange.Location != analyzed.Paragraph.ParagraphRange.Location)
        {
            return false;
        }

        // The profile is taken from the analysed snapshot, not the live one, so the rule the
        // request was made under also judges its result.
        var normalize = AppContextRegistry.Profile(analyzed.Snapshot).DraftReconcile
            .NormalizeDraftForTypedAhead;
        // Text outside the edited paragraph changed means the user typed elsewhere; the continuation
        // is unrelated.
        if (!normalize && (
            analyzed.Snapshot.Text[..analyzed.Paragraph.ParagraphRange.Location] != live.Snapshot.Text[..live.Paragraph.ParagraphRange.Location]
            || analyzed.Snapshot.Text[analyzed.Paragraph.ParagraphRange.End..] != live.Snapshot.Text[live.Paragraph.ParagraphRange.End..]))
        {
            return false;
        }

        var beforeCaret = analyzed.Paragraph.BeforeCaretParagraph;
        var drift = live.Paragraph.BeforeCaretParagraph;
        // Corrections are delivered as recorded only while the before-caret draft is unchanged;
        // once the user has typed on, the result falls through to the ghost rules below.
        var correctionOnly = result.Corrections.Count > 0 && BeforeCaretDraftMatches(drift, beforeCaret, normalize);
        if (correctionOnly)
        {
            edit = new CompletionEdit(request, live, result.FinalText,
                result.Ghost, result.Corrections, result.Ghost, Restated: true, result.SuggestionId)
            { RecordedFromRequest = true, IssuesCleared = false };
            return true;
        }

        // Document composition skips the typed-ahead check and keeps the ghost as the model
        // returned it.
        if (AppBehaviorRegistry.IsDocumentComposition(analyzed.Snapshot.Application, null))
        {
            if (IsBlank(result.Ghost)) return false;
            edit = new CompletionEdit(request, live, result.FinalText, result.Ghost,
                result.Corrections, result.Ghost, false, result.SuggestionId)
            { RecordedFromRequest = true, IssuesCleared = false };
            return true;
        }

        var typedAhead = ReconcileTypedAheadDetailed(beforeCaret, drift, result.Ghost, normalize);
        // A ghost wholly consumed by typed characters leaves nothing to draw, so it is dropped
        // rather than shown empty.
        if (typedAhead.Result is not { } textEdit || IsBlank(textEdit.Item2)) return false;
        edit = new CompletionEdit(request, live, result.FinalText, textEdit.Item2,
            result.Corrections, result.Ghost, false, result.SuggestionId)
        { RecordedFromRequest = typedAhead.LiveLagged, IssuesCleared = false };
        return true;
    }

    /// <summary>
    /// The presentation rule a usable response failed = the trace reason. Reconstructing it here
    /// keeps the diagnostic from promising a drop the state machine went on to keep.
    /// </summary>
    internal static string ReconcileDropReason(
        CompletionAnalysisRequest request, CompletionResult result, WritingContext live)
    {
        var analyzed = request.Origin;
        // Checked in the same order as TryReconcile's outcomes so the trace names the rule that
        // actually failed.
        if (live.Snapshot.Field != analyzed.Snapshot.Field) return "canceled";
        if (AppBehaviorRegistry.IsDocumentComposition(analyzed.Snapshot.Application, null))
        {
            return !IsBlank(result.Ghost) ? "stale_input" : "client_rejected";
        }

        var normalize = AppContextRegistry.Profile(analyzed.Snapshot).DraftReconcile
            .NormalizeDraftForTypedAhead;
        var typedAhead = ReconcileTypedAheadDetailed(
            analyzed.Paragraph.BeforeCaretParagraph, live.Paragraph.BeforeCaretParagraph, result.Ghost, normalize);
        // A ghost fully shed by typed text counts as rejected by the client, not stale, because
        // the premise still held.
        if (typedAhead.Result is { } textEdit && IsBlank(textEdit.Item2)) return "client_rejected";
        return IsBlank(result.Ghost) ? "client_rejected" : "stale_input";
    }

    /// <summary>Whether the ghost brings nothing to show — no text, or whitespace only.</summary>
    private static bool IsBlank(string ghost) => ghost.TrimmingWhitespacesAndNewlines().Length == 0;

    /// <summary>
    /// Whether the live paragraph still restates either the recorded draft or the final text.
    /// </summary>
    public static bool MayWriteAfterTyping(string liveParagraph, string recordedText, string finalText)
        => SuggestionEngine.ParagraphRestates(liveParagraph, recordedText)
           || SuggestionEngine.ParagraphRestates(liveParagraph, finalText);

    internal static bool BeforeCaretDraftMatches(string a, string b, bool normalize) => normalize
        ? CompletionAnchorPolicy.GhostComparisonKey(a).CanonicallyEqual(CompletionAnchorPolicy.GhostComparisonKey(b))
        : a.CanonicallyEqual(b);

    /// <summary>
    /// Whether a ghost was computed before the user KEPT TYPING: the live text is the analysed
    /// text plus characters, in which case the ghost — authored for "the text with N appended" —
    /// still ends the text exactly as drawn. Where continuing-as-typed is exact, the presented
    /// ghost sheds the leading characters the text gained. Everything else (the user deleted, or
    /// typed somewhere the ghost no longer follows) is a different premise.
    /// </summary>
    /// <remarks>The verdict plus the strings that justified it.</remarks>
    internal readonly record struct TypedAhead(
        string Analyzed, string Live, string AnalyzedKey, string LiveKey, (string, string)? Result)
    {
        /// <summary>
        /// The live key is a non-empty prefix of the analysed key, at most two characters shorter:
        /// the editor has not yet caught up with the text the request analysed.
        /// </summary>
        internal bool LiveLagged =>
            LiveKey is { Length: > 0 }
            && AnalyzedKey?.HasPrefix(LiveKey) == true
            && AnalyzedKey!.Count() - LiveKey.Count() <= 2;
    }

    /// <summary>
    /// Checks run from the most exact match to the loosest; the first that holds decides, so
    /// reordering changes which text the ghost anchors to.
    /// </summary>
    internal static TypedAhead ReconcileTypedAheadDetailed(string analyzedText, string liveText, string ghost, bool normalize)
    {
        var analyzed = normalize ? Normalized(analyzedText) : analyzedText;
        var live = normalize ? Normalized(liveText) : liveText;
        var analyzedKey = SuggestionVisibilityPolicy.MatchKey(analyzed);
        var liveKey = SuggestionVisibilityPolicy.MatchKey(live);
        if (BeforeCaretDraftMatches(live, analyzed, normalize))
        {
            return New(((analyzed, ghost)));
        }

        // Under normalisation, drafts that differ only in what MatchKey ignores keep the whole
        // ghost, anchored to the live text.
        if (normalize && liveKey.CanonicallyEqual(analyzedKey))
        {
            return New(((live, ghost)));
        }

        // The live key ending with the analysed key keeps the ghost whole; an empty analysed key
        // is excluded because every key ends with it.
        if (normalize && analyzedKey.Length > 0 && liveKey.HasSuffix(analyzedKey))
        {
            return New(((live, ghost)));
        }

        // A live key at most two characters short of the analysed one is read as the editor
        // lagging, so the analysed text stays the anchor. For example, "hello w" against "hello
        // wor" is two short and kept.
        if (normalize && liveKey.Length > 0 && analyzedKey.HasPrefix(liveKey)
                      && analyzedKey.Count() - liveKey.Count() <= 2)
        {
            return New(((analyzed, ghost)));
        }

        var analyzedCount = analyzed.Count();
        // A deletion, or an edit anywhere but after the analysed text, means a different premise
        // and yields no result.
        if (live.Count() <= analyzedCount || !live.HasPrefix(analyzed)) return New(null);
        TypedAhead New((string, string)? result) => new(analyzed, live, analyzedKey, liveKey, result);
        var trimmed = ghost;
        // Each typed character must match the next ghost character, ignoring diacritics and case.
        // For example, the ghost "World" with "wo" typed becomes "rld", while typing "x" drops it.
        foreach (var typed in live.DroppingFirst(analyzedCount).Characters())
        {
            var next = trimmed.First();
            // Typing past the end of the ghost stops shedding and leaves an empty ghost, which
            // callers treat as blank.
            if (next is null) break;
            if (!typed.FoldingDiacriticsAndCase().CanonicallyEqual(next.FoldingDiacriticsAndCase())) return New(null);
            trimmed = trimmed[next.Length..];
        }

        return New(((live, trimmed)));
    }

    private static string Normalized(string text)
    {
        var collapsed = Collapse(text);
        // A draft of only whitespace or newlines normalises to the empty string, so it compares
        // equal to an empty draft.
        return collapsed.TrimmingWhitespacesAndNewlines().Length == 0 ? "" : collapsed;
    }

    private static string Collapse(string text)
        => LineFeedRuns().Replace(text
            .Replacing(ParagraphSuggestionPolicy.ByteOrderMark, "")
            .Replacing(ParagraphSuggestionPolicy.ObjectReplacement, ""), "\n");

    [GeneratedRegex("\n+")]
    private static partial Regex LineFeedRuns();
}
