using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// When a suggestion's life ends: which window events take it down, which cancellations leave its
/// conversation to be asked again, and how an applied suggestion is recognised in a later read.
/// </summary>
internal static class SuggestionLifecyclePolicy
{
    /// <summary>
    /// Only the user's own dismissal answers a conversation; any other cancellation leaves it
    /// unanswered, so it may be asked again.
    /// </summary>
    internal static bool CancelLeavesConversationUnanswered(string reason) =>
        reason is not ("escape" or "closed");

    /// <summary>A read that still shows the applied text at its origin, caret after it.</summary>
    internal static bool MatchesAppliedSuggestion(WritingContext origin, string appliedText, WritingContext live) =>
        TextApplicationPolicy.MatchesAppliedResult(origin, appliedText, live);

    /// <summary>
    /// A switch to another app clears the suggestions, unless our own write is under way; focus,
    /// value and selection events are noted while a write runs and otherwise left to the next pass.
    /// </summary>
    internal static SuggestionWindowEventDisposition ResolveWindowEvent(
        SuggestionWindowEvent windowEvent, bool applying, bool foregroundChanged) => windowEvent switch
        {
            SuggestionWindowEvent.Foreground when foregroundChanged && !applying => SuggestionWindowEventDisposition.Clear,
            SuggestionWindowEvent.Foreground or SuggestionWindowEvent.Focus => SuggestionWindowEventDisposition.Preserve,
            SuggestionWindowEvent.ValueOrSelection when applying => SuggestionWindowEventDisposition.Preserve,
            _ => SuggestionWindowEventDisposition.Ignore,
        };

    /// <summary>
    /// A rephrase card showing no applicable rewrite (loading, unchanged, failed) still takes Tab,
    /// so the key does not reach the field under it.
    /// </summary>
    internal static bool ShouldConsumeDisplayOnlyRephraseTab(
        bool ownsKeyboard, bool hasSession, bool hasPendingRephrase, bool presented) =>
        hasSession && !hasPendingRephrase && (presented || ownsKeyboard);
}
