#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuareLia.Windows.Context;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using PIIMasker;

namespace QuareLia.Windows.LLM;

/// <summary>
/// The suggestion pipeline: draft correction via the server, with every text
/// masked before it leaves the machine.
/// </summary>
internal sealed partial class SuggestionEngine : ISuggestionEngine, IDisposable
{
    private async Task<CompletionResult> AnalyzeCoreAsync(string text, string context, bool markdownSurface, CancellationToken token)
    {
        // Only an explicit false blocks. A null canUseAI lets the analysis proceed.
        if (canUseAI?.Invoke() == false)
        {
            DevelopmentDiagnostics.Skipped("suggestion.analyze", "entitlement_blocked");
            return CompletionResult.Empty;
        }

        var trimmed = text.TrimmingWhitespacesAndNewlines();
        if (trimmed.Length == 0) return CompletionResult.Empty;
        // Drafts over the token budget are skipped rather than truncated.
        if (SwiftText.Count(trimmed) > TokenBudget)
        {
            DebugLog.Suggestions(() => "too-long, skipping: " + trimmed.Length);
            return CompletionResult.Empty;
        }
        // Launched before the memory stage so the lookup can finish while the
        // draft is being masked.
        var diacriticsLookup = DiacriticsLookup(context);
        context = TrimToRecentContext(context,
            AppBehaviorProfile.Default.Llm.MaximumContextLength);
        var language = languages.FromDraft(trimmed, 0.8, context, "analyze");
        DebugLog.Suggestions(() => $"analyze: draftChars={trimmed.Length} language={language}");
        var (textForLLM, hiddenEmoji) = HidingCustomEmoji(trimmed); // the AI never sees custom glyphs
        // A draft made only of custom glyphs leaves nothing to send once they are hidden.
        if (textForLLM.TrimmingWhitespacesAndNewlines().Length == 0) return CompletionResult.Empty;

        var fixedCost = SystemPromptTokenEstimate + EstimateTokens(textForLLM) + 600 + 20;

        // The context is the trailing part of the conversation that fits in
        // what is left of the budget.
        var budget = TokenBudget - fixedCost;
        var availableContextTokens = Math.Max(0, budget);
        // Context is cut in characters at 3.5 per remaining token, so 400 tokens left keep the
        // last 1400 characters. The Math.Max above keeps this at zero rather than negative when
        // the draft alone uses up the budget.
        var trimmedContext = RecentSuffix(context.TrimmingWhitespacesAndNewlines(), availableContextTokens * 35 / 10);

        string CacheKey(MemoryPayload? memory)
            => trimmed + "\u001Econtext:" + trimmedContext + "\u001Emarkdown:" + markdownSurface + MemoryKeyPart(memory);

        // This key uses whatever memory is ready at this moment. A hit here can therefore differ
        // from a later lookup that finishes in time for the request.
        string cacheKey = CacheKey(Ready(diacriticsLookup));
        if (cacheEnabled && analysisCache.TryGetValue(cacheKey, out var cached))
        {
            DevelopmentDiagnostics.Notice("suggestion.analyze", "cache_hit", $"fixes={cached.Corrections.Count}");
            // Checked at use: the web service must not be reachable from a surface
            // before the user has signed in and authorized it.
            if (proxy != null && !await proxy.AuthorizeAsync(true, "correction")) return CompletionResult.NotQueried;
            return cached;
        }

        var request = new SuggestionRequest("correction", textForLLM,
            trimmedContext.Length == 0 ? null : EmojiShortcodes.FoldToEmoji(trimmedContext),
            DraftAbove: null, Language: language, UserName: userName);
        var masked = await MaskPiecesAsync("analyze", request, token);
        if (masked is not { } mask) return CompletionResult.Empty;
        if (proxy is null) { LogNoProxy("analyze"); return CompletionResult.Empty; }
        // A lookup that has not finished by now is not waited for: the request
        // goes without memory.
        var memory = Ready(diacriticsLookup);
        if (diacriticsLookup != null && !diacriticsLookup.IsCompleted)
            DebugLog.Suggestions(() => "analyze: the person card was not read in time — no memory field");
        // The key is rebuilt with the memory actually sent, because the lookup may have finished
        // since the first key was built. The stored result then matches the request that produced
        // it.
        cacheKey = CacheKey(memory);
        var reply = await proxy.SuggestAsync(WithMemory(mask.Item1, memory), token);
        if (reply is null) return CompletionResult.Empty;
        var clean = Clean(reply.Content, trimmed, mask.Item2, userName, markdownSurface, hiddenEmoji, textForLLM);
        // An empty cleaned reply counts as a rejection of that suggestion, not as an empty result.
        if (clean.Length == 0) return Rejected(reply.SuggestionId);
        if (IntroducesForeignScript(clean, trimmed, trimmedContext))
        {
            DevelopmentDiagnostics.Skipped("suggestion.analyze", "foreign_script");
            return Rejected(reply.SuggestionId);
        }
        // A reply that does not restate the paragraph is rejected before any corrections are
        // derived from it.
        if (!ParagraphRestates(trimmed, clean))
        {
            DevelopmentDiagnostics.Skipped("suggestion.analyze", "unsafe_restatement",
                $"draftChars={trimmed.Length} responseChars={clean.Length}");
            return Rejected(reply.SuggestionId);
        }

        // The leading run comes from the untrimmed text so it can be put back in front of the
        // corrected trimmed draft.
        var (leadingTrimmedRun, leadingWhitespaceCount) = text.LeadingTrimmedRun();
        var corrections = ParagraphFixes(trimmed, clean, leadingWhitespaceCount, true).Corrections;
        var result = corrections.Count == 0
            ? CompletionResult.Empty
            // The AI only sees the trimmed draft, so fixes apply on the trimmed
            // snapshot and the original leading prefix stays visible.
            : new CompletionResult("", leadingTrimmedRun + clean, corrections, true, false, false,
                null, "", "", null, null, false, null);

        // A reply that yields no fix is discarded explicitly.
        if (corrections.Count == 0)
            proxy.DiscardNow(reply.SuggestionId, "client_rejected");

        // The id is attached even to an empty result.
        result = result with { SuggestionId = reply.SuggestionId };

        if (cacheEnabled) Store(analysisCache, cacheKey, result);

        DevelopmentDiagnostics.State(
            "suggestion.analyze", "ready",
            $"fixes={corrections.Count} draftChars={trimmed.Length} responseChars={clean.Length}");
        return result;
    }

    /// <summary>
    /// Masks every text field of the request before it leaves the machine.
    /// Null means the request must be dropped: content never leaves unmasked.
    /// </summary>
    private async Task<(SuggestionRequest, IReadOnlyDictionary<string, string>)?>
        MaskPiecesAsync(string phase, SuggestionRequest pieces, CancellationToken token)
    {
        // With privacy disabled the request passes through unmasked, with nothing to restore.
        if (privacyMode == PrivacyMode.Disabled)
            return (pieces, NothingToRestore);
        if (privacy is FollowingPrivacyFilter following)
            maskedMessages.Follow(following.ModelGeneration);
        var mask = privacy is not null
            ? await MaskRequestAsync(pieces, privacy, resolver, userName, token, maskedMessages)
            : null;
        // Cancellation and failure both return null, but are logged at different levels.
        if (mask is null && token.IsCancellationRequested)
            DevelopmentDiagnostics.NoticeLine(phase + ": cancelled during the privacy pass — dropping");
        else if (mask is null)
            DevelopmentDiagnostics.ErrorLine(privacy is null
                ? phase + ": privacy gate unavailable — dropping (never send unmasked)"
                : phase + ": privacy gate rejected request — dropping (never send unmasked)");
        return mask;
    }

    private Task<MemoryPayload?>? DiacriticsLookup(string windowContext)
    {
        var source = DiacriticsSource;
        if (source is null) return null;
        var (body, comment) = SplitPublicCommentMarker(
            windowContext.TrimmingWhitespacesAndNewlines());
        var (bodyClean, _) = SplitGroupMarker(body);
        var head = SplitReplyTarget(bodyClean).Item1;
        // No lookup runs for a public comment or when nothing remains before the reply target.
        if (comment is not null || head.Length <= 0) return null;
        return source(windowContext, languages.DetectLanguage);
    }

    // Only a lookup that has already finished counts; an unfinished one never
    // delays the request.
    private static MemoryPayload? Ready(Task<MemoryPayload?>? lookup)
        => lookup is { IsCompletedSuccessfully: true } done ? done.Result : null;

    private static string MemoryKeyPart(MemoryPayload? memory)
        => memory is null ? "" : "\u001Ememory:" + memory.Fingerprint();

    private static SuggestionRequest WithMemory(SuggestionRequest request, MemoryPayload? memory)
        => memory is null ? request : request with { Memory = memory };

    /// <summary>
    /// Masks the memory card's texts the way the draft is masked, reusing an
    /// earlier mask of the same texts, and renumbers its tokens after those
    /// already in use.
    /// </summary>
    private async Task<(MemoryPayload Memory, IReadOnlyDictionary<string, string> Restore)?>
        MaskMemoryAsync(MemoryPayload memory,
            IReadOnlyDictionary<string, string> previous, CancellationToken token)
    {
        if (privacy is null) return null;
        var first = resolver.FirstName;
        var last = resolver.LastName;
        var texts = memory.Maskable().Select(m =>
            UserNameMask.Mask(m.Item1, first, last,
                m.Item2 ? UserNameMask.Scope.GivenNameToo
                        : UserNameMask.Scope.FullNameOnly, "[USER]")).ToList();
        // With no maskable text the memory goes unchanged and the existing restore map is returned
        // as is.
        if (texts.Count == 0) return (memory, previous);      // nothing pseudonymizable
        if (privacy is FollowingPrivacyFilter makingMemory)
            maskedMemory.Follow(makingMemory.ModelGeneration);
        MaskedMemoryCache.Entry entry;
        if (maskedMemory.TryGet(texts, out entry))
        {
            DebugLog.Privacy(() => $"memory: mask kept from an earlier request ({texts.Count} texts)");
        }
        else
        {
            var startedAt = maskedMemory.Epoch;
            var result = await privacy.MaskAsync(texts, token);
            // A field count that differs from the input breaks the one-to-one match between texts
            // and masked fields, so memory is dropped entirely rather than partly sent.
            if (result is null || result.Fields.Count != texts.Count)
            {
                DebugLog.Privacy(() => "memory: privacy mask failed — the request goes without memory");
                return null;
            }
            if (privacy is FollowingPrivacyFilter madeMemory)
                maskedMemory.Follow(madeMemory.ModelGeneration);
            // The earlier mask is cached only if the pass was not cancelled. startedAt is taken
            // before the await, so the entry is tied to the cache epoch at the start of masking,
            // not the one after it.
            if (!token.IsCancellationRequested)
                maskedMemory.Put(texts, result.Fields, result.Restore, startedAt);
            entry = new MaskedMemoryCache.Entry(result.Fields, result.Restore);
        }
        var policied = PrivacyMaskPolicy.ApplyingPolicies(entry.Fields, entry.Restore, LogPolicy);
        // Memory tokens are renumbered after those already in previous, so draft and memory
        // placeholders do not collide in one restore map.
        var renumbered = MemoryText.Renumber(previous, policied.Item1, policied.Item2);
        return (memory.Replacing(renumbered.Item1), renumbered.Item2);
    }

    private static void LogPolicy(string line)
        => DebugLog.Privacy(() => line);

    private static void LogOwnUserTokenRestored(
        IReadOnlyList<string> before,
        IReadOnlyList<string> after)
    {
        // Zip stops at the shorter list, so only pairs present in both are compared.
        int restored = before.Zip(after).Count(pair =>
            !string.Equals(pair.First, pair.Second, StringComparison.Ordinal));
        if (restored > 0)
            DebugLog.Privacy(() => $"privacy policy: restored the [USER] placeholder in {restored} field(s)");
    }

    private static void LogNoProxy(string phase)
        => DevelopmentDiagnostics.ErrorLine(phase + ": no web proxy — the app requires the web server");

    /// <summary>
    /// Masks the user's own name, then every text field. When the last message
    /// repeats the context's last message, the context's mask is reused for it
    /// so both fields carry the same tokens.
    /// </summary>
    internal static async Task<(SuggestionRequest Masked, IReadOnlyDictionary<string, string> Restore)?> MaskRequestAsync(
        SuggestionRequest request, IPrivacyFilter privacy, UserResolver? user,
        string userName, CancellationToken token, MaskedMessageCache? cache = null)
    {
        var first = user?.FirstName ?? "";
        var last = user?.LastName ?? "";

        // Null and empty values pass through untouched.
        string? MaskName(string? value, UserNameMask.Scope scope)
            => string.IsNullOrEmpty(value) ? value : UserNameMask.Mask(value, first, last, scope, "[USER]");

        var req = request with
        {
            Context = string.IsNullOrEmpty(request.Context)
                ? request.Context : UserNameMask.MaskContext(request.Context, first, last, SenderHeader, "[USER]"),
            Draft = MaskName(request.Draft, UserNameMask.Scope.FullNameOnly),
            DraftAbove = MaskName(request.DraftAbove, UserNameMask.Scope.FullNameOnly),
            PreviousTarget = MaskName(request.PreviousTarget, UserNameMask.Scope.FullNameOnly),
            CustomInstructions = MaskName(request.CustomInstructions, UserNameMask.Scope.FullNameOnly),
            ReplyTarget = MaskName(request.ReplyTarget, UserNameMask.Scope.GivenNameToo),
            LastMessage = MaskName(request.LastMessage, UserNameMask.Scope.GivenNameToo),
        };

        if (req.LastMessage is { Length: > 0 } copy
            && req.Context is { } contextField
            && string.Equals(LastMessage(contextField), copy, StringComparison.Ordinal))
        {
            // The last message is already part of the context: mask without it and
            // take its masked form from the masked context.
            var bare = req with { LastMessage = null };
            var draftMasked = await MaskWithinBudgetAsync(bare, privacy, userName,
                token, cache);
            if (!draftMasked.HasValue) return null;
            var lastContext = draftMasked.Value.Item1.Context is { } c
                ? LastMessage(c) : "";
            // The context's masked last message is reused only if it restores exactly to the last
            // message. Otherwise the full request, with its last message, is masked again below.
            if (lastContext.Length > 0
                && string.Equals(PrivacyFilter.Restore(
                        lastContext, draftMasked.Value.Item2), copy,
                    StringComparison.Ordinal))
                return (draftMasked.Value.Item1 with { LastMessage = lastContext },
                    draftMasked.Value.Item2);
        }
        return await MaskWithinBudgetAsync(req, privacy, userName, token, cache);
    }

    /// <summary>
    /// Masks known contact names in the context, last message, reply target and
    /// memory texts of an already masked request.
    /// </summary>
    internal static MaskedConversationHistory.Prepared MaskingContacts(
        MaskedConversationHistory.Prepared prepared,
        IReadOnlyList<string> contacts)
    {
        var request = prepared.Request;
        var original = new[]
        {
            request.Context, request.LastMessage, request.ReplyTarget,
        };
        var present = Enumerable.Range(0, original.Length)
            .Where(i => !string.IsNullOrEmpty(original[i]))
            .ToArray();
        var memoryFields = request.Memory?.Maskable().Select(m => m.Item1).ToList() ?? new List<string>();
        var contactTexts = present.Select(i => original[i]!).Concat(memoryFields).ToList();
        var masked = MemoryText.ContactMask(contactTexts, prepared.Restore, contacts);
        // Nothing was changed by the contact mask, so the same prepared instance is returned.
        if (masked.Item1.SequenceEqual(contactTexts, StringComparer.Ordinal)) return prepared;

        // The first present.Length masked entries belong to the non-empty request fields in order.
        // The remainder are the memory fields.
        for (var i = 0; i < present.Length; i++) original[present[i]] = masked.Item1[i];
        request = request with
        {
            Context = original[0],
            LastMessage = original[1],
            ReplyTarget = original[2],
        };
        if (request.Memory is not null)
            request = request with
            {
                Memory = request.Memory.Replacing(masked.Item1.Skip(present.Length).ToList()),
            };
        return new MaskedConversationHistory.Prepared(request, masked.Item2);
    }
}
