/*
 * Turns an accepted suggestion (proactive, rephrase, selection rephrase or completion) into a
 * write into the focused field. Each TryAccept method first checks the current observation for the
 * foreground window and whether the suggestion still fits the text. On failure it returns false,
 * sometimes after clearing suggestions. On success it tears down the overlay and pipelines, swaps
 * in a fresh applyCancellation, sets applying and starts an Apply method without awaiting it. The
 * Apply methods await monitor.ApplyAsync and clear applying and the readable-canvas guard. They
 * then record the result or replay Tab when the write was declined, and invalidate the monitor.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using Windows.Win32;

namespace QuareLia.Windows.Controller;

internal sealed partial class WritingAssistantController : IDisposable, IShortcutHost
{
    /// <summary>
    /// Returns true once the proactive edit is committed to being written; the write itself runs
    /// later in one of two Apply methods. It returns false, after clearing suggestions, when no
    /// context is observed, the overlay is not presented, or the edit no longer fits.
    /// </summary>
    private bool TryAcceptProactive(ProactiveEdit edit, Action replayTab)
    {
        // The text is normalized first so the validity checks, the logged lengths, the memory
        // draft and the written text all use the same string.
        edit = edit with { FinalText = SlackRichText.ApplicableFinalText(edit.FinalText) };
        var foreground = ForegroundValue(PInvoke.GetForegroundWindow());
        var sample = AcceptanceSample(foreground);
        WritingContext? observed = sample?.Observation.Context;
        // && binds tighter than ||, so gating is consulted only for non-manual requests, while
        // ProactiveStillValid is checked for every request.
        if (observed is null || !renderer.IsPresented
            || (!edit.Request.Manual
                && !gating.IsEnabled(AssistFeature.Proactive, edit.Request.Origin.Snapshot.Application)
                || !ProactiveStillValid(edit, observed, ghost)))
        {
            // Stale acceptance clears suggestions and variants rather than leaving an overlay that
            // no longer matches the field.
            CancelSuggestions("proactive_accept_stale", discardVariants: true);
            return false;
        }

        // Non-null when the observed text shows the user has already typed part of the suggestion;
        // that case takes the over-typed apply path below. It is computed from the current ghost
        // before any teardown.
        CompletionEdit? overTyped = ProactiveTypingAlong.OverTypedText(edit, observed, ghost);
        // ghost is copied here, before the teardown steps below, so the log and the accounting use
        // the value as it stood at acceptance.
        GhostKeystrokeReducer.Shown typedPast = ghost;
        pendingProactive = null;
        proactiveVariants = null;
        renderer.Dismiss();
        proactiveCancellation?.Cancel();
        Disarm("accepted");
        // Any earlier in-flight apply is cancelled and its source disposed before a new one is
        // created, so only the newest apply holds a live token.
        applyCancellation?.Cancel();
        applyCancellation?.Dispose();
        applyCancellation = new CancellationTokenSource();
        // applying stays true until the started apply's finally block clears it.
        applying = true;
        DevelopmentDiagnostics.Notice("proactive.accept", "requested",
            $"app={observed.Snapshot.Application.Id} chars={edit.FinalText.Length} "
            + $"typedChars={typedPast.Original.Length}");
        // When part of the ghost was shown, that shown text is accounted as the suggestion; with
        // an empty shown ghost the full final text is used instead.
        AccountWriteStarted("proactive", issues: false,
            typedPast.Ghost.Length > 0 ? typedPast.Ghost : edit.FinalText,
            edit.FinalText, typedPast.Original, edit.SuggestionId);
        string website = WebsiteSurfaceKey(edit.Request.Origin);
        LocalMemory.Shared.SuggestionOutcome(edit.SuggestionId, website, "accepted");
        // The accepted text is stored as a draft keyed by the field and its place, under the same
        // website key as the outcome.
        LocalMemory.Shared.Draft(
            proactiveDetector.MemoryFieldKey(ProactiveFieldKey(observed.Snapshot),
                FieldPlaceOf(observed.Snapshot)), website, edit.FinalText);
        if (overTyped is not null)
        {
            // Started without awaiting; results are handled inside the apply method. The
            // over-typed path takes no readable-canvas input guard.
            _ = ApplyProactiveOverTypedAsync(overTyped, applyCancellation.Token, replayTab);
        }
        else
        {
            // The edit is retargeted at the context observed just now, so the write aims at the
            // current field state rather than the request's origin.
            _ = ApplyProactiveAsync(edit with { LiveOrigin = observed },
                applyCancellation.Token, replayTab);
        }

        return true;
    }

    /// <summary>
    /// Returns false without clearing anything when there is no rephrase session, the result is not
    /// authorized, or the assistant is paused. Selection sessions branch off to their own path.
    /// </summary>
    private bool TryAcceptRephrase(RephraseEdit edit, Action replayTab)
    {
        edit = edit with { FinalText = SlackRichText.ApplicableFinalText(edit.FinalText) };
        bool issues = ParagraphPreviewPolicy.Renderable(edit.Issues).Count > 0;
        // Recorded before the session checks, so it is counted even when acceptance then returns
        // false.
        if (issues) suppression.RecordCorrectionAccepted();
        RephraseSession? session = rephraseSession;
        if (session is null || !auth.AllowsResult(edit.SuggestionId) || state.IsPaused)
        {
            return false;
        }

        if (session.Selection is { } selection)
        {
            return TryAcceptSelectionRephrase(session, selection, edit, issues, replayTab);
        }

        // When the renderer holds the keyboard, the checks below are skipped and the edit is
        // applied as it stands.
        if (!renderer.OwnsKeyboard)
        {
            AccessibilityFieldSignals? facts = session.Origin.Snapshot.FieldSignals;
            // A canvas target without a readable document gets only the foreground check, not the
            // text comparison used in the else branch.
            if (facts is not null && facts.CanvasTextTarget && !facts.ReadableCanvasDocument)
            {
                // Apply only while the canvas window is still in front.
                if (session.Origin.Snapshot.Field.WindowHandle
                    != ForegroundValue(PInvoke.GetForegroundWindow()))
                {
                    DevelopmentDiagnostics.Skipped("keyboard.tab", "rephrase_not_applicable",
                        "reason=canvas_window_not_in_front");
                    return false;
                }
            }
            else
            {
                long foreground = ForegroundValue(PInvoke.GetForegroundWindow());
                // Re-reads the field and requires that the rephrase still applies to its current
                // paragraph text, compared with the session's original paragraph; the out value is
                // ignored here.
                WritingContext? fresh = AcceptanceRead(
                    AcceptanceSample(foreground), edit.LiveOrigin, foreground, out _);
                if (fresh is null || !CorrectionPresentationPolicy.StillAppliesTo(
                        fresh.Paragraph.ParagraphText, session.Origin.Paragraph.ParagraphText,
                        edit.FinalText))
                {
                    DevelopmentDiagnostics.Skipped("keyboard.tab", "rephrase_not_applicable");
                    return false;
                }

                // On success the edit targets the freshly read context.
                edit = edit with { LiveOrigin = fresh };
            }
        }

        applying = true;
        // Keyboard ownership is handed back to the request's field window before the overlay is
        // dismissed.
        if (renderer.OwnsKeyboard) renderer.ReleaseKeyboard(edit.Request.Origin.Snapshot.Field.WindowHandle);
        pendingRephrase = null;
        renderer.Dismiss();
        Disarm("accepted");
        applyCancellation?.Cancel();
        applyCancellation?.Dispose();
        applyCancellation = new CancellationTokenSource();
        DevelopmentDiagnostics.Notice("rephrase.accept", "requested",
            $"app={edit.LiveOrigin.Snapshot.Application.Id} originalChars={edit.Length} finalChars={edit.FinalText.Length}");
        // The displayed rephrase ghost is accounted when present, otherwise an empty string.
        AccountWriteStarted("rephrase", issues: issues,
            rephraseDisplay?.Ghost ?? "", edit.FinalText,
            session.Origin.Paragraph.ParagraphText, edit.SuggestionId);
        _ = ApplyRephraseAsync(edit, applyCancellation.Token, replayTab);
        return true;
    }

    /// <summary>
    /// Accepts a rephrase of selected text. The overlay state is read before any teardown because
    /// it decides both the return value on an empty rewrite and, later, whether Tab is given back
    /// after a failed write.
    /// </summary>
    private bool TryAcceptSelectionRephrase(
        RephraseSession session, RephraseSelection selection, RephraseEdit edit, bool issues,
        Action replayTab)
    {
        bool overlayShown = renderer.IsPresented;
        FieldIdentity field = session.Origin.Snapshot.Field;
        // Without keyboard ownership the selection's window must still be in front; with ownership
        // this check is skipped.
        if (!renderer.OwnsKeyboard && field.WindowHandle != ForegroundValue(PInvoke.GetForegroundWindow()))
        {
            DevelopmentDiagnostics.Skipped("keyboard.tab", "rephrase_not_applicable",
                "reason=selection_window_not_in_front");
            return false;
        }

        // Replacement combines the selected text with the rewritten text; an empty result means
        // there is nothing to write.
        string finalText = RephraseSelection.Replacement(selection.Text, edit.FinalText);
        if (finalText.Length == 0)
        {
            DevelopmentDiagnostics.Skipped("keyboard.tab", "rephrase_not_applicable",
                "reason=empty_rewrite");
            // Nothing is written, yet this returns true when the overlay was showing and false
            // otherwise.
            return overlayShown;
        }

        applying = true;
        if (renderer.OwnsKeyboard) renderer.ReleaseKeyboard(field.WindowHandle);
        pendingRephrase = null;
        renderer.Dismiss();
        Disarm("accepted");
        applyCancellation?.Cancel();
        applyCancellation?.Dispose();
        applyCancellation = new CancellationTokenSource();
        DevelopmentDiagnostics.Notice("rephrase.accept", "requested",
            $"app={session.Origin.Snapshot.Application.Id} selectionChars={selection.Text.Length} finalChars={finalText.Length}");
        // Accounting uses the whole rewritten text and the session's paragraph, while the write
        // below uses the selection replacement.
        AccountWriteStarted("rephrase", issues: issues,
            rephraseDisplay?.Ghost ?? "", edit.FinalText,
            session.Origin.Paragraph.ParagraphText, edit.SuggestionId);
        // The replacement is bound to the session snapshot, not a fresh read, and overlayShown is
        // passed on to decide Tab handling after a failed write.
        _ = ApplySelectionRephraseAsync(
            new RephraseSelectionEdit(session.Origin.Snapshot, selection, finalText),
            applyCancellation.Token, replayTab, overlayShown);
        return true;
    }

    /// <summary>
    /// Writes a retained completion after the user has typed past part of its ghost. It needs a
    /// fresh read, completion gating for that snapshot, and MayWriteAfterTyping accepting the
    /// current paragraph given the ghost's original text. It also serves as the fallback from
    /// TryAcceptCompletion, which passes its issues flag.
    /// </summary>
    private bool TryAcceptTypedPast(CompletionEdit retained, Action replayTab, bool issues = false)
    {
        retained = retained with { FinalText = SlackRichText.ApplicableFinalText(retained.FinalText) };
        long foreground = ForegroundValue(PInvoke.GetForegroundWindow());
        WritingContext? fresh = AcceptanceRead(
            AcceptanceSample(foreground), retained.LiveOrigin, foreground, out _);
        if (fresh is null || !gating.IsEnabled(AssistFeature.Completion, fresh.Snapshot)
            || !CompletionPresentationPolicy.MayWriteAfterTyping(
                fresh.Paragraph.ParagraphText, ghost.Original, retained.FinalText))
        {
            return false;
        }

        // The other accept paths call renderer.Dismiss; this one cancels the completion and
        // correction pipelines and the loading state without it.
        retainedCompletion = null;
        completionPipeline?.Cancel();
        correctionPipeline?.Cancel();
        CancelLoadingState();
        Disarm("accepted");
        applyCancellation?.Cancel();
        applyCancellation?.Dispose();
        applyCancellation = new CancellationTokenSource();
        applying = true;
        DevelopmentDiagnostics.Notice("completion.accept", "typed_past",
            $"app={fresh.Snapshot.Application.Id} finalChars={retained.FinalText.Length}");
        AccountWriteStarted("completion", issues, ghost.Ghost, retained.FinalText,
            ghost.Original, retained.SuggestionId);
        // The outcome is keyed by the website surface of the fresh context.
        LocalMemory.Shared.SuggestionOutcome(retained.SuggestionId,
            WebsiteSurfaceKey(fresh), "accepted");
        _ = ApplyCompletionAsync(retained with { LiveOrigin = fresh },
            applyCancellation.Token, replayTab);
        return true;
    }

    /// <summary>
    /// Accepts a shown completion. On any failed check it clears the pending completion, tries the
    /// typed-past path, and only then clears suggestions and returns false.
    /// </summary>
    private bool TryAcceptCompletion(CompletionEdit completion, Action replayTab)
    {
        completion = completion with
        {
            FinalText = SlackRichText.ApplicableFinalText(completion.FinalText),
        };
        bool issues = completion.PendingIssues.Count > 0;
        if (issues) suppression.RecordCorrectionAccepted();
        long foreground = ForegroundValue(PInvoke.GetForegroundWindow());
        ObservationSample? sample = AcceptanceSample(foreground);
        // Wraps the edit as a CompletionResult so TryReconcile can compare it against the fresh
        // context; the flags and empty fields are fixed positional values.
        var result = new CompletionResult(
            completion.SourceGhost, completion.FinalText, completion.Corrections,
            true, false, false, null,
            "", "", completion.SuggestionId, null,
            false, null);
        // Document-composition apps take a different fit test below: MayWriteAfterTyping instead
        // of TryReconcile.
        bool nativeCanvasExpansion = AppBehaviorRegistry.IsDocumentComposition(
            completion.Request.Origin.Snapshot.Application);
        CompletionEdit? residual = null;
        // AcceptanceRead also sets elsewhere; when it is false, the freshness check below is
        // applied to the sample's age.
        WritingContext? fresh = NativeAcceptanceContext(
            AcceptanceRead(sample, completion.LiveOrigin, foreground, out bool elsewhere),
            completion.LiveOrigin);
        bool typedPastStillMatches = nativeCanvasExpansion
            && fresh is not null
            && CompletionPresentationPolicy.MayWriteAfterTyping(
                fresh.Paragraph.ParagraphText, ghost.Original, completion.FinalText);
        // Rejected when there is no fresh context, completion gating is off, the sample is stale
        // while not elsewhere, or the text no longer fits. TryReconcile may output a residual
        // edit, which replaces the completion below.
        if (fresh is null || !gating.IsEnabled(AssistFeature.Completion, fresh.Snapshot)
            || (!elsewhere
                && !ObservationFreshness.CanAccept(state.IsPaused,
                    fresh.Snapshot.Field.WindowHandle, foreground, Stopwatch.GetElapsedTime(sample!.StartedAt)))
            || (nativeCanvasExpansion
                ? !typedPastStillMatches
                : !CompletionPresentationPolicy.TryReconcile(
                    completion.Request, result, fresh, out residual)))
        {
            pendingCompletion = null;
            // Diagnostics only: for native canvas drafts, logs how the sample compares with the
            // edit's origin, with -1 as the age when no sample exists.
            if (completion.LiveOrigin.Snapshot.NativeCanvasDraft is not null)
            {
                DevelopmentDiagnostics.Notice("native_canvas.accept", "completion_not_applicable",
                    $"sample={sample is not null} sampleAgeMs={(sample is null ? -1L : (long)Stopwatch.GetElapsedTime(sample.StartedAt).TotalMilliseconds)} "
                    + $"liveDraft={sample?.Observation.Snapshot?.NativeCanvasDraft is not null} elsewhere={elsewhere} "
                    + $"sameField={sample?.Observation.Context?.Snapshot.Field == completion.LiveOrigin.Snapshot.Field} "
                    + $"collapsed={sample?.Observation.Snapshot?.CanonicalCollapsedCanvasProxy} origin={sample?.Observation.Snapshot?.NativeCanvasOrigin is not null} "
                    + $"caretEqual={sample?.Observation.Snapshot?.NativeCanvasOrigin?.Caret == completion.LiveOrigin.Snapshot.NativeCanvasDraft.Origin.Caret} "
                    + $"epochsEqual={sample?.Observation.Snapshot?.NativeCanvasOrigin is { } sampled && sampled.FocusEpoch == completion.LiveOrigin.Snapshot.NativeCanvasDraft.Origin.FocusEpoch && sampled.ViewportEpoch == completion.LiveOrigin.Snapshot.NativeCanvasDraft.Origin.ViewportEpoch}");
            }

            // Falls back to writing after typed-past text, passing the completion as the retained
            // edit.
            if (TryAcceptTypedPast(completion, replayTab, issues)) return true;
            CancelSuggestions("completion_accept_stale", discardVariants: true);
            return false;
        }

        // A residual from reconciliation is used as-is; otherwise the completion is retargeted at
        // the fresh context.
        CompletionEdit edit = residual is null ? completion with { LiveOrigin = fresh } : residual;

        pendingCompletion = null;
        renderer.Dismiss();
        completionPipeline?.Cancel();
        correctionPipeline?.Cancel();
        CancelLoadingState();
        Disarm("accepted");
        applyCancellation?.Cancel();
        applyCancellation?.Dispose();
        applyCancellation = new CancellationTokenSource();
        applying = true;
        DevelopmentDiagnostics.Notice("completion.accept", "requested",
            $"app={fresh.Snapshot.Application.Id} ghostChars={edit.Ghost.Length}");
        AccountWriteStarted("completion", issues, ghost.Ghost, edit.FinalText,
            ghost.Original, edit.SuggestionId);
        LocalMemory.Shared.SuggestionOutcome(edit.SuggestionId, WebsiteSurfaceKey(fresh), "accepted");
        _ = ApplyCompletionAsync(edit, applyCancellation.Token, replayTab);
        return true;
    }

    /// <summary>
    /// Prefers the monitor's latest sample and falls back to the shortcut candidate; returns null
    /// when neither passes CanAttemptAcceptance.
    /// </summary>
    private ObservationSample? AcceptanceSample(long foregroundWindow)
    {
        ObservationSample? sample = monitor.Latest;
        if (CanAttemptAcceptance(sample, foregroundWindow)) return sample;
        sample = monitor.ShortcutCandidate;
        return CanAttemptAcceptance(sample, foregroundWindow) ? sample : null;
    }

    /// <summary>
    /// A sample qualifies only with a context, and only when ObservationFreshness accepts it given
    /// the pause state, the context's window against the foreground window, and the sample's age
    /// since StartedAt.
    /// </summary>
    private bool CanAttemptAcceptance(ObservationSample? sample, long foregroundWindow)
    {
        WritingContext? context = sample?.Observation.Context;
        return context is not null && ObservationFreshness.CanAccept(
            state.IsPaused, context.Snapshot.Field.WindowHandle, foregroundWindow,
            Stopwatch.GetElapsedTime(sample!.StartedAt));
    }

    /// <summary>
    /// Shared shape of the Apply methods: outcome starts as Rejected, so a cancelled or throwing
    /// write is handled as a rejection in the else branch below.
    /// </summary>
    private async Task ApplyAsync(ParagraphEdit edit, CancellationToken token, Action replayTab)
    {
        EditOutcome outcome = EditOutcome.Rejected;
        long startedAt = Stopwatch.GetTimestamp();
        // May return a guard source for readable-canvas writes; it is released in finally.
        CancellationTokenSource? inputGuard = GuardReadableCanvasApply(edit.LiveOrigin.Snapshot);
        try
        {
            outcome = await monitor.ApplyAsync(edit, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Failure("correction.apply", exception, startedAt);
        }
        finally
        {
            if (inputGuard is not null)
            {
                // Clears the shared field only if it still holds this call's guard, so a guard
                // installed by a later apply is left in place.
                Interlocked.CompareExchange(ref readableCanvasApplyCancellation, null, inputGuard);
            }

            // Cleared in finally so a failed or cancelled write never leaves applying set.
            applying = false;
        }
        // Nothing is recorded or replayed once disposed.
        if (!disposed && outcome == EditOutcome.Applied)
        {
            lastAppliedAt = Stopwatch.GetTimestamp();
            RecordAppliedSuggestion(edit.LiveOrigin, edit.FinalText);
            // The logged delta is FinalText length minus edit.Length: 46 and 40 give 6.
            DevelopmentDiagnostics.Applied("paragraph replace",
                HostInputAdapterRegistry.Mechanism(edit.LiveOrigin.Snapshot, edit.LiveOrigin, edit.FinalText),
                edit.FinalText.Length - edit.Length, startedAt);
        }
        else if (!disposed)
        {
            DevelopmentDiagnostics.Error("correction.apply", outcome.ToString().ToLowerInvariant());
            // Here the Tab replay targets the request origin's window; the native-canvas flag is
            // true if either the live or the request snapshot carried a draft.
            ReplayTabIfDeclined(outcome, (nint)edit.Request.Origin.Snapshot.Field.WindowHandle,
                replayTab,
                edit.LiveOrigin.Snapshot.NativeCanvasDraft is not null
                || edit.Request.Origin.Snapshot.NativeCanvasDraft is not null);
        }

        // Runs after either branch and even after disposal; only the monitor invalidation is
        // skipped when disposed.
        observedInput = null;
        if (!disposed) monitor.Invalidate(state.IsPaused);
    }

    private async Task ApplyCompletionAsync(CompletionEdit edit, CancellationToken token, Action replayTab)
    {
        EditOutcome outcome = EditOutcome.Rejected;
        long startedAt = Stopwatch.GetTimestamp();
        CancellationTokenSource? inputGuard = GuardReadableCanvasApply(edit.LiveOrigin.Snapshot);
        try
        {
            outcome = await monitor.ApplyAsync(edit, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Failure("completion.apply", exception, startedAt);
        }
        finally
        {
            if (inputGuard is not null)
            {
                Interlocked.CompareExchange(ref readableCanvasApplyCancellation, null, inputGuard);
            }

            applying = false;
        }
        if (!disposed && outcome == EditOutcome.Applied)
        {
            lastAppliedAt = Stopwatch.GetTimestamp();
            RecordAppliedSuggestion(edit.LiveOrigin, edit.FinalText);
            DevelopmentDiagnostics.Applied("paragraph replace",
                HostInputAdapterRegistry.Mechanism(edit.LiveOrigin.Snapshot, edit.LiveOrigin, edit.FinalText),
                edit.FinalText.Length - edit.Length, startedAt);
        }
        else if (!disposed)
        {
            DevelopmentDiagnostics.Error(
                "completion.apply", outcome.ToString().ToLowerInvariant());
            // Completion replay targets the live origin's window.
            ReplayTabIfDeclined(outcome, (nint)edit.LiveOrigin.Snapshot.Field.WindowHandle,
                replayTab,
                edit.LiveOrigin.Snapshot.NativeCanvasDraft is not null
                || edit.Request.Origin.Snapshot.NativeCanvasDraft is not null);
        }

        observedInput = null;
        if (!disposed) monitor.Invalidate(state.IsPaused);
    }

    private async Task ApplyRephraseAsync(RephraseEdit edit, CancellationToken token, Action replayTab)
    {
        EditOutcome outcome = EditOutcome.Rejected;
        long startedAt = Stopwatch.GetTimestamp();
        CancellationTokenSource? inputGuard = GuardReadableCanvasApply(edit.LiveOrigin.Snapshot);
        try
        {
            outcome = await monitor.ApplyAsync(edit, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Failure("rephrase.apply", exception, startedAt);
        }
        finally
        {
            if (inputGuard is not null)
            {
                Interlocked.CompareExchange(ref readableCanvasApplyCancellation, null, inputGuard);
            }

            applying = false;
        }
        if (!disposed && outcome == EditOutcome.Applied)
        {
            lastAppliedAt = Stopwatch.GetTimestamp();
            RecordAppliedSuggestion(edit.LiveOrigin, edit.FinalText);
            // Both rephrase paths, paragraph and selection, record acceptance on the coachmark.
            rephraseCoachmark.RecordAccepted();
            DevelopmentDiagnostics.Applied("paragraph replace",
                HostInputAdapterRegistry.Mechanism(edit.LiveOrigin.Snapshot, edit.LiveOrigin, edit.FinalText),
                edit.FinalText.Length - edit.Length, startedAt);
        }
        else if (!disposed)
        {
            DevelopmentDiagnostics.Error("rephrase.apply", outcome.ToString().ToLowerInvariant());
            ReplayTabIfDeclined(outcome, (nint)edit.LiveOrigin.Snapshot.Field.WindowHandle,
                replayTab,
                edit.LiveOrigin.Snapshot.NativeCanvasDraft is not null
                || edit.Request.Origin.Snapshot.NativeCanvasDraft is not null);
        }

        observedInput = null;
        // The rephrase session is reset whatever the outcome, including after disposal.
        ResetRephraseSession();
        if (!disposed) monitor.Invalidate(state.IsPaused);
    }

    /// <summary>
    /// popupVisible is the overlay state read in TryAcceptSelectionRephrase before it dismissed the
    /// overlay.
    /// </summary>
    private async Task ApplySelectionRephraseAsync(
        RephraseSelectionEdit edit, CancellationToken token, Action replayTab, bool popupVisible)
    {
        EditOutcome outcome = EditOutcome.Rejected;
        long startedAt = Stopwatch.GetTimestamp();
        CancellationTokenSource? inputGuard = GuardReadableCanvasApply(edit.Origin);
        try
        {
            outcome = await monitor.ApplyAsync(edit, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Failure("rephrase.apply", exception, startedAt);
        }
        finally
        {
            if (inputGuard is not null)
            {
                Interlocked.CompareExchange(ref readableCanvasApplyCancellation, null, inputGuard);
            }

            applying = false;
        }
        if (!disposed && outcome == EditOutcome.Applied)
        {
            lastAppliedAt = Stopwatch.GetTimestamp();
            rephraseCoachmark.RecordAccepted();
            // Selection writes report the paste mechanism and a delta of replacement length minus
            // selection length: a 12-character selection replaced by 20 characters logs 8. No
            // applied suggestion is recorded on this path.
            DevelopmentDiagnostics.Applied("selection replace",
                SelectionPaste.Mechanism(edit.Origin), edit.Replacement.Length - edit.Selection.Text.Length, startedAt);
        }
        else if (!disposed)
        {
            DevelopmentDiagnostics.Error("rephrase.apply", outcome.ToString().ToLowerInvariant());
            // GivesTabBack decides from the outcome and popupVisible whether Tab is replayed;
            // otherwise the keystroke is kept and only a notice is logged.
            if (RephraseSelection.GivesTabBack(outcome, popupVisible))
            {
                ReplayTabIfDeclined(outcome, (nint)edit.Origin.Field.WindowHandle, replayTab, false);
            }
            else
            {
                DevelopmentDiagnostics.Notice("keyboard.tab", "kept", "reason=selection");
            }
        }

        observedInput = null;
        ResetRephraseSession();
        if (!disposed) monitor.Invalidate(state.IsPaused);
    }

    /// <summary>
    /// Writes the completion built from over-typed proactive text. Unlike the other Apply methods
    /// it takes no readable-canvas guard; like the selection path it passes false for the
    /// native-canvas flag.
    /// </summary>
    private async Task ApplyProactiveOverTypedAsync(
        CompletionEdit edit, CancellationToken token, Action replayTab)
    {
        EditOutcome outcome = EditOutcome.Rejected;
        long startedAt = Stopwatch.GetTimestamp();
        try
        {
            outcome = await monitor.ApplyAsync(edit, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Failure("proactive.apply", exception, startedAt);
        }
        finally
        {
            applying = false;
        }
        if (!disposed && outcome == EditOutcome.Applied)
        {
            lastAppliedAt = Stopwatch.GetTimestamp();
            RecordAppliedSuggestion(edit.LiveOrigin, edit.FinalText);
            DevelopmentDiagnostics.Applied("paragraph replace",
                HostInputAdapterRegistry.Mechanism(edit.LiveOrigin.Snapshot, edit.LiveOrigin, edit.FinalText),
                edit.FinalText.Length - edit.Length, startedAt);
        }
        else if (!disposed)
        {
            DevelopmentDiagnostics.Error("proactive.apply", outcome.ToString().ToLowerInvariant());
            ReplayTabIfDeclined(outcome, (nint)edit.LiveOrigin.Snapshot.Field.WindowHandle, replayTab, false);
        }

        observedInput = null;
        if (!disposed) monitor.Invalidate(state.IsPaused);
    }
}
