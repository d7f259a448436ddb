using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The ghost-text lifecycle (context → generate → reconcile → display). One
/// request can be active at a time; every point that could fire a stale
/// request checks the generation AND cancels the request in flight.
/// </summary>
public sealed class CompletionPipeline : IDisposable
{
    private static readonly TimeSpan StaleRenderRetryDelay = TimeSpan.FromMilliseconds(20);
    private readonly IWritingContextSource source;
    private readonly ISuggestionEngine engine;

    private CancellationTokenSource? cancellation;
    private long generation;
    private string? lastRequestedDraft;

    public CompletionPipeline(IWritingContextSource source, ISuggestionEngine engine)
    {
        this.source = source;
        this.engine = engine;
    }

    public bool InFlight { get; private set; }

    /// <summary>The context of an un-asked proactive request, while one is
    ///running. Root's timer withholds its polls this long.</summary>
    public string? ProactiveContext { get; private set; }

    public event Action<CompletionEdit>? ResultReady;

    /// <summary>A request ended without ending the paragraph session.
    /// Root clears idle arming only when this request is still current.</summary>
    public event Action<CompletionAnalysisRequest, CompletionResult>? NoResult;

    /// <summary>A proactive request finished and the user has not asked.
    /// Root decides whether to re-arm idle.</summary>
    public event Action<CompletionAnalysisRequest, CompletionResult>? ProactiveReady;

    /// <summary>A proactive request found context and went to the model: Root
    /// treats this as "the model was asked" and stops re-arming idle for the
    /// same writing point. The user did not ask for THIS completion.</summary>
    public event Action<CompletionAnalysisRequest>? ProactiveAsked;

    /// <summary>Predicate supplied by RootViewModel: whether this context was
    /// produced by our own draft staged into host focus by a paste-chat send or a
    /// conversation-row click. That text is in the conversation, so the model
    /// reads it as the other person and answers it; a proactive re-arm on the
    /// same context would resurface exactly what the user just sent or accepted.</summary>
    public Func<string, AppIdentity, bool>? ShouldSkipProactive { get; set; }

    /// <summary>Predicate supplied by RootViewModel: the "Suggest when I stop
    /// writing" switch (General settings → MonitoringSettings.ProactiveSuggestions).
    /// Read fresh at every (idle) completion request, so flipping it off takes
    /// effect on the next present cycle. When off, a blank-draft request is
    /// skipped BEFORE the model is ever consulted — no proactive re-arm, no
    /// LLM round trip.</summary>
    public Func<AppIdentity, bool>? ProactiveEnabled { get; set; }

    /// <summary>Predicate supplied by RootViewModel: whether this context is a
    /// recipient-only reading place and must never draw a reply ghost.</summary>
    public Func<WritingContext, bool>? ProactiveQuiet { get; set; }

    /// <summary>Resolve the current context.</summary>
    public async Task ScheduleAsync(WritingContext context)
    {
        // Root calls this after every host notification. If the draft at the
        // caret is unchanged, the notification is noise: re-running the model
        // buys nothing and every restart re-arms, restoring the very ghost the
        // user accepted. Real changes (typing, a moved caret) change the draft
        // and still re-arm.
        var request = ParagraphSuggestionPolicy.CaretSplit(
            context.Snapshot.Text,
            context.Paragraph.CaretUtf16,
            context.Host.Caret).CompletionDraft;
        // An unchanged draft returns before the generation bumps, so the request in flight is
        // neither cancelled nor superseded; only a changed draft (or Cancel, which clears
        // lastRequestedDraft) starts a new request.
        if (request == lastRequestedDraft) return;
        generation += 1;
        var requestGeneration = generation;
        // A new event supersedes the request in flight.
        cancellation?.Cancel();
        // The superseded request still holds its own reference to this source and disposes it in
        // its finally; this line only drops it from the field.
        cancellation?.Dispose();
        var owner = new CancellationTokenSource();
        cancellation = owner;
        lastRequestedDraft = request;
        InFlight = true;
        ProactiveContext = null;
        bool delivered = false;
        bool proactive = false;
        CompletionResult result = CompletionResult.NotQueried;
        CompletionAnalysisRequest analysisRequest =
            new(requestGeneration, context);
        try
        {
            if (!context.IsCompletionFireEligible) return;
            var application = context.Snapshot.Application;
            if (AppBehaviorRegistry.IsDocumentComposition(application))
            {
                var document = DocumentRequest(analysisRequest);
                if (document is null) return;
                analysisRequest = document;
                DebugLog.Suggestions(() =>
                    $"completion triggered: mode=document " +
                    $"paragraphLen={analysisRequest.Draft.Length} " +
                    $"contextLen={analysisRequest.Context.Length} " +
                    $"app={application.Name}");
                DebugLog.Context(() =>
                    $"document context extracted: " +
                    $"paragraphLen={analysisRequest.Draft.Length} " +
                    $"contextLen={analysisRequest.Context.Length} " +
                    $"app={application.Name}");
            }
            else
            {
                var chat = await ChatRequestAsync(analysisRequest, owner.Token);
                if (chat is null) return;
                // The chat path awaits a fresh read, so a newer event may have started meanwhile;
                // without this check a superseded proactive request could still set
                // ProactiveContext and raise ProactiveAsked.
                if (owner.IsCancellationRequested ||
                    requestGeneration != generation) return;
                (analysisRequest, proactive) = chat.Value;
                if (proactive)
                {
                    ProactiveContext = analysisRequest.Context;
                    DevelopmentDiagnostics.Notice(
                        "completion.pipeline", "proactive",
                        $"contextChars={analysisRequest.Context.Length} " +
                        $"app={application.Id}");
                    ProactiveAsked?.Invoke(analysisRequest);
                }
                else
                {
                    DebugLog.Suggestions(() =>
                        $"completion triggered: draftLen={analysisRequest.Draft.Length} " +
                        $"contextLen={analysisRequest.Context.Length} " +
                        $"app={application.Name}");
                    DebugLog.Context(() =>
                        $"chat context extracted: contextLen={analysisRequest.Context.Length} " +
                        $"draftLen={analysisRequest.Draft.Length} " +
                        $"app={application.Name}");
                }
            }
            var completion = await engine.CompleteAsync(analysisRequest, owner.Token);
            result = completion;
            if (owner.IsCancellationRequested ||
                requestGeneration != generation) return;
            // A proactive result is never turned into an edit here; it is handed to ProactiveReady
            // in the finally block, where Root decides whether to re-arm idle.
            if (proactive || result.IsEmpty)
                return;
            if (result.FinalText.Length == 0 ||
                !WritingContext.IsPlainParagraph(result.FinalText))
            {
                DevelopmentDiagnostics.Skipped(
                    "completion.pipeline", "final_not_plain_paragraph");
                return;
            }
            // Fresh read for reconcile AND for presentation: the model
            // can be slow, the user can keep typing, and the ghost must
            // never appear mid-edit.
            var live = await source.ReadAsync(owner.Token);
            if (owner.IsCancellationRequested ||
                requestGeneration != generation) return;
            if (live is null)
            {
                DevelopmentDiagnostics.Skipped(
                    "completion.pipeline", "live_read_unavailable");
                return;
            }
            if (AppBehaviorRegistry.IsDocumentComposition(
                    analysisRequest.Origin.Snapshot.Application))
            {
                var retries = AppContextRegistry.Profile(
                    analysisRequest.Origin.Snapshot).Timing
                        .MaximumStaleRenderRetries;
                var anchorState = CompletionAnchorPolicy.DocumentAnchorState(
                    analysisRequest.Origin, live);
                // A document host can render its text after the caret moves. Lagging is re-read up
                // to the profile's retry count, 20 ms apart; with 3 retries the wait adds at most
                // about 60 ms before giving up.
                for (var retry = 0;
                     anchorState == CompletionAnchorState.Lagging &&
                     retry < retries;
                     retry++)
                {
                    // Cancellation during the delay throws OperationCanceledException on the
                    // owner's token and ends the request silently.
                    await Task.Delay(StaleRenderRetryDelay, owner.Token);
                    live = await source.ReadAsync(owner.Token);
                    if (owner.IsCancellationRequested ||
                        requestGeneration != generation) return;
                    if (live is null)
                    {
                        DevelopmentDiagnostics.Skipped(
                            "completion.pipeline", "live_read_unavailable");
                        return;
                    }
                    anchorState = CompletionAnchorPolicy.DocumentAnchorState(
                        analysisRequest.Origin, live);
                }
                // Both a diverged anchor and one still lagging after the last retry drop the
                // result; only an Aligned anchor reaches reconcile.
                if (anchorState != CompletionAnchorState.Fresh)
                {
                    DevelopmentDiagnostics.Skipped(
                        "completion.pipeline",
                        anchorState == CompletionAnchorState.Lagging
                            ? "anchor_never_settled"
                            : "anchor_diverged");
                    return;
                }
            }
            // Reconcile runs against the live read, not the origin, so the ghost matches what is
            // on screen now.
            if (!CompletionPresentationPolicy.TryReconcile(
                    analysisRequest, result, live, out var edit))
            {
                var liveParagraph = live.Paragraph.ParagraphText;
                DevelopmentDiagnostics.Skipped(
                    "completion.pipeline", "unreconciled",
                    $"corrections={result.Corrections.Count}");
                DebugLog.Suggestions(() =>
                    $"completion unreconciled: ghost=\"{result.Ghost}\" " +
                    $"final=\"{result.FinalText}\" live=\"{liveParagraph}\"");
                return;
            }
            delivered = true;
            ResultReady?.Invoke(edit);
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Error(
                "completion.pipeline", "request_failed",
                $"error={exception.GetType().Name}");
        }
        finally
        {
            // Only the request that is still current may reset shared state. A superseded request
            // reaching here must not clear InFlight, ProactiveContext or the newer request's
            // CancellationTokenSource.
            if (requestGeneration == generation)
            {
                InFlight = false;
                ProactiveContext = null;
                cancellation = null;
                if (!delivered)
                {
                    // Forgetting the draft after a request that showed nothing lets the next
                    // notification with the same draft try again; after a delivered ghost it
                    // stays, so noise notifications cannot restore the accepted ghost.
                    lastRequestedDraft = null;
                }
            }
            // The field was either nulled above or already replaced by a newer owner, so the local
            // owner is the only reference left to dispose.
            owner.Dispose();
            if (!delivered && requestGeneration == generation)
            {
                if (proactive)
                {
                    // Proactive and non-proactive outcomes go to separate events, each raised only
                    // when this request is still current and no edit was delivered.
                    ProactiveReady?.Invoke(analysisRequest, result);
                }
                else
                {
                    NoResult?.Invoke(analysisRequest, result);
                }
            }
        }
    }

    internal static CompletionAnalysisRequest? DocumentRequest(
        CompletionAnalysisRequest request)
    {
        var context = request.Origin;
        var read = context.Snapshot.Text.CaretSplit(
            context.Paragraph.CaretUtf16,
            context.Host.Caret);
        DebugLog.Suggestions(() =>
            $"completion split snapshot: {read.DiagnosticSummary}");
        // A caret inside a paragraph, with text after it, is not treated as a continuation point
        // in documents.
        if (read.IsMidParagraphEdit)
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "mid_paragraph");
            return null;
        }
        if (ParagraphSuggestionPolicy.DocumentContinuationInput(read) is not
                (var draft, var before))
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "empty_paragraph");
            return null;
        }
        // The boundary test uses the raw completion draft from the split, not the trimmed draft
        // returned by DocumentContinuationInput.
        if (!SuggestionEngine.DraftEndsAtWordBoundary(read.CompletionDraft))
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "no_word_boundary");
            return null;
        }
        return request with
        {
            Draft = draft,
            Context = ParagraphSuggestionPolicy.DocumentBackgroundContext(
                context.Context,
                ParagraphSuggestionPolicy.WithLineFeeds(before),
                AppContextRegistry.HasProvider(context.Snapshot))
        };
    }

    private async Task<(CompletionAnalysisRequest Analysis, bool Proactive)?>
        ChatRequestAsync(CompletionAnalysisRequest request, CancellationToken token)
    {
        var origin = request.Origin;
        var draft = ChatDraft(origin, out var read);
        DebugLog.Suggestions(() =>
            $"completion effective draft: rawLen={read.Before.Count()} " +
            $"effectiveLen={draft.Count()} changed={draft != read.Before}");
        var trimmedDraft = draft.TrimmingWhitespacesAndNewlines();
        // A blank draft on a generic website sends nothing. Otherwise a blank
        // draft takes its context from a fresh read; if the read is gone, the
        // context is empty.
        var proactiveContext = request.Context;
        // Generic websites get no proactive reply, so the fresh read is skipped entirely there.
        if (trimmedDraft.Length == 0 &&
            AppContextRegistry.IsGenericWebsite(origin.Snapshot))
        {
            return null;
        }
        if (trimmedDraft.Length == 0)
        {
            WritingContext? fresh = null;
            try
            {
                fresh = await source.ReadAsync(token);
            }
            catch (OperationCanceledException)
                when (!token.IsCancellationRequested)
            {
                fresh = null;
            }
            proactiveContext = fresh?.Context ?? "";
        }
        // A proactive request needs both a blank draft and non-blank conversation context; a blank
        // draft with empty context is judged by ShouldSkipBlankContinuation instead.
        var freshBlankRequest =
            trimmedDraft.Length == 0 &&
            proactiveContext.TrimmingWhitespacesAndNewlines().Length > 0;
        // Each predicate is optional: an unset one never blocks. The order is the enabled switch,
        // then quiet places, then self follow-up.
        if (freshBlankRequest && ProactiveEnabled?.Invoke(origin.Snapshot.Application) == false)
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "proactive_disabled");
            return null;
        }
        if (freshBlankRequest &&
            ProactiveQuiet?.Invoke(origin) == true)
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "quiet_place");
            return null;
        }
        if (freshBlankRequest &&
            ShouldSkipProactive?.Invoke(
                proactiveContext,
                origin.Snapshot.Application) == true)
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "proactive_self_follow_up");
            return null;
        }
        var shouldSkipBlankContinuation =
            ParagraphSuggestionPolicy.ShouldSkipBlankContinuation(
                draft, freshBlankRequest);
        if (shouldSkipBlankContinuation)
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "empty_paragraph");
            return null;
        }
        // Typed drafts need at least 3 characters, counted after trimming, before the model is
        // asked.
        if (!freshBlankRequest && trimmedDraft.Count() < 3)
        {
            DevelopmentDiagnostics.Skipped(
                "completion.pipeline", "draft_too_short");
            return null;
        }
        // A caret that counts a pasted image's U+FFFC is safe only when every
        // image in the draft is recognized by emoji-spelling. Otherwise the
        // model would silently write around an emoji it could not see.
        string? modelDraft = null;
        // Substitution applies only to typed drafts whose host caret counts inline emoji and whose
        // snapshot has at least one inline run; otherwise ModelDraft stays null.
        if (!freshBlankRequest &&
            origin.Host.Caret.AxValueSplitsInlineEmoji &&
            request.Origin.Snapshot.InlineRuns is [_, ..] runs)
        {
            var substituted =
                IdleArmingPolicy.CompletionModelDraft(draft, runs);
            if (substituted is null)
            {
                DebugLog.Suggestions(() =>
                    "completion not queried — an emoji in the paragraph has no spelling");
                DevelopmentDiagnostics.Skipped(
                    "completion.pipeline", "image_without_spelling");
                return null;
            }
            modelDraft = substituted;
        }
        // The bool reports whether this request is proactive, which ScheduleAsync uses to pick
        // between ProactiveAsked/ProactiveReady and the normal display path.
        return (request with
        {
            Draft = draft,
            Context = proactiveContext,
            ModelDraft = modelDraft
        }, freshBlankRequest);
    }

    private static string ChatDraft(
        WritingContext origin,
        out CaretRead read)
    {
        read = origin.Snapshot.Text.CaretSplit(
            origin.Paragraph.CaretUtf16,
            origin.Host.Caret);
        var draft = ParagraphSuggestionPolicy.ChatCompletionDraft(
            read, origin.Host.Paragraph.SnapTrailingBlankLineOvershoot);
        // Bare @ / name@ is the mention plugin's typeahead, not a sentence to
        // finish — continuing it invents text.
        if (draft.TrimmingWhitespacesAndNewlines().Length > 0 &&
            AppContextRegistry.DraftIsAutoMention(
                draft, origin.Snapshot, origin.Tree))
        {
            // Clearing the draft turns a mention typeahead into a blank draft, so it can take the
            // proactive path instead of being continued.
            draft = "";
        }
        return draft;
    }

    /// <summary>Whether this paragraph asks the user to write (idle arms
    /// immediately on adjacency) rather than to continue what they typed. The
    /// chat path fills an empty draft from the conversation; the arming decision
    /// lives here, where the context that produced the empty draft is in hand.</summary>
    internal static bool AsksForReply(WritingContext context)
    {
        // Document composition never asks for a reply; only chat paragraphs with a blank draft and
        // non-blank context do.
        if (AppBehaviorRegistry.IsDocumentComposition(context.Snapshot.Application))
            return false;
        var draft = ChatDraft(context, out _);
        return draft.TrimmingWhitespacesAndNewlines().Length == 0 &&
            context.Context.TrimmingWhitespacesAndNewlines().Length > 0;
    }

    /// <summary>Invalidate and cancel the request in flight.</summary>
    public void Cancel()
    {
        // Bumping the generation makes every pending request fail its generation checks and skip
        // the shared-state reset and events in its finally block.
        generation += 1;
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation = null;
        // Clearing the draft lets the next ScheduleAsync run even when the draft is the same as
        // before.
        lastRequestedDraft = null;
        InFlight = false;
        ProactiveContext = null;
    }

    public void Dispose()
    {
        Cancel();
    }
}
