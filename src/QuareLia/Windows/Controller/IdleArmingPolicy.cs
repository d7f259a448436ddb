namespace QuareLia.Windows.Controller;

using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

// The idle loop's completion and correction arms as pure state transitions: every method
// returns the new due times, and the shell owns the timers that fire them.
internal static class IdleArmingPolicy
{
    // The object replacement character that stands in for an inline custom emoji.
    private const char ObjectReplacement = '\uFFFC';

    /// <summary>
    /// A text key arms both the completion and the correction one typing quiet from now. The
    /// keystroke is recorded so that later idle checks measure from it.
    /// </summary>
    internal static Arms TextKey(TimeSpan now, TimingProfile timing) => new() {
        CompletionDue = now + timing.TypingQuiet,
        CorrectionDue = now + timing.TypingQuiet,
        LastKeystroke = now,
    };

    // A key typed over a visible ghost: the pending completion is cleared and the correction is
    // armed one preempt delay after the last keystroke. LastKeystroke stays set.
    internal static Arms TypedIntoGhost(Arms arms, TimeSpan now, TimingProfile timing) => arms with {
        CompletionDue = null,
        CorrectionDue = (arms.LastKeystroke ?? now) + timing.CorrectionPreemptDelay,
    };

    // A non-text key disarms the correction and stamps the keystroke; the completion arm is untouched.
    internal static Arms NonTextKey(Arms arms, TimeSpan now) => arms with {
        CorrectionDue = null,
        LastKeystroke = now,
    };

    /// <summary>
    /// Once a completion is shown, the correction is pushed to one preempt delay from now, so it
    /// cannot run right over the fresh ghost.
    /// </summary>
    internal static Arms CompletionShown(Arms arms, TimeSpan now, TimingProfile timing) =>
        arms with { CorrectionDue = now + timing.CorrectionPreemptDelay };

    internal static Arms CompletionEnded(Arms arms, TimeSpan now, TimingProfile timing)
    {
        var idle = Idle(arms, now);
        // Idle is capped at the idle delay, so the remainder runs from zero up to the full delay.
        // With a 600 ms idle delay and 250 ms of idle, 350 ms remain.
        var remainder = idle >= timing.CorrectionIdleDelay ? TimeSpan.Zero : timing.CorrectionIdleDelay - idle;
        return arms with
        {
            CorrectionDue = now + (remainder > timing.CorrectionHandoffDelay ? remainder : timing.CorrectionHandoffDelay),
        };
    }

    internal static Arms CompletionEndedAfterNativeRead(
        Arms arms,
        TimeSpan now,
        TimingProfile timing,
        bool nativeReadForInput)
    {
        // When the native read was for this input and the field has been idle past the idle delay,
        // the correction is due at once and the hand-off wait is skipped.
        if (nativeReadForInput && Idle(arms, now) >= timing.CorrectionIdleDelay)
            return arms with { CorrectionDue = now };
        return CompletionEnded(arms, now, timing);
    }

    // An edit made outside the keyboard re-arms the completion after the typing quiet and the
    // correction after the hand-off delay.
    internal static Arms ExternalEdit(Arms arms, TimeSpan now, TimingProfile timing) => arms with
    {
        CompletionDue = now + timing.TypingQuiet,
        CorrectionDue = now + timing.CorrectionHandoffDelay,
    };

    // A read that started within ExternalEditFlush of the last keystroke, with no key awaiting
    // its own read, belongs to that keystroke.
    internal static bool IsExternalEdit(Arms arms, TimeSpan readStartedAt, bool keyAwaitingRead) =>
        !keyAwaitingRead && (arms.LastKeystroke is not { } lastKeystroke ||
        readStartedAt - lastKeystroke > ExternalEditFlush);

    internal static Arms Cleared(Arms arms) => arms with { CompletionDue = null, CorrectionDue = null };

    // A shown ghost is left untouched, an in-flight chain is retried later, anything else fires.
    internal static IdleFire IdleFireDecision(bool ghostShown, bool inFlight) =>
        ghostShown ? IdleFire.SkipGhostShown
        : inFlight ? IdleFire.RetryInFlight
        : IdleFire.Fire;

    internal static (Arms, CompletionStep) CompletionTick(
        Arms arms,
        TimeSpan now,
        TimingProfile timing,
        bool ghostShown,
        bool inFlight,
        bool canStart)
    {
        // With no due time, or with the due time still ahead, the arms are returned unchanged.
        if (arms.CompletionDue is not { } due || now < due)
            return (arms, CompletionStep.NotDue);
        var cleared = arms with { CompletionDue = null };
        return IdleFireDecision(ghostShown, inFlight) switch
        {
            IdleFire.SkipGhostShown => (cleared, CompletionStep.SkipGhostShown),
            IdleFire.RetryInFlight => (
                arms with { CompletionDue = now + timing.CorrectionHandoffDelay },
                CompletionStep.Retry),
            _ => (cleared, canStart ? CompletionStep.Start : CompletionStep.SkipGated),
        };
    }

    // Whether a correction fire may run while a completion is pending.
    internal static bool CorrectionMayRunOverCompletion(bool hasPendingCompletion) => !hasPendingCompletion;

    /// <summary>
    /// True only when completions are enabled and the cooldown has passed, and the fire is then
    /// suppressed or lands on a field that is not suggestible.
    /// </summary>
    internal static bool FireEndsWithoutResult(bool completionEnabled, bool withinCooldown, bool suppressed, bool suggestibleField) =>
        completionEnabled && !withinCooldown && (suppressed || !suggestibleField);

    /// <summary>
    /// A correction takes over only when a reactive completion came back empty and nothing was
    /// shown.
    /// </summary>
    internal static bool CorrectionHandoffAfterEmptyCompletion(bool didShowCompletion, bool resultIsEmpty, bool isProactive) =>
        !didShowCompletion && resultIsEmpty && !isProactive;

    // A paragraph has ended when, after trimming trailing whitespace, it closes on a sentence end,
    // an emoji, or a custom emoji range.
    internal static bool CorrectionPhraseEnded(string paragraph)
    {
        var oneLine = SwiftText.TrimmingWhitespacesAndNewlines(paragraph);
        var lastCharacter = SwiftText.Last(oneLine);
        if (lastCharacter is null)
            return false;
        if (SwiftText.IsSentenceEnd(lastCharacter) || SwiftText.IsEmojiCharacter(lastCharacter))
            return true;
        var spans = SuggestionEngine.CustomEmojiRanges(oneLine);
        // The last custom emoji span must end exactly at the end of the trimmed text. A span
        // earlier in the paragraph does not count as its ending.
        return spans is { Count: > 0 } && spans[^1] is var (start, length) &&
            start + length == oneLine.Length;
    }

    // The text a correction fire hands the model: the visible input when the runs yield one,
    // else the paragraph itself unless it still holds an object replacement character.
    internal static string? CorrectionModelText(string paragraph, IReadOnlyList<InlineEmojiRepair.Run> runs)
    {
        var text = RephrasePresentationPolicy.VisibleInputFor(paragraph, runs)?.Text;
        if (text is null)
        {
            // Without usable runs, a paragraph that still holds an inline emoji placeholder is
            // withheld from the model, and the result is null.
            if (!paragraph.Contains(ObjectReplacement))
                return paragraph;
            return null;
        }
        return text;
    }

    internal static string? CorrectionModelText(WritingContext context)
    {
        // Only hosts whose value splits inline emoji need the run-based repair. Every other host's
        // paragraph text goes to the model as it is.
        if (!context.Host.Caret.AxValueSplitsInlineEmoji)
            return context.Paragraph.ParagraphText;
        return CorrectionModelText(
            InlineEmojiRepair.InMacOsSpelling(context.Paragraph.ParagraphText),
            context.Snapshot.InlineRuns ?? Array.Empty<InlineEmojiRepair.Run>());
    }

    // The draft a completion hands the model: the text before the current paragraph, the
    // paragraph's model text without its trailing whitespace, then the paragraph's own trailing
    // whitespace.
    internal static string? CompletionModelDraft(string beforeCaret, IReadOnlyList<InlineEmojiRepair.Run> runs)
    {
        var spelled = InlineEmojiRepair.InMacOsSpelling(beforeCaret);
        var (paragraph, paragraphStart) = SuggestionEngine.DraftParagraphSplit(spelled);
        var modelText = CorrectionModelText(paragraph, runs);
        if (modelText is null)
            return null;
        var modelCharacters = SwiftText.Characters(modelText);
        var modelEnd = modelCharacters.Length;
        // The model text loses its own trailing whitespace, and the paragraph's original trailing
        // whitespace is appended in its place. The model therefore sees exactly the spacing the
        // user typed.
        while (modelEnd > 0 && SwiftText.IsWhitespace(modelCharacters[modelEnd - 1]))
            modelEnd--;
        var paragraphCharacters = SwiftText.Characters(paragraph);
        var trailingStart = paragraphCharacters.Length;
        while (trailingStart > 0 && SwiftText.IsWhitespace(paragraphCharacters[trailingStart - 1]))
            trailingStart--;
        return string.Concat(
            spelled.Substring(0, paragraphStart),
            string.Concat(modelCharacters[..modelEnd]),
            string.Concat(paragraphCharacters[trailingStart..]));
    }

    /// <summary>
    /// A completion boundary is a paragraph ending in whitespace, or text before the caret ending
    /// in a newline.
    /// </summary>
    internal static bool EndsAtCompletionBoundary(string beforeCaretParagraph, string beforeCaret) =>
        (SwiftText.Last(beforeCaretParagraph) is { } last && SwiftText.IsWhitespace(last)) ||
        SwiftText.HasSuffix(beforeCaret, "\n");

    internal static (Arms, CorrectionStep) CorrectionTick(
        Arms arms,
        TimeSpan now,
        TimingProfile timing,
        CorrectionCheck check)
    {
        if (arms.CorrectionDue is not { } due || now < due)
            return (arms, CorrectionStep.NotDue);
        var idle = Idle(arms, now);
        // While a completion is still in flight and the field is not yet idle, the correction
        // backs off one hand-off delay and does not cancel that completion.
        if (check.CompletionInFlight && idle < timing.CorrectionIdleDelay)
            return (arms with { CorrectionDue = now + timing.CorrectionHandoffDelay }, CorrectionStep.Retry);
        var cleared = arms with { CorrectionDue = null };
        if (!CorrectionMayRunOverCompletion(check.CompletionPending))
            return (cleared, CorrectionStep.SkipCompletionPending);
        if (!check.CanStart)
            return (cleared, CorrectionStep.SkipGated);
        // An accept, or a trigger ending, bypasses the boundary check and the idle wait below.
        if (!check.AfterAccept && !check.EndsTrigger)
        {
            if (check.EndsAtCompletionBoundary)
                return (cleared, CorrectionStep.SkipCompletionsTurn);
            if (idle < timing.CorrectionIdleDelay)
                return (arms with { CorrectionDue = now + (timing.CorrectionIdleDelay - idle) }, CorrectionStep.Retry);
        }
        // This is reached only past the idle delay or on an accept or trigger. An in-flight
        // completion is then cancelled rather than waited on.
        return (cleared, check.CompletionInFlight ? CorrectionStep.CancelCompletionAndStart : CorrectionStep.Start);
    }

    internal static string? SkipReason(CompletionStep step) => step switch
    {
        CompletionStep.SkipGhostShown => "ghost_shown",
        CompletionStep.SkipGated => "gated",
        _ => null,
    };

    internal static string? SkipReason(CorrectionStep step) => step switch
    {
        CorrectionStep.SkipCompletionPending => "completion_pending",
        CorrectionStep.SkipGated => "gated",
        CorrectionStep.SkipCompletionsTurn => "completions_turn",
        _ => null,
    };

    // Time since the last keystroke; without one the field counts as idle forever.
    private static TimeSpan Idle(Arms arms, TimeSpan now) =>
        arms.LastKeystroke is { } lastKeystroke ? now - lastKeystroke : TimeSpan.MaxValue;

    /// <summary>
    /// A read starting at most 100 ms after the last keystroke counts as that keystroke's own, not
    /// as an outside edit.
    /// </summary>
    internal static readonly TimeSpan ExternalEditFlush = TimeSpan.FromMilliseconds(100);

    internal readonly record struct Arms(TimeSpan? CompletionDue, TimeSpan? CorrectionDue, TimeSpan? LastKeystroke)
    {
        /// <summary>
        /// True when either arm is pending, regardless of LastKeystroke.
        /// </summary>
        internal bool AnyArmed => CompletionDue.HasValue || CorrectionDue.HasValue;
    }

    internal readonly record struct CorrectionCheck(
        bool CompletionInFlight,
        bool CompletionPending,
        bool CanStart,
        bool EndsTrigger,
        bool EndsAtCompletionBoundary,
        bool AfterAccept = false);

    internal enum CompletionStep
    {
        NotDue,
        SkipGhostShown,
        SkipGated,
        Retry,
        Start,
    }

    internal enum CorrectionStep
    {
        NotDue,
        Retry,
        SkipCompletionPending,
        SkipGated,
        SkipCompletionsTurn,
        Start,
        CancelCompletionAndStart,
    }

    internal enum IdleFire
    {
        SkipGhostShown,
        RetryInFlight,
        Fire,
    }
}
