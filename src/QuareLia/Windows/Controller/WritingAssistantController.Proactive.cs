using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Monitoring;
using Windows.Win32;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Everything that happens between reading what the user wrote and putting ghost text
/// on the screen: the two LLM pipelines, stream discipline, pause rules, acceptance.
/// </summary>
internal sealed partial class WritingAssistantController : IDisposable, IShortcutHost
{
    private void FireProactive(WritingContext origin)
    {
        if (!auth.IsAllowedToUse("proactive"))
        {
            return;
        }
        if (!EnsurePipelines() || engine is null)
        {
            DevelopmentDiagnostics.Error(
                "proactive.request", "engine_unavailable");
            return;
        }
        if (engine.ProactiveIsSelfFollowUp(origin.Context, origin.Snapshot.Application))
        {
            // The draft box reappearing around a send is not someone typing.
            DevelopmentDiagnostics.Skipped("proactive.request", "self_follow_up");
            return;
        }
        if (!AppContextRegistry.IsGenericWebsite(origin.Snapshot))
        {
            suspendedProactive.RemoveAsked(ConversationSurfaceKey(origin, proactiveDetector), origin.Context);
        }
        // Placed after the self-follow-up guard on purpose.
        if (suppression.InCooldown)
        {
            DevelopmentDiagnostics.Skipped(
                "proactive.request", "accept_cooldown");
            return;
        }
        if (suppression.IsSuppressed)
        {
            DevelopmentDiagnostics.Skipped("proactive.request", "suppressed");
            return;
        }
        if (suppression.IsTypingFast)
        {
            DevelopmentDiagnostics.Skipped("proactive.request", "typing_fast");
            return;
        }
        // Only a generic website field sends the page's surface along.
        StartProactive(
            origin,
            websiteSurface: AppContextRegistry.IsGenericWebsite(origin.Snapshot) ? proactiveDetector.WebsiteSurface : null);
    }

    /// <summary>
    /// Sends a proactive request for <paramref name="origin"/>; the reply is presented on
    /// the UI thread. Both the typing burst and a manual press start here.
    /// </summary>
    private void StartProactive(WritingContext origin, string? websiteSurface = null, bool manual = false)
    {
        // Asking again means whatever is already in flight is no longer the answer that
        // wants to be shown, so it steps back.
        GiveWayToNewer("new_request");
        // The new source is created before the old one is cancelled so the field never points at a
        // disposed source; cancelling the old token makes its RunProactiveAsync return without
        // presenting.
        var cts = new CancellationTokenSource();
        proactiveCancellation?.Cancel();
        proactiveCancellation?.Dispose();
        proactiveCancellation = cts;
        // The asked context and surface key record what this request answers, so later checks can
        // tell a reply for an older state from one for the current state.
        proactiveAskedContext = origin.Context;
        proactiveAskedSurfaceKey = ConversationSurfaceKey(origin, proactiveDetector);
        var request = new ProactiveAnalysisRequest(
            Interlocked.Increment(ref proactiveRequestId), origin, manual)
        {
            WebsiteSurface = websiteSurface,
            HandledAnchor = manual ? null : proactiveDetector.WebsiteHandledAnchor,
            SurfaceKey = proactiveAskedSurfaceKey
        };
        DevelopmentDiagnostics.Notice(
            "proactive.request", "requesting",
            $"app={origin.Snapshot.Application.Id} contextChars={origin.Context.Length}");
        // The task is started without awaiting; chaining it into proactiveWork with WhenAll keeps
        // every in-flight request observable, not just the newest.
        var proactiveTask = RunProactiveAsync(request, cts.Token);
        proactiveWork = Task.WhenAll(proactiveWork ?? Task.CompletedTask, proactiveTask);
        // On a generic website with a reply already standing, no loading indicator is scheduled,
        // so the standing ghost text is not covered while the page is re-checked.
        if (!AppContextRegistry.IsGenericWebsite(origin.Snapshot) || pendingProactive is null)
        {
            ScheduleLoadingReveal(origin, () => ProactiveRequestInFlight, "proactive",
                () => origin.Context, manual);
        }
    }

    private async Task RunProactiveAsync(ProactiveAnalysisRequest request, CancellationToken token)
    {
        // Cancellation by this request's own token returns silently; any other failure becomes an
        // empty result so the loading state still finishes instead of hanging.
        CompletionResult? result;
        try
        {
            // Empty draft. Website fields and manual presses bypass the cache.
            result = await engine!.CompleteAsync(
                new CompletionAnalysisRequest(request.Id, request.Origin)
                {
                    Draft = "",
                    WebsiteSurface = request.WebsiteSurface,
                    HandledAnchor = request.HandledAnchor,
                    BypassCache = request.WebsiteSurface is not null || request.Manual
                },
                token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            DevelopmentDiagnostics.Failure("proactive.request", error,
                System.Diagnostics.Stopwatch.GetTimestamp());
            result = CompletionResult.Empty;
        }
        // Checked again after the await because a newer StartProactive may have cancelled this
        // token, or the controller may have been disposed, while the model answered.
        if (disposed || token.IsCancellationRequested) return;

        // A manual press reads the field a second time, so the decision is taken from
        // the field as it is now rather than as the button was pressed.
        WritingContext? manualLive = null;
        if (request.Manual)
        {
            var readStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // The second argument tells the read whether a non-empty reply is waiting.
                manualLive = await monitor.ReadSettledAsync(token, !result.IsEmpty);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only a cancellation caused by this request's token aborts; an unrelated
                // OperationCanceledException falls through to the next handler and keeps the
                // cached sample.
                return;
            }
            catch (OperationCanceledException)
            {
                // Nothing settled within the bounded fallback: the cached sample stays
                // the decision's basis.
            }
            catch (Exception error)
            {
                DevelopmentDiagnostics.Failure("proactive.manual", error,
                    readStartedAt);
            }
            // The re-read is awaited too, so the same disposal and cancellation check is repeated
            // before anything reaches the UI thread.
            if (disposed || token.IsCancellationRequested) return;
        }

        // A reply held for another one's turn is not shown now; it waits its turn
        // instead.
        bool held = unshownProactive.Post(request, result);
        ((System.Windows.Threading.DispatcherObject)window).Dispatcher.BeginInvoke(() =>
        {
            // A held reply is presented only if Arrive says its turn has come; otherwise this
            // dispatch does nothing and the reply stays queued.
            if (held && !unshownProactive.Arrive(request))
                return;
            // The minimum loading time depends on whether the reply is empty, so an empty answer
            // does not flash the indicator and vanish at once.
            FinishLoadingThen(_ => PresentProactive(request, result, manualLive),
                SuggestionLoadingPolicy.MinimumDisplayFor(true, result.IsEmpty));
        });
    }

    /// <summary>
    /// Judges a delivered proactive reply against the field as it is now, and either
    /// shows it or drops it.
    /// </summary>
    /// <param name="request">What was asked.</param>
    /// <param name="result">The reply, or an empty one.</param>
    /// <param name="manualLive">
    /// The field re-read after a manual press, or null; when set, it is judged instead
    /// of the monitor's latest sample.
    /// </param>
    private void PresentProactive(ProactiveAnalysisRequest request, CompletionResult result,
        WritingContext? manualLive = null)
    {
        // A quota rejection ends presentation before any field checks or drops are recorded.
        if (RejectedByQuota(result.SuggestionId))
            return;
        var latest = monitor.Latest;
        var live = manualLive ?? latest?.Observation.Context;
        // With no live read, the requesting app stands in so the feature gate still has an
        // application to judge.
        var liveApplication = live?.Snapshot.Application ?? request.Origin.Snapshot.Application;
        // A manual press has its own eligibility gate; the automatic trigger goes by
        // whether proactive answers are enabled.
        if (request.Manual && request.WebsiteSurface is null)
        {
            // A field that moved while the model answered is not a draft to act on.
            if (live?.Snapshot.Field != request.Origin.Snapshot.Field
                || ManualProactiveDeclineReason(live) is not null)
            {
                DevelopmentDiagnostics.Skipped("proactive.result", "manual_ineligible");
                DropPendingCompletion("manual_proactive_ineligible");
                return;
            }
        }
        else if (!gating.IsEnabled(AssistFeature.Proactive, liveApplication, host: null))
        {
            DevelopmentDiagnostics.Skipped("proactive.result", "feature_disabled");
            DropPendingCompletion("proactive_disabled");
            return;
        }
        // Manual presses ignore the accept cooldown; only automatic replies wait it out.
        if (!request.Manual && suppression.InCooldown)
        {
            DevelopmentDiagnostics.Skipped("proactive.result", "accept_cooldown");
            return;
        }
        // A website reply is stale when there is no live read, the surface key changed, or focus
        // moved to another field.
        bool websiteConversationMoved = request.WebsiteSurface is not null
            && (live is null || WebsiteSurfaceKey(live) != request.SurfaceKey || live.Snapshot.Field != request.Origin.Snapshot.Field);
        // For non-website replies only a non-empty result with a live read is checked for
        // staleness; manual ones compare directly, automatic ones go through
        // DiscardStaleProactiveResult, which also drops and re-fires.
        if (websiteConversationMoved
            || (request.WebsiteSurface is null && !result.IsEmpty
                && live is not null && (request.Manual
                    ? ProactiveDetector.ResultStale(request.Origin.Context, live.Context,
                          request.Origin.Snapshot.Application.WindowTitle,
                          live.Snapshot.Application.WindowTitle) != ProactiveResultStale.No
                    : DiscardStaleProactiveResult(request.Origin, live, request.SurfaceKey))))
        {
            RecordDrop(result.SuggestionId, "stale_input");
            // A stale manual press returns before any website bookkeeping.
            if (request.Manual)
            {
                // The conversation moved while the reply was out: the press answered
                // nobody.
                DropPendingCompletion("manual_proactive_stale");
                return;
            }
            if (websiteConversationMoved)
            {
                // Forgetting the handled conversation lets the moved page be answered again rather
                // than counted as already handled.
                proactiveDetector.ForgetHandledConversation(request.SurfaceKey);
            }
            return;
        }
        // An empty manual reply still gives visible feedback, because the user asked; when the
        // field cannot be painted, only the loading indicator is removed.
        if (request.Manual && result.IsEmpty)
        {
            DevelopmentDiagnostics.State("proactive.result", "manual_empty");
            if (live is not null && FieldVisibleForPaint(live.Snapshot))
            {
                renderer.ShowNoReply(live.Snapshot);
                ScheduleNoResultDismiss();
            }
            else DropOrphanedLoadingIndicator();
            return;
        }
        if (request.WebsiteSurface is not null)
        {
            // Only automatic website answers update the detector's record, so a manual press does
            // not change what the automatic trigger thinks was answered.
            if (!request.Manual)
            {
                proactiveDetector.RecordWebsiteAnswer(
                    result.WebsiteAnchor, result.WebsiteUnchanged, Now);
            }
            if (result.WebsiteUnchanged)
            {
                // The page has not moved since what the last reply answered: showing it
                // again is not news.
                DropOrphanedLoadingIndicator();
                // An unchanged page with nothing standing brings back the reply that was held for
                // it, even when it has settled.
                if (pendingProactive is null && live is not null)
                {
                    RestoreProactiveForReturn(live, request.Origin.Context,
                        serverSaysSameMessage: true);
                }
                return;
            }
            // The page moved; anything held back for it is about an older state of it.
            suspendedProactive.Remove(request.SurfaceKey);
            // An empty reply carrying an anchor means a new message arrived with nothing to say,
            // so the reply still showing for the older message is dropped.
            if (pendingProactive is not null && result.IsEmpty
                && !string.IsNullOrEmpty(result.WebsiteAnchor))
            {
                DropPendingCompletion("website_new_message_without_reply");
            }
        }
        ShowProactiveResult(request, result, live);
        if (!request.Manual)
        {
            // Retry bookkeeping runs after the reply is shown, and only for automatic requests.
            var retryNotice = proactiveDetector.MarkRetryResult(result, Now);
            if (retryNotice is not null)
            {
                DevelopmentDiagnostics.Notice("proactive.check", retryNotice);
            }
        }
    }

    /// <summary>
    /// Drops a completed reply when the user has moved on: to another chat (the window
    /// title changed) or when the conversation advanced.
    /// </summary>
    private bool DiscardStaleProactiveResult(WritingContext origin, WritingContext live,
        string requestSurfaceKey)
    {
        var originTitle = origin.Snapshot.Application.WindowTitle;
        var liveTitle = live.Snapshot.Application.WindowTitle;
        var status = ProactiveDetector.ResultStale(
            origin.Context, live.Context, originTitle, liveTitle);
        // Non-stale results return early without diagnostics or side effects; everything below
        // runs only for a stale reply.
        if (status == ProactiveResultStale.No) return false;

        var skipReason = status == ProactiveResultStale.ChatSwitched
            ? "chat_switched" : "conversation_advanced";
        DevelopmentDiagnostics.Skipped("proactive.result", skipReason,
            status == ProactiveResultStale.ChatSwitched
                ? $"fireTitle=\"{originTitle}\" liveTitle=\"{liveTitle}\""
                : null);
        DropPendingCompletion(skipReason);
        ForgetStaleResult(proactiveDetector, requestSurfaceKey);
        // The field moved since this request fired; give the moved state its own burst
        // rather than leaving the newer read unanswered.
        StartProactiveBurst();
        return true;
    }

    private void ShowProactiveResult(ProactiveAnalysisRequest request, CompletionResult result,
        WritingContext? live)
    {
        if (result.IsEmpty)
        {
            DevelopmentDiagnostics.State("proactive.result",
                result.RetryableLocalFailure ? "privacy_retry"
                : result.RetryableServerFailure is not null ? "server_retry"
                : "empty",
                result.RetryableServerFailure is { } failure ? $"failure={failure.Name}" : null);
            DropOrphanedLoadingIndicator();
            return;
        }
        // Validity is checked against a fresh typing-along state for the reply, with no suggestion
        // id since nothing has been shown yet.
        if (live is null || !ProactiveStillValid(new ProactiveEdit(request, request.Origin, result.FinalText, null), live)
            || (request.Manual && live.Context.Length == 0))
        {
            // Changed while the model was answering, or the buffer has no text anymore.
            DevelopmentDiagnostics.Skipped("proactive.result", "stale");
            RecordDrop(result.SuggestionId, "client_rejected");
            DropOrphanedLoadingIndicator();
            if (!request.Manual)
            {
                // Only automatic drops restore the proactive check, so the detector can ask again
                // for the same conversation.
                bool restoreProactiveCheck = ForgetDroppedProactive(
                    proactiveDetector, request, result, Now);
                if (UnshownProactiveResult.Covers(request, result))
                    DevelopmentDiagnostics.NoticeLine(
                        UnshownProactiveLine("dropped (a key or the focus moved)", restoreProactiveCheck));
            }
            return;
        }

        // The pending edit is built from the live read, not the origin, so later typing-along
        // checks compare against the field as shown.
        pendingProactive = new ProactiveEdit(request, live, result.FinalText, result.SuggestionId);
        ghost = ProactiveTypingAlong.Start(result.FinalText);
        // Keys buffered for a previous ghost do not apply to the new one.
        pendingKeys.Clear();
        // A reply with one candidate simply has no alternate.
        var alternate = result.Alternates?.FirstOrDefault(
            text => text.Length != 0 && !string.Equals(text, result.FinalText, StringComparison.Ordinal)) ?? "";
        proactiveVariants = alternate.Length == 0
            ? null
            : new ProactiveVariants(result.PrimaryTag, alternate, result.AlternateTag);
        // The reply stays pending even when the field cannot be painted; shown events are recorded
        // only when it is actually painted.
        if (FieldVisibleForPaint(live.Snapshot))
        {
            PaintProactive(live.Snapshot, pendingProactive);
            Painted(live.Snapshot);
            suggestionEvents.RecordShown(result.SuggestionId);
            Memory.LocalMemory.Shared.SuggestionShown(
                result.SuggestionId, WebsiteSurfaceKey(request.Origin), "proactive",
                result.FinalText);
        }
        DevelopmentDiagnostics.State(
            "proactive.result", "visible",
            $"app={live.Snapshot.Application.Id} " +
                $"ghostChars={result.FinalText.Length} alternates={result.Alternates?.Count ?? 0}");
    }

    private static bool ProactiveStillValid(ProactiveEdit prediction, WritingContext live) =>
        ProactiveStillValid(prediction, live, ProactiveTypingAlong.Start(prediction.FinalText));

    private static bool ProactiveStillValid(ProactiveEdit prediction, WritingContext live,
        GhostKeystrokeReducer.Shown typedAlong)
    {
        // A prediction never carries over to a different field, even when its text still fits.
        if (live.Snapshot.Field != prediction.LiveOrigin.Snapshot.Field) return false;
        // Website surfaces are compared by the content that produced the reply, so a new
        // message fails closed while an ordinary repaint does not.
        if (prediction.Request.WebsiteSurface is not null
            && WebsiteSurfaceKey(live) != prediction.Request.SurfaceKey)
        {
            return false;
        }
        // The reply holds only while the typed text still matches it and no IME composition is
        // active.
        return ProactiveTypingAlong.BoxHolds(live, typedAlong)
            && live.Composition == CompositionState.Inactive;
    }

    private void PaintProactive(TextSnapshot snapshot, ProactiveEdit edit, bool fast = false)
    {
        renderer.ShowProactive(snapshot, edit.FinalText,
            primaryTag: proactiveVariants?.PrimaryTag ?? "",
            alternate: proactiveVariants?.Alternate ?? "",
            alternateTag: proactiveVariants?.AlternateTag ?? "",
            typed: ghost.Original, ghost: ghost.Ghost, fast: fast);
    }

    /// <summary>
    /// Accepts the alternate candidate of a standing proactive reply directly. Declines,
    /// returning false, when no proactive reply with an alternate is standing.
    /// </summary>
    private bool TryApplyProactiveAlternate(Action onDeclined)
    {
        // Like Tab, the press can arrive off the UI thread; the answer comes from the dispatcher.
        if (!window.Dispatcher.CheckAccess()) return window.Dispatcher.Invoke(() => TryApplyProactiveAlternate(onDeclined));
        if (pendingProactive is not { } edit || proactiveVariants is not { } variants)
        {
            DevelopmentDiagnostics.Debug("proactive.alternate", "none_pending",
                $"pending={(pendingProactive is not null).ToString().ToLowerInvariant()} " +
                $"paired={(proactiveVariants is not null).ToString().ToLowerInvariant()}");
            return false;
        }
        edit = edit with { FinalText = variants.Alternate };
        // Variants are cleared before the accept so a declined accept cannot offer the same
        // alternate again.
        proactiveVariants = null; // this answer's decision is the second suggestion, whatever it turns out to be
        DevelopmentDiagnostics.Notice("proactive.alternate", "applying",
            $"chars={variants.Alternate.Length}");
        // Same gate as the plain accept.
        return TryAcceptProactive(edit, onDeclined);
    }
    private void ShortcutsChanged(object? sender, EventArgs e)
    {
        // Already on the UI thread, the refresh runs at once rather than being queued.
        if (((System.Windows.Threading.DispatcherObject)window).Dispatcher.CheckAccess())
        {
            RefreshShortcuts();
            return;
        }
        // The store raises this from the Options window's thread; everything
        // downstream -- the hook, the renderer, the timer -- belongs to the UI
        // thread.
        ((System.Windows.Threading.DispatcherObject)window).Dispatcher.BeginInvoke(RefreshShortcuts);
    }

    private void RefreshShortcuts()
    {
        // A refresh queued before disposal arrives afterwards and must not touch the disposed hook
        // or renderer.
        if (disposed) return;
        var store = ShortcutStore.Shared;
        interceptor.ConfigureShortcuts(store.Configuration, store.IsRecording);
        renderer.ShortcutConfiguration = store.Configuration;
        HideRephraseCoachmark();
    }

    bool IShortcutHost.EditorOwnsKeyboard => renderer.OwnsKeyboard;

    unsafe object IShortcutHost.Context()
    {
        // GetGUIThreadInfo requires cbSize set to the struct size; when the call fails the focus
        // handle is reported as zero.
        var focused = new GUITHREADINFO { cbSize = (uint)System.Runtime.CompilerServices.Unsafe.SizeOf<GUITHREADINFO>() };
        var hwndFocus = PInvoke.GetGUIThreadInfo(0, ref focused) ? (nint)focused.hwndFocus.Value : 0;
        return new ValueTuple<nint, nint>(
            (nint)PInvoke.GetForegroundWindow().Value,
            hwndFocus);
    }

    /// <summary>
    /// What stands between each action and a field it could act on -- read fresh for
    /// every candidate, so an offer and its press can never disagree.
    /// </summary>
    private ShortcutFieldEligibility.Pending ShortcutPending()
    {
        // A rewrite counts as open only while its renderer is actually showing.
        var rewriteOpen = rephraseSession is not null && renderer.PresentedAnyThread;
        return new ShortcutFieldEligibility.Pending(
            Proactive: pendingProactive is not null,
            Rephrase: pendingRephrase is not null || rewriteOpen,
            Completion: pendingCompletion is not null,
            Issues: pendingEdit is not null,
            Placeholder: loadingReveal is not null || loadingHold is not null || loadingHandoff,
            Alternate: pendingProactive is not null && proactiveVariants is not null,
            RephrasePopup: rewriteOpen);
    }

    IReadOnlySet<AssistShortcutAction> IShortcutHost.Available(
        IReadOnlyList<AssistShortcutAction> candidates)
    {
        // After disposal nothing is offered, so every shortcut key passes through to the app.
        if (disposed) return new HashSet<AssistShortcutAction>();
        // Escape is offered only when pressing it would change something -- the same
        // judgement the press itself makes.
        var pending = ShortcutPending();
        // Dismiss is offered by running the same escape judgement the press would, with its
        // side-effect flags off.
        var dismissible = candidates.Contains(AssistShortcutAction.Dismiss)
            && SuggestionDismissal.Escape(EscapePending(), false, false).Consumed;
        var availability = candidates.Where(
            action => ShortcutFieldEligibility.CanPerform(action, pending, dismissible)).ToHashSet();
        // The generation candidates are decided in ShortcutFieldEligibility; the two
        // gates below are checked only once a candidate is on offer.
        var accept = ShortcutFieldEligibility.AcceptAction(pending);
        // When there is no latest sample, the shortcut candidate read stands in for the draft
        // check.
        var live = monitor.Latest?.Observation.Context ?? monitor.ShortcutCandidate?.Observation.Context;
        var generationCandidates = ShortcutFieldEligibility.GenerationCandidates(
            candidates, accept is not null, pending.Alternate, accept,
            ProactiveTypingAlong.PendingDraftIsEmpty(
                pendingProactive is not null, ghost, live?.Snapshot.Text),
            GenerationAllowed, ManualProactivePolicy.IsOffered(gating.Policy.Settings));
        // These two tabs are added only if the generation rules offer them and the stricter hold
        // checks also pass.
        if (generationCandidates.Contains(AssistShortcutAction.ManualProactive)
            && CanHoldManualProactiveTab())
        {
            availability.Add(AssistShortcutAction.ManualProactive);
        }
        if (generationCandidates.Contains(AssistShortcutAction.Rephrase) && CanHoldRephraseTab())
        {
            availability.Add(AssistShortcutAction.Rephrase);
        }
        return availability;
    }

    bool IShortcutHost.Perform(AssistShortcutAction action, Action replay)
    {
        if (disposed) return false;
        // Rephrase mode selections are handled before the switch; any other action not named falls
        // back to a Tab accept.
        if (AssistShortcutActions.Mode(action) is { } selected)
            return SelectRephraseMode(selected);
        return action switch
        {
            AssistShortcutAction.ManualProactive =>
                TriggerManualProactive(replay),
            AssistShortcutAction.Rephrase =>
                TriggerRephrase(replay),
            AssistShortcutAction.AcceptAlternate =>
                TryApplyProactiveAlternate(replay),
            AssistShortcutAction.Dismiss =>
                TryDismissFromEscape(),
            _ => TryAcceptFromTab(replay),
        };
    }

    /// <summary>
    /// Whether generating anything new is allowed at all: the session allows a result
    /// and no token cap is in force.
    /// </summary>
    private bool GenerationAllowed =>
        auth.AllowsResult(null)
        && !RephraseTriggerPolicy.TokenCapInForce(CapInfo?.ResetsAt, DateTimeOffset.UtcNow);

    /// <summary>
    /// Whether a Tab press may be held for a manual proactive request.
    /// </summary>
    private bool CanHoldManualProactiveTab()
    {
        if (disposed || applying || rephraseStarting || manualProactiveStarting
            || state.IsPaused || !auth.IsAllowedToUse("proactive"))
        {
            return false;
        }
        var latest = monitor.Latest;
        // A latest sample with no context is replaced by the shortcut candidate.
        var sample = latest?.Observation.Context is not null ? latest : monitor.ShortcutCandidate;
        // No sample at all counts as endlessly old.
        var sinceStarted = sample is null
            ? TimeSpan.MaxValue
            : System.Diagnostics.Stopwatch.GetElapsedTime(sample.StartedAt);
        var foreground = ForegroundValue(PInvoke.GetForegroundWindow());
        // A write this assistant just applied to the foreground window, within its lifetime, is
        // treated as settling rather than as user typing.
        var ownWriteSettling = RephraseTriggerPolicy.Unsettled(latest?.Observation.Category)
            && appliedSuggestionOrigin is { } applied
            && !string.IsNullOrWhiteSpace(appliedSuggestionText)
            && lastAppliedAt != 0
            && System.Diagnostics.Stopwatch.GetElapsedTime(lastAppliedAt)
                <= RephraseTriggerPolicy.OwnWriteLifetime
            && applied.Snapshot.Field.WindowHandle == foreground;
        var reason = ManualProactivePolicy.HoldDeclineReason(
            sample?.Observation.Context, gating.Policy,
            sample?.Generation ?? -1,
            monitor.Generation, foreground, sinceStarted, UnreadTyping, ownWriteSettling);
        // A "draft" decline is expected often and is not logged; every non-null reason still
        // refuses the hold.
        if (reason is not (null or "draft"))
        {
            DevelopmentDiagnostics.Debug("keyboard.tab", "manual_proactive_hold_declined",
                "reason=" + reason + " app=" + (sample?.Observation.Context?.Snapshot.Application.Id ?? "none"));
        }
        return reason is null;
    }

    /// <summary>
    /// Starts a manual proactive request for a Tab press; a press that does not start
    /// one is replayed into the app it reached.
    /// </summary>
    private bool TriggerManualProactive(Action onDeclined)
    {
        // The press is always claimed at once; if starting later fails, onDeclined replays the key
        // into the app.
        _ = TriggerManualProactiveOrDeclineAsync(onDeclined);
        return true;
    }

    private async Task TriggerManualProactiveOrDeclineAsync(Action onDeclined)
    {
        var started = false;
        try { started = await TryTriggerManualProactiveAsync(); }
        catch (Exception ex)
        {
            DevelopmentDiagnostics.Error("proactive.manual", "start_failed",
                $"error={ex.GetType().Name}");
        }
        // Both a false result and an exception count as not started, so the held key is never
        // lost.
        if (!started) onDeclined();
    }
}
