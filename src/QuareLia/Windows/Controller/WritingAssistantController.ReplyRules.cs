/*
 * Tears down and rebuilds the suggestion engine, shuts the controller down, and holds the rules
 * for proactive replies: when a shown reply is saved, restored, put away or forgotten, and how
 * website conversations are keyed. DestroyEngine detaches the current engine and pipelines at once
 * and hands them to DisposeRetiredEngineAsync, which waits for their outstanding work before
 * disposing them. SaveProactiveForReturn stores the shown reply in suspendedProactive under
 * ProactiveReturnKey. RestoreProactiveForReturn takes it back under ConversationSurfaceKey, lets
 * ReturnVerdict judge it and repaints it. Most predicates are static and receive all of their
 * state as arguments.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using Windows.Win32;
using Windows.Win32.Foundation;
using MonitoringSentAction = QuareLia.Windows.Monitoring.SentAction;
using MonitoringShortcutHost = QuareLia.Windows.Monitoring.IShortcutHost;

namespace QuareLia.Windows.Controller;

sealed partial class WritingAssistantController : IDisposable, MonitoringShortcutHost
{
    /// <summary>
    /// Turns the handle's pointer into a plain number; unsafe because HWND wraps a raw pointer.
    /// </summary>
    static unsafe long ForegroundValue(HWND window) => (long)window.Value;

    /// <summary>
    /// Returns true only when a category's state changes, and records the new state. For example
    /// ("focus","a") gives true, the same call again gives false, and ("focus","b") gives true.
    /// </summary>
    bool ShouldLogObservation(string category, string state)
    {
        if (observationLogState.TryGetValue(category, out var logged) && logged == state)
            return false;
        observationLogState[category] = state;
        return true;
    }

    /// <summary>
    /// The current pipelines and engine are captured in locals before the fields are nulled, so the
    /// controller has no engine from here on while the retired objects are disposed in the
    /// background.
    /// </summary>
    void DestroyEngine()
    {
        var retiredCorrection = correctionPipeline;
        var retiredCompletion = completionPipeline;
        var retiredEngine = engine;
        if (retiredEngine != null)
            retiredEngine.CapChanged -= engineCapChanged;
        engineCapChanged = null;
        // History clearing starts on the retired engine, and its task joins the wait below.
        var historyCleared = retiredEngine?.ClearConversationHistory() ?? Task.CompletedTask;
        // Disposal waits for all in-flight work. Null task slots become completed tasks, but
        // acceptanceWork and eventWork are used as they are, which is why they are reset to
        // Task.CompletedTask rather than null further down.
        var work = Task.WhenAll(
            correctionWork ?? Task.CompletedTask,
            completionWork ?? Task.CompletedTask,
            rephraseWork ?? Task.CompletedTask,
            proactiveWork ?? Task.CompletedTask,
            acceptanceWork,
            eventWork,
            historyCleared);
        // Handlers are removed before Cancel, so anything the pipeline raises while cancelling no
        // longer reaches this controller.
        if (retiredCorrection != null)
        {
            retiredCorrection.ResultReady -= CorrectionReady;
            retiredCorrection.NoResult -= CorrectionEndedWithoutResult;
            retiredCorrection.Discarded -= CorrectionDiscarded;
            retiredCorrection.Cancel();
        }
        if (retiredCompletion != null)
        {
            retiredCompletion.ResultReady -= CompletionReady;
            retiredCompletion.NoResult -= CompletionEndedWithoutResult;
            retiredCompletion.ProactiveReady -= CompletionProactiveReady;
            retiredCompletion.ProactiveAsked -= CompletionProactiveAsked;
            retiredCompletion.Cancel();
        }
        correctionPipeline = null;
        completionPipeline = null;
        correctionWork = null;
        completionWork = null;
        rephraseWork = null;
        proactiveWork = null;
        acceptanceWork = Task.CompletedTask;
        eventWork = Task.CompletedTask;
        engine = null;
        engineIdentity = null;
        // The disposal task is fire-and-forget and starts only when something was actually
        // retired.
        if (retiredCorrection != null || retiredCompletion != null || retiredEngine != null)
            _ = DisposeRetiredEngineAsync(work, retiredCorrection, retiredCompletion, retiredEngine);
    }

    /// <summary>
    /// Waits for the retired work and ignores its failures so disposal still happens. It then
    /// flushes the engine's unreported data, again ignoring failures, and disposes both pipelines
    /// before the engine.
    /// </summary>
    static async Task DisposeRetiredEngineAsync(Task work, CorrectionPipeline pipeline, CompletionPipeline completion, SuggestionEngine retiredEngine)
    {
        try
        {
            await work;
        }
        catch (Exception)
        {
        }
        if (retiredEngine != null)
        {
            try
            {
                await retiredEngine.FlushUnreportedAsync();
            }
            catch (Exception)
            {
            }
        }
        pipeline?.Dispose();
        completion?.Dispose();
        retiredEngine?.Dispose();
    }

    /// <summary>
    /// Decides whether a swallowed Tab is sent on. Native canvas sources never replay, and
    /// TabApplyPolicy decides per outcome. A replay happens only while the original window is still
    /// in the foreground, so the key is not delivered to a different window.
    /// </summary>
    static unsafe void ReplayTabIfDeclined(EditOutcome outcome, nint windowHandle, Action replayTab, bool nativeCanvasSource = false)
    {
        if (nativeCanvasSource)
        {
            DevelopmentDiagnostics.Notice("keyboard.tab", "kept", "outcome=" + outcome.ToString().ToLowerInvariant() + " source=native_canvas");
            return;
        }
        if (!TabApplyPolicy.ReplaysTab(outcome))
        {
            DevelopmentDiagnostics.Notice("keyboard.tab", "kept", "outcome=" + outcome.ToString().ToLowerInvariant());
            return;
        }
        if ((nint)PInvoke.GetForegroundWindow().Value == windowHandle)
        {
            replayTab();
            return;
        }
        DevelopmentDiagnostics.Skipped("keyboard.tab", "replay_focus_moved", null);
    }

    public void Dispose()
    {
        // Makes Dispose idempotent: a second call does nothing.
        if (disposed)
            return;
        disposed = true;
        // Event sources are detached first so that no new work starts during the shutdown below.
        // The monitor is disposed last, after the hooks.
        NativeCanvasDraftReader.ReadAllowed = null;
        monitor.NativeDraftObserved -= NativeDraftObserved;
        uiStallProbe?.Dispose();
        state.PausedChanged -= PauseChanged;
        auth.Changed -= AuthChanged;
        refresh.Stop();
        ShortcutStore.Shared.Changed -= ShortcutsChanged;
        CancelSuggestions("shutdown", true);
        proactiveDetector.CancelWebsiteClassification();
        judgeEngine.Dispose();
        embeddingEngine.Dispose();
        DestroyEngine();
        interceptor.Dispose();
        mouseClicks?.Dispose();
        renderer.Close();
        DevelopmentDiagnostics.State("writing.controller", "stopped", null);
        foreach (var hook in hooks)
            hook.Dispose();
        monitor.Dispose();
    }

    /// <summary>
    /// A stale proactive reply stays handled only when focus left and a conversation context was
    /// pending.
    /// </summary>
    internal static bool ProactiveStaleKeepsHandled(bool focusLeft, string pendingContext)
        => focusLeft && pendingContext.Length > 0;

    /// <summary>
    /// A kept conversation only suspends the detector for the app switch; otherwise its context for
    /// that surface key is reset.
    /// </summary>
    internal static void ForgetStaleReply(ProactiveDetector detector, string replySurfaceKey, bool keepsHandled)
    {
        if (keepsHandled)
        {
            detector.SuspendForAppSwitch();
            return;
        }
        detector.ResetContext(replySurfaceKey);
    }

    /// <summary>
    /// FocusLeft keeps the reply when there is pending context. OtherConversation additionally
    /// requires that the context is not a website observation, that a reply was shown and that the
    /// draft is empty. Any other cause returns false. For example, OtherConversation with context
    /// "WEBSITE_OBSERVATION\n…" gives false.
    /// </summary>
    internal static bool ProactiveStaleKeepsHandled(ProactiveStaleCause cause, string pendingContext, bool replyShown, bool draftEmpty)
        => cause switch
        {
            ProactiveStaleCause.FocusLeft => pendingContext.Length > 0,
            ProactiveStaleCause.OtherConversation => pendingContext.Length > 0
                && !pendingContext.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal)
                && replyShown
                && draftEmpty,
            _ => false,
        };

    /// <summary>
    /// A null edit, or one with no final text, counts as not shown.
    /// </summary>
    internal static bool ReplyShownForReturn(ProactiveEdit edit)
        => edit?.FinalText is { Length: > 0 };

    /// <summary>
    /// The key is mapped without modifiers, so only a plain caret key qualifies, and only while a
    /// reply is shown over an empty draft.
    /// </summary>
    internal static bool ProactiveReplySavedBeforeCaretKey(int virtualKey, bool replyShown, bool draftEmpty)
        => replyShown && draftEmpty && KeystrokeInterceptor.Intent(virtualKey, KeyModifiers.None) == KeyIntent.Caret;

    /// <summary>
    /// Requires caret intent with Alt held. The key itself is rechecked without modifiers, and
    /// draftTyped is inverted into draftEmpty.
    /// </summary>
    internal static bool KeySavesProactiveReply(int virtualKey, KeyIntent intent, KeyModifiers modifiers, ProactiveEdit reply, bool draftTyped)
        => intent == KeyIntent.Caret
            && modifiers.HasFlag(KeyModifiers.Alt)
            && ProactiveReplySavedBeforeCaretKey(virtualKey, ReplyShownForReturn(reply), !draftTyped);

    /// <summary>
    /// The request's own surface key wins. An empty one falls back to the website key of the live
    /// origin.
    /// </summary>
    internal static string ProactiveReturnKey(ProactiveEdit edit)
        => edit.Request.SurfaceKey.Length > 0 ? edit.Request.SurfaceKey : WebsiteSurfaceKey(edit.LiveOrigin);

    /// <summary>
    /// Only a reply filed under the key `from` is moved to `to`, as a modified copy. A null reply
    /// or one under another key is returned unchanged.
    /// </summary>
    internal static ProactiveEdit RetitledReply(ProactiveEdit edit, string from, string to)
        => edit is { } shown && ProactiveReturnKey(shown) == from
            ? shown with { Request = shown.Request with { SurfaceKey = to } }
            : edit;

    internal static ProactiveEdit RestoredReply(ProactiveEdit saved, WritingContext context)
        => RestoredReply(saved, context, WebsiteSurfaceKey(context));

    /// <summary>
    /// The restored copy is filed under the given surface key and follows the current context as
    /// its live origin.
    /// </summary>
    internal static ProactiveEdit RestoredReply(ProactiveEdit saved, WritingContext context, string surfaceKey)
        => saved with { Request = saved.Request with { SurfaceKey = surfaceKey }, LiveOrigin = context };

    internal static string ConversationSurfaceKey(WritingContext origin, ProactiveDetector detector)
        => detector.SurfaceKeyFor(WebsiteSurfaceKey(origin));

    /// <summary>
    /// A null reply supplies empty context and so is never kept.
    /// </summary>
    internal static bool ConversationReplacedKeepsReply(ProactiveEdit shown, bool draftTyped)
        => ProactiveStaleKeepsHandled(ProactiveStaleCause.OtherConversation, shown?.Request.Origin.Context ?? "", ReplyShownForReturn(shown), !draftTyped);

    void ProactiveConversationReplaced(string from)
        => PutAwayReply(from, "conversation_replaced", "proactive suggestion cleared — another conversation's messages under the same window title");

    /// <summary>
    /// Uses the shown reply's key, or the key of a proactive request when nothing is shown. The
    /// reply is put away only when that key differs from the detector's current conversation.
    /// </summary>
    void ProactiveTwinChatNamed(string left)
    {
        var shown = pendingProactive;
        if (!TwinNamedPutsAwayReply(shown is not null ? ProactiveReturnKey(shown) : proactiveAskedSurfaceKey, proactiveDetector))
            return;
        PutAwayReply(left, "twin_chat_named", "proactive suggestion put away — the title names another chat that reads the same");
    }

    /// <summary>
    /// With a detector, quiet places are looked up by conversation key rather than by the raw
    /// website key.
    /// </summary>
    internal static bool PauseStopsAtQuietPlace(LocalMemory memory, WritingContext origin, ProactiveDetector detector = null)
        => memory.IsQuiet(detector == null ? WebsiteSurfaceKey(origin) : ConversationSurfaceKey(origin, detector));

    /// <summary>
    /// A click puts the reply away only when it lands in the host window outside the composer. A
    /// zero window handle never counts.
    /// </summary>
    internal static bool ClickPutsReplyAway(bool replyShown, nint clickedWindow, nint hostWindow, ScreenRect composer, double x, double y)
        => replyShown && clickedWindow != 0 && clickedWindow == hostWindow && !Inside(composer, x, y);

    /// <summary>
    /// The mirror of the rule above: a click inside the composer of the host window releases the
    /// return hold.
    /// </summary>
    internal static bool ClickReleasesReturnHold(bool held, nint clickedWindow, nint hostWindow, ScreenRect composer, double x, double y)
        => held && clickedWindow != 0 && clickedWindow == hostWindow && Inside(composer, x, y);

    /// <summary>
    /// Prefers the shown reply's live origin. Otherwise the latest field is used only if the
    /// classifier permits completion there.
    /// </summary>
    internal static WritingContext ClickComposer(ProactiveEdit shown, WritingContext latest)
        => shown?.LiveOrigin
            ?? (latest is { } field && InputFieldClassifier.PermitsCompletion(field.Snapshot.Application, field.Snapshot.FieldSignals) ? field : null);

    /// <summary>
    /// The rectangle is half-open. With X=10 and Width=100, x=10 is inside and x=110 is not.
    /// </summary>
    static bool Inside(ScreenRect rect, double x, double y)
        => x >= rect.X && x < rect.X + rect.Width && y >= rect.Y && y < rect.Y + rect.Height;

    internal static bool TwinNamedPutsAwayReply(string replyKey, ProactiveDetector detector)
        => replyKey != detector.CurrentSurfaceKey;

    void PutAwayReply(string key, string reason, string why)
    {
        // There is nothing to put away when no reply or completion is pending and nothing is
        // loading.
        if (pendingProactive == null && pendingCompletion == null && !LoadingUnderWay)
            return;
        // The save reads pendingProactive, so it runs before HideAndClear. A conversation that is
        // not kept is forgotten so it can be asked again.
        bool keep = ConversationReplacedKeepsReply(pendingProactive, ProactiveDraftTyped);
        if (keep)
            SaveProactiveForReturn();
        DevelopmentDiagnostics.NoticeLineFor("controller", why);
        DevelopmentDiagnostics.State("proactive.return", keep ? "kept" : "reset", "cause=" + reason);
        HideAndClear(reason, false);
        if (!keep)
            proactiveDetector.ForgetHandledConversation(key);
    }

    /// <summary>
    /// Builds a predicate that fixes the detector, surface key, live text and time, leaving only
    /// the saved reply's key to vary.
    /// </summary>
    internal static Func<string, bool> SavedReplyOwnedElsewhere(ProactiveDetector detector, string surfaceKey, string live, TimeSpan now)
        => key => detector.ChatOwnsSavedReply(key, surfaceKey, live, now);

    internal static void ForgetStaleResult(ProactiveDetector detector, string requestSurfaceKey)
        => detector.ResetContext(requestSurfaceKey);

    /// <summary>
    /// The request's surface key is passed on only when UnshownProactiveResult.Covers the result;
    /// otherwise null is passed.
    /// </summary>
    internal static bool ForgetDroppedProactive(ProactiveDetector detector, ProactiveAnalysisRequest request, CompletionResult result, TimeSpan now)
        => detector.ForgetLostReply(request.Origin.Context, now, UnshownProactiveResult.Covers(request, result) ? request.SurfaceKey : null);

    /// <summary>
    /// Nothing found, or a busy controller, gives None. A found reply that is showable gives Reply,
    /// and every other case gives Stale. For example, Reply found, not busy, but not showable gives
    /// Stale.
    /// </summary>
    internal static SavedReplyOutcome ReturnVerdict(SavedReplyOutcome found, bool busy, bool showable)
    {
        if (found == SavedReplyOutcome.None || busy)
            return SavedReplyOutcome.None;
        return found == SavedReplyOutcome.Reply && showable ? SavedReplyOutcome.Reply : SavedReplyOutcome.Stale;
    }

    internal static void ForgetReturnedConversation(ProactiveDetector detector)
        => detector.ForgetHandledConversation(detector.CurrentSurfaceKey);

    void ForgetCancelledProactive()
    {
        // While a request is live with nothing shown, the conversation being asked is forgotten.
        // If the proactive task is still running that is the asked key; otherwise it is the
        // detector's current key.
        if (ProactiveAskLive && pendingProactive == null)
        {
            var asking = proactiveWork;
            proactiveDetector.ForgetHandledConversation(asking is { IsCompleted: false } ? proactiveAskedSurfaceKey : proactiveDetector.CurrentSurfaceKey);
        }
        if (unshownProactive.LeaveApp(proactiveDetector))
            DevelopmentDiagnostics.NoticeLineFor("controller", UnshownProactiveLine("cancelled", true) + " (reason=app_switch)");
    }

    internal static string UnshownProactiveLine(string how, bool askAgain)
        => "proactive result " + how + " before it was shown — "
            + (askAgain ? "its conversation will be asked again" : "its conversation was asked again within 10 s already, so it stays answered");

    /// <summary>
    /// Builds "appId|browserHost|page". When the page URL is empty, the window title's conversation
    /// key is used instead. For example, app A with no host and no page gives "A||" followed by
    /// ConversationKey(title).
    /// </summary>
    internal static string WebsiteSurfaceKey(WritingContext context)
    {
        var app = context.Snapshot.Application;
        string page = WebsitePageUrl(context);
        return string.Join("|", app.Id, app.BrowserHost ?? "", page.Length > 0 ? page : ProactiveDetector.ConversationKey(app.WindowTitle));
    }

    /// <summary>
    /// Only browsers contribute a page URL; every other app yields "".
    /// </summary>
    internal static string WebsitePageUrl(WritingContext context)
        => AppAllowlist.IsBrowser(context.Snapshot.Application.Id) ? OutermostWebAreaUrl(context.Tree?.Focused) : "";

    /// <summary>
    /// Unlike WebsitePageUrl, this gives null instead of "" and does not check whether the app is a
    /// browser.
    /// </summary>
    internal static string MemoryChatAddress(WritingContext context)
    {
        string address = OutermostWebAreaUrl(context.Tree?.Focused);
        return string.IsNullOrEmpty(address) ? null : address;
    }

    /// <summary>
    /// Walks from the focused element up to the root. Each web area with an absolute http or https
    /// URL overwrites the result, so the outermost match wins. A null focus gives "".
    /// </summary>
    internal static string OutermostWebAreaUrl(AccessibilityElement focused)
    {
        string url = "";
        for (var element = focused; element != null; element = element.Parent)
        {
            if (element.Role == "AXWebArea"
                && Uri.TryCreate(element.Url, UriKind.Absolute, out var uri)
                && (uri.Scheme == "http" || uri.Scheme == "https"))
                url = element.Url;
        }
        return url;
    }

    /// <summary>
    /// A blank website is a generic website showing a placeholder or an empty draft, with no
    /// composition in progress, in a field that permits website assessment.
    /// </summary>
    static bool IsBlankWebsite(WritingContext context)
        => context != null
            && AppContextRegistry.IsGenericWebsite(context.Snapshot)
            && (context.Snapshot.ShowingPlaceholder || ProactiveComposerWrite.IsEmptyDraft(context.Snapshot.Text))
            && context.Composition == default
            && InputFieldClassifier.PermitsWebsiteAssessment(context.Snapshot.FieldSignals);

    bool CanManuallyAssessWebsite(WritingContext context)
        => IsBlankWebsite(context)
            && !state.IsPaused
            && auth.IsAllowedToUse("proactive")
            && gating.IsEnabled(AssistFeature.Proactive, context.Snapshot.Application, null);

    /// <summary>
    /// Returns false whenever a precondition fails. The rephraseStarting flag stays set across the
    /// awaits and is cleared in finally, even on failure.
    /// </summary>
    async Task<bool> TryManualWebsiteAsync(WritingContext origin)
    {
        if (!CanManuallyAssessWebsite(origin) || origin.Context.Length == 0 || !EnsurePipelines() || engine == null)
            return false;
        rephraseStarting = true;
        try
        {
            var classification = await websiteClassifier.ClassifyAsync(origin.Context, CancellationToken.None);
            // The page check is recorded whatever the classification decided.
            proactiveDetector.NotePageCheck(ProactiveFieldKey(origin.Snapshot), classification?.PermitsProactive ?? false);
            if (disposed || classification?.PermitsProactive != true)
                return false;
            // The field is read again after the classification await. The attempt is abandoned if
            // the field, the surface key or the classification key has changed in the meantime.
            var settled = await monitor.ReadSettledAsync(CancellationToken.None, false);
            if (!CanManuallyAssessWebsite(settled)
                || settled.Snapshot.Field != origin.Snapshot.Field
                || WebsiteSurfaceKey(settled) != WebsiteSurfaceKey(origin)
                || GenericWebsiteObservation.ClassificationKey(WebsiteSurfaceKey(origin), origin.Context)
                    != GenericWebsiteObservation.ClassificationKey(WebsiteSurfaceKey(settled), settled.Context))
                return false;
            StartProactive(settled, classification.Kind, true);
            return true;
        }
        finally
        {
            rephraseStarting = false;
        }
    }

    /// <summary>
    /// The reply is saved together with its variants, ghost state, time and user, under the key it
    /// would be returned to.
    /// </summary>
    void SaveProactiveForReturn()
    {
        var shown = pendingProactive;
        if (shown is null)
            return;
        suspendedProactive.Save(ProactiveReturnKey(shown), shown.Request.Origin.Context, new SuspendedReply(shown, proactiveVariants, ghost), Now, auth.UserId);
        DevelopmentDiagnostics.State("proactive.return", "saved",
            "manual=" + shown.Request.Manual.ToString().ToLowerInvariant() + " typedAlong=" + ProactiveDraftTyped.ToString().ToLowerInvariant());
    }

    SavedReplyOutcome RestoreProactiveForReturn(WritingContext context, string askedContext = null, bool serverSaysSameMessage = false)
    {
        string surfaceKey = ConversationSurfaceKey(context, proactiveDetector);
        string asked = askedContext ?? context.Context;
        // The reply is taken from storage here, before the verdict, using the asked text or the
        // live context.
        var take = suspendedProactive.TakeForReturn(surfaceKey, asked, Now, auth.UserId, serverSaysSameMessage,
            SavedReplyOwnedElsewhere(proactiveDetector, surfaceKey, asked, Now));
        ProactiveEdit restored = take.Reply is { } saved ? RestoredReply(saved.Edit, context, surfaceKey) : null;
        // Because && binds tighter than ||, an in-flight request counts as busy only when the
        // server has not confirmed the same message. Any pending reply or completion always counts
        // as busy.
        bool busy = !serverSaysSameMessage && ProactiveRequestInFlight || pendingProactive != null || pendingCompletion != null;
        // The reply is showable only when it was restored, the result is allowed for this user and
        // it is still valid for the context.
        var verdict = ReturnVerdict(take.Outcome, busy,
            restored != null && auth.AllowsResult(restored.SuggestionId) && ProactiveStillValid(restored, context));
        string how = verdict switch
        {
            SavedReplyOutcome.Reply => "restored",
            SavedReplyOutcome.Stale => "stale",
            _ => take.Outcome == default ? "nothing_saved" : "kept_what_is_on_screen",
        };
        DevelopmentDiagnostics.State("proactive.return", how,
            "found=" + take.Outcome.ToString().ToLowerInvariant()
            + " busy=" + busy.ToString().ToLowerInvariant()
            + (serverSaysSameMessage ? " serverSaysSameMessage=true" : ""));
        if (verdict != SavedReplyOutcome.Reply || restored == null)
            return verdict;
        // If the typed-along text cannot come back, nothing is reinstated even though the verdict
        // remains Reply.
        if (!ProactiveTypingAlong.ComesBack(take.Reply.Typed))
        {
            DevelopmentDiagnostics.State("proactive.return", "typed_along_dropped", $"typedChars={take.Reply.Typed.Original.Length}");
            return verdict;
        }
        // Reinstates the reply, its variants and ghost state, and drops queued keys. It is painted
        // only when the field is visible.
        pendingProactive = restored;
        proactiveVariants = take.Reply.Variants;
        ghost = take.Reply.Typed;
        pendingKeys.Clear();
        if (FieldVisibleForPaint(context.Snapshot))
        {
            PaintProactive(context.Snapshot, restored, false);
            Painted(context.Snapshot);
        }
        return verdict;
    }

    private static readonly TimeSpan RephraseReadWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan KeyTextWindow = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan CoachmarkIdleTolerance = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan CoachmarkReadWait = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CoachmarkWaitInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan ProactiveBurstInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan ProactiveHeartbeatInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan CanvasKeysSettle = TimeSpan.FromMilliseconds(500);
}
