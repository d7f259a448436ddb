using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.Native;
using QuareLia.Windows.Networking;
using PIIMasker;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace QuareLia.Windows.Controller;

internal sealed partial class WritingAssistantController : IDisposable, QuareLia.Windows.Monitoring.IShortcutHost
{
    /// <summary>
    /// Runs one observation pass over the latest sample: coachmark and rephrase bookkeeping first,
    /// then field checks, then keystroke replay, repaint of whatever suggestion is live, and last
    /// the idle timers that may start a completion or correction. Almost every branch returns
    /// early, so the order of the checks decides which surface wins a pass.
    /// </summary>
    private void Refresh()
    {
        if (disposed)
        {
            return;
        }
        if (coachmarkDueAt is { } due
            && Now >= due
            && (CoachmarkField() is not null || Now - due > CoachmarkReadWait))
        {
            // The preview's field read is a moment away (instant in Notes and most fields, just
            // after opening in Chrome's URL bar); the window backstops a read that never lands.
            coachmarkDueAt = null;
            MaybeShowRephraseCoachmark();
        }
        // A rephrase waiting for its read is shown as soon as a sample arrives, the keyboard
        // surface takes over, the session is replaced or no longer owns the request, or
        // RephraseReadWait has passed.
        if (rephraseAwaitingRead is { } awaiting
            && (monitor.Latest is not null
             || renderer.OwnsKeyboard
             || !ReferenceEquals(rephraseSession, awaiting.Session)
             || !awaiting.Session.Owns(awaiting.Request.Id)
             || Stopwatch.GetElapsedTime(awaiting.ReadyAt) > RephraseReadWait))
        {
            PresentRephraseAwaitingRead();
        }
        // A rephrase started from a selection popover is cancelled as soon as the selection's
        // window is no longer current, before any other work in this pass.
        if (rephraseSession?.Origin.Snapshot is { SelectionPopover: not null } selectionSnapshot
            && !SelectionSlotWindowCurrent(selectionSnapshot))
        {
            CancelSuggestions("selection_window_moved", dismissShortcutChop: true);
            return;
        }
        if (rephraseSession is not null && renderer.OwnsKeyboard)
        {
            // Let BlinkBoard draw, and keep the keyboard's surface out of this pass entirely:
            // no field snapshot, no suggestions offers, no render — nothing can review or
            // replace the paragraph under it until the slot gives the fields back.
            return;
        }

        RefreshStage("orphaned_indicator");
        DropOrphanedLoadingIndicator();

        RefreshStage("sample");
        var sample = monitor.Latest;
        // A missing sample while observation is live counts as a held-back check; paused passes do
        // not.
        if (!state.IsPaused && sample is null)
        {
            NoteHeldBackCheck();
        }
        if (state.IsPaused || sample is null)
        {
            if (state.IsPaused)
            {
                activityWarm.NoteFocus(null, false);
            }
            if (state.IsPaused)
            {
                CancelSuggestions("paused", dismissShortcutChop: true);
            }
            if (state.IsPaused && ShouldLogObservation("observation", "paused"))
            {
                DevelopmentDiagnostics.State("observation", "paused");
            }
            // Both the paused and the no-sample cases end here, so nothing below ever runs without
            // a sample.
            window.UpdateObservation(state.IsPaused ? "Observation paused" : "Waiting for a supported writing field", null, 0);
            return;
        }
        // The left-window read runs before the applying guard, next to the sample read —
        // a slow draft save mid-typing must not hold back the read the move policy waits on.
        if (sample.Observation.LeftField is { } leftField && leftField != handledFieldLeft)
        {
            handledFieldLeft = leftField;
            MemoryFieldLeft(leftField, sample.Observation, sample.StartedAt);
        }
        RefreshStage("left_window_read");
        TakeLeftWindowRead();
        RefreshStage("snapshot");

        // While an apply is under way the pass stops after the left-window read, so nothing reads
        // or changes the field mid-apply.
        if (applying)
        {
            return;
        }

        var snapshot = sample.Observation.Snapshot;
        // -1 marks that neither a native canvas draft nor a suggestion-bearing proxy is present;
        // otherwise the origin's focus epoch is used, falling back to the current input focus.
        docsBodyFocusEpoch = snapshot is not null
            && (snapshot.NativeCanvasDraft is not null || NativeCanvasProxyGetsSuggestions(snapshot))
            ? snapshot.NativeCanvasOrigin?.FocusEpoch ?? NativeCanvasInputEpoch.Focus
            : -1;
        if (snapshot is null)
        {
            AskLeftWindowRead();
            activityWarm.NoteFocus(null, false);
            // Without a snapshot a pending visibility window still gets its tick; otherwise
            // suggestions are cancelled unless a proactive ask is live and the focus category is
            // unrelated.
            if (VisibilityPendingNow() is not null)
            {
                // displayMatches is true only when this sample belongs to the monitor's current
                // generation.
                VisibilityTick(sample, sample.Generation == monitor.Generation);
            }
            else if (!ProactiveAskLive
                || SuggestionVisibilityPolicy.FocusFromCategory(sample.Observation.Category)
                    != VisibilityFocus.Other)
            {
                CancelSuggestions("unsupported_field", dismissShortcutChop: true);
            }
            window.UpdateObservation("Unsupported: " + sample.Observation.Category, null, sample.DurationMs);
            return;
        }
        var foreground = PInvoke.GetForegroundWindow();
        var age = Stopwatch.GetElapsedTime(sample.StartedAt);
        if (!ObservationFreshness.CanDisplay(
            state.IsPaused,
            sample.Generation,
            monitor.Generation,
            snapshot.Field.WindowHandle,
            ForegroundValue(foreground),
            age)
        )
        {
            // Only a generation mismatch counts as a held-back check; a foreground or age failure
            // does not.
            if (sample.Generation != monitor.Generation)
            {
                NoteHeldBackCheck();
            }
            // The focus is not yet where the text is — a colder state, but nothing beats the
            // cold bar's one rule: offline never releases a suggestion already on screen.
            // (displayMatches = false so its own staleness check still applies.)
            if (VisibilityPendingNow() is not null)
            {
                VisibilityTick(sample, fresh: false);
            }
            if (ShouldLogObservation(
                "stale",
                $"app={snapshot.Application.Id} generation={sample.Generation}"))
            {
                DevelopmentDiagnostics.Skipped(
                    "observation.read",
                    "stale",
                    sample.DurationMs,
                    $"app={snapshot.Application.Id} generation={sample.Generation}");
            }
            window.UpdateObservation("Waiting for a fresh observation", null, sample.DurationMs);
            return;
        }

        var composing = sample.Observation.Context;
        var paragraph = composing?.Paragraph;
        if (snapshot.NativeCanvasDraft is null
            && NativeCanvasReadRequests.Preparing
            && (snapshot.NativeCanvasOrigin is { } readOrigin
                ? NativeCanvasReadPolicy.Allows(readOrigin)
                : NativeCanvasProxyGetsSuggestions(snapshot)))
        {
            // A prepared Docs read is still in flight: its stale-read guard must see the proxy
            // once more, whether that read succeeds or times out. The request flag is consumed
            // by the contract event; new corrections and loading states wait for that result.
            return;
        }

        RefreshStage("gates");
        var correctionsOn = gating.IsEnabled(AssistFeature.Correction, snapshot);
        var completionOn = gating.IsEnabled(AssistFeature.Completion, snapshot);
        var proactiveOn = gating.IsEnabled(AssistFeature.Proactive, snapshot.Application, null);
        // With every writing feature off, a rephrase already starting or running is kept: the
        // running one is held over its paragraph, and the pass ends before suggestions are
        // cancelled.
        if (!correctionsOn && !completionOn && !proactiveOn)
        {
            if (rephraseStarting)
            {
                return;
            }
            if (rephraseSession is not null)
            {
                NoteScroll(snapshot);
                // The paragraph moved (or the field scrolled) after the view — keep it
                // over its paragraph while the engine works; the restore gate holds the
                // first paint until the field has settled.
                if (!VisibilityTick(sample, fresh: true) && restorePending
                    && rephraseDisplay is { Loading: false } pendingResult
                    && auth.AllowsResult(pendingResult.SuggestionId))
                {
                    ShowRephrase(
                        RephrasePaintSnapshot(rephraseSession),
                        rephraseSession.Origin.Paragraph.ParagraphText,
                        pendingResult.Body,
                        pendingResult.Mode,
                        pendingResult.CanApply,
                        pendingResult.Unchanged,
                        loading: false,
                        pendingResult.Ghost,
                        pendingResult.Issues,
                        pendingResult.SuggestionId);
                }
                return;
            }
            if (NativeCanvasProxyGetsSuggestions(snapshot))
            {
                // A hit-test proxy is also a native input lane. Keep it as a no-read keyboard
                // anchor, but let focus-frame training execute Documents' own caret and Return.
                activityWarm.NoteFocus(snapshot.Field, false);
            }
            else
            {
                activityWarm.NoteFocus(null, false);
            }
            // A native suggestion still at its source survives the features-off branch; only the
            // rest is cancelled and disarmed.
            if (NativeSuggestionStillAtItsSource(snapshot))
            {
                return;
            }
            CancelSuggestions("writing_features_disabled", dismissShortcutChop: true);
            Disarm("writing_features_disabled");
            if (ShouldLogObservation(
                "features_disabled",
                "app=" + snapshot.Application.Id))
            {
                DevelopmentDiagnostics.Skipped(
                    "observation.pipeline",
                    "writing_features_disabled",
                    sample.DurationMs,
                    "app=" + snapshot.Application.Id);
            }
            window.UpdateObservation("Writing assistance disabled for this application", snapshot, sample.DurationMs);
            return;
        }

        RefreshStage("ready_observation");
        LogReadyObservation(sample, snapshot, paragraph);
        activityWarm.NoteFocus(snapshot.Field, AppAllowlist.IsBrowser(snapshot.Application.Id));
        NoteScroll(snapshot);
        // The coachmark is hidden once the input it was shown over is gone or its field or caret
        // bounds moved.
        if (coachmarkShownOver is { } shownOverField
            && (composing is null
                || !shownOverField.SameInput(composing)
                || shownOverField.Snapshot.FieldBounds != snapshot.FieldBounds
                || shownOverField.Snapshot.CaretBounds != snapshot.CaretBounds))
        {
            // The preview landed and its gate read unusable — nothing to revisit.
            HideRephraseCoachmark();
        }
        if (composing is not null
            && VisibilityPendingNow() is { } fieldPending
            && fieldPending.Origin.Field == composing.Snapshot.Field)
        {
            // The suggestion's field is visible again: its read is the revisit's, and once
            // the revisit passes the restore gate the continuity proof already in hand lets
            // the suggestion back in — no new prompt for text that is exactly what was judged.
            pendingFieldRead = composing;
        }
        if (composing is null)
        {
            // A field read that came back unusable (secure field, transient ax error) must
            // not kill the revisit window outright: keep it for the backstop, let the next
            // clean read decide.
            if (VisibilityPendingNow() is not null)
            {
                VisibilityTick(sample, fresh: true);
                return;
            }
            if (ProactiveAskLive)
            {
                return;
            }
            CancelSuggestions("context_unavailable", dismissShortcutChop: true);
            return;
        }
        // A new or changed input consumes the pass: keystrokes are replayed or cleared, the ghost
        // is repainted if it followed the typing, and no idle checks run until a read of unchanged
        // input.
        if (observedInput is null || !observedInput.SameInput(composing))
        {
            RefreshStage("feed_memory_draft");
            FeedMemoryDraft(composing, sample.StartedAt);
            RefreshStage("input_changed");
            var previousInput = observedInput;
            var sameField = previousInput is not null
                && previousInput.Snapshot.Field == composing.Snapshot.Field;
            var timing = AppContextRegistry.Profile(snapshot).Timing;
            // Kept so the repaint below happens only when the replay actually changed the ghost.
            var ghostBefore = ghost;
            if (previousInput is not null
                && previousInput.Snapshot.Application.Id != composing.Snapshot.Application.Id)
            {
                // A different app: no keystroke survives on the new side, close or dismiss the
                // suggestion (ClearForAppSwitch), and start the app-switch window.
                ClearForAppSwitch(classicPause: false);
            }
            else if (previousInput is not null && sameField)
            {
                // Same field between paints: keystrokes either kept the ghost in step or moved
                // past it.
                ApplyKeystrokes(previousInput, composing, timing);
            }
            else
            {
                // The field changed with no app switch: stale keystrokes must not leak forward.
                pendingKeys.Clear();
            }
            // Updated before the repaint so the next pass compares against this read.
            observedInput = composing;
            if (pendingProactive is not null && sameField && ghost != ghostBefore)
            {
                // Typed along: the suggestion narrowed with the keystrokes, and is still live.
                // This pass changed nothing in it — it repaints.
                if (!auth.AllowsResult(pendingProactive.SuggestionId))
                {
                    renderer.Dismiss();
                }
                else
                {
                    PaintProactive(
                        snapshot,
                        pendingProactive,
                        renderer.IsPresented);
                    // Cleared after every repaint that keeps the ghost up while typing continues.
                    keysReleased = false;
                    DevelopmentDiagnostics.State(
                        "proactive.result",
                        "typed_along",
                        $"ghostChars={ghost.Ghost.Length} typedChars={ghost.Original.Length}");
                }
            }
            else if (pendingCompletion is { } shownCompletion && sameField)
            {
                // Typed along: the unwritten rest narrowed and the anchor stands, so this
                // keystroke changed nothing in it — no pre-paint, no timer start. Repaint only.
                if (!auth.AllowsResult(shownCompletion.SuggestionId))
                {
                    renderer.Dismiss();
                }
                else
                {
                    renderer.ShowCompletion(snapshot, shownCompletion, renderer.IsPresented);
                    keysReleased = false;
                    DevelopmentDiagnostics.State(
                        "completion.result",
                        "typed_into",
                        $"ghostChars={shownCompletion.Ghost.Length}");
                }
            }
            return;
        }

        RefreshStage("keys_typed_nothing");
        DropKeysThatTypedNothing(composing, AppContextRegistry.Profile(snapshot).Timing);

        // Delayed reads discard keystrokes before they can prove which text they changed.
        // For an applied suggestion, treat that empty keystroke set as permissive evidence
        // only while this read still presents the exact proposed text at its origin.
        RefreshStage("applied_match");
        // While the read still shows the applied text at its origin, the pass stops; any other
        // read clears the applied record for good.
        if (appliedSuggestionOrigin is { } appliedOrigin
            && appliedSuggestionText is { } appliedText)
        {
            if (SuggestionLifecyclePolicy.MatchesAppliedSuggestion(appliedOrigin, appliedText, composing))
            {
                return;
            }
            appliedSuggestionOrigin = null;
            appliedSuggestionText = null;
        }

        // Restore-gate proof beats any new ask, so it runs before anything else the
        // corrections and ranking wires would do.
        RefreshStage("visibility_tick");
        if (VisibilityTick(sample, fresh: true))
        {
            return;
        }

        RefreshStage("proactive_heartbeat");
        if (ProactiveHeartbeat(composing, sample.StartedAt))
        {
            return;
        }
        RefreshStage("presentation");

        if (rephraseSession is not null)
        {
            // Paint only into a view the restore gate allows back over its paragraph.
            if (restorePending
                && rephraseDisplay is { Loading: false } pendingResult
                && auth.AllowsResult(pendingResult.SuggestionId))
            {
                ShowRephrase(
                    RephraseLiveSnapshot(rephraseSession, snapshot),
                    rephraseSession.Origin.Paragraph.ParagraphText,
                    pendingResult.Body,
                    pendingResult.Mode,
                    pendingResult.CanApply,
                    pendingResult.Unchanged,
                    loading: false,
                    pendingResult.Ghost,
                    pendingResult.Issues,
                    pendingResult.SuggestionId);
            }
            return;
        }

        if (pendingProactive is not null)
        {
            // A non-manual proactive suggestion is cancelled once proactive is turned off; a
            // manual one survives the setting but not a failed validity check.
            if (!proactiveOn && !pendingProactive.Request.Manual
                || !ProactiveStillValid(pendingProactive, composing, ghost))
            {
                CancelSuggestions("proactive_stale", dismissShortcutChop: true);
                return;
            }
            if (!auth.AllowsResult(pendingProactive.SuggestionId))
            {
                renderer.Dismiss();
                return;
            }
            // Painting happens only on a pass where restore is pending and the field can be
            // painted; otherwise the suggestion is kept without repainting.
            if (restorePending && FieldVisibleForPaint(snapshot))
            {
                PaintProactive(snapshot, pendingProactive, fast: false);
                Painted(snapshot);
            }
            return;
        }

        if (pendingEdit is not null)
        {
            if (!auth.AllowsResult(pendingEdit.SuggestionId))
            {
                renderer.Dismiss();
                return;
            }
            if (restorePending && FieldVisibleForPaint(snapshot))
            {
                renderer.ShowCorrection(snapshot, pendingEdit);
                Painted(snapshot);
            }
            return;
        }

        if (pendingCompletion is { } pending)
        {
            if (!auth.AllowsResult(pending.SuggestionId))
            {
                renderer.Dismiss();
                return;
            }
            // Completion is the one surface also withdrawn when its feature is switched off after
            // the result arrived.
            if (!completionOn)
            {
                CancelSuggestions("completion_stale", dismissShortcutChop: true);
                return;
            }
            if (restorePending)
            {
                RestoreCompletion(pending, composing);
            }
            SpendTimersBehindCompletion(AppContextRegistry.Profile(snapshot).Timing);
            return;
        }

        if (restorePending && VisibilityPendingNow() is { } visibilityPending
            && visibilityPending.IsLoading && FieldVisibleForPaint(snapshot))
        {
            renderer.ShowLoading(snapshot);
            Painted(snapshot);
        }

        RefreshStage("idle_checks");
        if (!auth.IsAllowedToUseAI)
        {
            return;
        }

        var app = AppContextRegistry.Profile(snapshot);
        var paragraphText = composing.Paragraph.ParagraphText;
        var fireNow = Now;
        var completionInFlight = completionPipeline?.InFlight ?? false;
        // A result that has arrived but is not yet painted counts as busy, so a fresh fire never
        // replaces it.
        var completionCompletedAwaitingPaint = completionResultPending && !completionInFlight;
        var completionStartGateClear = completionOn
            && InputFieldClassifier.PermitsCompletion(snapshot.Application, snapshot.FieldSignals)
            && composing.IsCompletionFireEligible
            && !suppression.IsSuppressed
            && !suppression.InCooldown
            && !WithinAppSwitchCooldown();
        var proactiveInFlight = proactiveWork is { IsCompleted: false }
            && proactiveCancellation is { IsCancellationRequested: false };
        var (nextArms, completionStep) = IdleArmingPolicy.CompletionTick(
            arms,
            fireNow,
            app.Timing,
            false,
            completionInFlight || completionCompletedAwaitingPaint || proactiveInFlight,
            completionStartGateClear);
        arms = nextArms;
        LogTimerStep("completion", IdleArmingPolicy.SkipReason(completionStep));
        // A fire stopped by the gates may record an unanswered fire, RevealDelay long and tied to
        // the last keystroke, which the correction check below treats as a loading wait.
        if (completionStep == IdleArmingPolicy.CompletionStep.SkipGated)
        {
            // The gates (field trust, cooldown, suppression, text end) refused a fire the
            // timer raised: note that this fire produced nothing.
            if (IdleArmingPolicy.FireEndsWithoutResult(
                completionOn,
                suppression.InCooldown || WithinAppSwitchCooldown(),
                suppression.IsSuppressed,
                InputFieldClassifier.PermitsCompletion(snapshot.Application, snapshot.FieldSignals)))
            {
                unansweredFire = (fireNow + SuggestionLoadingPolicy.RevealDelay, arms.LastKeystroke);
                DevelopmentDiagnostics.State(
                    "completion.check",
                    "fire_without_result",
                    $"suppressed={suppression.IsSuppressed}");
            }
        }
        if (completionStep == IdleArmingPolicy.CompletionStep.Start)
        {
            // If the pipelines cannot be created, the pass ends without requesting and without a
            // loading reveal.
            if (!EnsurePipelines())
            {
                // Model bundle missing: fail closed and say which step held back.
                DevelopmentDiagnostics.Error("completion.check", "engine_unavailable");
                return;
            }
            RefreshStage("completion_start");
            DevelopmentDiagnostics.Notice(
                "completion.check",
                "requesting",
                $"app={snapshot.Application.Id} draftChars={composing.Paragraph.BeforeCaretParagraph.Length} contextChars={composing.Context.Length}");
            // New request supersedes the old one: an answer from before the typing cannot show.
            retainedCompletion = null;
            // The request's own loading reveal, started only once the fire passed its gates —
            // a skipped fire never shows a spinner.
            ScheduleLoadingReveal(
                composing,
                () => completionPipeline?.InFlight ?? false,
                "completion",
                CompletionPipeline.AsksForReply(composing)
                    ? () => completionPipeline?.ProactiveContext : null,
                false);
            // While the result is pending, ticks read the window instead of the timer.
            completionResultPending = true;
            // Older work yields before the new request is scheduled so it cannot race this one.
            GiveWayToNewer("completion_request");
            completionWork = completionPipeline.ScheduleAsync(composing);
            // Checked right after scheduling: a refusal leaves InFlight false, and the pending
            // flag and reveal would otherwise stay up forever.
            if (!completionPipeline.InFlight)
            {
                // The pipeline refused (model still loading) without starting — no tick
                // will ever finish this ask.
                completionResultPending = false;
                CancelLoadingReveal();
            }
            return;
        }

        // A correction needs non-empty paragraph text, eligible input, no suppression, and no
        // recent correction apply or newline caret move.
        var correctionTextOk = correctionsOn
            && composing.IsCorrectionEligible
            && paragraphText.Length > 0
            && !suppression.CorrectionsSuppressed
            && !WithinCorrectionApplyCooldown()
            && !WithinNewlineCaretMove(app.Timing);
        var correctionModelText = IdleArmingPolicy.CorrectionModelText(composing);
        var atCompletionBoundary = correctionModelText is not null
            && IdleArmingPolicy.CorrectionPhraseEnded(correctionModelText);
        var (postCompletionArms, correctionStep) = IdleArmingPolicy.CorrectionTick(
            arms,
            fireNow,
            app.Timing,
            new IdleArmingPolicy.CorrectionCheck(
                CompletionInFlight: completionInFlight || completionCompletedAwaitingPaint,
                CompletionPending: completionCompletedAwaitingPaint
                    || (completionInFlight && loadingReveal is not null)
                    || (unansweredFire is { } unansweredCheck
                        && fireNow < unansweredCheck.Item1
                        && arms.LastKeystroke == unansweredCheck.Item2),
                CanStart: correctionTextOk && correctionModelText is not null,
                EndsTrigger: atCompletionBoundary,
                EndsAtCompletionBoundary: IdleArmingPolicy.EndsAtCompletionBoundary(
                    paragraphText[..Math.Clamp(
                        composing.Paragraph.CaretInParagraph,
                        0,
                        paragraphText.Length)],
                    BeforeCaret(composing)),
                AfterAccept: false));
        arms = postCompletionArms;
        // A gated skip is logged under its own reason only when the text itself was acceptable;
        // every other step goes through the usual timer log.
        if (correctionStep == IdleArmingPolicy.CorrectionStep.SkipGated && correctionTextOk)
        {
            DevelopmentDiagnostics.Skipped(
                "correction.check",
                "image_without_spelling");
        }
        else
        {
            LogTimerStep("correction", IdleArmingPolicy.SkipReason(correctionStep));
        }
        if (correctionStep == IdleArmingPolicy.CorrectionStep.Start)
        {
            StartCorrection(composing, snapshot, paragraphText, correctionModelText!);
            return;
        }
        // A correction that supersedes a completion cancels it first and clears the pending flag,
        // so no completion result paints over the correction.
        if (correctionStep == IdleArmingPolicy.CorrectionStep.CancelCompletionAndStart)
        {
            DevelopmentDiagnostics.State("completion.check", "superseded_by_correction");
            completionPipeline?.Cancel();
            completionResultPending = false;
            StartCorrection(composing, snapshot, paragraphText, correctionModelText!);
        }
    }

    /// <summary>
    /// The caret is clamped to [0, Text.Length], so an offset past the end yields the whole text
    /// and a negative one yields an empty string.
    /// </summary>
    private static string BeforeCaret(WritingContext context) =>
        context.Snapshot.Text[..Math.Clamp(context.Snapshot.CaretOffset, 0, context.Snapshot.Text.Length)];

    /// <summary>
    /// Replays the keystrokes since the last observation against what the ghost was showing,
    /// so the suggestion stays visible while the user types through it. Runs at the start of
    /// every observation pass that still sees the same field; keystrokes whose text never
    /// reached the field are dropped first.
    /// </summary>
    private void ApplyKeystrokes(WritingContext previous, WritingContext live, TimingProfile timing)
    {
        // A proactive ask that has not delivered its first token yet shows no ghost and has
        // no keystrokes to replay: leave it alone.
        var proactiveOpening = pendingProactive is not null
            && ghost.Original.Length == 0 && ghost.Anchor.Length == 0 && pendingKeys.Count == 0;
        // Returns before the document-offset check, so an opening proactive ask survives even an
        // offset change.
        if (proactiveOpening)
        {
            return;
        }
        var typed = BeforeCaret(live);
        // The document offset moved between two reads: the earlier proof no longer holds.
        if (previous.Snapshot.DocumentOffset != live.Snapshot.DocumentOffset)
        {
            pendingKeys.Clear();
            // The ghost is reset to an empty suggestion whose anchor and original are the current
            // before-caret text, so the next replay starts from this read.
            ghost = new GhostKeystrokeReducer.Shown(string.Empty, typed, typed, false);
            EndSuggestionWithoutCounting(textChanged: false, timing);
            return;
        }
        // The pure keystroke reducer advances the ghost through characters, word keys,
        // backspaces, and whatever state transition decides next: see GhostKeystrokeReducer
        // for the contract.
        var shown = ghost;
        var transient = new List<GhostKeystrokeReducer.Key>();
        transient.AddRange(pendingKeys.Select(key => key.Kind));
        // The reducer sees the ghost as it was at the previous read, the queued key kinds, and
        // both before-caret texts; it reports how many keys it consumed, and only those are
        // removed from the queue so unexplained keys can still match a later read.
        var reading = GhostKeystrokeReducer.Read(shown, transient, BeforeCaret(previous), typed);
        foreach (var change in reading.Steps)
        {
            ApplyStep(change, live, timing);
        }
        // Math.Min keeps RemoveRange in bounds if the reducer reports more keys taken than are
        // queued.
        pendingKeys.RemoveRange(0, Math.Min(reading.KeysTaken, pendingKeys.Count));
        ghost = reading.Shown;
        DropKeysThatTypedNothing(live, timing);

        // A change the keystrokes do not explain (a paste, another writer's text) leaves no
        // ghost drawn either: nothing after the reset may anchor on the old text.
        if (reading.ExternalEdit)
        {
            ghost = new GhostKeystrokeReducer.Shown(string.Empty, typed, typed, false);
            EndSuggestionWithoutCounting(textChanged: true, timing);
            return;
        }
        // An anchor that no longer matches the text before the caret cannot carry the
        // suggestion forward.
        if ((pendingCompletion is not null || pendingProactive is not null)
            && !string.Equals(ghost.Anchor, typed, StringComparison.Ordinal))
        {
            // Only the suggestion text is cleared; the anchor is re-seated on the live text so
            // later keystrokes are measured from here.
            ghost = ghost with { Ghost = string.Empty, Anchor = typed, Original = typed };
            EndSuggestionWithoutCounting(textChanged: false, timing);
        }
    }

    /// <summary>
    /// Drops keys that have aged past the window without their text reaching the field
    /// (IME, programmatic input); a timed-out character is reduced as a fallback step.
    /// </summary>
    private void DropKeysThatTypedNothing(WritingContext live, TimingProfile timing)
    {
        // Keys leave in arrival order: the loop stops at the first key still inside KeyTextWindow,
        // so a young key at the head protects older-looking ones behind it.
        while (pendingKeys.Count > 0 && Now - pendingKeys[0].At > KeyTextWindow)
        {
            var expired = pendingKeys[0];
            pendingKeys.RemoveAt(0);
            if (expired.Kind == GhostKeystrokeReducer.Key.Character)
            {
                // Only a character key is reduced when it expires, as a fallback step with no
                // text; other key kinds simply leave the queue.
                var step = GhostKeystrokeReducer.Reduce(ghost, GhostKeystrokeReducer.Path.Fallback, GhostKeystrokeReducer.Key.Character, string.Empty);
                ApplyStep(step, live, timing);
                // The ghost is advanced after every expired key so the next expired character
                // reduces against the updated state, not the original one.
                ghost = step.Shown;
            }
        }
    }

    private void ApplyStep(GhostKeystrokeReducer.Step step, WritingContext live, TimingProfile timing)
    {
        // Knowledge steps first: correction streak, word boundary, paragraph reset,
        // newline, ignore, streak, and the retained text.
        if (step.CorrectionStreakReset)
        {
            suppression.ResetCorrectionStreak();
        }
        if (step.WordBoundary)
        {
            suppression.RecordWordBoundary();
        }
        if (step.ParagraphResetCharacter is { } startsParagraph)
        {
            suppression.CheckParagraphReset(startsParagraph);
        }
        if (step.NewlineMovedCaret)
        {
            newlineMovedCaretAt = Stopwatch.GetTimestamp();
        }
        if (step.Ignored)
        {
            suppression.MarkIgnored();
        }
        if (step.StreakReset)
        {
            suppression.ResetOnBackspace();
        }
        // Any step that does not keep the final text also drops a completion retained from
        // earlier.
        if (!step.FinalTextKept)
        {
            retainedCompletion = null;
        }

        // Surface swap: a completion still pending follows the typed text; any other end
        // drops it, keeping the finished text only when the step says so.
        if (pendingCompletion is { } shownCompletion)
        {
            // While the reducer still marks the ghost pending, the completion takes the narrowed
            // ghost and the live read as its new origin.
            if (step.Shown.Pending)
            {
                pendingCompletion = shownCompletion with { Ghost = step.Shown.Ghost, LiveOrigin = live };
            }
            else
            {
                // A finished completion is kept with an empty ghost only when the step keeps its
                // text, so a later pass can still refer to it.
                retainedCompletion = step.FinalTextKept
                    ? shownCompletion with { Ghost = string.Empty, LiveOrigin = live }
                    : null;
                pendingCompletion = null;
                renderer.Dismiss();
                DevelopmentDiagnostics.State(
                    "completion.result",
                    step.Ignored ? "ignored" : "spent",
                    $"anchorChars={step.Shown.Anchor.Length}");
            }
        }
        else if (pendingProactive is not null)
        {
            // The dismiss flavor follows the fate: a finished insertion is a spend, anything
            // else an ignore.
            if (!step.Shown.Pending)
            {
                pendingProactive = null;
                proactiveVariants = null;
                renderer.Dismiss();
                StopVisibilityTracker();
                DevelopmentDiagnostics.State(
                    "proactive.result",
                    step.Ignored ? "ignored" : "spent",
                    $"typedChars={step.Shown.Original.Length}");
            }
        }
        // Typing into the ghost re-arms the idle timers from now.
        if (step.Completion == GhostKeystrokeReducer.Timer.Cancel)
        {
            Arm(IdleArmingPolicy.TypedIntoGhost(arms, Now, timing), reason: "typed_into_ghost");
        }
    }

    /// <summary>
    /// External edits and caret moves end a suggestion without it counting as an ignore:
    /// the text changed on its own, or the user left the ghost behind by moving elsewhere.
    /// </summary>
    private void EndSuggestionWithoutCounting(bool textChanged, TimingProfile timing)
    {
        // Taken before the fields are cleared: with nothing showing, there is nothing to dismiss
        // and the arms stay as they are.
        var hadSuggestion = pendingCompletion is not null || retainedCompletion is not null || pendingProactive is not null;
        pendingCompletion = null;
        retainedCompletion = null;
        if (pendingProactive is not null)
        {
            pendingProactive = null;
            proactiveVariants = null;
            StopVisibilityTracker();
            DevelopmentDiagnostics.State(
                "proactive.result",
                "dropped",
                $"reason={(textChanged ? "external_edit" : "caret_moved")}");
        }
        if (!hadSuggestion)
        {
            return;
        }
        renderer.Dismiss();
        // An edit from outside the keystrokes re-arms the idle timers for the new text; a caret
        // move away disarms them instead, since the ghost was left behind.
        if (textChanged)
        {
            Arm(IdleArmingPolicy.ExternalEdit(arms, Now, timing), reason: "external_edit");
        }
        else
        {
            Disarm("caret_left_ghost");
        }
    }

    private TimeSpan Now => Stopwatch.GetElapsedTime(clockOrigin);

    private void Arm(IdleArmingPolicy.Arms next, string reason)
    {
        // Without AI permission only the keystroke time is kept, so arming never turns on while
        // permission is off but timing stays current for when it returns.
        if (!auth.IsAllowedToUseAI)
        {
            arms = arms with { LastKeystroke = next.LastKeystroke };
            return;
        }
        var wasArmed = arms.AnyArmed;
        arms = next;
        // Logged only on the transition from unarmed to armed, so repeated arming while already
        // armed writes nothing.
        if (!wasArmed && arms.AnyArmed)
        {
            DevelopmentDiagnostics.State("suggestion.idle", "armed", "reason=" + reason);
        }
    }

    private void Disarm(string reason)
    {
        // Clearing and logging happen only when something was armed, so repeated disarms stay
        // silent.
        if (!arms.AnyArmed)
        {
            return;
        }
        arms = IdleArmingPolicy.Cleared(arms);
        DevelopmentDiagnostics.State("suggestion.idle", "disarmed", "reason=" + reason);
    }
}
