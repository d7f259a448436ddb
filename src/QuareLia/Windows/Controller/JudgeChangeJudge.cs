//
//  LlamaJudge.cs
//  QuareLia
//

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

using QuareLia.Windows.LLM;
using QuareLia.Windows.Snapshots;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Judges whether newly seen website lines matter by scoring them with the engine against two
/// labels, and caches verdicts under the prompt suffix built from those lines.
/// </summary>
internal sealed class JudgeChangeJudge(LlamaJudgeEngine engine) : IWebsiteChangeJudge
{
	private const int CacheLimit = 64;

	private LlamaJudgeEngine cog = engine;
	private readonly object cacheLock = new();
	private readonly Dictionary<string, WebsiteChangeVerdict> cache = new(StringComparer.Ordinal);
	/// <summary>
	/// Holds cached suffixes in insertion order so that eviction removes the oldest entry first.
	/// </summary>
	private readonly Queue<string> order = [];

	public async Task<WebsiteChangeVerdict?> VerdictAsync(IReadOnlyList<string> newLines, CancellationToken token)
	{
		if (token.IsCancellationRequested)
		{
			// Cancellation, a missing score array and unusable scores all return null, and null is
			// never cached.
			return null;
		}
		// Nothing changed is not "change needing attention" — no model call, and deliberately NOT cached
		if (newLines.Count == 0)
		{
			return WebsiteChangeVerdict.Noise;
		}
		var suffix = JudgePrompts.NoiseSuffix(newLines);
		// Same new lines: the answer stands
		lock (cacheLock)
		{
			if (cache.TryGetValue(suffix, out var cached))
			{
				return cached;
			}
		}
		// The model call runs outside the lock, so concurrent calls for the same lines may each
		// score; TryAdd keeps whichever verdict arrives first.
		var scores = await cog.ScoresAsync(
			"noise",
			JudgePrompts.NoisePrefix,
			suffix,
			JudgePromptData.NoiseLabels,
			token
		).ConfigureAwait(false);
		if (scores == null)
		{
			return null;
		}
		// For example, scores [5.0, 1.5] differ by 3.5, which gives Keep, while [4.0, 2.0] gives
		// Noise.
		if (Decide(scores) is not { } verdict)
		{
			return null;
		}
		lock (cacheLock)
		{
			if (cache.TryAdd(suffix, verdict))
			{
				order.Enqueue(suffix);
			}
			// At most one suffix is added per call, so a single dequeue keeps the cache at 64
			// entries.
			if (order.Count > CacheLimit)
			{
				cache.Remove(order.Dequeue());
			}
		}
		DevelopmentDiagnostics.DevNoticeLineFor("website-change", () => $"website change verdict={verdict}");
		return verdict;
	}

	// Exactly two finite scores are required; KEEP iff scores[0] - scores[1] >= threshold, otherwise NOISE.
	internal static WebsiteChangeVerdict? Decide(float[] scores, float threshold = 3.0f) =>
		scores.Length == 2 && float.IsFinite(scores[0]) && float.IsFinite(scores[1])
			? scores[0] - scores[1] >= threshold ? WebsiteChangeVerdict.Keep : WebsiteChangeVerdict.Noise
			: null;
}
