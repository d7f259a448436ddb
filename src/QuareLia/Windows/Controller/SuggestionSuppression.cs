namespace QuareLia.Windows.Controller;

/// <summary>
/// Tracks repeated rejection of proactive suggestions and returns the panel to reactive-only
/// prediction for the current paragraph. Typing, an accepted fix and an app switch reset it.
/// </summary>
internal sealed class SuggestionSuppression
{
    /// <summary>
    /// The third ignore in a row within a paragraph switches on IsSuppressed.
    /// </summary>
    private const int IgnoresBeforeSuppressing = 3;
    /// <summary>
    /// Reaching three accepted corrections in a row withholds corrections until the streak is
    /// reset.
    /// </summary>
    private const int MaximumCorrectionsInARow = 3;
    /// <summary>
    /// Boundaries the speed estimate spans.
    /// </summary>
    private const int RetainedWordBoundaries = 5;
    /// <summary>
    /// Window after an accept during which InCooldown stays true.
    /// </summary>
    private static readonly TimeSpan AcceptCooldown = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Five boundaries spanning under two seconds count as fast typing.
    /// </summary>
    private static readonly TimeSpan TypingBurst = TimeSpan.FromSeconds(2);

    private readonly Func<DateTimeOffset> now;
    private readonly bool suppressIgnoredSuggestions;
    private int consecutiveIgnored;
    private int consecutiveCorrectionsAccepted;
    private readonly List<DateTimeOffset> recentWordTimes = [];
    /// <summary>
    /// MinValue means nothing has been accepted yet, so InCooldown starts false.
    /// </summary>
    private DateTimeOffset lastAcceptedAt = DateTimeOffset.MinValue;

    internal SuggestionSuppression(
        Func<DateTimeOffset>? now = null, bool suppressIgnoredSuggestions = true)
    {
        // Injectable clock lets the cooldown and speed timing run against a fixed time.
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.suppressIgnoredSuggestions = suppressIgnoredSuggestions;
    }

    /// <summary>When true, new proactive (typed) completions are suppressed for this paragraph.</summary>
    internal bool IsSuppressed { get; private set; }

    /// <summary>
    /// When true, misspelling replacements are withheld while the next-word list keeps showing.
    /// </summary>
    internal bool CorrectionsSuppressed =>
        consecutiveCorrectionsAccepted >= MaximumCorrectionsInARow;

    internal bool IsTypingFast
    {
        get
        {
            // Fewer than five boundaries, such as after an app switch, never reads as fast.
            if (recentWordTimes.Count < RetainedWordBoundaries) return false;
            // Span from the oldest to the newest of the retained five times.
            return recentWordTimes[^1] - recentWordTimes[0] < TypingBurst;
        }
    }

    internal bool InCooldown => now() - lastAcceptedAt < AcceptCooldown;

    internal TimeSpan CooldownRemaining
    {
        get
        {
            // Never negative: 0.5s after an accept leaves 1s, and 2s after leaves zero.
            var remaining = AcceptCooldown - (now() - lastAcceptedAt);
            return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }
    }

    internal void MarkIgnored()
    {
        // With suppression turned off, ignores are not even counted, so IsSuppressed stays false.
        if (!suppressIgnoredSuggestions) return;
        consecutiveIgnored++;
        if (consecutiveIgnored >= IgnoresBeforeSuppressing)
        {
            IsSuppressed = true;
        }
    }

    internal void CheckParagraphReset(string character)
    {
        // Sentence end or a newline starts a new paragraph for the ignore count; the correction
        // streak and speed history carry over.
        if (character is "." or "!" or "?" or "\n")
        {
            ResetParagraph();
        }
    }

    internal void RecordCorrectionAccepted()
    {
        consecutiveCorrectionsAccepted++;
    }

    internal void ResetCorrectionStreak()
    {
        consecutiveCorrectionsAccepted = 0;
    }

    /// <summary>
    /// Called when the user completes a word and sends the remainder. Records the timestamp for
    /// the rolling five-boundary typing-speed measurement.
    /// </summary>
    internal void RecordWordBoundary()
    {
        recentWordTimes.Add(now());
        // Keeps only the newest five times, so the list never grows past five.
        if (recentWordTimes.Count > RetainedWordBoundaries)
        {
            recentWordTimes.RemoveRange(0, recentWordTimes.Count - RetainedWordBoundaries);
        }
    }

    /// <summary>Paragraph reset after a suggestion is accepted.</summary>
    internal void ResetOnAccept()
    {
        ResetParagraph();
        // Set after the reset so the cooldown starts from the accept itself.
        lastAcceptedAt = now();
    }

    /// <summary>Paragraph reset after a backspace.</summary>
    internal void ResetOnBackspace()
    {
        ResetParagraph();
    }

    /// <summary>Full reset when the user switches apps.</summary>
    internal void ResetOnAppSwitch()
    {
        ResetParagraph();
        recentWordTimes.Clear();
        // Only an app switch clears the correction streak alongside the speed history.
        consecutiveCorrectionsAccepted = 0;
    }

    private void ResetParagraph()
    {
        consecutiveIgnored = 0;
        IsSuppressed = false;
    }
}
