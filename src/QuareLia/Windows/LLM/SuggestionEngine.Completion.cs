/*
 * Turns the text typed before the caret, plus the surrounding window context, into a suggestion.
 * With typed text it produces an inline completion of the current paragraph; with no typed text it
 * produces a proactive suggestion built from the context alone. CompleteCoreAsync runs a chain of
 * cheap gates first, then a local own-text shortcut, the in-memory and disk caches, request
 * building, masking of the request, memory and contacts, one proxy call, and post-processing into
 * a CompletionResult. Across calls it shares conversationHistorySequence, completionCache, the
 * disk caches, and lastIntendedText/lastIntendedApplication. ClearIntendedText resets that last
 * pair on actor.ExclusiveScheduler, and RestatedSegment decides which part of a paragraph a
 * rewritten reply replaces.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.Memory;
using PIIMasker;

namespace QuareLia.Windows.LLM;

internal sealed partial class SuggestionEngine
    : ISuggestionEngine, IDisposable
{
    /// <summary>
    /// Returns NotQueried when a gate or cancellation stops the work before a usable answer exists.
    /// It returns Empty for a blocked entitlement, an oversized draft or a reply that yields
    /// nothing, and PrivacyUnavailable when masking fails without cancellation. Every early return
    /// after a cache hit or the server call is re-checked against the token, so a draft the user
    /// has moved past never produces a result.
    /// </summary>
    private async Task<CompletionResult> CompleteCoreAsync(
        string text,
        string windowContext,
        string? appName,
        string? appId,
        string? browserHost,
        string windowTitle,
        CancellationToken token,
        string? websiteSurface,
        string? handledAnchor,
        bool bypassCache)
    {
        // A null canUseAI delegate counts as allowed; only an explicit false blocks, and it
        // returns Empty rather than NotQueried.
        if (canUseAI?.Invoke() == false)
        {
            DevelopmentDiagnostics.Skipped("suggestion.complete", "entitlement_blocked");
            return CompletionResult.Empty;
        }
        // The sequence advances on every call, even one that returns early, and is handed later to
        // conversationHistory.Prepare to order prepared requests.
        long historySequence = ++conversationHistorySequence;
        long historyEpoch = conversationHistoryEpoch;
        if (token.IsCancellationRequested) return CompletionResult.NotQueried;
        long prepStarted = Stopwatch.GetTimestamp();
        // "-" stays in the benchmark line for any stage that did not run.
        string memoryMs = "-", maskMs = "-", memoryMaskMs = "-", contactsMs = "-";
        string trimmed = SwiftText.TrimmingWhitespacesAndNewlines(text);
        int draftCharacters = SwiftText.Count(trimmed);
        // The limit compares the trimmed draft's character count with TokenBudget, and an
        // over-limit draft returns Empty, not NotQueried.
        if (draftCharacters > TokenBudget)
        {
            DebugLog.Suggestions(() => $"not queried — draft over {TokenBudget} chars");
            return CompletionResult.Empty;
        }

        // Resolve the app's behavior profile once per suggest.
        CompletionSurface surface = surfaces(appName, appId, browserHost, windowTitle);
        AppBehaviorProfile behavior = surface.Profile;
        int maxContextChars = behavior.Llm.MaximumContextLength;

        // Trim the window context to the app's maximum context length.
        string contextTrimmed = TrimToRecentContext(
            SwiftText.TrimmingWhitespacesAndNewlines(windowContext), maxContextChars);

        // Split off the public-comment marker before any other parsing.
        var (afterMarker, isPublicComment) = SplitPublicCommentMarker(contextTrimmed);
        // The markers are removed in a fixed order: public-comment first, then the group marker,
        // then the reply target. Each split parses the text left by the one before it. A null
        // isPublicComment is treated throughout as an ordinary, non-public context.
        var (unmarkedText, isConversationFlag) = SplitGroupMarker(afterMarker);
        (string trimmedContextInput, string? replyTarget) = SplitReplyTarget(unmarkedText);
        // No typed text + a non-empty context yields a proactive suggestion.
        bool isProactive = trimmed.Length == 0 && trimmedContextInput.Length > 0;
        // Website observations are recognised only by this exact ordinal prefix, including its
        // newline.
        bool isWebsiteObservation = trimmedContextInput.StartsWith(
            "WEBSITE_OBSERVATION\n", StringComparison.Ordinal);
        // The website surface is kept only for proactive website observations of an eligible kind.
        // Otherwise the request carries no WebsiteSurface and the memory gate below never sees it.
        string? classifiedSurface = isProactive
            && isWebsiteObservation
            && WebsiteSurfaceClassification.EligibleKind(websiteSurface)
            ? websiteSurface
            : null;
        // requestArea labels diagnostics; feature goes into the cache key and into proxy
        // authorization.
        string requestArea = isProactive ? "suggestion.proactive" : "suggestion.complete";
        string feature = isProactive ? "proactive" : "completion";
        // Proactive transcripts must contain a real message.
        if (isProactive && !ContextHasMessage(trimmedContextInput))
        {
            DebugLog.Suggestions(() => "proactive not queried — context has no message turns");
            return CompletionResult.NotQueried;
        }
        // Validity gate for contexts that carry the synthetic structure markers. Invalid input is
        // dropped before anything is prepared or remembered.
        if (isProactive && ContextGrammar.IsStructured(trimmedContextInput))
        {
            // The second argument tells the grammar check whether the context is an ordinary,
            // non-public one.
            var eligibility = ContextGrammar.Inspect(trimmedContextInput, isPublicComment is null);
            if (eligibility is ContextGrammar.Eligibility.Invalid invalid)
            {
                DebugLog.Suggestions(() => $"proactive dropped before prepare — invalid prompt grammar ({invalid.Reason}) — contextChars={trimmedContextInput.Length}");
                return CompletionResult.NotQueried;
            }
        }
        // The five-character minimum applies to completions only.
        if (isProactive == false && draftCharacters < 5)
        {
            DebugLog.Suggestions(() => "completion not queried — draft under 5 characters");
            return CompletionResult.NotQueried;
        }

        // Typed text must end at a finished word, never inside a word still being typed.
        // Proactive mode is exempt — its text is empty.
        if (!isProactive && !DraftEndsAtWordBoundary(text))
        {
            DebugLog.Suggestions(() => "completion not queried — draft does not end with a word boundary");
            return CompletionResult.NotQueried;
        }
        // The full draft and context are logged only for completions, never for proactive
        // requests.
        if (!isProactive)
        {
            DebugLog.Context(() => $"completion input text={text}");
            DebugLog.Chunked(DebugLog.Group.Context, "completion windowContext head", () => windowContext);
            DebugLog.Chunked(DebugLog.Group.Context, "completion windowContext tail", () => trimmedContextInput);
        }

        // Detect the language before building the request.
        string? language =
            isProactive
                ? (isWebsiteObservation ? null : languages.DetectLanguageWeightedToRecent(trimmedContextInput))
                : languages.FromDraft(trimmed, 0.9,
                    trimmedContextInput, "completion");
        if (isProactive == false)
        {
            DebugLog.Suggestions(() => $"pipeline state=normalized trimmedChars={trimmed.Length}");
        }
        // The raw, untrimmed text is kept because leadingOffset and the recorded intended text
        // index into it, not into the trimmed copy.
        string beforeCaret = text;
        // leadingOffset is where the current paragraph starts inside beforeCaret. Text before it
        // is used for draftAbove and is glued back on when the intended text is recorded.
        var (existingParagraph, leadingOffset) = DraftParagraphSplit(beforeCaret);
        // Custom emoji are lifted out of the paragraph before prompting. The hidden list is needed
        // later to put them back into a restated paragraph.
        var (draft, hiddenEmoji) = HidingCustomEmoji(existingParagraph);
        // The paragraph holds only custom emoji — there is nothing to complete.
        if (hiddenEmoji.Count > 0 && SwiftText.TrimmingWhitespacesAndNewlines(draft).Length == 0)
        {
            DebugLog.Suggestions(() => "completion not queried — the paragraph is only workspace emoji");
            return CompletionResult.NotQueried;
        }
        // The user's own repeated text answers the request locally, before any cache or server
        // work. It is skipped for proactive requests and for paragraphs with hidden custom emoji,
        // and the answer is never cached.
        if (!isProactive && hiddenEmoji.Count == 0 && OwnTextSource is { } ownTextSource
            && await ownTextSource(existingParagraph) is { } ownContinuation)
        {
            if (token.IsCancellationRequested) return CompletionResult.NotQueried;
            DebugLog.Suggestions(() => "completion from local memory: the user's own repeated text (no server call)");
            return CompletionResult.Completion(existingParagraph, ownContinuation);
        }
        // draftAbove is the text above the current paragraph, with emoji hidden and whitespace
        // trimmed. It is null for proactive requests, when there is nothing above, or when only
        // whitespace remains.
        string? draftAbove = isProactive || DraftAbove(beforeCaret, leadingOffset) is not { } above
            ? null
            : SwiftText.TrimmingWhitespacesAndNewlines(HidingCustomEmoji(above).Item1) is { Length: > 0 } hidden ? hidden : null;
        if (draftAbove is not null)
            DebugLog.Suggestions(() => $"completion above-draft context len={draftAbove.Length}");
        // The reply allowance is 320 tokens for website observations, 400 for proactive email, 120
        // for other proactive requests, and EstimateTokens(draft) + 80 with a floor of 80 for
        // completions. For example, a draft estimated at 30 tokens reserves 110.
        int responseTokens = isProactive
            ? (isWebsiteObservation
                ? 320
                : surface.IsEmailApp
                    // Room for subject/body variants in one response.
                    ? 400
                    : 120)
            : Math.Max(80, EstimateTokens(draft) + 80);
        // Whatever TokenBudget leaves after the system prompt, draft, reply, text above and a
        // 50-token margin goes to context. The result can be negative.
        int contextBudget = TokenBudget - (SystemPromptTokenEstimate + EstimateTokens(draft) + responseTokens
            + (draftAbove is null ? 0 : EstimateTokens(draftAbove)) + 50);
        // A negative budget clamps to zero context, and tokens convert at 3.5 characters each with
        // integer division. For example, 1001 tokens gives 7007 / 2 = 3503 characters.
        int contextCharacterBudget = Math.Max(0, contextBudget) * 7 / 2;
        // Website observations use their own trimmer; any other context keeps only its most recent
        // characters within the budget.
        string contextString = isWebsiteObservation
            ? GenericWebsiteObservation.Trim(trimmedContextInput, contextCharacterBudget)
            : RecentSuffix(trimmedContextInput, contextCharacterBudget);
        // A `:shortcode:` becomes its actual character before the context goes to the model.
        contextString = EmojiShortcodes.FoldToEmoji(StripEmojiFromSenders(contextString));
        // Resolve configured local account names before anything downstream sees the context.
        contextString = ResolverFor(appId, browserHost).Resolve(contextString)?.Context ?? contextString;
        // The record separator keeps the account id and user name distinct inside one identity
        // string used by the history scope and the cache surface.
        string accountIdentity = accountId + "\u001E" + userName;
        // Memory, and further down the contacts lookup, are withheld from public comments and from
        // comment-section or document website surfaces.
        bool memoryAllowed = isPublicComment is null
            && classifiedSurface is not ("comments_section" or "document");
        long memoryStarted = Stopwatch.GetTimestamp();
        // Memory is fetched only when it is allowed, the budgeted context is non-empty and a
        // source is set. The timing just below repeats the same condition, so memoryMs stays "-"
        // otherwise.
        MemoryPayload? memory = memoryAllowed && contextString.Length > 0 && MemorySource is { } memorySource
            ? await memorySource(contextString, windowContext, isProactive, languages.DetectLanguage)
            : null;
        if (memoryAllowed && contextString.Length > 0 && MemorySource is not null)
            memoryMs = DebugLog.Milliseconds(memoryStarted);
        if (token.IsCancellationRequested) return CompletionResult.NotQueried;

        // Masked requests carry one scope fingerprint for the conversation.
        string? historyScope = isPublicComment is null && !surface.IsEmailApp
            ? MaskedConversationHistory.Scope(appId, browserHost, windowTitle,
                string.IsNullOrEmpty(appName) ? "Unknown" : appName!, accountIdentity, contextString,
                isConversationFlag)
            : null;
        // Without a history scope, the cache surface is a JSON array of identity, app, host and
        // title. The serialization keeps the field boundaries unambiguous inside the key.
        string cacheSurface = historyScope
            ?? JsonSerializer.Serialize(new[]
            {
                accountIdentity,
                appId ?? appName!,
                browserHost ?? "",
                windowTitle ?? "",
            });
        // Proactive keys use the raw text, which trims to empty, while completion keys use the
        // emoji-hidden draft.
        string cacheKey = CacheKey(language, feature, isProactive ? text : draft, draftAbove,
            contextString, cacheSurface);
        // Proactive and completion results live in separate disk caches.
        DiskCompletionCache? cacheBackend = isProactive ? proactiveDiskCache : diskCompletionCache;
        // Serve a remembered outcome instead of another server call.
        if (cacheEnabled && !bypassCache
            && completionCache.TryGetValue(cacheKey, out CompletionResult? cached))
        {
            DevelopmentDiagnostics.Notice(requestArea, "cache_hit", $"ghostChars={cached.Ghost.Length}");
            // A cache hit still needs proxy authorization when a proxy exists. A denial returns
            // NotQueried, so cached answers cannot bypass plan limits.
            if (proxy is not null && !await proxy.AuthorizeAsync(true, feature))
                return CompletionResult.NotQueried;
            if (token.IsCancellationRequested) return CompletionResult.NotQueried;
            return cached;
        }
        // Then the disk cache — its hits survive restarts.
        if (cacheEnabled && !bypassCache
            && cacheBackend?.Get(cacheKey) is { } diskCached)
        {
            // A disk hit is copied into the in-memory cache so the next identical request is
            // served without a disk read.
            completionCache[cacheKey] = diskCached;
            DevelopmentDiagnostics.Notice(requestArea, "disk_cache_hit", $"ghostChars={diskCached.Ghost.Length}");
            if (proxy is not null && !await proxy.AuthorizeAsync(true, feature))
                return CompletionResult.NotQueried;
            if (token.IsCancellationRequested) return CompletionResult.NotQueried;
            return diskCached;
        }
        // The intended text the draft most recently grew from in this app.
        string? previousIntendedText = isProactive || lastIntendedText is not { Length: > 0 }
            || contextString.Length == 0
            || appName != lastIntendedApplication
            || SwiftText.Count(text) >= SwiftText.Count(lastIntendedText)
            || !SwiftText.HasPrefix(lastIntendedText, text)
            ? null : lastIntendedText;
        // Only proactive chat-style contexts send a last message; website observations and public
        // comments send none.
        string lastMessage = isProactive && !isWebsiteObservation && isPublicComment is null ? LastMessage(contextString) : "";
        // Proactive-only fields are null for completions, and Draft is null for proactive
        // requests. PreviousTarget carries the last intended text only when it is in the same app,
        // the context is non-empty, and the current text is a strictly shorter prefix of it. For
        // example, "See you at" under "See you at noon" is sent, while an equal or longer text is
        // not.
        var request = new SuggestionRequest(
            Type: isProactive ? "proactive" : "completion",
            Draft: isProactive ? null : draft,
            Context: contextString.Length == 0 ? null : contextString,
            App: string.IsNullOrEmpty(appName) ? "Unknown" : appName!,
            Language: language,
            UserName: userName,
            ReplyTarget: isProactive && isPublicComment is null && !string.IsNullOrEmpty(replyTarget)
                ? replyTarget : null,
            IsUserAuthor: isProactive ? ProactiveUserIsAuthor(contextString, surface.IsChatApp) : null,
            LastMessage: lastMessage.Length == 0 ? null : lastMessage,
            PreviousTarget: previousIntendedText,
            IsEmail: isProactive && surface.IsEmailApp ? true : null,
            IsGroup: isProactive ? isConversationFlag : null,
            PublicComment: isProactive ? isPublicComment : null,
            DraftAbove: draftAbove,
            HandledAnchor: isProactive && !string.IsNullOrEmpty(handledAnchor) ? handledAnchor : null,
            WebsiteSurface: classifiedSurface);

        // Contacts ride beside the request and are masked with it.
        Task<List<string>?>? contactsLookup = memoryAllowed && privacyMode != PrivacyMode.Disabled
            && ContactSource is { } contactSource
            ? contactSource()
            : null;
        // The contacts task was started before masking begins, so the lookup runs while the
        // request is being masked and is awaited only afterwards.
        long maskStarted = Stopwatch.GetTimestamp();
        // A null result from masking means no masked request exists. It maps to PrivacyUnavailable
        // unless the token was cancelled meanwhile.
        var spans = await MaskPiecesAsync(isProactive ? "proactive" : "complete", request, token);
        if (spans is null) return token.IsCancellationRequested ? CompletionResult.NotQueried : CompletionResult.PrivacyUnavailable;
        maskMs = DebugLog.Milliseconds(maskStarted);
        if (token.IsCancellationRequested) return CompletionResult.NotQueried;
        // Prepare pairs the masked request with conversation history under the scope and sequence.
        // prepared.Restore is what later maps placeholders in the reply back to real text.
        MaskedConversationHistory.Prepared prepared = conversationHistory.Prepare(
            spans.Value.Item1, spans.Value.Item2, historyScope, historySequence);
        if (memory is not null && privacyMode != PrivacyMode.Disabled)
        {
            long memoryMaskStarted = Stopwatch.GetTimestamp();
            // If memory masking returns null, prepared is left unchanged and the memory is simply
            // not sent.
            if (await MaskMemoryAsync(memory, prepared.Restore, token) is { } maskedMemory)
                prepared = new MaskedConversationHistory.Prepared(
                    prepared.Request with { Memory = maskedMemory.Item1 },
                    maskedMemory.Item2);
            memoryMaskMs = DebugLog.Milliseconds(memoryMaskStarted);
            if (token.IsCancellationRequested) return CompletionResult.NotQueried;
        }
        else if (memory is not null)
        {
            // With privacy mode disabled, memory is attached to the request as fetched, without
            // masking.
            prepared = prepared with { Request = prepared.Request with { Memory = memory } };
        }
        long contactsStarted = Stopwatch.GetTimestamp();
        // An empty or null contact list leaves the prepared request untouched.
        if (contactsLookup is not null && await contactsLookup is { Count: > 0 } contacts)
        {
            if (token.IsCancellationRequested) return CompletionResult.NotQueried;
            prepared = MaskingContacts(prepared, contacts);
        }
        if (contactsLookup is not null) contactsMs = DebugLog.Milliseconds(contactsStarted);
        string retainedKey = CacheKey(language, feature, isProactive ? text : draft,
            draftAbove, contextString, cacheSurface);
        // Without a proxy, all of the preparation above is discarded and nothing is sent.
        if (proxy is null)
        {
            LogNoProxy(isProactive ? "proactive" : "complete");
            return CompletionResult.NotQueried;
        }
        DebugLog.Benchmark(() => $"benchmark prepMs={DebugLog.Milliseconds(prepStarted)} memMs={memoryMs} maskMs={maskMs} memoryMaskMs={memoryMaskMs} contactsMs={contactsMs} contextChars={contextString.Length}");
        // The reply may be null; serverFailure describes why, and is used only for proactive
        // retries.
        var (reply, serverFailure) = await proxy.SuggestOutcomeAsync(prepared.Request, token);
        // The user kept typing while the server call was in flight: this draft is stale.
        if (token.IsCancellationRequested) return CompletionResult.NotQueried;
        string? resultSuggestionId = reply?.SuggestionId;
        // Restore masked placeholders and the user's name.
        string restored = EmojiShortcodes.Restore(RestoreUserToken(PrivacyFilter.Restore(reply?.Content ?? "", prepared.Restore), userName));
        // Restoration runs in order: masked placeholders first, then the user's name token, then
        // emoji shortcodes, before app-specific cleanup. intentionalSkip marks an empty result
        // that the cleanup produced on purpose.
        string cleaned = CleanCompletion(restored, behavior.Llm.PostProcessing,
            out bool intentionalSkip);
        if (isProactive)
        {
            // Drop leading comma/semicolon/space/period runs.
            cleaned = SwiftText.DroppingLeading(cleaned, ",; .");
        }
        // The server's `completionShape` is the primary restatement signal; the local comparison
        // covers servers that never set the field.
        bool serverRestatement = !isProactive
            && reply?.CompletionShape == "restatement";
        // An explicit "continuation" shape rules restatement out. An explicit "restatement" shape
        // forces it. Otherwise the local comparison decides, using the word list for the detected
        // language.
        bool restatesDraft = !isProactive && cleaned.Length > 0
            && reply?.CompletionShape != "continuation"
            && (serverRestatement
                || ResponseRestatesDraft(draft, cleaned, wordDictionary?.For(language)));
        // A restated reply is cut down to the matching paragraph. The hidden custom emoji go back
        // in relative to the draft, and the source paragraph's markdown is reapplied.
        if (restatesDraft)
        {
            cleaned = SelectParagraph(draft, cleaned);
            cleaned = ReinsertingHiddenEmoji(cleaned, hiddenEmoji, draft);
            cleaned = WithSourceMarkdown(cleaned, existingParagraph, behavior.Llm.MarkdownSurface);
        }
        string alternateText = "";
        string primaryTag = "";
        string alternateTag = "";
        if (isProactive)
        {
            // Up to two variants may arrive as a JSON envelope; unparseable output is dropped.
            ProactiveVariants variants = ParseProactiveVariants(cleaned);
            // Output that is neither malformed nor a parsed envelope stays as the primary text,
            // with no alternate.
            if (variants.Malformed)
            {
                DebugLog.Suggestions(() => "proactive variant JSON unparseable after repair — dropping to avoid leaking raw JSON");
                cleaned = "";
            }
            else if (variants.Parsed)
            {
                cleaned = variants.Primary;
                alternateText = variants.Alternate;
                primaryTag = variants.PrimaryTag;
                alternateTag = variants.AlternateTag;
            }
        }
        // A proactive suggestion with misspellings is sent once for correction.
        if (proactiveSpellCorrectionEnabled && isProactive && cleaned.Length > 0
            && HasSpellingErrors(spellingOracle, cleaned, contextString, userName))
        {
            // The text is copied into a local so the lazily built log message shows the misspelled
            // version. A failed correction keeps the original, and a returned suggestion id
            // replaces the earlier one.
            string misspelled = cleaned;
            DebugLog.Suggestions(() => $"proactive spell-check: misspellings detected in \"{misspelled}\", sending for correction");
            ProxyReply? corrected = await CorrectViaProxyAsync(cleaned, contextString, token);
            if (corrected is not null)
            {
                DebugLog.Suggestions(() => $"proactive spell-check: corrected to \"{corrected.Content}\"");
                cleaned = corrected.Content;
                resultSuggestionId = corrected.SuggestionId ?? resultSuggestionId;
            }
            if (token.IsCancellationRequested) return CompletionResult.NotQueried;
        }
        // The second variant is checked the same way.
        if (proactiveSpellCorrectionEnabled && isProactive && alternateText.Length > 0
            && HasSpellingErrors(spellingOracle, alternateText, contextString, userName))
        {
            string misspelled = alternateText;
            DebugLog.Suggestions(() => $"proactive spell-check: misspellings in alternate \"{misspelled}\", sending for correction");
            if (await CorrectViaProxyAsync(alternateText, contextString, token) is { } corrected)
            {
                alternateText = corrected.Content;
                resultSuggestionId = corrected.SuggestionId ?? resultSuggestionId;
            }
            if (token.IsCancellationRequested) return CompletionResult.NotQueried;
        }
        // Plain completions keep only the part after the draft. Restatements and proactive results
        // go through RestatedSegment, and anything it cannot place safely becomes Empty.
        CompletionResult result;
        if (!isProactive && !restatesDraft)
        {
            // ContinuationTail removes the draft from the start of the reply, so the ghost holds
            // only new text after the caret.
            cleaned = cleaned.Length == 0 ? "" : ContinuationTail(draft, cleaned);
            result = cleaned.Length == 0 ? CompletionResult.Empty
                : CompletionResult.Completion(existingParagraph, cleaned);
        }
        else if (RestatedSegment(existingParagraph, leadingOffset, cleaned, serverRestatement) is
            (var segment, var start, var prefix, var exactRestatement))
        {
            // An exact restatement here is RestatedSegment's signal that the trailing sentence has
            // no words to revise, so the reply is treated as a plain continuation.
            if (exactRestatement)
            {
                string afterCaret = ContinuationTail(draft, cleaned);
                result = afterCaret.Length == 0 ? CompletionResult.Empty
                    : CompletionResult.Completion(existingParagraph, afterCaret);
            }
            else
            {
                var corrections = ParagraphFixes(segment, cleaned, start, false);
                // The final text is the untouched prefix plus the rewritten segment. The ghost and
                // corrections come from diffing only that segment, and alternates are attached
                // only on this path.
                result = new CompletionResult(
                    corrections.Ghost,
                    prefix + cleaned,
                    corrections.Corrections,
                    true,
                    false,
                    false,
                    alternateText.Length == 0 ? null : [alternateText],
                    primaryTag,
                    alternateTag,
                    null,
                    null,
                    false,
                    null);
            }
        }
        else
        {
            // A non-empty reply that matches no safe segment is logged before being dropped.
            if (cleaned.Length > 0)
                DevelopmentDiagnostics.Skipped(requestArea, "unsafe_restatement");
            result = CompletionResult.Empty;
        }
        // The number check uses the full, unbudgeted window context rather than the trimmed
        // context the model saw.
        if (!isProactive && !result.IsEmpty
            && GhostFabricatesNumber(result.Ghost, windowContext))
        {
            DevelopmentDiagnostics.Skipped(requestArea, "fabricated_number");
            result = CompletionResult.Empty;
        }
        // The id and website fields are copied onto every result, Empty included, so the caller
        // can refer to the server's suggestion either way.
        result = result with
        {
            SuggestionId = resultSuggestionId,
            WebsiteAnchor = reply?.WebsiteAnchor,
            WebsiteUnchanged = reply?.WebsiteUnchanged ?? false,
        };
        // Only a proactive request that got no reply at all is marked retryable.
        if (isProactive && reply is null && serverFailure is not null)
        {
            DebugLog.Suggestions(() => $"proactive result state=retryable reason={serverFailure.Name}");
            result = result with { RetryableServerFailure = serverFailure };
        }
        // Anything cleaned away before egress was not suggested; discard its reservation.
        if (result.IsEmpty && !intentionalSkip) proxy.DiscardNow(resultSuggestionId, "client_rejected");
        // Plan limits gate proactive enrichments.
        if (isProactive && !await proxy.AuthorizeAsync(false, feature))
            result = result with { Alternates = null, AlternateTag = "" };
        // Cancellation is checked once more before caching, so a result for a superseded draft is
        // never stored.
        if (token.IsCancellationRequested) return CompletionResult.NotQueried;
        // Results with corrections are never cached. An empty result is cached only when cleanup
        // emptied it on purpose, so accidental empties are retried next time.
        if (cacheEnabled && result.Corrections.Count == 0 && (!result.IsEmpty || intentionalSkip))
        {
            // Re-checked at store time: logging out while this call was in flight must
            // not cache its answer.
            if (canUseAI?.Invoke() ?? true)
            {
                // Each result goes to both the in-memory cache and the mode's disk cache, under
                // every key it answers.
                Store(completionCache, cacheKey, result);
                cacheBackend?.Set(cacheKey, result);
                if (retainedKey != cacheKey)
                {
                    Store(completionCache, retainedKey, result);
                    cacheBackend?.Set(retainedKey, result);
                }
            }
        }
        // Switching apps clears the intended text even when this call is proactive or produced
        // nothing.
        if (appName != lastIntendedApplication)
        {
            lastIntendedText = "";
            lastIntendedApplication = appName;
        }
        // Record the full text the completion grew into, so continuing it in this app keeps the tie.
        if (isProactive == false && result.IsEmpty == false)
        {
            // The recorded text is everything before the paragraph plus the paragraph's final
            // text. For example, with beforeCaret "Hi,\n\nSee you" and leadingOffset 5, a final
            // text of "See you soon" records "Hi,\n\nSee you soon".
            lastIntendedText = beforeCaret.Substring(0, leadingOffset) + result.FinalText;
            lastIntendedApplication = appName;
        }
        DevelopmentDiagnostics.State(requestArea, "ready",
            $"draftChars={draft.Length} ghostChars={result.Ghost.Length} " +
            $"fixes={result.Corrections.Count} alternates={result.Alternates?.Count ?? 0}");
        return result;
    }

    /// <summary>
    /// Returns the segment to diff, its offset in the full text, the unchanged text before it, and
    /// an exact-restatement flag. It returns null when the reply cannot be tied to a safe part of
    /// the paragraph.
    /// </summary>
    private static (string, int, string, bool)? RestatedSegment(
        string existingParagraph, int leadingOffset, string cleaned, bool serverRestatement = false)
    {
        if (cleaned.Length == 0) return null;
        // A server-declared restatement is trusted to cover the whole paragraph without a local
        // check.
        if (serverRestatement)
            // The whole paragraph is restated.
            return (existingParagraph, leadingOffset, "", false);
        if (ParagraphRestates(existingParagraph, cleaned))
            return (existingParagraph, leadingOffset, "", false);
        // The model may have restated only the trailing sentence.
        string segment = TrailingSentence(existingParagraph);
        // If the trailing sentence is the whole paragraph, the whole-paragraph check above has
        // already failed, so there is nothing smaller to try.
        if (segment.Length >= existingParagraph.Length) return null;
        // This sentinel, an empty segment with the exact flag set, tells the caller to treat the
        // reply as a continuation.
        if (RestatementWords(segment).Length == 0)
            // The sentence has no words to revise.
            return ("", 0, "", true);
        if (!ParagraphRestates(segment, cleaned)) return null;
        string prefix = SwiftText.DroppingLast(existingParagraph, SwiftText.Count(segment));
        return (segment, leadingOffset + prefix.Length, prefix, false);
    }

    /// <summary>
    /// The reset runs on the actor's exclusive scheduler so it does not interleave with other work
    /// on that scheduler. The returned task completes once both fields are cleared.
    /// </summary>
    internal Task ClearIntendedText()
    {
        return Task.Factory.StartNew(() =>
        {
            lastIntendedText = "";
            lastIntendedApplication = "";
        }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, actor.ExclusiveScheduler);
    }
}
