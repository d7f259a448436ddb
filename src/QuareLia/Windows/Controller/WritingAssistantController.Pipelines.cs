using System.Diagnostics;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The engine and its pipelines, the pipelines' results, keystrokes, the proactive heartbeat,
/// rephrase sessions, the coachmark, cancelling, and the bookkeeping the other parts share.
/// </summary>
internal sealed partial class WritingAssistantController
{
    // --- What is shown --------------------------------------------------------------------

    /// <summary>The suggestion a Tab would apply now, in the order Tab tries them.</summary>
    private string? ApplicableSuggestionId =>
        pendingProactive?.SuggestionId ?? pendingRephrase?.SuggestionId ?? pendingCompletion?.SuggestionId
        ?? retainedCompletion?.SuggestionId ?? pendingEdit?.SuggestionId;

    /// <summary>The suggestion on screen, or null when nothing is.</summary>
    private string? ShownSuggestionId =>
        !renderer.IsPresented ? null : ApplicableSuggestionId ?? rephraseDisplay?.SuggestionId;

    /// <summary>A loading balloon is scheduled, drawn, held or handed off.</summary>
    private bool LoadingUnderWay =>
        loadingReveal is not null || loadingHold is not null || loadingShownAt != 0 || loadingHandoff;

    private bool ProactiveRequestInFlight =>
        proactiveWork is { IsCompleted: false } && proactiveCancellation is { IsCancellationRequested: false };

    /// <summary>A proactive reply is on its way or on screen.</summary>
    private bool ProactiveAskLive => ProactiveRequestInFlight || pendingProactive is not null;

    /// <summary>What the live proactive ask answers, while one is live.</summary>
    private string? ProactiveAskedContext => ProactiveAskLive ? proactiveAskedContext : null;

    /// <summary>Keys arrived after the latest read began, so its text does not hold them yet.</summary>
    private bool UnreadTyping =>
        lastKeystrokeAt is { } typed && monitor.Latest is { } sample
        && typed > Stopwatch.GetElapsedTime(clockOrigin, sample.StartedAt);

    /// <summary>The user typed into the proactive reply's composer.</summary>
    private bool ProactiveDraftTyped =>
        !ProactiveTypingAlong.PendingDraftIsEmpty(
            pendingProactive is not null, ghost, monitor.Latest?.Observation.Context?.Snapshot.Text);

    // --- The engine -------------------------------------------------------------------------

    /// <summary>The account the engine is built for: a change of it rebuilds the engine.</summary>
    private string CurrentEngineIdentity() => $"{auth.UserId}|{auth.FirstName}|{auth.LastName}";

    /// <summary>
    /// Builds the engine and both pipelines when they are missing. False when the engine cannot be
    /// built (no server configured), in which case nothing is requested.
    /// </summary>
    private bool EnsurePipelines()
    {
        if (disposed) return false;
        if (engine is not null && completionPipeline is not null && correctionPipeline is not null) return true;
        var created = engine ?? SuggestionEngine.CreateDefault(auth);
        if (created is null) return false;
        engine = created;
        engineIdentity = CurrentEngineIdentity();
        LocalMemory.Shared.Attach(created);
        engineCapChanged = cap => window.Dispatcher.BeginInvoke(() =>
        {
            if (disposed) return;
            CapInfo = cap;
            window.CapChanged();
            CapChanged?.Invoke();
        });
        created.CapChanged += engineCapChanged;
        completionPipeline = new CompletionPipeline(monitor, created)
        {
            ShouldSkipProactive = (context, application) => engine?.ProactiveIsSelfFollowUp(context, application) ?? false,
            ProactiveEnabled = application => gating.IsEnabled(AssistFeature.Proactive, application),
            ProactiveQuiet = context => PauseStopsAtQuietPlace(LocalMemory.Shared, context, proactiveDetector),
        };
        completionPipeline.ResultReady += CompletionReady;
        completionPipeline.NoResult += CompletionEndedWithoutResult;
        completionPipeline.ProactiveReady += CompletionProactiveReady;
        completionPipeline.ProactiveAsked += CompletionProactiveAsked;
        correctionPipeline = new CorrectionPipeline(monitor, created);
        correctionPipeline.ResultReady += CorrectionReady;
        correctionPipeline.NoResult += CorrectionEndedWithoutResult;
        correctionPipeline.Discarded += CorrectionDiscarded;
        return true;
    }

    /// <summary>The cap saved for the signed-in account, still in force.</summary>
    private void RestorePersistedCap() => CapInfo = new CapStore(null).Load(auth.UserId, DateTimeOffset.UtcNow);

    // --- Completion results -----------------------------------------------------------------

    private void CompletionReady(CompletionEdit edit)
    {
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => CompletionReady(edit));
            return;
        }
        if (disposed) return;
        completionResultPending = false;
        FinishLoadingThen(_ => PresentCompletion(edit));
    }

    private void PresentCompletion(CompletionEdit edit)
    {
        if (RejectedByQuota(edit.SuggestionId)) return;
        var live = monitor.Latest?.Observation.Context;
        if (live is null || live.Snapshot.Field != edit.LiveOrigin.Snapshot.Field
            || !gating.IsEnabled(AssistFeature.Completion, live.Snapshot)
            || pendingProactive is not null || rephraseSession is not null || pendingEdit is not null)
        {
            RecordDrop(edit.SuggestionId, "stale_input");
            DropOrphanedLoadingIndicator();
            return;
        }
        var anchor = BeforeCaret(edit.LiveOrigin);
        pendingCompletion = edit;
        retainedCompletion = null;
        ghost = new GhostKeystrokeReducer.Shown(edit.Ghost, anchor, anchor, edit.PendingIssues.Count > 0);
        pendingKeys.Clear();
        observedInput = live;
        if (FieldVisibleForPaint(live.Snapshot))
        {
            renderer.ShowCompletion(live.Snapshot, edit);
            Painted(live.Snapshot);
            suggestionEvents.RecordShown(edit.SuggestionId);
            LocalMemory.Shared.SuggestionShown(edit.SuggestionId, WebsiteSurfaceKey(live), "completion", edit.Ghost);
        }
        Arm(IdleArmingPolicy.CompletionShown(arms, Now, AppContextRegistry.Profile(live.Snapshot).Timing), "completion_shown");
        DevelopmentDiagnostics.State("completion.result", "visible",
            $"app={live.Snapshot.Application.Id} ghostChars={edit.Ghost.Length} issues={edit.PendingIssues.Count}");
    }

    private void CompletionEndedWithoutResult(CompletionAnalysisRequest request, CompletionResult result)
    {
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => CompletionEndedWithoutResult(request, result));
            return;
        }
        if (disposed) return;
        completionResultPending = false;
        if (!result.IsEmpty) RecordDrop(result.SuggestionId, "stale_input");
        var timing = AppContextRegistry.Profile(request.Origin.Snapshot).Timing;
        Arm(IdleArmingPolicy.CompletionEndedAfterNativeRead(arms, Now, timing,
            request.Origin.Snapshot.NativeCanvasDraft is not null), "completion_ended");
        FinishLoadingThen(showing =>
        {
            // A correction takes the drawn balloon over when the completion came back empty.
            if (showing && IdleArmingPolicy.CorrectionHandoffAfterEmptyCompletion(
                    pendingCompletion is not null, result.IsEmpty, false))
            {
                BeginLoadingHandoff();
                return;
            }
            DropOrphanedLoadingIndicator();
        });
    }

    /// <summary>The completion pipeline asked for a reply to an empty draft: shown as a proactive reply.</summary>
    private void CompletionProactiveReady(CompletionAnalysisRequest request, CompletionResult result)
    {
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => CompletionProactiveReady(request, result));
            return;
        }
        if (disposed) return;
        completionResultPending = false;
        var proactive = new ProactiveAnalysisRequest(Interlocked.Increment(ref proactiveRequestId), request.Origin)
        {
            SurfaceKey = ConversationSurfaceKey(request.Origin, proactiveDetector),
        };
        FinishLoadingThen(_ => PresentProactive(proactive, result),
            SuggestionLoadingPolicy.MinimumDisplayFor(true, result.IsEmpty));
    }

    /// <summary>The completion pipeline went to the model for a reply: this writing point is asked.</summary>
    private void CompletionProactiveAsked(CompletionAnalysisRequest request)
    {
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => CompletionProactiveAsked(request));
            return;
        }
        if (disposed) return;
        proactiveAskedContext = request.Origin.Context;
        proactiveAskedSurfaceKey = ConversationSurfaceKey(request.Origin, proactiveDetector);
        Disarm("proactive_asked");
    }

    // --- Correction results -----------------------------------------------------------------

    private void StartCorrection(WritingContext composing, TextSnapshot snapshot, string paragraphText, string modelText)
    {
        if (!EnsurePipelines())
        {
            DevelopmentDiagnostics.Error("correction.check", "engine_unavailable");
            return;
        }
        DevelopmentDiagnostics.Notice("correction.check", "requesting",
            $"app={snapshot.Application.Id} paragraphChars={paragraphText.Length} modelChars={modelText.Length}");
        GiveWayToNewer("correction_request");
        if (loadingHandoff) CommitLoadingHandoffToCorrection();
        else ScheduleLoadingReveal(composing, () => correctionPipeline?.InFlight ?? false, "correction");
        correctionWork = correctionPipeline!.ScheduleAnalyzeAsync(composing, modelText);
    }

    private void CorrectionReady(ParagraphEdit edit)
    {
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => CorrectionReady(edit));
            return;
        }
        if (disposed) return;
        FinishLoadingThen(_ => PresentCorrection(edit));
    }

    private void PresentCorrection(ParagraphEdit edit)
    {
        if (RejectedByQuota(edit.SuggestionId)) return;
        var sample = monitor.Latest;
        var live = sample?.Observation.Context;
        long foreground = ForegroundValue(PInvoke.GetForegroundWindow());
        if (sample is null || live is null
            || !CorrectionPresentationPolicy.CanDeliver(edit, live, state.IsPaused, auth.AllowsResult(edit.SuggestionId),
                sample.Generation, monitor.Generation, foreground, Stopwatch.GetElapsedTime(sample.StartedAt))
            || !gating.IsEnabled(AssistFeature.Correction, live.Snapshot)
            || pendingCompletion is not null || pendingProactive is not null || rephraseSession is not null)
        {
            RecordDrop(edit.SuggestionId, "stale_input");
            DropOrphanedLoadingIndicator();
            return;
        }
        pendingEdit = edit;
        if (FieldVisibleForPaint(live.Snapshot))
        {
            renderer.ShowCorrection(live.Snapshot, edit);
            Painted(live.Snapshot);
            suggestionEvents.RecordShown(edit.SuggestionId);
            LocalMemory.Shared.SuggestionShown(edit.SuggestionId, WebsiteSurfaceKey(live), "correction", edit.FinalText);
        }
        DevelopmentDiagnostics.State("correction.result", "visible",
            $"app={live.Snapshot.Application.Id} issues={edit.Issues.Count} finalChars={edit.FinalText.Length}");
    }

    private void CorrectionEndedWithoutResult(CompletionResult result, bool validated)
    {
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => CorrectionEndedWithoutResult(result, validated));
            return;
        }
        if (disposed) return;
        var shownOver = loadingSnapshot;
        FinishLoadingThen(showing =>
        {
            // A drawn balloon answers a checked paragraph with "nothing to correct" before it goes.
            if (showing && validated && result.IsEmpty && shownOver is not null)
            {
                renderer.ShowNoResult(shownOver);
                ScheduleNoResultDismiss();
                return;
            }
            DropOrphanedLoadingIndicator();
        });
    }

    private void CorrectionDiscarded(string suggestionId, string reason) => RecordDrop(suggestionId, reason);

    // --- Keystrokes -------------------------------------------------------------------------

    /// <summary>
    /// A key the keyboard hook let through to the application, with the time it arrived on the
    /// hook's thread; everything else runs on the UI thread.
    /// </summary>
    private void KeyObserved(int virtualKey, KeyModifiers modifiers, long pressedAt)
    {
        if (disposed) return;
        var at = Stopwatch.GetElapsedTime(clockOrigin, pressedAt);
        var intent = KeystrokeInterceptor.Intent(virtualKey, modifiers);
        window.Dispatcher.BeginInvoke(() => KeyArrived(virtualKey, modifiers, intent, at));
    }

    private void KeyArrived(int virtualKey, KeyModifiers modifiers, KeyIntent intent, TimeSpan at)
    {
        if (disposed || intent == KeyIntent.None) return;
        // A caret key pressed with Alt over a reply nobody typed into puts the reply away before
        // the caret leaves the conversation.
        if (pendingProactive is { } shown && KeySavesProactiveReply(virtualKey, intent, modifiers, shown, ProactiveDraftTyped))
            SaveProactiveForReturn();
        lastKeystrokeAt = at;
        CancelReadableCanvasApplyOnInput(Volatile.Read(ref readableCanvasApplyCancellation));
        if (intent == KeyIntent.Return && !modifiers.HasFlag(KeyModifiers.Shift))
            lastSendGesture = (SendGesture.Return, at);
        var timing = observedInput is { } input ? AppContextRegistry.Profile(input.Snapshot).Timing : new TimingProfile();
        switch (intent)
        {
            case KeyIntent.Character:
                pendingKeys.Add(new PendingKey(GhostKeystrokeReducer.Key.Character, at));
                Arm(IdleArmingPolicy.TextKey(at, timing), "typed");
                break;
            case KeyIntent.Backspace:
                pendingKeys.Add(new PendingKey(GhostKeystrokeReducer.Key.Backspace, at));
                Arm(IdleArmingPolicy.TextKey(at, timing), "deleted");
                break;
            case KeyIntent.ForwardDelete:
                pendingKeys.Add(new PendingKey(GhostKeystrokeReducer.Key.ForwardDelete, at));
                Arm(IdleArmingPolicy.TextKey(at, timing), "deleted");
                break;
            case KeyIntent.Return:
                // A line break is typed text; a send empties the field, which the read explains.
                pendingKeys.Add(new PendingKey(GhostKeystrokeReducer.Key.Character, at));
                Arm(IdleArmingPolicy.TextKey(at, timing), "return");
                break;
            default:
                Arm(IdleArmingPolicy.NonTextKey(arms, at), "caret");
                break;
        }
        if (intent is KeyIntent.Character or KeyIntent.Backspace or KeyIntent.ForwardDelete or KeyIntent.Return)
        {
            activityWarm.NoteUserText();
            // The coachmark waits for the typing to pause.
            if (coachmarkShownOver is null && rephraseCoachmark.IsArmed(DateTimeOffset.Now) && CoachmarkUnavailableReason() is null)
                coachmarkDueAt = at + CoachmarkWaitInterval;
        }
    }

    /// <summary>Input while a readable canvas write runs stops that write.</summary>
    private static void CancelReadableCanvasApplyOnInput(CancellationTokenSource? guard)
    {
        try
        {
            guard?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A write into a readable canvas document publishes its own cancellation source, so a key or
    /// wheel turn from the user stops it; other writes run unguarded.
    /// </summary>
    private CancellationTokenSource? GuardReadableCanvasApply(TextSnapshot target)
    {
        if (!target.FieldSignals.ReadableCanvasDocument) return null;
        var guard = new CancellationTokenSource();
        Volatile.Write(ref readableCanvasApplyCancellation, guard);
        return guard;
    }

    // --- Timing helpers ---------------------------------------------------------------------

    private bool WithinAppSwitchCooldown() =>
        appSwitchedAt != 0 && Stopwatch.GetElapsedTime(appSwitchedAt) < AppSwitchCooldown;

    private bool WithinCorrectionApplyCooldown() =>
        lastAppliedAt != 0 && Stopwatch.GetElapsedTime(lastAppliedAt) < CorrectionApplyCooldown;

    /// <summary>A Return that moved the caret into a new paragraph holds corrections back a while.</summary>
    private bool WithinNewlineCaretMove(TimingProfile timing) =>
        newlineMovedCaretAt != 0 && Stopwatch.GetElapsedTime(newlineMovedCaretAt) < timing.CorrectionPreemptDelay;

    /// <summary>With a completion on screen, timers that came due are spent, not fired.</summary>
    private void SpendTimersBehindCompletion(TimingProfile timing)
    {
        var now = Now;
        var (afterCompletion, _) = IdleArmingPolicy.CompletionTick(arms, now, timing, true, false, false);
        var (afterCorrection, _) = IdleArmingPolicy.CorrectionTick(afterCompletion, now, timing,
            new IdleArmingPolicy.CorrectionCheck(false, true, false, false, false));
        arms = afterCorrection;
    }

    private void LogTimerStep(string kind, string? skipReason)
    {
        if (skipReason is null) return;
        if (ShouldLogObservation(kind + ".timer", skipReason))
            DevelopmentDiagnostics.Debug(kind + ".check", "skipped", "reason=" + skipReason);
    }

    private void LogReadyObservation(ObservationSample sample, TextSnapshot snapshot, ParagraphDraftSnapshot? paragraph)
    {
        window.UpdateObservation("Observing " + snapshot.Application.Name, snapshot, sample.DurationMs);
        if (ShouldLogObservation("observation", "ready app=" + snapshot.Application.Id))
        {
            DevelopmentDiagnostics.State("observation", "ready",
                $"app={snapshot.Application.Id} paragraphChars={paragraph?.ParagraphText.Length ?? 0}");
        }
    }

    /// <summary>A pass that found no fresh sample: the send watcher counts it as held back.</summary>
    private void NoteHeldBackCheck() => sendChecks.Note(lastSendGesture, Now, true);

    // --- The proactive heartbeat ------------------------------------------------------------

    /// <summary>
    /// One proactive check over the read field. True when the pass is taken: a request was
    /// started for a new message.
    /// </summary>
    private bool ProactiveHeartbeat(WritingContext composing, long startedAt)
    {
        if (burstUntil is { } until && Now >= until)
        {
            burstUntil = null;
            refresh.Interval = ProactiveHeartbeatInterval;
        }
        sendChecks.Note(lastSendGesture, Now, false);
        var tick = proactiveDetector.Check(ProactiveReadingsFor(composing, startedAt));
        if (ShouldLogObservation("proactive.check", tick.Decision))
            DevelopmentDiagnostics.Debug("proactive.check", tick.Decision);
        if (tick.StartSettleBurst) StartProactiveBurst();
        if (tick.DropVisibleSuggestion && pendingProactive is not null)
            DropPendingCompletion("proactive_check_dropped");
        if (tick.ReturnedToHandledConversation && pendingProactive is null)
            RestoreProactiveForReturn(composing);
        if (tick.FireContext is null) return false;
        FireProactive(composing);
        return ProactiveRequestInFlight;
    }

    /// <summary>The detector reads the field faster for a moment, as after a switch of conversation.</summary>
    private void StartProactiveBurst()
    {
        if (disposed) return;
        burstUntil = Now + ProactiveBurstLength;
        refresh.Interval = ProactiveBurstInterval;
    }

    /// <summary>Everything the proactive detector and the memory read of one field.</summary>
    private ProactiveReadings ProactiveReadingsFor(WritingContext context, long startedAt)
    {
        var snapshot = context.Snapshot;
        var application = snapshot.Application;
        var profile = AppContextRegistry.Profile(snapshot);
        var provider = AppContextRegistry.ProviderFor(snapshot);
        var read = new ProviderRead(snapshot, context.Tree);
        var surfaceKey = WebsiteSurfaceKey(context);
        var now = Now;
        return new ProactiveReadings
        {
            ReachableAnywhere = FeatureGate.IsReachableAnywhere(AssistFeature.Proactive, gating.Policy.Settings),
            ApplicationEnabled = gating.IsEnabled(AssistFeature.Proactive, application, application.BrowserHost),
            CompletionInFlight = completionPipeline?.InFlight ?? false,
            SinceScroll = lastScrollAt is { } scrolled ? now - scrolled : TimeSpan.MaxValue,
            SinceKeystroke = lastKeystrokeAt is { } typed ? now - typed : TimeSpan.MaxValue,
            TypingQuiet = profile.Timing.TypingQuiet,
            HasTextField = true,
            Suggestible = InputFieldClassifier.IsSuggestible(snapshot.FieldSignals),
            IsDocumentApplication = AppBehaviorRegistry.IsDocumentComposition(application),
            FieldKey = ProactiveFieldKey(snapshot),
            FieldPlace = FieldPlaceOf(snapshot),
            Value = snapshot.Text,
            ValueIsPlaceholder = snapshot.ShowingPlaceholder,
            DraftIsAutoMention = provider is null ? null : value => DraftIsAutoMention(provider, value, read),
            FormatsDocumentBody = provider?.FormatsDocumentBody ?? false,
            HasDraftAboveHistory = provider is null ? null : provider.HasDraftAboveHistory,
            MemoryDraftText = provider is null ? null : text => MemoryDraft(provider, read, text),
            RequiresConfirmedEmptyDraft = provider?.RequiresConfirmedEmptyDraft ?? false,
            SuppressesProactive = provider is null ? null : value => SuppressesProactive(provider, read, value),
            ComposingReply = provider?.IsComposingReply(read) ?? false,
            RequireLatestMessageVisible = profile.Proactive.RequireLatestMessageVisible,
            ScrolledAwayFromLatest = profile.Proactive.RequireLatestMessageVisible
                && LatestMessageVisibility.IsScrolledAway(context.Tree, profile),
            GhostVisible = pendingProactive is not null && renderer.IsPresented,
            WindowContext = context.Context,
            WindowTitle = application.WindowTitle,
            GenericWebsite = AppContextRegistry.IsGenericWebsite(snapshot),
            SurfaceKey = surfaceKey,
            BrowserHost = application.BrowserHost,
            ApplicationId = application.Id,
            ApplicationName = application.Name,
            IsBrowser = AppAllowlist.IsBrowser(application.Id),
            PageUrl = WebsitePageUrl(context),
            HasProvider = provider is not null,
            MemorySurfaceKey = surfaceKey,
            MemoryAllowed = () => gating.MemoryLearnsIn(application, application.BrowserHost),
            MemoryEvidence = () => MemoryChatIdentity(context, provider, read),
            MemoryPersonEvidence = () => MemoryChatPerson(provider, read),
            MemoryThreadHeading = () => MemoryThreadHeading(provider, read),
            HasContextProvider = AppContextRegistry.HasProvider(snapshot),
            MinimumContextCharacters = profile.Context.MinimumContextLength,
            RequiresSettleConfirmation = profile.Proactive.RequiresSettleConfirmation,
            Now = now,
            LastKeystrokeAt = lastKeystrokeAt,
            LastGesture = lastSendGesture,
            ReadStartedAt = Stopwatch.GetElapsedTime(clockOrigin, startedAt),
            GestureHeldBackAt = sendChecks.HeldBackAt(lastSendGesture),
        };
    }

    // --- The local memory -------------------------------------------------------------------

    /// <summary>The draft of a changed input is given to the memory's send watcher.</summary>
    private void FeedMemoryDraft(WritingContext composing, long startedAt) =>
        proactiveDetector.FeedDraft(ProactiveReadingsFor(composing, startedAt));

    /// <summary>
    /// The field the user wrote in left: its draft is used up, sent or not, and when its window
    /// stays, the window is read once more to confirm the send.
    /// </summary>
    private void MemoryFieldLeft(FieldLeft left, AccessibilityObservation observation, long startedAt)
    {
        if (observedInput is not { } last || last.Snapshot.Field != left.Field) return;
        proactiveDetector.FeedGone(ProactiveReadingsFor(last, startedAt), ProactiveFieldKey(last.Snapshot));
        leftWindowField = left.WindowRemains ? (last, Now) : null;
    }

    /// <summary>The window a field left is read as soon as a read of it arrives.</summary>
    private void TakeLeftWindowRead()
    {
        if (leftWindowField is not { } left) return;
        if (Now - left.LeftAt > LeftWindowReadWait)
        {
            leftWindowField = null;
            return;
        }
        if (monitor.Latest is not { } sample || sample.Observation.Context is not { } read
            || read.Snapshot.Field.WindowHandle != left.Field.Snapshot.Field.WindowHandle
            || read.Context.Length == 0)
            return;
        leftWindowField = null;
        proactiveDetector.ReadLeftWindow(ProactiveReadingsFor(read, sample.StartedAt));
    }

    /// <summary>With no field read, a left window still in front waits for its read; one that went stops waiting.</summary>
    private void AskLeftWindowRead()
    {
        if (leftWindowField is not { } left) return;
        if (left.Field.Snapshot.Field.WindowHandle != ForegroundValue(PInvoke.GetForegroundWindow()))
            leftWindowField = null;
    }

    // --- Fields on screen -------------------------------------------------------------------

    /// <summary>The field's key for the proactive and memory bookkeeping.</summary>
    private static string ProactiveFieldKey(TextSnapshot snapshot) =>
        $"{snapshot.Field.ProcessId}|{snapshot.Field.WindowHandle}|{snapshot.Field.RuntimeId}";

    private static MemoryFieldPlace FieldPlaceOf(TextSnapshot snapshot)
    {
        var frame = FieldFrameInPoints(snapshot);
        return new MemoryFieldPlace(snapshot.FieldSignals.ControlType, frame.X, frame.Y, frame.Width, frame.Height);
    }

    /// <summary>The field's bounds in points, as the overlay places itself.</summary>
    private static ScreenRect FieldFrameInPoints(TextSnapshot snapshot)
    {
        var scale = snapshot.PixelsPerPoint > 0 ? snapshot.PixelsPerPoint : 1;
        var bounds = snapshot.FieldBounds;
        return new ScreenRect(bounds.X / scale, bounds.Y / scale, bounds.Width / scale, bounds.Height / scale);
    }

    /// <summary>Only a field whose window is there, not minimised, and tall enough is painted over.</summary>
    private static bool FieldVisibleForPaint(TextSnapshot snapshot)
    {
        var window = new HWND((nint)snapshot.Field.WindowHandle);
        return PInvoke.IsWindow(window) && !PInvoke.IsIconic(window)
            && SuggestionVisibilityPolicy.InputFrameVisible(FieldFrameInPoints(snapshot));
    }

    /// <summary>A paint landed: the visibility tracker measures motion from here.</summary>
    private void Painted(TextSnapshot snapshot)
    {
        lastRenderedFrame = FieldFrameInPoints(snapshot);
        restorePending = false;
    }

    private void StopVisibilityTracker()
    {
        tracker = tracker.Stopped;
        restorePending = false;
        keysReleased = false;
        staleRenderRetries = 0;
        pendingWindowTitle = "";
        pendingFieldRead = null;
    }

    /// <summary>A canvas body read through its collapsed hit-test proxy, whose draft the native reads supply.</summary>
    private static bool NativeCanvasProxyGetsSuggestions(TextSnapshot snapshot) =>
        snapshot.FieldSignals.CanvasTextTarget && snapshot.CanonicalCollapsedCanvasProxy;

    /// <summary>A native-canvas suggestion whose draft still sits where it was read survives the features-off pass.</summary>
    private bool NativeSuggestionStillAtItsSource(TextSnapshot snapshot)
    {
        var origin = pendingCompletion?.LiveOrigin.Snapshot ?? pendingEdit?.Request.Origin.Snapshot;
        return origin?.NativeCanvasDraft is { } draft
            && snapshot.NativeCanvasOrigin is { } live
            && live.Caret == draft.Origin.Caret
            && live.FocusEpoch == draft.Origin.FocusEpoch
            && live.ViewportEpoch == draft.Origin.ViewportEpoch;
    }

    // --- Accepting --------------------------------------------------------------------------

    /// <summary>
    /// The read an accept judges: the sample's own field, or, when the sample is too old, a
    /// shortcut read of the same field still in front. <paramref name="elsewhere"/> tells the
    /// latter, which carries no sample age.
    /// </summary>
    private WritingContext? AcceptanceRead(ObservationSample? sample, WritingContext origin, long foreground, out bool elsewhere)
    {
        elsewhere = false;
        if (sample?.Observation.Context is { } live) return live;
        if (monitor.ShortcutCandidate?.Observation.Context is { } candidate
            && candidate.Snapshot.Field == origin.Snapshot.Field
            && candidate.Snapshot.Field.WindowHandle == foreground)
        {
            elsewhere = true;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// A collapsed canvas proxy read at a native draft's own origin stands for that draft, whose
    /// text it cannot show; any other read is judged as it is.
    /// </summary>
    private static WritingContext? NativeAcceptanceContext(WritingContext? read, WritingContext origin)
    {
        if (read is null || origin.Snapshot.NativeCanvasDraft is not { } draft || read.Snapshot.NativeCanvasDraft is not null)
            return read;
        return read.Snapshot.CanonicalCollapsedCanvasProxy
            && read.Snapshot.NativeCanvasOrigin is { } live
            && live.Caret == draft.Origin.Caret
            && live.FocusEpoch == draft.Origin.FocusEpoch
            && live.ViewportEpoch == draft.Origin.ViewportEpoch
                ? origin
                : read;
    }

    private async Task ApplyProactiveAsync(ProactiveEdit edit, CancellationToken token, Action replayTab)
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
            DevelopmentDiagnostics.Failure("proactive.apply", exception, startedAt);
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
            // The conversation is answered: the detector waits for the next message.
            proactiveDetector.NoteAnswered(edit.Request.Origin.Context, ProactiveFieldKey(edit.LiveOrigin.Snapshot),
                edit.LiveOrigin.Snapshot.Application.WindowTitle, Now);
            DevelopmentDiagnostics.Applied("proactive reply",
                HostInputAdapterRegistry.Mechanism(edit.LiveOrigin.Snapshot, edit.LiveOrigin, edit.FinalText),
                edit.FinalText.Length - edit.Length, startedAt);
        }
        else if (!disposed)
        {
            DevelopmentDiagnostics.Error("proactive.apply", outcome.ToString().ToLowerInvariant());
            ReplayTabIfDeclined(outcome, (nint)edit.LiveOrigin.Snapshot.Field.WindowHandle, replayTab,
                edit.LiveOrigin.Snapshot.NativeCanvasDraft is not null);
        }

        observedInput = null;
        if (!disposed) monitor.Invalidate(state.IsPaused);
    }

    private void RecordAppliedSuggestion(WritingContext origin, string text)
    {
        appliedSuggestionOrigin = origin;
        appliedSuggestionText = text;
    }

    private void RecordDrop(string? suggestionId, string reason)
    {
        if (suggestionId is null) return;
        suggestionEvents.RecordDiscard(suggestionId, reason);
    }

    // --- Manual proactive -------------------------------------------------------------------

    /// <summary>Why a manual reply would not be asked for or shown in this field, or null.</summary>
    private string? ManualProactiveDeclineReason(WritingContext? live) =>
        ManualProactivePolicy.FieldDeclineReason(live, gating.Policy)
        ?? (ManualProactivePolicy.HasEmptyDraft(live!.Snapshot.Text, UnreadTyping) ? null : "draft");

    /// <summary>
    /// Starts a reply for the field in front on the user's press: a blank website field is judged
    /// first, any other field asks at once. False when nothing was started.
    /// </summary>
    private async Task<bool> TryTriggerManualProactiveAsync()
    {
        if (!window.Dispatcher.CheckAccess())
            return await window.Dispatcher.InvokeAsync(TryTriggerManualProactiveAsync).Task.Unwrap();
        if (!CanHoldManualProactiveTab()) return false;
        var latest = monitor.Latest;
        var origin = (latest?.Observation.Context is not null ? latest : monitor.ShortcutCandidate)?.Observation.Context;
        if (origin is null) return false;
        manualProactiveStarting = true;
        try
        {
            if (IsBlankWebsite(origin)) return await TryManualWebsiteAsync(origin);
            if (ManualProactiveDeclineReason(origin) is { } reason)
            {
                DevelopmentDiagnostics.Skipped("proactive.manual", reason);
                return false;
            }
            if (!EnsurePipelines() || engine is null)
            {
                DevelopmentDiagnostics.Error("proactive.manual", "engine_unavailable");
                return false;
            }
            CancelSuggestions("manual_proactive", discardVariants: true);
            StartProactive(origin, manual: true);
            return true;
        }
        finally
        {
            manualProactiveStarting = false;
        }
    }

    // --- Rephrase ---------------------------------------------------------------------------

    /// <summary>
    /// Starts a rephrase of the paragraph, or of the selection, in front. A selection the field
    /// cannot show (a canvas document, a host whose value misreads it) is copied first.
    /// </summary>
    private bool TriggerRephrase(Action replay)
    {
        if (!window.Dispatcher.CheckAccess()) return window.Dispatcher.Invoke(() => TriggerRephrase(replay));
        if (disposed || applying || rephraseStarting || state.IsPaused || !auth.IsAllowedToUse("rephrase") || !GenerationAllowed)
            return false;
        var latest = monitor.Latest;
        var origin = (latest?.Observation.Context is not null ? latest : monitor.ShortcutCandidate)?.Observation.Context;
        if (RephraseTriggerPolicy.UseDeclineReason(origin, gating.Policy.Allowlist, null, gating.Policy.Pause) is { } reason)
        {
            DevelopmentDiagnostics.Skipped("rephrase.request", reason);
            return false;
        }
        var selected = RephraseSelection.Usable(origin!.Snapshot);
        bool copies = origin.Snapshot.FieldSignals.CanvasTextTarget
            || (origin.Snapshot.SelectionLength > 0 && (selected is null || RephraseSelection.ReadsByCopy(origin.Host.Caret)));
        CancelRephraseCoachmark();
        CancelSuggestions("rephrase_requested", discardVariants: true);
        if (copies)
        {
            rephraseStarting = true;
            _ = StartCopiedRephraseAsync(origin, replay);
            return true;
        }
        StartRephraseSession(origin, selected);
        return true;
    }

    private async Task StartCopiedRephraseAsync(WritingContext origin, Action replay)
    {
        bool? handled = null;
        try
        {
            handled = await StartGoogleDocsCanvasRephraseAsync(origin);
        }
        finally
        {
            rephraseStarting = false;
        }
        if (handled is not null || disposed) return;
        // Nothing usable was selected: the paragraph itself, when it can be rephrased, else the key goes back.
        if (origin.Snapshot.FieldSignals.CanvasTextTarget || origin.IsRephraseEligible)
            StartRephraseSession(origin, null);
        else
            replay();
    }

    private void StartRephraseSession(WritingContext origin, string? selected)
    {
        ResetRephraseSession();
        rephraseSession = selected is null
            ? new RephraseSession(origin)
            : new RephraseSession(RephraseSelection.SessionOrigin(origin, selected))
            {
                Selection = new RephraseSelection(selected, selected),
            };
        observedInput = origin;
        rephraseCoachmark.RecordUsed(selected is not null, DateTimeOffset.Now);
        DevelopmentDiagnostics.Notice("rephrase.session", "started",
            $"app={origin.Snapshot.Application.Id} selection={(selected is not null).ToString().ToLowerInvariant()}");
        RequestRephrase(RephraseMode.Improve);
    }

    private void ResetRephraseSession()
    {
        rephraseSession?.Dispose();
        rephraseSession = null;
        rephraseDisplay = null;
        pendingRephrase = null;
        rephraseAwaitingRead = null;
    }

    /// <summary>Whether a Tab press may be held for a rephrase.</summary>
    private bool CanHoldRephraseTab()
    {
        if (disposed || applying || rephraseStarting || manualProactiveStarting || state.IsPaused
            || !auth.IsAllowedToUse("rephrase"))
            return false;
        var latest = monitor.Latest;
        var sample = latest?.Observation.Context is not null ? latest : monitor.ShortcutCandidate;
        var sinceStarted = sample is null ? TimeSpan.MaxValue : Stopwatch.GetElapsedTime(sample.StartedAt);
        var foreground = ForegroundValue(PInvoke.GetForegroundWindow());
        var policy = gating.Policy;
        // Text this assistant just wrote is judged as written while the field settles.
        var reason = RephraseTriggerPolicy.Unsettled(latest?.Observation.Category)
            && appliedSuggestionOrigin is { } applied && appliedSuggestionText is { } written && lastAppliedAt != 0
                ? RephraseTriggerPolicy.WrittenHoldDeclineReason(applied.Snapshot, written, policy.Allowlist, foreground,
                    Stopwatch.GetElapsedTime(lastAppliedAt), null, policy.Pause)
                : RephraseTriggerPolicy.HoldDeclineReason(sample?.Observation.Context, policy.Allowlist,
                    sample?.Generation ?? -1, monitor.Generation, foreground, sinceStarted, null, policy.Pause);
        if (reason is not null)
        {
            DevelopmentDiagnostics.Debug("keyboard.tab", "rephrase_hold_declined", "reason=" + reason);
        }
        return reason is null;
    }

    /// <summary>
    /// Paints the rephrase card, and remembers what it shows; the same card again is not repainted.
    /// </summary>
    private void ShowRephrase(
        TextSnapshot snapshot, string original, string body, RephraseMode mode, bool canApply, bool unchanged,
        bool loading, string? ghost, IReadOnlyList<WritingIssue>? issues = null, string? suggestionId = null)
    {
        var display = new RephraseDisplay(body, mode, canApply, unchanged, loading, ghost, issues ?? [], suggestionId);
        if (rephraseDisplay == display && renderer.IsPresented) return;
        rephraseDisplay = display;
        if (!renderer.OwnsKeyboard && !FieldVisibleForPaint(snapshot)) return;
        renderer.ShowRephrase(snapshot, original, body, ghost ?? "", issues ?? [], mode, canApply, unchanged);
        Painted(snapshot);
    }

    /// <summary>Where the card of a session is painted: its own origin.</summary>
    private static TextSnapshot RephrasePaintSnapshot(RephraseSession session) => session.Origin.Snapshot;

    /// <summary>The live read of the session's own field, unless the session is a selection's.</summary>
    private static TextSnapshot RephraseLiveSnapshot(RephraseSession session, TextSnapshot live) =>
        session.Selection is null && live.Field == session.Origin.Snapshot.Field ? live : session.Origin.Snapshot;

    /// <summary>A result parked for a read is presented now, read or not.</summary>
    private void PresentRephraseAwaitingRead()
    {
        if (rephraseAwaitingRead is not { } waiting) return;
        rephraseAwaitingRead = null;
        PresentRephrase(waiting.Session, waiting.Request, waiting.Result, readWaited: true);
    }

    // --- The rephrase coachmark -------------------------------------------------------------

    /// <summary>Why the rephrase action cannot run now, or null.</summary>
    private string? CoachmarkUnavailableReason() =>
        RephraseCoachmark.UnavailableReason(state.IsPaused, auth.IsAllowedToUseAI, auth.IsAllowedToUse("rephrase"),
            CapInfo?.ResetsAt, DateTimeOffset.UtcNow);

    /// <summary>The field the coachmark would teach over: a read begun after the last keystroke.</summary>
    private WritingContext? CoachmarkField()
    {
        if (monitor.Latest is not { } sample || sample.Observation.Context is not { } field) return null;
        return lastKeystrokeAt is not { } typed || Stopwatch.GetElapsedTime(clockOrigin, sample.StartedAt) >= typed
            ? field
            : null;
    }

    private void MaybeShowRephraseCoachmark()
    {
        if (CoachmarkUnavailableReason() is not null || CoachmarkField() is not { } field) return;
        // The typing must still be paused, and nothing else of ours on screen.
        if (lastKeystrokeAt is { } typed && Now - typed < CoachmarkWaitInterval - CoachmarkIdleTolerance) return;
        if (renderer.IsPresented || AnySuggestionPending || LoadingUnderWay) return;
        var now = DateTimeOffset.Now;
        var check = rephraseCoachmark.CheckField(field, gating.Policy.Allowlist);
        if (!check.Passes)
        {
            if (ShouldLogObservation("rephrase.coachmark", check.SkipReason!))
                DevelopmentDiagnostics.Debug("rephrase.coachmark", "skipped", $"reason={check.SkipReason} {check.Details}");
            return;
        }
        if (rephraseCoachmark.PhaseAt(now) is not { } phase) return;
        var hints = rephraseCoachmark.Hints(now, RephraseCoachmark.DraftCharacters(field.Paragraph), check.Placement);
        if (hints.Count == 0) return;
        if (renderer.ShowRephraseCoachmark(field.Snapshot, RephraseCoachmark.ShowOrder(hints, Random.Shared.NextDouble())) is not { } shown)
            return;
        rephraseCoachmark.RecordShown(phase, now);
        coachmarkShownOver = field;
        DevelopmentDiagnostics.State("rephrase.coachmark", "shown",
            $"hint={RephraseCoachmark.Name(shown)} phase={RephraseCoachmark.Name(phase)} {check.Details}");
    }

    private void HideRephraseCoachmark()
    {
        coachmarkShownOver = null;
        renderer.HideRephraseCoachmark();
    }

    private void CancelRephraseCoachmark()
    {
        coachmarkDueAt = null;
        HideRephraseCoachmark();
    }

    // --- Loading ----------------------------------------------------------------------------

    private void CancelLoadingReveal()
    {
        loadingReveal?.Cancel();
        loadingReveal?.Dispose();
        loadingReveal = null;
    }

    /// <summary>Stops every loading reveal, hold and hand-off; a drawn balloon is left to its owner.</summary>
    private void CancelLoadingState()
    {
        CancelLoadingReveal();
        loadingHold?.Cancel();
        loadingHold?.Dispose();
        loadingHold = null;
        EndLoadingHandoff();
        loadingShownAt = 0;
        loadingSnapshot = null;
        loadingContext = null;
        loadingIsProactive = false;
    }

    // --- Cancelling -------------------------------------------------------------------------

    /// <summary>
    /// Takes down everything shown or on its way. <paramref name="dismissShortcutChop"/> also
    /// forgets the input read and the keys queued for it, so the next pass starts afresh;
    /// <paramref name="discardVariants"/> reports a shown suggestion as thrown away, and
    /// <paramref name="settle"/> ends it with no report.
    /// </summary>
    private void CancelSuggestions(string reason, bool dismissShortcutChop = false, bool discardVariants = false, bool settle = false)
    {
        var shownId = ShownSuggestionId;
        bool hadAnything = AnySuggestionPending || AnyRequestInFlight || LoadingUnderWay || renderer.IsPresented;
        var loss = unshownProactive.Cancel(reason, proactiveDetector, Now);
        if (loss is not UnshownProactiveLoss.None)
            DevelopmentDiagnostics.NoticeLineFor("controller",
                UnshownProactiveLine("cancelled", loss == UnshownProactiveLoss.AskedAgain) + " (reason=" + reason + ")");
        completionPipeline?.Cancel();
        correctionPipeline?.Cancel();
        proactiveCancellation?.Cancel();
        CancelLoadingState();
        completionResultPending = false;
        pendingCompletion = null;
        pendingEdit = null;
        pendingProactive = null;
        proactiveVariants = null;
        if (rephraseSession is { } session)
        {
            if (renderer.OwnsKeyboard) renderer.ReleaseKeyboard(session.Origin.Snapshot.Field.WindowHandle);
            ResetRephraseSession();
        }
        pendingRephrase = null;
        StopVisibilityTracker();
        if (shownId is not null)
        {
            if (settle) engine?.SettleWithoutEvent(shownId);
            else if (discardVariants) suggestionEvents.RecordDiscard(shownId, "client_rejected");
        }
        coachmarkShownOver = null;
        renderer.Dismiss();
        if (dismissShortcutChop)
        {
            observedInput = null;
            pendingKeys.Clear();
        }
        if (hadAnything) DevelopmentDiagnostics.State("suggestion", "cancelled", "reason=" + reason);
    }

    /// <summary>Drops the completion or reply on screen, and the balloon with it.</summary>
    private void DropPendingCompletion(string reason)
    {
        RecordDrop(pendingCompletion?.SuggestionId ?? pendingProactive?.SuggestionId, "stale_input");
        bool had = pendingCompletion is not null || pendingProactive is not null || LoadingUnderWay;
        pendingCompletion = null;
        pendingProactive = null;
        proactiveVariants = null;
        ghost = new("", "", "", false);
        pendingKeys.Clear();
        StopVisibilityTracker();
        CancelLoadingState();
        renderer.Dismiss();
        if (had) DevelopmentDiagnostics.State("suggestion.result", "dropped", "reason=" + reason);
    }

    /// <summary>A result held for an earlier turn steps back for the newer request.</summary>
    private void GiveWayToNewer(string reason)
    {
        if (unshownProactive.GiveWay())
            DevelopmentDiagnostics.NoticeLineFor("controller",
                "proactive result gave way before it was shown (reason=" + reason + ")");
    }

    /// <summary>
    /// Escape with something of ours on screen takes it down; otherwise the key is the app's. Read
    /// on the keyboard hook's thread too, so the overlay is asked without its dispatcher.
    /// </summary>
    private SuggestionDismissal.Pending EscapePending() =>
        new(renderer.PresentedAnyThread || rephraseSession is not null || loadingShownAt != 0,
            AnyRequestInFlight || rephraseStarting || manualProactiveStarting,
            coachmarkShownOver is not null);

    private bool TryDismissFromEscape()
    {
        if (!window.Dispatcher.CheckAccess()) return window.Dispatcher.Invoke(TryDismissFromEscape);
        var pending = EscapePending();
        var judgement = SuggestionDismissal.Escape(pending, true, true);
        if (judgement.Cancels)
        {
            if (pending.Shown && (pendingProactive is not null || pendingCompletion is not null)) suppression.MarkIgnored();
            HideAndClear("escape");
        }
        if (judgement.HidesCoachmark) CancelRephraseCoachmark();
        return judgement.Consumed;
    }

    /// <summary>The card's own close: everything shown goes.</summary>
    private void DismissFromClose()
    {
        if (disposed) return;
        HideAndClear("closed");
    }

    // --- App switches -----------------------------------------------------------------------

    private void RecordAppSwitch()
    {
        appSwitchedAt = Stopwatch.GetTimestamp();
        suppression.ResetOnAppSwitch();
    }

    /// <summary>
    /// Another app took the foreground: a shown reply is put away for the return, everything else
    /// is cleared. <paramref name="classicPause"/> also suspends the detector's conversation.
    /// </summary>
    private void ClearForAppSwitch(bool classicPause)
    {
        if (disposed) return;
        RecordAppSwitch();
        pendingKeys.Clear();
        if (pendingProactive is not null)
        {
            PutAwayStaleProactive("app_switch", ProactiveStaleCause.FocusLeft);
            return;
        }
        ForgetCancelledProactive();
        HideAndClear("app_switch", classicPause);
        if (classicPause) proactiveDetector.SuspendForAppSwitch();
    }
}
