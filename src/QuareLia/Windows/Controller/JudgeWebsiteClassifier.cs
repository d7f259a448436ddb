using System.Collections.Concurrent;
using System.Security.Cryptography;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Two-look classification of the focused page's visible text. The first look
/// scores the capped page. When it says other below 0.8, a second look scores
/// the page's last 500 characters, and a chat, email or comments answer from it
/// wins. Up to 32 results are cached, and the oldest goes out first.
/// </summary>
sealed class JudgeWebsiteClassifier : IWebsiteSurfaceClassifier
{
    /// <summary>
    /// A cache hit does not refresh an entry's place, so eviction follows insertion order, not last
    /// use.
    /// </summary>
    const int CacheLimit = 32;
    /// <summary>
    /// This is the same text that is hashed into JudgePrompts.SurfaceMemoryVersion. Keep the two in
    /// step, or stored answers will not be invalidated when the gate changes.
    /// </summary>
    internal const string Gate = "gate=not-other";

    /// <summary>
    /// Scores each label in JudgePromptData.SurfaceLabels order as the continuation.
    /// Null when the model could not answer.
    /// </summary>
    internal delegate Task<float[]?> Scoring(
        string promptId,
        string prefix,
        string suffix,
        string[] labels,
        CancellationToken token);

    readonly Scoring score;
    readonly object cacheLock = new();
    /// <summary>
    /// Keys are the capped, trimmed body, not the raw markdown. Pages that differ only beyond the
    /// cap share one entry.
    /// </summary>
    readonly Dictionary<string, WebsiteSurfaceClassification> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// A key is enqueued only when TryAdd actually inserts it, so each key appears here at most
    /// once and the queue count matches the dictionary count.
    /// </summary>
    readonly Queue<string> order = new();

    public JudgeWebsiteClassifier(Scoring score) => this.score = score;

    internal JudgeWebsiteClassifier(LlamaJudgeEngine engine)
        : this(engine.ScoresAsync)
    {
    }

    public async Task<WebsiteSurfaceClassification?> ClassifyAsync(
        string markdown,
        CancellationToken token)
    {
        // A token cancelled before any work returns null and caches nothing.
        if (token.IsCancellationRequested)
            return null;
        var body = JudgePrompts.SurfaceBody(markdown);
        // A page with no text after stripping and trimming is never scored.
        if (body.Length == 0)
            return null;
        // The lock is never held across an await. Two concurrent calls for the same body may both
        // score it; TryAdd keeps the first result.
        lock (cacheLock)
        {
            if (cache.TryGetValue(body, out var cached))
                return cached;
        }
        var scores = await SurfaceScoresAsync(body, token).ConfigureAwait(false);
        // Failed or unusable scores return null without caching, so the next call for this page
        // asks the model again.
        if (scores == null || Decide(scores) is not { } first)
            return null;
        float[]? secondScores = null;
        if (WantsSecondLook(first) && JudgePrompts.SurfaceSecondLookBody(body) is { } overlapped)
        {
            var second = await SurfaceScoresAsync(overlapped, token).ConfigureAwait(false);
            // A failed second look falls back to the first answer and skips the cache, so the page
            // is retried later.
            if (second == null)
                return first;
            secondScores = second;
            // This decision is only logged. The answer actually returned comes from the two-look
            // Decide below.
            if (Decide(second) is { } note)
                DevelopmentDiagnostics.DevNoticeLineFor("website-classifier", () =>
                    $"website classification second look kind={note.Kind} confidence={note.Confidence}");
        }
        // The first look is decided again here from the same scores, so the fallback to first only
        // matters if the two-look Decide returns null.
        var result = Decide(scores, secondScores) ?? first;
        lock (cacheLock)
        {
            if (cache.TryAdd(body, result))
                order.Enqueue(body);
            // Evicts oldest-first until at most 32 entries remain.
            while (order.Count > CacheLimit)
                cache.Remove(order.Dequeue());
        }
        DevelopmentDiagnostics.DevNoticeLineFor("website-classifier", () =>
            $"website classification kind={result.Kind} confidence={result.Confidence}");
        return result;
    }

    Task<float[]?> SurfaceScoresAsync(string body, CancellationToken token) =>
        score(
            "surface",
            JudgePrompts.SurfacePrefix,
            JudgePrompts.SurfaceSuffix(body),
            JudgePromptData.SurfaceLabels,
            token);

    /// <summary>
    /// Softmax over the label scores. With [2,0,0,0,1] the exps are about [1,.135,.135,.135,.368]
    /// and the total is 1.773, so CHAT wins with confidence 1-.207=.793. A non-other winner's
    /// confidence is 1 minus P(OTHER), not its own probability.
    /// </summary>
    internal static WebsiteSurfaceClassification? Decide(float[] scores)
    {
        var labels = JudgePromptData.SurfaceLabels;
        // A score count that differs from the label count, or any NaN or infinity, gives null.
        if (scores.Length != labels.Length || scores.Any(v => !float.IsFinite(v)))
            return null;
        var top = scores.Max();
        // Subtracting the maximum keeps every exponent at or below zero, so Exp cannot overflow.
        var exps = scores.Select(v => MathF.Exp(v - top)).ToArray();
        var total = exps.Sum();
        if (!float.IsFinite(total) || total <= 0f)
            return null;
        var winner = 0;
        // On a tie the lower label index wins, because only a strictly greater value replaces the
        // winner.
        for (var i = 1; i < exps.Length; i++)
            if (exps[i] > exps[winner])
                winner = i;
        var otherLabel = Array.IndexOf(labels, "OTHER");
        // OTHER must be a surface label, and every label must map to a kind; otherwise the result
        // is null.
        if (otherLabel < 0 || !JudgePromptData.SurfaceKindOfLabel.TryGetValue(labels[winner], out var kind))
            return null;
        var otherProb = exps[otherLabel] / total;
        return new(kind, winner == otherLabel ? otherProb : 1 - otherProb);
    }

    internal static bool WantsSecondLook(WebsiteSurfaceClassification first) =>
        first.Kind == "other" && first.Confidence < JudgePromptData.SurfaceSureOtherAt;

    /// Two-look decision: the second look may be sure about a content label, overriding a
    /// first-screen other; its other never overrides a content answer from the first.
    internal static WebsiteSurfaceClassification? Decide(float[] scores, float[]? secondLook)
    {
        if (Decide(scores) is not { } first)
            return null;
        // The second look overrides only with chat, email or comments kinds. A second-look
        // document or other never replaces the first answer.
        if (WantsSecondLook(first) && secondLook != null &&
            Decide(secondLook) is { } second &&
            JudgePromptData.SurfaceSecondLookLabels.Any(label =>
                JudgePromptData.SurfaceKindOfLabel.TryGetValue(label, out var kind) && kind == second.Kind))
            return second;
        return first;
    }
}
