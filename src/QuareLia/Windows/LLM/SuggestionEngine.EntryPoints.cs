/*
 * Builds the suggestion engine, either from explicit parts or from a signed-in session through
 * CreateDefault, and exposes its analyze, rephrase and complete entry points. The public
 * request-based overloads unpack their request objects into internal overloads. Each internal
 * overload hands a core method to OnActor, which runs it behind the exclusive scheduler and a
 * one-slot semaphore after a proxy authorization check. RephraseCoreAsync validates the text, fits
 * the context to the token budget and consults the rephrase cache before masking and sending. It
 * then cleans the reply, filters it and turns it into corrections against the original paragraph,
 * sharing the caches and proxy set up in the constructor.
 */
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using PIIMasker;

namespace QuareLia.Windows.LLM;

/// <summary>
/// The masked LLM path: mask → HTTP → unmask.
///
/// Every entry is queued onto one actor: the LLM path runs one call at a time.
/// Concurrent awaits across HTTP, mask and unmask would interleave their state,
/// and a reply could then land against text the user has since changed.
///
/// Callers await a fresh task per call: sharing one task would let a successor
/// inherit its predecessor's cancellation. Hence queueing the lambda rather than
/// the task it returns.
/// </summary>
internal sealed partial class SuggestionEngine : ISuggestionEngine, IDisposable
{
    /// <summary>
    /// Every optional dependency has a fallback: a null user gives an empty resolver, a null
    /// recognizer the default one, a null surface lookup CompletionSurface.Of, and a null random
    /// Random.Shared.
    /// </summary>
    public SuggestionEngine(IPrivacyFilter privacy, LLMProxy proxy,
        UserResolver? user = null, bool cacheEnabled = true,
        Func<bool>? canUseAI = null, DiskCompletionCache? diskCompletionCache = null, DiskCompletionCache? proactiveDiskCache = null, PrivacyMode privacyMode = PrivacyMode.Required,
        ILanguageRecognizer? languageRecognizer = null, SignedInIdentityStore? identities = null,
        CompletionSurfaces? surfaces = null, string accountName = "", ISpellingOracle? spellingOracle = null,
        IWordDictionary? wordDictionary = null, Random? random = null,
        bool proactiveSpellCorrectionEnabled = false, string? accountId = null)
    {
        this.privacy = privacy;
        this.proxy = proxy;
        this.cacheEnabled = cacheEnabled;
        this.canUseAI = canUseAI;
        this.diskCompletionCache = diskCompletionCache;
        this.proactiveDiskCache = proactiveDiskCache;
        this.privacyMode = privacyMode;
        this.identities = identities;
        this.spellingOracle = spellingOracle;
        this.wordDictionary = wordDictionary;
        this.proactiveSpellCorrectionEnabled = proactiveSpellCorrectionEnabled;
        this.accountId = accountId;
        // The three memory caches compare keys ordinally, so two keys that differ only by case or
        // culture-sensitive form are separate entries.
        analysisCache = new Dictionary<string, CompletionResult>(StringComparer.Ordinal);
        rephraseCache = new Dictionary<string, CompletionResult>(StringComparer.Ordinal);
        completionCache = new Dictionary<string, CompletionResult>(StringComparer.Ordinal);
        conversationHistory = new MaskedConversationHistory(6000, 96, 8, null);
        maskedMessages = new MaskedMessageCache(512);
        maskedMemory = new MaskedMemoryCache();
        this.random = random ?? Random.Shared;
        // Only the exclusive half of this pair is used here, so entries queued through OnActor
        // never run their synchronous parts side by side.
        actor = new ConcurrentExclusiveSchedulerPair();
        // Unset recognizer → the shared default recognizer.
        languages = new LanguageDecision(languageRecognizer ?? LanguageRecognizers.Default);
        resolver = user ?? new UserResolver("", "");
        this.surfaces = surfaces ?? CompletionSurface.Of;
        // The display name is the resolver's FullName when the user has a non-empty one; otherwise
        // it is the supplied account name, which defaults to "".
        userName = !string.IsNullOrEmpty(user?.FullName) ? user!.FullName! : accountName;
        lastIntendedText = "";
        lastIntendedApplication = "";
    }

    internal event Action<CapInfo>? CapChanged
    {
        // Without a proxy, handlers added here are dropped silently and are never raised.
        add { if (proxy is not null) proxy.CapChanged += value; }
        remove { if (proxy is not null) proxy.CapChanged -= value; }
    }

    internal void LiftCap() => proxy?.LiftCap();

    /// <summary>
    /// Approximates 3.5 counted characters per token, with a floor of one: 70 characters give 700 /
    /// 35 = 20 tokens, and 6 characters give 60 / 35 = 1 after integer division. Empty text also
    /// yields 1.
    /// </summary>
    internal static int EstimateTokens(string text) =>
        Math.Max(1, SwiftText.Count(text) * 10 / 35);

    /// <summary>
    /// Keeps the last limit counted characters, so the newest part of the context survives when it
    /// has to be cut.
    /// </summary>
    private static string RecentSuffix(string text, int limit) =>
        SwiftText.Count(text) <= limit ? text : SwiftText.Suffix(text, limit);

    internal Func<string, string, bool, Func<string, string>?, Task<MemoryPayload?>>? MemorySource { get; set; }

    internal Func<Task<List<string>>>? ContactSource { get; set; }

    internal Func<string, Func<string, string>, Task<MemoryPayload?>>? DiacriticsSource { get; set; }

    internal Func<string, Task<string>>? OwnTextSource { get; set; }

    internal static SuggestionEngine? CreateDefault(AuthSession auth)
    {
        // No REST endpoint means no engine at all; callers get null rather than an engine without
        // a proxy.
        var baseUri = BackendConfig.Current.RestApiUri;
        if (baseUri is null)
        {
            return null;
        }
        var masker = MaskerFactory.Following;
        // The warm-up is started and discarded, so engine creation does not wait for the masker.
        _ = masker.WarmUpAsync(default);
        var proxy = new LLMProxy(
            baseUri,
            SharedHttp.CreateClient(null),
            force =>
            {
                // A normal token request also starts a background refresh when the session is
                // stale. A forced request skips that and asks AccessTokenAsync for a forced token
                // directly.
                if (!force)
                {
                    _ = auth.RefreshIfStaleAsync(null);
                }
                return auth.AccessTokenAsync(force);
            },
            null,
            null,
            auth.UserId,
            new CapStore(null),
            true,
            auth.AuthorizeSuggestionAsync,
            auth.ApplyQuota,
            auth.AllowsResult,
            null,
            SharedHttp.ConnectionWarm,
            () => auth.Plan == AccountPlan.Free);
        // The identity values are captured once, so the canUseAI check below can compare the live
        // session against the values this engine was built for.
        var accountName = SystemAccountName.Current;
        var accountId = auth.UserId;
        var firstName = auth.FirstName;
        var lastName = auth.LastName;
        return new SuggestionEngine(
            masker,
            proxy,
            UserResolver.ForAccount(auth.FirstName, auth.LastName, accountName),
            true,
            () => auth.CanKeepAssistantSession && auth.UserId == accountId
                  && auth.FirstName == firstName && auth.LastName == lastName,
            !string.IsNullOrEmpty(auth.UserId)
                ? new DiskCompletionCache(auth.UserId, null, null, null, null, CacheLimit, null)
                : null,
            !string.IsNullOrEmpty(auth.UserId)
                ? new DiskCompletionCache(auth.UserId, null, TimeSpan.FromDays(30), null, null, CacheLimit, "proactive")
                : null,
            PrivacyMode.Required,
            null,
            SignedInIdentityStore.Shared,
            null,
            accountName,
            OperatingSystem.IsWindowsVersionAtLeast(8)
                ? new WindowsSpellingOracle(LanguageRecognizers.Default, new WindowsSpellCheckerHost())
                : null,
            OperatingSystem.IsWindowsVersionAtLeast(8)
                ? new WindowsWordDictionary(new WindowsSpellCheckerHost())
                : null,
            null,
            false,
            accountId);
    }

    /// <summary>
    /// The feature string passed to OnActor is the label used for the proxy authorization of this
    /// call.
    /// </summary>
    internal Task<CompletionResult> AnalyzeAsync(
        string text, string context = "", bool markdownSurface = false, CancellationToken token = default)
        => OnActor(() => AnalyzeCoreAsync(text, context, markdownSurface, token), token, "correction");

    internal Task<CompletionResult> RephraseAsync(
        string text, string? visibleText = null, string context = "", bool markdownSurface = false,
        RephraseMode mode = RephraseMode.Improve, string? customInstructions = null,
        bool applyUnchangedVisibleText = false, CancellationToken token = default,
        RephraseScope scope = RephraseScope.Paragraph)
        => OnActor(
            () => RephraseCoreAsync(text, visibleText, context, markdownSurface, mode, customInstructions,
                applyUnchangedVisibleText, scope, token),
            token, "rephrase");

    internal Task<CompletionResult> CompleteAsync(
        string text, string windowContext = "", string appName = "", string? appId = null,
        string? browserHost = null, string? windowTitle = null, CancellationToken token = default,
        string? websiteSurface = null, string? handledAnchor = null, bool bypassCache = false)
        => OnActor(
            () => CompleteCoreAsync(text, windowContext, appName, appId, browserHost, windowTitle, token,
                websiteSurface, handledAnchor, bypassCache),
            token, CompletionFeature(text));

    /// <summary>
    /// Whitespace-only text counts as a proactive request: "  \n" gives "proactive", "hi" gives
    /// "completion".
    /// </summary>
    private static string CompletionFeature(string text) =>
        SwiftText.TrimmingWhitespacesAndNewlines(text).Length != 0 ? "completion" : "proactive";

    // Held across the awaits of one entry, so the next entry starts only after it finishes.
    private readonly SemaphoreSlim callGate = new(1, 1);

    /// Every entry is queued behind the actor: one LLM call at a time. The await
    /// is a fresh task per call; sharing one task would let a successor inherit
    /// its predecessor's cancellation.
    private Task<CompletionResult> OnActor(
        Func<Task<CompletionResult>> call, CancellationToken token, string feature)
    {
        // A disposed engine throws before anything is queued.
        ObjectDisposedException.ThrowIf(disposed, this);
        // StartNew with an async lambda yields a task of a task, and Unwrap returns the inner one.
        // Awaits inside the lambda release the scheduler, which is why the semaphore below is
        // still needed to keep whole entries from overlapping.
        return Task.Factory
               .StartNew(async () =>
               {
                   // The wait sits outside the try, so a wait cancelled through the token throws
                   // without calling Release on a slot it never took.
                   await callGate.WaitAsync(token);
                   try
                   {
                       // Authorization runs while the call gate is held, so a quota check and the
                       // call it admits never interleave with another entry's. A refused authorization
                       // returns NotQueried rather than throwing.
                       if (proxy is not null &&
                           !await proxy.AuthorizeAsync(false, feature))
                       {
                           return CompletionResult.NotQueried;
                       }
                       // Cancellation is checked after authorization, so a call cancelled while it
                       // waited or authorized never reaches the core method.
                       token.ThrowIfCancellationRequested();
                       return await call();
                   }
                   finally
                   {
                       callGate.Release();
                   }
               }, token, TaskCreationOptions.DenyChildAttach, actor.ExclusiveScheduler)
               .Unwrap();
    }

    public Task<CompletionResult> AnalyzeAsync(CorrectionAnalysisRequest request, CancellationToken token)
    {
        // The markdown flag comes from the application profile of the request's origin snapshot,
        // not from the request itself.
        var origin = request.Origin;
        return AnalyzeAsync(
            request.ModelText,
            origin.Context,
            AppContextRegistry.Profile(origin.Snapshot).Llm.MarkdownSurface,
            token);
    }

    public Task<CompletionResult> CompleteAsync(
        CompletionAnalysisRequest request,
        CancellationToken token)
    {
        var identity = request.Origin.Snapshot.Application;
        // The model draft is preferred, and the plain draft is used only when it is null.
        return CompleteAsync(
            request.ModelDraft ?? request.Draft,
            request.Context,
            identity.Name,
            identity.Id,
            identity.BrowserHost,
            identity.WindowTitle,
            token,
            request.WebsiteSurface,
            request.HandledAnchor,
            request.BypassCache);
    }

    public Task<CompletionResult> RephraseAsync(RephraseAnalysisRequest request, CancellationToken token)
    {
        var origin = request.Origin;
        // The whole origin paragraph is passed as the text, while the request's visible text
        // travels separately and may be null.
        return RephraseAsync(
            origin.Paragraph.ParagraphText,
            request.VisibleText,
            origin.Context,
            AppContextRegistry.Profile(origin.Snapshot).Llm.MarkdownSurface,
            request.Mode,
            request.CustomInstructions,
            request.ApplyUnchangedVisibleText,
            token,
            request.Scope);
    }

    /// Whether a proactive suggestion should be skipped because the context's
    /// newest turn is the user's own, judged with the surface's chat-app flag and
    /// the user's resolved name.
    internal bool ProactiveIsSelfFollowUp(string context, AppIdentity application, string? browserHost = null)
    {
        // An explicit host overrides the browser host recorded on the application.
        var host = browserHost ?? application.BrowserHost;
        var userResolver = ResolverFor(application.Id, host);
        var surface = surfaces(application.Name, application.Id, host, application.WindowTitle);
        // Values the resolver cannot resolve are passed through unchanged.
        return ProactiveShouldSkipSelfAuthored(context, surface.IsChatApp, value => userResolver.Resolve(value)?.Context ?? value);
    }

    /// The context with the user's identity resolved, as the model sees it.
    internal string ResolveUserContext(string context, string appId, string browserHost)
        => ResolverFor(appId, browserHost).Resolve(context)?.Context ?? context;

    /// The resolver for the given focus: the signed-in identity stored for that
    /// scope when there is one, else the base resolver.
    private UserResolver ResolverFor(string? appId, string? browserHost)
    {
        // A stored handle for this app and host scope is appended to the base resolver as one
        // extra name; with none, the base resolver is reused as is.
        var stored = identities?.Handle(SignedInIdentityStore.Scope(appId, browserHost));
        return stored is null ? resolver : resolver.Adding(new SingleItemList<string>(stored));
    }

    private async Task<CompletionResult> RephraseCoreAsync(
        string text, string? visibleText, string context, bool markdownSurface, RephraseMode mode,
        string? customInstructions, bool applyUnchangedVisibleText, RephraseScope scope, CancellationToken token)
    {
        // A null entitlement check allows AI use; only an explicit false blocks it.
        if (canUseAI?.Invoke() == false)
        {
            DevelopmentDiagnostics.Skipped("suggestion.rephrase", "entitlement_blocked", null);
            return CompletionResult.Empty;
        }
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(text);
        // With no visible text, the full text is used for both checks, so either one being blank
        // after trimming gives an empty result.
        var visibleTrimmed = SwiftText.TrimmingWhitespacesAndNewlines(visibleText ?? text);
        if (trimmed.Length == 0 || visibleTrimmed.Length == 0)
        {
            return CompletionResult.Empty;
        }
        // Oversized visible text is skipped instead of truncated, so a rephrase never covers only
        // part of it.
        if (SwiftText.Count(visibleTrimmed) > TokenBudget)
        {
            DebugLog.Suggestions(() => $"rephrase: {SwiftText.Count(visibleTrimmed)} characters exceed the budget — skipped");
            return CompletionResult.Empty;
        }
        // Instructions are kept only in Custom mode; in any other mode a supplied string is
        // ignored.
        var instructions = mode == RephraseMode.Custom && customInstructions != null
            ? SwiftText.TrimmingWhitespacesAndNewlines(customInstructions)
            : null;
        if (mode == RephraseMode.Custom && string.IsNullOrEmpty(instructions))
        {
            return CompletionResult.Empty;
        }
        // Instructions longer than 1000 UTF-16 units are refused rather than cut.
        if ((instructions?.Length ?? 0) > 1000)
        {
            return CompletionResult.Empty;
        }
        // The lookup is started from the untrimmed context before it is shortened, and its result
        // is only used if it has finished by the time it is read.
        var diacriticsLookup = DiacriticsLookup(context);
        context = TrimToRecentContext(context, AppBehaviorProfile.Default.Llm.MaximumContextLength);
        var language = languages.FromDraft(visibleTrimmed, 0.8, context, "rephrase");
        DebugLog.Suggestions(() => $"rephrase: mode={RephraseModes.WireValue(mode)} language={language ?? "unknown"}");

        // If hiding custom emoji leaves nothing but whitespace, there is nothing to send.
        var (textForLLM, hiddenEmoji) = HidingCustomEmoji(visibleTrimmed);
        if (SwiftText.TrimmingWhitespacesAndNewlines(textForLLM).Length == 0)
        {
            return CompletionResult.Empty;
        }
        // Tokens reserved for the prompt, text, instructions and fixed allowances are subtracted
        // from the budget, and the rest is turned back into characters: 100 spare tokens give 100
        // × 35 / 10 = 350 characters of context. A negative remainder clamps to 0 and sends no
        // context.
        var reserved = SystemPromptTokenEstimate + EstimateTokens(textForLLM) + EstimateTokens(instructions ?? "") + 600 + 20;
        var trimmedContext = RecentSuffix(
            SwiftText.TrimmingWhitespacesAndNewlines(context),
            Math.Max(0, TokenBudget - reserved) * 35 / 10);
        // The visible text is added to the key only when it differs from the paragraph, so keys
        // for whole-paragraph rephrases stay unchanged.
        var visibleCacheComponent = SwiftText.CanonicallyEqual(visibleTrimmed, trimmed)
            ? ""
            : "\u001Fvisible:" + visibleTrimmed;

        // Every input that can change the reply is joined with the unit separator. Memory is part
        // of the key, which is why the key is built again once the memory is known.
        string CacheKey(MemoryPayload? memory) =>
            string.Join('\u001F',
                RephraseModes.WireValue(mode),
                scope == RephraseScope.Selection ? "selection" : "paragraph",
                markdownSurface ? "markdown" : "plain",
                applyUnchangedVisibleText ? "apply" : "",
                language ?? "",
                instructions ?? "",
                trimmedContext,
                text,
                memory?.ToString() ?? "") + visibleCacheComponent;

        var cacheKey = CacheKey(Ready(diacriticsLookup));
        // A cache hit still goes through authorization. A refusal returns NotQueried instead of
        // the cached result.
        if (cacheEnabled && rephraseCache.TryGetValue(cacheKey, out var cached))
        {
            DevelopmentDiagnostics.Notice("suggestion.rephrase", "cache_hit",
                $"mode={RephraseModes.WireValue(mode)} changes={cached.Corrections.Count}");
            if (proxy is not null && !await proxy.AuthorizeAsync(true, "rephrase"))
            {
                return CompletionResult.NotQueried;
            }
            return cached;
        }

        var request = new SuggestionRequest(
            "rephrase",
            textForLLM,
            trimmedContext.Length == 0 ? null : EmojiShortcodes.FoldToEmoji(trimmedContext),
            null,
            language,
            userName,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            RephraseModes.WireValue(mode),
            instructions,
            null,
            null,
            null,
            null,
            null,
            null,
            scope == RephraseScope.Selection ? "selection" : null);
        // A null masking result ends the call with an empty result; its first part is the request
        // that is sent, and its second part is handed to Clean with the reply.
        var masked = await MaskPiecesAsync("rephrase", request, token);
        if (masked is null)
        {
            return CompletionResult.Empty;
        }
        if (proxy is null)
        {
            LogNoProxy("rephrase");
            return CompletionResult.Empty;
        }
        var memory = Ready(diacriticsLookup);
        if (diacriticsLookup != null && !diacriticsLookup.IsCompleted)
        {
            DebugLog.Suggestions(() => "rephrase: the person card was not read in time — no memory field");
        }
        // The memory may have arrived since the first lookup, so the key used for storing matches
        // what was actually sent.
        cacheKey = CacheKey(memory);
        var reply = await proxy.SuggestAsync(WithMemory(masked.Value.Item1, memory), token);
        if (reply is null)
        {
            return CompletionResult.Empty;
        }
        var cleaned = Clean(reply.Content, visibleTrimmed, masked.Value.Item2, userName, markdownSurface, hiddenEmoji, textForLLM);
        if (cleaned.Length == 0)
        {
            return Rejected(reply.SuggestionId);
        }
        // Custom instructions may ask for another script, so the foreign-script rejection applies
        // only to the built-in modes.
        if (mode != RephraseMode.Custom && IntroducesForeignScript(cleaned, visibleTrimmed, trimmedContext))
        {
            DevelopmentDiagnostics.Skipped("suggestion.rephrase", "foreign_script", null);
            return Rejected(reply.SuggestionId);
        }
        if (IsSkipResponse(cleaned.Trim().ToLowerInvariant()))
        {
            return Rejected(reply.SuggestionId);
        }
        // An unchanged reply is cached as a no-change result unless the caller asked to apply
        // unchanged text, in which case it falls through to the diff.
        if (SwiftText.CanonicallyEqual(cleaned, visibleTrimmed) && !applyUnchangedVisibleText)
        {
            var unchanged = new CompletionResult(
                "", "", Array.Empty<WritingIssue>(), true, false, true,
                null, "", "", reply.SuggestionId, null, false, null);
            if (cacheEnabled)
            {
                Store(rephraseCache, cacheKey, unchanged);
            }
            return unchanged;
        }
        // The diff runs on the trimmed paragraph with its positions shifted by the leading
        // whitespace length. The replacement is prefixed with that whitespace so the original
        // indentation is kept.
        var (leading, offset) = SwiftText.LeadingTrimmedRun(text);
        var diff = ParagraphDiff(trimmed, cleaned, offset);
        // When the diff finds neither corrections nor ghost text, one correction spanning the
        // whole trimmed paragraph stands in for it.
        IReadOnlyList<WritingIssue> corrections = diff.Corrections.Count != 0 || diff.Ghost.Length != 0
            ? diff.Corrections
            : new SingleItemList<WritingIssue>(new WritingIssue(trimmed, cleaned, "rephrase", new TextRange(offset, trimmed.Length)));
        var result = new CompletionResult(
            diff.Ghost, leading + cleaned, corrections, true, false, false,
            null, "", "", null, null, false, null) with { SuggestionId = reply.SuggestionId };
        if (cacheEnabled)
        {
            Store(rephraseCache, cacheKey, result);
        }
        DevelopmentDiagnostics.State("suggestion.rephrase", "ready",
            $"mode={RephraseModes.WireValue(mode)} changes={result.Corrections.Count} ghostChars={result.Ghost.Length}");
        return result;
    }
}
