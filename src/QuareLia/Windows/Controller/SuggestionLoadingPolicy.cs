using System.Diagnostics;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The loading-indicator timing policy.
/// </summary>
internal static class SuggestionLoadingPolicy
{
    /// <summary>
    /// How long the indicator waits for the corrected/predicted window before showing.
    /// </summary>
    internal static readonly TimeSpan RevealDelay = TimeSpan.FromSeconds(0.8);

    /// <summary>
    /// Minimum time the indicator stays on screen once shown: a response that arrives just after
    /// it appears would otherwise flicker it out.
    /// </summary>
    internal static readonly TimeSpan MinimumDisplay = TimeSpan.FromSeconds(0.15);

    /// <summary>
    /// How long "Nothing to suggest" stays up after the row collapses.
    /// </summary>
    internal static readonly TimeSpan NoResultDisplay = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// Upper bound on a correction's replacement-window wait.
    /// </summary>
    internal static readonly TimeSpan HandoffTimeout = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Total time a generic web page may keep its reveal back while the page check is pending.
    /// </summary>
    internal static readonly TimeSpan PageCheckWait = TimeSpan.FromSeconds(1);

    /// <summary>Retry cadence inside <see cref="PageCheckWait"/>.</summary>
    internal static readonly TimeSpan PageCheckPoll = TimeSpan.FromMilliseconds(100);

    /// <summary>How a pending suggestion is folded into the shown indicator.</summary>
    internal static LoadingRevealStep RevealStep(
        bool genericWebsite, bool? pageCheckPassed, TimeSpan waited)
    {
        // A generic web page paints only once its page check has passed; any other site paints at
        // once.
        if (genericWebsite && pageCheckPassed != true)
        {
            // Still unknown (null) keeps waiting until PageCheckWait runs out; a failed check
            // skips straight away.
            return pageCheckPassed != false && waited < PageCheckWait
                ? LoadingRevealStep.Wait
                : LoadingRevealStep.Skip;
        }
        return LoadingRevealStep.Paint;
    }

    /// <summary>
    /// Remaining reveal grace after a native read for the same input has already consumed part
    /// of it.
    /// </summary>
    internal static TimeSpan RevealDelayAfterNativeRead(
        TimeSpan grace, TimeSpan? readStartToRequest, bool readRevisionMatches)
    {
        // A read for an older input, or one with no start time, leaves the full grace unspent.
        if (!readRevisionMatches || readStartToRequest is not { } elapsed)
        {
            return grace;
        }
        // A negative elapsed counts as zero, so the grace never grows; e.g. 0.8s grace after a
        // 0.3s read leaves 0.5s, and a 1s read leaves zero.
        var remaining = grace - (elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// A ReadStartedAt of zero or less is treated as no read, so the full RevealDelay applies.
    /// </summary>
    internal static TimeSpan RevealDelayFor(
        NativeCanvasDraftSnapshot? native, long inputEpoch, long requestStartedAt)
    {
        return RevealDelayAfterNativeRead(
            RevealDelay,
            native is { ReadStartedAt: > 0 }
                ? Stopwatch.GetElapsedTime(native.ReadStartedAt, requestStartedAt)
                : null,
            native?.Origin.InputEpoch == inputEpoch);
    }

    /// <summary>
    /// When a native read served this input, an empty completion may dismiss at once.
    /// </summary>
    internal static TimeSpan MinimumDisplayForEmptyCompletion(bool nativeReadForInput) =>
        nativeReadForInput ? TimeSpan.Zero : MinimumDisplay;

    internal static TimeSpan RemainingMinimumDisplay(TimeSpan elapsed) =>
        RemainingMinimumDisplay(elapsed, MinimumDisplay);

    /// <summary>
    /// Clamped at zero: 0.05s shown of 0.15s leaves 0.1s, and anything past 0.15s leaves none.
    /// </summary>
    internal static TimeSpan RemainingMinimumDisplay(
        TimeSpan elapsed, TimeSpan minimumDisplay)
    {
        var remaining = minimumDisplay - elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Only a proactive non-empty result may replace the indicator at once; everything else keeps
    /// the minimum display.
    /// </summary>
    internal static TimeSpan MinimumDisplayFor(bool proactive, bool resultEmpty) =>
        proactive && !resultEmpty ? TimeSpan.Zero : MinimumDisplay;

    /// <summary>
    /// Whether an empty completion must wait rather than dismiss.
    /// </summary>
    internal static bool ShouldHoldForCorrectionHandoff(
        bool indicatorVisible, bool completionDisplayed, bool resultEmpty, bool proactive) =>
        indicatorVisible && !completionDisplayed && resultEmpty && !proactive;

    /// <summary>
    /// Gates the "Nothing to suggest" notice: the model must have been queried and the terminal
    /// result validated.
    /// </summary>
    internal static bool ShouldShowNoResult(
        bool indicatorVisible, bool modelQueried, bool terminalValidated) =>
        indicatorVisible && modelQueried && terminalValidated;

    /// <summary>
    /// Diagnostic form of a scheduler invariant. Active work and deferred lifecycle phases -
    /// reveal, completion hold, correction handoff and no-result hold - all own the timer.
    /// </summary>
    internal static bool IndicatorIsOrphaned(
        bool indicatorVisible, bool anySuggestionPending, bool anyRequestInFlight,
        bool revealScheduled, bool holdActive, bool handoffActive) =>
        indicatorVisible
        && !anySuggestionPending
        && !anyRequestInFlight
        && !revealScheduled
        && !holdActive
        && !handoffActive;
}
