/*
 * Runs the rephrase flow and the loading balloon around it. A mode choice either opens
 * custom-instruction entry or submits a preset request. The request runs on the engine without
 * blocking, and its result goes back through the window dispatcher to be checked against the
 * session that asked, the field as last observed and the usage cap before it is painted. The
 * loading reveal, the minimum-display hold, the no-result dismissal and the correction handoff
 * each keep a CancellationTokenSource in a field, and each continuation acts only while its own
 * source is still the stored one. Replacing or cancelling that field retires earlier work.
 * VisibilityPendingNow reports the suggestion currently on screen, checking the kinds in a fixed
 * order.
 */
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Commands;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using global::Windows.Win32;
using System.Diagnostics;

namespace QuareLia.Windows.Controller;

internal sealed partial class WritingAssistantController : IDisposable, IShortcutHost
{
    /// <summary>
    /// Returns false only when no rephrase session is presented; every other path reports the
    /// choice as handled. Off the UI thread, it re-enters itself through BeginInvoke and returns
    /// true before that work has run.
    /// </summary>
    private bool SelectRephraseMode(RephraseMode mode)
    {
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => SelectRephraseMode(mode));
            return true;
        }
        RephraseSession? session = rephraseSession;
        if (session == null || !renderer.IsPresented) return false;
        // When rephrasing is not allowed, the choice is logged and still reported as handled
        // rather than as unavailable.
        if (!auth.IsAllowedToUse("rephrase"))
        {
            DevelopmentDiagnostics.State("rephrase.mode", "ignored",
                $"reason=rephrase_paused mode={RephraseModes.WireValue(mode)}");
            return true;
        }
        // Custom mode does not submit anything. It drops any earlier edit, starts a new session
        // turn, repaints the current visible text without a loading state, and moves focus to the
        // instructions box so the typed text can later go through RequestRephrase.
        if (mode == RephraseMode.Custom)
        {
            pendingRephrase = null;
            session.Begin(mode);
            WritingContext origin = session.Origin;
            ShowRephrase(RephrasePaintSnapshot(session), origin.Paragraph.ParagraphText,
                         session.VisibleText, mode, false, false, false, "");
            renderer.FocusCustomInstructions();
            DevelopmentDiagnostics.State("rephrase.mode", "custom");
            return true;
        }
        // Choosing a preset mode simply submits it, which restarts the
        // generation. The keyboard is handed back to the field first.
        if (renderer.OwnsKeyboard)
        {
            // The keyboard is released to the origin field's window before the request is
            // submitted, and the monitor is invalidated with the current paused flag.
            renderer.ReleaseKeyboard(session.Origin.Snapshot.Field.WindowHandle);
            monitor.Invalidate(state.IsPaused);
        }
        RequestRephrase(mode);
        return true;
    }

    /// <summary>
    /// Returns silently when there is no session, use is not allowed, custom text is invalid or no
    /// engine is available. For example, custom "  shorter  " is sent as "shorter" (7 chars),
    /// whitespace-only text trims to "" and is rejected, and text over 1000 chars after trimming is
    /// rejected. Preset modes ignore instructions and pass null.
    /// </summary>
    private void RequestRephrase(RephraseMode mode, string? instructions = null)
    {
        RephraseSession? session = rephraseSession;
        if (session == null || !auth.IsAllowedToUse("rephrase")) return;
        // Preset requests carry no custom text and have no length contract.
        // Custom requests trim once and submit what was validated.
        string? trimmed = mode == RephraseMode.Custom ? instructions?.Trim() : null;
        if (mode == RephraseMode.Custom && (string.IsNullOrEmpty(trimmed) || trimmed.Length > 1000)) return;
        // The pipelines must be created and an engine must exist; otherwise only an error is
        // logged and the balloon is left as it was.
        if (!EnsurePipelines() || engine == null)
        {
            DevelopmentDiagnostics.Error("rephrase.request", "engine_unavailable");
            return;
        }
        pendingRephrase = null;
        // Begin returns the request to send and the token that cancels it, and the balloon is then
        // repainted in its loading state with "Rephrasing..." as the placeholder.
        var analysis = session.Begin(mode, trimmed);
        ShowRephrase(RephrasePaintSnapshot(session), session.Origin.Paragraph.ParagraphText, "Rephrasing...",
                     mode, false, false, true, "");
        DevelopmentDiagnostics.Notice("rephrase.request", "requesting",
            $"mode={RephraseModes.WireValue(mode)} scope={analysis.Request.Scope.ToString().ToLowerInvariant()} " +
            $"draftChars={session.Origin.Paragraph.ParagraphText.Length} contextChars={session.Origin.Context.Length}");
        Task task = RunRephraseAsync(session, analysis.Request, analysis.Cancel);
        // Every started request is joined into rephraseWork with Task.WhenAll, so awaiting that
        // field waits for all requests started so far, not only the newest.
        rephraseWork = Task.WhenAll(rephraseWork ?? Task.CompletedTask, task);
    }

    /// <summary>
    /// A cancellation tied to this request's own token ends quietly. Any other exception, including
    /// a cancellation from a different token, is logged and replaced by CompletionResult.Empty,
    /// which then flows through presentation like any other answer.
    /// </summary>
    private async Task RunRephraseAsync(RephraseSession owner, RephraseAnalysisRequest request, CancellationToken token)
    {
        CompletionResult result;
        try { result = await engine!.RephraseAsync(request, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            DevelopmentDiagnostics.Failure("rephrase.request", ex, Stopwatch.GetTimestamp());
            result = CompletionResult.Empty;
        }

        // The user can have quit while this was waiting on the network;
        // nothing is presented after disposal.
        if (disposed) return;
        // A newer Begin on the session makes Owns fail for this request id, so a superseded answer
        // is recorded as dropped instead of being painted.
        if (token.IsCancellationRequested || !owner.Owns(request.Id))
        {
            RecordDrop(result.SuggestionId, "canceled");
            return;
        }
        // Ownership is checked again in PresentRephrase, because the session can change between
        // this check and the dispatcher running the callback.
        window.Dispatcher.BeginInvoke(() => PresentRephrase(owner, request, result));
    }

    /// <summary>
    /// readWaited marks a retry of a result that was parked for lack of a field read; on a retry, a
    /// missing observation drops the result instead of parking it again.
    /// </summary>
    private void PresentRephrase(
        RephraseSession owner,
        RephraseAnalysisRequest request,
        CompletionResult result,
        bool readWaited = false)
    {
        if (disposed) return;
        if (!ReferenceEquals(rephraseSession, owner) || !owner.Owns(request.Id))
        {
            RecordDrop(result.SuggestionId, "canceled");
            return;
        }
        if (RejectedByQuota(result.SuggestionId)) return;

        string answeredOriginal = owner.Origin.Paragraph.ParagraphText;
        bool canvasAx = owner.Origin.Snapshot.FieldSignals.CanvasTextTarget;
        // A canvas target is opaque when its document cannot be read, so no later observation can
        // be trusted to show its text.
        bool opaqueCanvasAx = canvasAx && !owner.Origin.Snapshot.FieldSignals.ReadableCanvasDocument;
        // The field the result is checked against: the owner's own origin while
        // the balloon holds the keyboard or the unreadable canvas is still in
        // front, otherwise the latest observation of the same field.
        WritingContext origin;
        // Origin is chosen in this order: the session's own origin while the balloon holds the
        // keyboard, or while an opaque canvas window is still foreground; then the latest
        // observation of the same field, provided a canvas field is readable in it. Any other case
        // falls through to parking or dropping.
        if (renderer.OwnsKeyboard)
            origin = owner.Origin;
        else if (opaqueCanvasAx &&
                 owner.Origin.Snapshot.Field.WindowHandle == ForegroundValue(PInvoke.GetForegroundWindow()))
            origin = owner.Origin;
        else if (!opaqueCanvasAx &&
                 monitor.Latest?.Observation.Context is { } latest &&
                 latest.Snapshot.Field == owner.Origin.Snapshot.Field &&
                 (!canvasAx || latest.Snapshot.FieldSignals.ReadableCanvasDocument))
            origin = latest;
        else if (!opaqueCanvasAx && monitor.Latest == null && !readWaited)
        {
            // No read of the field yet: park the result until one arrives.
            PresentRephraseAwaitingRead();
            // The parked entry holds the owner, the request, the result and the time it was
            // parked.
            rephraseAwaitingRead = (owner, request, result, Stopwatch.GetTimestamp());
            DevelopmentDiagnostics.State("rephrase.result", "waiting_for_read",
                $"mode={RephraseModes.WireValue(request.Mode)}");
            return;
        }
        else
        {
            // Reached, for example, when the latest observation is of another field, or when an
            // opaque canvas is no longer in front. The result is dropped and the suggestions are
            // settled.
            RecordDrop(result.SuggestionId, "canceled");
            CancelSuggestions("rephrase_result_stale", settle: true);
            return;
        }

        RephraseSelection? selection = owner.Selection;
        // Inline emoji repair runs apply only to whole-paragraph rephrases whose caret value
        // splits inline emoji. A missing InlineRuns list becomes empty, as does any case with a
        // selection.
        IReadOnlyList<InlineEmojiRepair.Run> repairRuns = selection == null &&
                origin.Host.Caret.AxValueSplitsInlineEmoji
            ? (origin.Snapshot.InlineRuns ?? [])
            : [];
        // One normalization path for identity, re-anchor, and compensation.
        (string rawOrAnswered, string identity) =
            repairRuns.Count > 0
                ? (InlineEmojiRepair.InMacOsSpelling(answeredOriginal),
                   InlineEmojiRepair.InMacOsSpelling(origin.Paragraph.ParagraphText))
                : (answeredOriginal,
                   selection == null
                       ? origin.Paragraph.ParagraphText
                       : answeredOriginal);
        // With repair runs, both texts are put into the same spelling before comparison. Without
        // them, a selection compares the answered text against itself, while a paragraph compares
        // it against the freshest paragraph.
        RephrasePresentation presentation = RephrasePresentationPolicy.Resolve(
            result, rawOrAnswered, identity, repairRuns);
        // The check uses the current cap reset time, if any, and the current time, so a cap
        // reached during the request still closes the balloon here.
        if (RephrasePresentationPolicy.ClosesForCap(presentation, CapInfo?.ResetsAt,
                DateTimeOffset.UtcNow))
        {
            // The monthly cap ran out (possibly while this was waiting): close,
            // never paint.
            CancelSuggestions("rephrase_capped", settle: true);
            return;
        }
        // A selection is stale when it has moved in the current snapshot. A paragraph is stale
        // only when the answer would change it and its current text is no longer canonically equal
        // to what was answered. An Unchanged answer is never stale for a paragraph, because
        // nothing would be written.
        if (selection != null ? selection.MovedOn(origin.Snapshot)
                : presentation != RephrasePresentation.Unchanged
                    && !SwiftText.CanonicallyEqual(origin.Paragraph.ParagraphText, answeredOriginal))
        {
            RecordDrop(result.SuggestionId, "stale_input");
            CancelSuggestions("rephrase_result_stale", settle: true);
            return;
        }

        // Changed results are recorded as shown, and Unchanged results with an id are settled at
        // once. Any other presentation, such as a failure, does neither.
        if (presentation == RephrasePresentation.Changed)
        {
            suggestionEvents.RecordShown(result.SuggestionId);
        }
        else if (presentation == RephrasePresentation.Unchanged && result.SuggestionId != null)
        {
            // Answered with no change: settle now, since no event will follow.
            engine?.SettleWithoutEvent(result.SuggestionId);
        }
        // Only a Changed result leaves an edit pending; every other outcome clears it.
        pendingRephrase = presentation == RephrasePresentation.Changed
            ? new RephraseEdit(request, origin, result.FinalText, result.Corrections, result.SuggestionId)
            : null;
        bool rewrite = presentation == RephrasePresentation.Changed;
        // For example, if the paragraph is unchanged, the balloon shows the visible input
        // paragraph rebuilt from identity and the repair runs, or falls back to answeredOriginal
        // when that yields null. Any outcome other than Changed or Unchanged shows the fixed
        // failure message.
        string combined = presentation switch
        {
            RephrasePresentation.Changed => result.FinalText,
            RephrasePresentation.Unchanged => RephrasePresentationPolicy.VisibleInputParagraph(identity, repairRuns) ?? answeredOriginal,
            _ => "Couldn’t rephrase. Try again."
        };
        // Canvas fields paint from the session's paint snapshot, and other fields from a live
        // snapshot built on the chosen origin. Ghost text and corrections are passed only when the
        // result rewrites the text.
        ShowRephrase(canvasAx ? RephrasePaintSnapshot(owner) : RephraseLiveSnapshot(owner, origin.Snapshot),
                     answeredOriginal, combined, request.Mode, rewrite, presentation == RephrasePresentation.Unchanged, false,
                     rewrite ? result.Ghost : "",
                     rewrite ? result.Corrections : [],
                     result.SuggestionId);
        DevelopmentDiagnostics.State("rephrase.result", presentation.ToString().ToLowerInvariant(),
            $"mode={RephraseModes.WireValue(request.Mode)} finalChars={result.FinalText.Length}");
    }

    /// <summary>
    /// Cancels any earlier loading state and installs a fresh token source as loadingReveal. The
    /// delay is the policy default unless the snapshot has a native canvas draft; in that case it
    /// is derived from the draft, the current input epoch and the time now.
    /// </summary>
    private void ScheduleLoadingReveal(
        WritingContext origin, Func<bool> stillInFlight, string requestKind,
        Func<string?>? askedContext = null, bool manual = false)
    {
        CancelLoadingState();
        var owner = new CancellationTokenSource();
        loadingReveal = owner;
        var revealInput = origin.Snapshot.NativeCanvasDraft;
        TimeSpan revealDelay = revealInput == null ? SuggestionLoadingPolicy.RevealDelay
            : SuggestionLoadingPolicy.RevealDelayFor(revealInput,
                QuareLia.Windows.Monitoring.NativeCanvasInputEpoch.Current,
                Stopwatch.GetTimestamp());
        if (revealInput != null)
            DevelopmentDiagnostics.Notice(requestKind + ".loading", "scheduled",
                $"revealDelayMs={revealDelay.TotalMilliseconds:F0} " +
                $"readStartToRequestMs={(revealInput.ReadStartedAt > 0 ? Stopwatch.GetElapsedTime(revealInput.ReadStartedAt).TotalMilliseconds.ToString("F0") : "-")} " +
                $"readRevisionMatches={revealInput.Origin.InputEpoch == QuareLia.Windows.Monitoring.NativeCanvasInputEpoch.Current}");
        // The task is not awaited or kept; the token source in loadingReveal is the only handle
        // for stopping it.
        RevealLoadingAsync(origin, stillInFlight, requestKind, askedContext, manual, owner, revealDelay);
    }

    private async Task RevealLoadingAsync(
        WritingContext origin, Func<bool> stillInFlight, string requestKind,
        Func<string?>? askedContext, bool manual, CancellationTokenSource owner, TimeSpan revealDelay)
    {
        try
        {
            // A zero or negative delay still yields once, so nothing is painted synchronously
            // inside the caller.
            if (revealDelay > TimeSpan.Zero) await Task.Delay(revealDelay, owner.Token);
            else await Task.Yield();
            TimeSpan waited = TimeSpan.Zero;
            while (true)
            {
                // Each pass re-checks disposal, supersession by a newer reveal and whether the
                // request is still in flight.
                if (disposed || !ReferenceEquals(owner, loadingReveal) || !stillInFlight())
                    return;
                // The reveal is abandoned when there is no current observation, when it shows
                // different input from the origin, or when freshness rules forbid display for the
                // current generation, foreground window and sample age.
                if (monitor.Latest is not { } sample ||
                    sample.Observation.Context is not { } loading ||
                    !origin.SameInput(loading) ||
                    !ObservationFreshness.CanDisplay(
                        state.IsPaused,
                        sample.Generation,
                        monitor.Generation,
                        origin.Snapshot.Field.WindowHandle,
                        ForegroundValue(PInvoke.GetForegroundWindow()),
                        Stopwatch.GetElapsedTime(sample.StartedAt)))
                    return;
                string? askedNow = askedContext?.Invoke();
                // Asked contexts that start with the website-observation prefix skip the
                // conversation check. When the conversation has moved on, a manual request just
                // stops, and a proactive one hides, resets the detector's context and starts a new
                // burst.
                if (askedNow != null && !askedNow.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal) &&
                    SuggestionEngine.ConversationAdvanced(askedNow, loading.Context))
                {
                    DevelopmentDiagnostics.Skipped(requestKind + ".loading", "conversation_advanced");
                    if (manual) return;
                    HideAndClear("proactive_conversation_advanced", false);
                    proactiveDetector.ResetContext();
                    StartProactiveBurst();
                    return;
                }
                bool genericWebsite = AppContextRegistry.IsGenericWebsite(loading.Snapshot);
                // On generic websites, the step depends on the page check for this field and the
                // time already waited; other sites pass null for the check. Wait polls again after
                // PageCheckPoll and adds that interval to waited.
                LoadingRevealStep step = SuggestionLoadingPolicy.RevealStep(
                    genericWebsite,
                    genericWebsite ? proactiveDetector.PageCheckPassed(ProactiveFieldKey(loading.Snapshot)) : null,
                    waited);
                if (step == LoadingRevealStep.Wait)
                {
                    await Task.Delay(SuggestionLoadingPolicy.PageCheckPoll, owner.Token);
                    waited += SuggestionLoadingPolicy.PageCheckPoll;
                    continue;
                }
                if (step == LoadingRevealStep.Skip)
                {
                    CancelLoadingReveal();
                    DevelopmentDiagnostics.Skipped(requestKind + ".loading", "page_check");
                    return;
                }
                // Adopt the context that was just asked about rather than the
                // fresher observation, so a response is not judged stale against
                // the very field it came from.
                loadingSnapshot = loading.Snapshot;
                // Any supplied askedContext marks the loading state as proactive.
                loadingIsProactive = askedContext != null;
                loadingContext = askedNow ?? origin.Context;
                // These fields stay set even when the field is not visible and nothing is painted;
                // loadingShownAt then stays unchanged.
                if (!FieldVisibleForPaint(loading.Snapshot))
                    return;
                renderer.ShowLoading(loading.Snapshot);
                Painted(loading.Snapshot);
                // FinishLoadingThen measures the minimum display from this timestamp, and zero
                // means the balloon was never drawn.
                loadingShownAt = Stopwatch.GetTimestamp();
                DevelopmentDiagnostics.State(requestKind + ".loading", "visible");
                return;
            }
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
    }

    /// <summary>Ends the loading state, then runs the follow-up. A balloon that has
    /// been drawn for less than its minimum display is held for the remainder first;
    /// one that was never drawn is cleared at once.</summary>
    private void FinishLoadingThen(
        Action<bool> action, TimeSpan? minimumDisplay = null)
    {
        // A pending reveal and any running hold are both retired first, so only this finish
        // decides what happens next.
        CancelLoadingReveal();
        loadingHold?.Cancel();
        loadingHold?.Dispose();
        loadingHold = null;
        // During a handoff, the follow-up is told whether the balloon is on screen, and no minimum
        // display is enforced.
        if (loadingHandoff)
        {
            bool showing = renderer.IsPresented;
            EndLoadingHandoff();
            loadingShownAt = 0;
            action(showing);
            return;
        }
        if (loadingShownAt == 0 || !renderer.IsPresented)
        {
            // Never drawn: no hold, and no flash either — clear it in place.
            loadingShownAt = 0;
            action(false);
            return;
        }
        TimeSpan held = Stopwatch.GetElapsedTime(loadingShownAt);
        // For example, with a 500 ms minimum and 200 ms already shown, the remainder is 300 ms and
        // the swap is held for it. At 600 ms shown, the swap happens at once.
        TimeSpan remaining = SuggestionLoadingPolicy.RemainingMinimumDisplay(
            held, minimumDisplay ?? SuggestionLoadingPolicy.MinimumDisplay);
        if (remaining <= TimeSpan.Zero)
        {
            // Already shown long enough when the answer lands: swap at once.
            loadingShownAt = 0;
            action(true);
            return;
        }
        // Still inside the minimum-display window: hold the balloon out the
        // remainder first, then swap.
        var owner = new CancellationTokenSource();
        loadingHold = owner;
        HoldLoadingAsync(remaining, owner, action);
    }

    private async Task HoldLoadingAsync(TimeSpan delay, CancellationTokenSource owner, Action<bool> action)
    {
        try
        {
            await Task.Delay(delay, owner.Token);
            // A hold replaced by a later one does nothing. The fields are cleared before the
            // action runs, so the action sees no loading state.
            if (disposed || !ReferenceEquals(owner, loadingHold)) return;
            loadingHold = null; loadingShownAt = 0;
            owner.Dispose();
            action(true);
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
    }

    /// <summary>An answered-with-nothing request: keep the drawn balloon briefly as
    /// the "no result" answer, then dismiss it.</summary>
    private void ScheduleNoResultDismiss()
    {
        // This shares loadingHold with the minimum-display hold, so starting it abandons any
        // pending swap, and a later finish cancels this dismissal.
        loadingHold?.Cancel();
        loadingHold?.Dispose();
        var owner = new CancellationTokenSource();
        loadingHold = owner;
        DismissNoResultAsync(owner);
    }

    private async Task DismissNoResultAsync(CancellationTokenSource owner)
    {
        try
        {
            await Task.Delay(SuggestionLoadingPolicy.NoResultDisplay, owner.Token);
            if (disposed || !ReferenceEquals(owner, loadingHold)) return;
            loadingHold = null;
            owner.Dispose();
            renderer.Dismiss();
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
    }

    /// <summary>
    /// The handoff flag stays set until something ends it. Committing to the correction only stops
    /// the watchdog, while the timeout clears the flag and dismisses the balloon.
    /// </summary>
    private void BeginLoadingHandoff()
    {
        loadingHandoff = true;
        loadingHandoffWatchdog?.Cancel();
        loadingHandoffWatchdog?.Dispose();
        var owner = new CancellationTokenSource();
        loadingHandoffWatchdog = owner;
        WatchLoadingHandoffAsync(owner);
        DevelopmentDiagnostics.State("loading.handoff", "waiting_for_correction");
    }

    private void CommitLoadingHandoffToCorrection()
    {
        loadingHandoffWatchdog?.Cancel();
        loadingHandoffWatchdog?.Dispose();
        loadingHandoffWatchdog = null;
        DevelopmentDiagnostics.State("loading.handoff", "owned_by_correction");
    }

    private async Task WatchLoadingHandoffAsync(CancellationTokenSource owner)
    {
        try
        {
            await Task.Delay(SuggestionLoadingPolicy.HandoffTimeout, owner.Token);
            // The watchdog does nothing if it was replaced or the handoff has already ended.
            if (disposed || !ReferenceEquals(owner, loadingHandoffWatchdog) || !loadingHandoff) return;
            loadingHandoffWatchdog = null;
            loadingHandoff = false; loadingShownAt = 0;
            owner.Dispose();
            renderer.Dismiss();
            DevelopmentDiagnostics.State("loading.handoff", "timed_out");
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
    }

    /// <summary>
    /// Kinds are checked in priority order: rephrase session, proactive, completion, correction
    /// edit, then a drawn loading balloon. The first match wins.
    /// </summary>
    private VisiblePending? VisibilityPendingNow()
    {
        if (rephraseSession is { } rephraseIntent)
        {
            TextSnapshot snapshot = rephraseIntent.Origin.Snapshot;
            string original = rephraseIntent.Origin.Paragraph.ParagraphText;
            string settlementContext = original;
            // A rephrase counts as loading unless a display exists and is not loading, and it
            // counts as having issues when the pending edit carries any.
            return new VisiblePending(snapshot, "rephrase", false,
                pendingRephrase?.Issues is { Count: > 0 },
                true, false,
                !(rephraseDisplay is RephraseDisplay display && !display.Loading),
                original, settlementContext);
        }
        if (pendingProactive is { } proactive)
        {
            (string visible, string settlement) = ProactiveTypingAlong.VisibilityTexts(ghost);
            // The visible and settlement texts come from the current ghost state.
            return new VisiblePending(
                proactive.LiveOrigin.Snapshot, "proactive", false, false,
                IsRephrase: false, IsProactive: true,
                IsLoading: false, visible, settlement);
        }
        if (pendingCompletion is { } completion)
        {
            return new VisiblePending(
                completion.LiveOrigin.Snapshot, "completion", false,
                completion.PendingIssues.Count > 0,
                IsRephrase: false, IsProactive: false,
                IsLoading: false, ghost.Original, ghost.Anchor);
        }
        if (pendingEdit is { } edit)
        {
            return new VisiblePending(
                edit.Request.Origin.Snapshot, "correction", true, true,
                IsRephrase: false, IsProactive: false,
                IsLoading: false, edit.Request.Origin.Paragraph.ParagraphText, "");
        }
        // Because && binds tighter than ||, this counts a balloon that was drawn, or a handoff
        // balloon still presented.
        if (loadingSnapshot is { } loading && (loadingShownAt != 0 || loadingHandoff && renderer.IsPresented))
        {
            // The drawn loading balloon counts as pending, so focus movement
            // dismisses it like any other suggestion.
            return new VisiblePending(loading, "", false, false,
                IsRephrase: false, IsProactive: loadingIsProactive,
                IsLoading: true, "",
                loading.Text[..Math.Clamp(loading.CaretOffset, 0, loading.Text.Length)]);
        }
        return null;
    }

}
