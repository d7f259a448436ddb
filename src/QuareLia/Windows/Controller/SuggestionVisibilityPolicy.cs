using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Pure decision core of the live suggestion visibility tracker. Every input is a plain value
/// so the policy is testable without a live overlay, a UI Automation tree, or a foreground window.
/// </summary>
internal static partial class SuggestionVisibilityPolicy
{
    /// <summary>How long after the last frame motion or scroll the tracker waits before it
    /// considers restoring a suggestion.</summary>
    internal static readonly TimeSpan MotionSettle = TimeSpan.FromSeconds(0.25);

    /// <summary>An input frame shorter than this is treated as not visible.</summary>
    internal const double MinimumVisibleInputHeight = 4.0;

    /// <summary>
    /// LastMotionAt is the tick time of the most recent frame motion or scroll. RestoreAttempted
    /// makes the restore happen at most once per settle. HiddenByMotion records that the last hide
    /// came from motion rather than from a content or focus verdict.
    /// </summary>
    internal readonly record struct TrackerState(TimeSpan? LastMotionAt, bool RestoreAttempted, bool HiddenByMotion)
    {
        internal static TrackerState Initial => new(null, false, false);

        /// <summary>Tracking stopped (no pending completion): forget the one-shot restore state.</summary>
        internal TrackerState Stopped => this with { RestoreAttempted = false, HiddenByMotion = false };
    }

    /// <summary>Everything the tick reads.</summary>
    internal record struct Readings
    {
        public bool HasPendingCompletion { get; set; }
        public bool HasPendingIssues { get; set; }
        public bool PendingIsRephrase { get; set; }
        public bool IsPendingProactive { get; set; }
        public bool IsLoadingIndicator { get; set; }
        public bool AnchorIsBeforeCaret { get; set; }
        /// <summary>Skips the selection, content, caret and frame checks.</summary>
        public bool SuppressesContentCheck { get; set; }
        /// <summary>Skips only the frame motion check.</summary>
        public bool SuppressesFrameMotion { get; set; }
        public bool RequiresReadableDraft { get; set; }
        public bool LiveReadableDraft { get; set; }
        public TimeSpan SinceKeystroke { get; set; }
        public TimeSpan TypingQuiet { get; set; }
        public PendingWindow Window { get; set; }
        public bool PendingAppFrontmost { get; set; }
        public VisibilityFocus Focus { get; set; }
        public bool LiveWindowMinimized { get; set; }
        public bool PopupVisible { get; set; }
        public string Anchor { get; set; }
        public string? LiveText { get; set; }
        public int LiveCaret { get; set; }
        /// <summary>The composer text before the caret.</summary>
        public string? BeforeCaret { get; set; }
        public string? AfterCaret { get; set; }
        public ScreenRect LiveFrame { get; set; }
        public ScreenRect LastRenderedFrame { get; set; }
        public TimeSpan SinceScroll { get; set; }
        public bool ScrolledAwayFromLatest { get; set; }
        public bool ConversationVerifiable { get; set; }
        /// <summary>The window title the pending suggestion was opened in.</summary>
        public string? PendingWindowTitle { get; set; }
        public string? LiveWindowTitle { get; set; }
        /// <summary>When set, the window title is not compared for a proactive suggestion.</summary>
        public bool PendingAnswersWebsite { get; set; }
        /// <summary>Text the user had selected when the suggestion was opened.</summary>
        public string? PendingSelection { get; set; }
        public string? LiveSelection { get; set; }
    }

    internal readonly record struct TickResult(VisibilityAction Action, TrackerState State, ScreenRect? RenderedFrame = null, string? Reason = null);

    /// <summary>
    /// A canvas text target skips the content check on a keyboard rephrase, or when its
    /// document is not readable.
    /// </summary>
    internal static bool CanvasSuppressesContentCheck(AccessibilityFieldSignals field, bool keyboardRephrase)
        => field.CanvasTextTarget && (keyboardRephrase || !field.ReadableCanvasDocument);

    /// <summary>
    /// Runs once per poll. The checks are ordered, and the first one that decides returns. Drop
    /// reasons come before hide reasons, and hide reasons come before restore, so a later check
    /// never overrides an earlier verdict. The returned state must be fed back on the next call.
    /// </summary>
    internal static TickResult Tick(Readings reading, TrackerState state, TimeSpan now)
    {
        if (!reading.HasPendingCompletion && !reading.HasPendingIssues)
        {
            return new TickResult(VisibilityAction.Stop, state.Stopped);
        }

        // While the user is still typing, leave the suggestion as it is.
        if (reading.SinceKeystroke < reading.TypingQuiet)
        {
            return new TickResult(VisibilityAction.None, state);
        }

        if (reading.Window == PendingWindow.Minimized)
        {
            return new TickResult(VisibilityAction.HideAndClear, state, Reason: "window_minimized");
        }
        if (reading.Window == PendingWindow.Gone)
        {
            return new TickResult(VisibilityAction.HideAndClear, state, Reason: "window_gone");
        }

        if (!reading.PendingAppFrontmost)
        {
            return HideIfVisible(reading, state, "app_not_frontmost");
        }

        if (reading.Focus == VisibilityFocus.None)
        {
            return HideIfVisible(reading, state, "no_focused_element");
        }
        // An unclassified focus reading is not evidence either way, so the tick leaves everything
        // unchanged rather than hiding on a transient failure.
        if (reading.Focus == VisibilityFocus.Unknown)
        {
            return new TickResult(VisibilityAction.None, state);
        }

        // This is separate from the Window check above. It catches the live window minimizing even
        // when the pending window still reads as present.
        if (reading.LiveWindowMinimized)
        {
            return new TickResult(VisibilityAction.HideAndClear, state, Reason: "window_minimized");
        }

        // Focus is now either Other or the pending element itself; None and Unknown returned
        // above.
        var changed = reading.Focus == VisibilityFocus.Other;
        // The proactive verdicts run before the generic focus check.
        switch (ProactiveStaleReason(reading.IsPendingProactive, changed, reading.PendingWindowTitle ?? "", reading.LiveWindowTitle ?? "", !reading.PendingAnswersWebsite))
        {
            case ProactiveStale.ElementChanged:
                return new TickResult(VisibilityAction.ProactiveStale, state, Reason: "element_changed_proactive");
            case ProactiveStale.WindowTitleChanged:
                return new TickResult(VisibilityAction.ProactiveStale, state, Reason: "window_title_changed_proactive");
        }

        if (changed)
        {
            return HideIfVisible(reading, state, "element_changed");
        }

        if (reading.RequiresReadableDraft && !reading.LiveReadableDraft)
        {
            return new TickResult(VisibilityAction.HideAndClear, state, Reason: "readable_draft_lost");
        }

        // While a selection exists the caret is not the editing point, so a changed selection
        // means the user left the suggestion.
        if (reading.PendingSelection is { } selectionAtOpen
            && !reading.SuppressesContentCheck
            && reading.LiveSelection is { } liveSelection
            && !RephraseSelection.SameText(liveSelection, selectionAtOpen))
        {
            return new TickResult(VisibilityAction.HideAndClear, state, Reason: "selection_changed");
        }

        // When a selection was captured at open, the selection comparison above already decided.
        // Content is treated as matching, and the empty keys keep the caret guard below from
        // firing, because it requires OrigKey to be non-empty.
        var content = reading.PendingSelection is null
            ? CheckContent(reading.Anchor, reading.LiveText, reading.LiveCaret, reading.HasPendingIssues, reading.PendingIsRephrase, reading.RequiresReadableDraft)
            : new ContentCheck(ContentVerdict.Matches, "", "", false);
        // While the loading indicator shows, divergence only blocks nothing. The suggestion stays
        // and is re-checked on later ticks.
        if (content.Verdict == ContentVerdict.Diverged && !reading.IsLoadingIndicator && !reading.SuppressesContentCheck)
        {
            return HideIfVisible(reading, state, "live_text_diverged");
        }
        // A cleared draft, for example after the message was sent, drops the suggestion.
        if (content.Verdict == ContentVerdict.DraftCleared
            && !reading.SuppressesContentCheck)
        {
            return new TickResult(VisibilityAction.HideAndClear, state, Reason: "draft_cleared");
        }

        // This guard applies only to completions anchored at the caret. The whole value still
        // starts with the anchor but the text before the caret differs. For example, with anchor
        // "Hello" and live "Hello world" and the caret after "Hel", the key "Hel" is not equal to
        // "Hello", so the suggestion is dropped.
        if (reading.HasPendingCompletion
            && reading.AnchorIsBeforeCaret
            && !reading.SuppressesContentCheck
            && content.OrigKey.Length > 0
            && !reading.IsLoadingIndicator
            && CaretMovedOffAnchor(content.OrigKey, content.LiveKey, BeforeCaretKey(
                reading.BeforeCaret, reading.AfterCaret, content.ScopeToParagraph)))
        {
            return new TickResult(VisibilityAction.HideAndClear, state, Reason: "caret_moved_off_anchor");
        }

        var frameMoved = !reading.SuppressesContentCheck
            && !reading.SuppressesFrameMotion && InputFrameMoved(reading.LiveFrame, reading.LastRenderedFrame);
        // Recent scrolling counts as motion even when the frame itself did not move.
        var scrollSinceOpen = reading.SinceScroll < MotionSettle;
        if (frameMoved || scrollSinceOpen)
        {
            // Every motion tick pushes LastMotionAt forward and re-arms the one-shot restore.
            // Continuous scrolling therefore keeps the suggestion hidden until MotionSettle has
            // passed with no motion.
            var moved = state with { LastMotionAt = now, RestoreAttempted = false };
            if (!reading.PopupVisible)
            {
                // The frame is still returned while nothing is shown. The next tick then compares
                // against where the field is now, not where it was last drawn.
                return new TickResult(VisibilityAction.None, moved, reading.LiveFrame);
            }

            // HiddenByMotion is set only when something was actually hidden. This is what later
            // routes a proactive suggestion through OverlayRestoreAction instead of showing it
            // unconditionally.
            return new TickResult(VisibilityAction.Hide, moved with { HiddenByMotion = true }, reading.LiveFrame, "motion");
        }

        // Wait for motion to settle before restoring.
        if (state.LastMotionAt is { } lastMotion && now - lastMotion < MotionSettle)
        {
            return new TickResult(VisibilityAction.None, state);
        }

        // A frame shorter than 4 px, for example one collapsed to height 0, is treated as scrolled
        // out. The tracker waits rather than showing over it.
        if (!InputFrameVisible(reading.LiveFrame))
        {
            return new TickResult(VisibilityAction.None, state);
        }

        // A visible popup needs no restore. Once a restore was attempted, it is not repeated until
        // new motion clears RestoreAttempted, so a suggestion the user dismissed is not re-shown
        // every tick.
        if (reading.PopupVisible || state.RestoreAttempted)
        {
            return new TickResult(VisibilityAction.None, state);
        }

        // HiddenByMotion is cleared here whatever the outcome, so the motion-specific restore rule
        // applies once per motion episode.
        var restoring = state with { RestoreAttempted = true, HiddenByMotion = false };
        var restore = state.HiddenByMotion
            ? OverlayRestoreAction(reading.IsPendingProactive, reading.IsPendingProactive && reading.ScrolledAwayFromLatest, reading.ConversationVerifiable)
            : OverlayRestore.Restore;
        return restore switch
        {
            OverlayRestore.ClearProactive => new TickResult(VisibilityAction.ProactiveStale, restoring, Reason: "proactive_not_restored_after_motion"),
            _ => new TickResult(VisibilityAction.Restore, restoring, Reason: state.HiddenByMotion ? "motion_settled" : "live_text_matches"),
        };
    }

    /// <summary>
    /// Any category not listed, including null, maps to Unknown, which Tick treats as no decision.
    /// </summary>
    internal static VisibilityFocus FocusFromCategory(string? category) => category switch
    {
        "NoForegroundWindow" => VisibilityFocus.None,
        "FocusChanged" or "UnsupportedField" or "SecureField" or "TextPatternUnavailable"
            or "UnsupportedApplication" or "ReadOnlyOrUnknown" or "UnsupportedSelection"
            or "ElevatedOrInaccessibleApplication" => VisibilityFocus.Other,
        _ => VisibilityFocus.Unknown,
    };

    private static TickResult HideIfVisible(Readings reading, TrackerState state, string reason) =>
        reading.PopupVisible
            ? new TickResult(VisibilityAction.Hide, state, Reason: reason)
            : new TickResult(VisibilityAction.None, state);

    // --- Helpers ----------------------------------------------------------------------------

    /// <summary>
    /// How a pending completion's anchor compares with what the input holds now. Issues and
    /// rephrase flows compare only the caret's paragraph.
    /// </summary>
    internal static ContentCheck CheckContent(
        string anchor, string? liveText, int liveCaretUtf16, bool hasPendingIssues, bool pendingIsRephrase,
        bool requiresReadableDraft = false)
    {
        // Issues and rephrase compare only the paragraph holding the caret. Edits in other
        // paragraphs therefore do not make the suggestion diverge.
        var scopeToParagraph = hasPendingIssues || pendingIsRephrase;
        var liveKey = MatchKey(scopeToParagraph ? ScopedParagraph(liveText, liveCaretUtf16) : liveText);
        // The anchor is scoped at its own end, so its last paragraph is the one compared.
        var origKey = MatchKey(scopeToParagraph ? ScopedParagraph(anchor, anchor.Length) : anchor);

        // A non-empty anchor over an empty live value means the draft was cleared.
        if ((hasPendingIssues || requiresReadableDraft) && DraftClearedUnderAnchor(origKey, liveKey))
        {
            return new ContentCheck(ContentVerdict.DraftCleared, liveKey, origKey, scopeToParagraph);
        }

        // An anchor whose key is empty matches only an input that is also blank after trimming.
        // Any typed text counts as divergence.
        var verdict = origKey.Length == 0
            ? SwiftText.TrimmingWhitespacesAndNewlines(liveText).Length == 0 ? ContentVerdict.Matches : ContentVerdict.Diverged
            : PopupContentMatches(anchor, liveText, liveCaretUtf16, scopeToParagraph)
                ? ContentVerdict.Matches
                : ContentVerdict.Diverged;
        return new ContentCheck(verdict, liveKey, origKey, scopeToParagraph);
    }

    /// <summary>
    /// The caret-move guard's sample of the text before the caret, scoped to the caret's
    /// paragraph exactly as <see cref="CheckContent"/> scopes the anchor.
    /// </summary>
    internal static string BeforeCaretKey(string? beforeCaret, string? afterCaret, bool scopeToParagraph) =>
        MatchKey(scopeToParagraph ? CompletionParagraphForReconcile(beforeCaret, afterCaret) : beforeCaret);

    /// <summary>
    /// All whitespace is stripped after GhostComparisonKey. For example, "a b\nc" and "ab c" give
    /// the same key, so spacing and line-break differences never count as edits.
    /// </summary>
    internal static string MatchKey(string? text) =>
        WhiteSpace().Replace(CompletionAnchorPolicy.GhostComparisonKey(text), "");

    /// <summary>
    /// The paragraph holding the caret, never the whole value.
    /// </summary>
    internal static string ScopedParagraph(string? fullText, int caretUtf16) =>
        SuggestionEngine.CurrentParagraph(fullText, caretUtf16).Text;

    /// <summary>
    /// The paragraph that ends at the caret, taken from the text before the caret.
    /// </summary>
    internal static string CompletionParagraphForReconcile(string? beforeCaret, string? afterCaret) =>
        SuggestionEngine.CurrentParagraph(beforeCaret, beforeCaret.Length).Text;

    /// <summary>
    /// Compares the live, popup-scoped text against the anchor in <em>both</em> directions
    /// in normalized space: either key may be a prefix of the other.
    /// </summary>
    internal static bool PopupContentMatches(string anchor, string? liveText, int liveCaretUtf16, bool scopeToParagraph)
    {
        var liveKey = MatchKey(scopeToParagraph ? ScopedParagraph(liveText, liveCaretUtf16) : liveText);
        var originalKey = MatchKey(scopeToParagraph ? ScopedParagraph(anchor, anchor.Length) : anchor);
        // An empty anchor key matches only an empty live key. Without this check, HasPrefix with
        // an empty key would match everything.
        if (originalKey.Length == 0) return liveKey.Length == 0;
        // Either direction counts. The live key "Hel" against the anchor "Hello" (text deleted)
        // and "Hello wo" against "Hello" (text added) both match.
        return SwiftText.HasPrefix(liveKey, originalKey)
               || SwiftText.HasPrefix(originalKey, liveKey);
    }

    /// <summary>
    /// A non-empty anchor now reading as nothing.
    /// </summary>
    internal static bool DraftClearedUnderAnchor(string anchorKey, string liveKey) => anchorKey.Length > 0 && liveKey.Length == 0;

    /// <summary>
    /// The live value still starts with the anchor, but the text before the caret no longer
    /// equals it.
    /// </summary>
    internal static bool CaretMovedOffAnchor(string anchorKey, string liveWholeKey, string liveBeforeCaretKey) =>
        SwiftText.HasPrefix(liveWholeKey, anchorKey) && !SwiftText.CanonicallyEqual(liveBeforeCaretKey, anchorKey);

    /// <summary>Which anchor text a suggestion is visibility-checked against.</summary>
    internal static string VisibilityAnchorText(string requestType, bool completionIsEmpty, string originalText, string anchorText) =>
        requestType == "rephrase" || completionIsEmpty ? originalText : anchorText;

    /// <summary>Empty or rephrase suggestions pin the text rather than expecting it to move
    /// with the caret.</summary>
    internal static bool VisibilityAnchorIsBeforeCaret(string requestType, bool completionIsEmpty) =>
        requestType != "rephrase" && !completionIsEmpty;

    /// <summary>Any of x/y/width/height differing by more than a half pixel counts.</summary>
    internal static bool InputFrameMoved(ScreenRect live, ScreenRect rendered)
    {
        // Both rects are normalized first, so a negative width or height is compared as the same
        // box.
        var a = Standardized(live);
        var b = Standardized(rendered);
        // A tolerance of 0.5 absorbs sub-pixel rounding jitter between UI Automation reads. For
        // example, X values of 100.0 and 100.4 do not count as motion.
        return Math.Abs(a.X - b.X) > 0.5
               || Math.Abs(a.Y - b.Y) > 0.5
               || Math.Abs(a.Width - b.Width) > 0.5
               || Math.Abs(a.Height - b.Height) > 0.5;
    }

    internal static bool InputFrameVisible(ScreenRect frame) => Standardized(frame).Height >= MinimumVisibleInputHeight;

    /// <summary>
    /// A proactive suggestion's staleness verdict: a changed focus, or a window title that
    /// names a different conversation.
    /// </summary>
    internal static ProactiveStale ProactiveStaleReason(
        bool isPendingProactive, bool elementChanged, string? pendingWindowTitle, string? liveWindowTitle,
        bool titleNamesConversation = true)
    {
        // Only proactive suggestions have stale verdicts. For other suggestions, a focus change
        // falls through to the plain element_changed hide.
        if (!isPendingProactive) return ProactiveStale.No;
        if (elementChanged) return ProactiveStale.ElementChanged;
        // A title that does not name the conversation has nothing to compare.
        if (!titleNamesConversation) return ProactiveStale.No;
        return ProactiveDetector.ConversationChanged(
            ProactiveDetector.ConversationKey(pendingWindowTitle), ProactiveDetector.ConversationKey(liveWindowTitle))
            ? ProactiveStale.WindowTitleChanged
            : ProactiveStale.No;
    }

    /// <summary>
    /// Maps a tracker reason to why a proactive suggestion went stale.
    /// </summary>
    internal static ProactiveStaleCause ProactiveStaleCauseOf(string reason) => reason switch
    {
        "element_changed_proactive" => ProactiveStaleCause.FocusLeft,
        "window_title_changed_proactive" => ProactiveStaleCause.OtherConversation,
        _ => ProactiveStaleCause.UnverifiedMotion,
    };

    /// <summary>
    /// Which window title to keep a proactive suggestion pinned to: the live title is adopted
    /// only when the title's conversation key changed while the conversation context stayed
    /// the same.
    /// </summary>
    internal static string? ProactiveWindowTitle(
        string? pendingWindowTitle, string? liveWindowTitle, string? askedContext, string? liveContext,
        bool titleNamesStoredTwin = false) =>
        titleNamesStoredTwin || !ProactiveDetector.ConversationChanged(
            ProactiveDetector.ConversationKey(pendingWindowTitle), ProactiveDetector.ConversationKey(liveWindowTitle))
            || !ProactiveDetector.SameConversation(askedContext, liveContext)
            ? pendingWindowTitle
            : liveWindowTitle;

    /// <summary>How a suggestion hidden by motion comes back: non-proactive suggestions are
    /// restored, a proactive one only while it is not scrolled away from the latest message and
    /// its conversation is verifiable.
    /// </summary>
    internal static OverlayRestore OverlayRestoreAction(
        bool pendingIsProactive, bool scrolledAwayFromLatest, bool conversationVerifiable = true)
    {
        if (!pendingIsProactive) return OverlayRestore.Restore;
        // A proactive suggestion is restored only while it is at the latest message and its
        // conversation is verifiable. Otherwise it is cleared rather than shown over content it
        // may not belong to.
        return !scrolledAwayFromLatest && conversationVerifiable ? OverlayRestore.Restore : OverlayRestore.ClearProactive;
    }

    private static ScreenRect Standardized(ScreenRect rect) => new(
        Math.Min(rect.X, rect.X + rect.Width),
        Math.Min(rect.Y, rect.Y + rect.Height),
        Math.Abs(rect.Width),
        Math.Abs(rect.Height));

    [GeneratedRegex(@"\s")]
    private static partial Regex WhiteSpace();
}
