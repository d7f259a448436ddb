using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace QuareLia.Windows.LLM;

/// <summary>Bounded least-recently-used cache for completed memory work.
/// Keyed by the exact text handed to masking: pure content-to-content,
/// so serving from it is indistinguishable from recomputing.</summary>
sealed class MaskedMemoryCache
{
    internal sealed record Entry(
        IReadOnlyList<string> Fields,
        IReadOnlyDictionary<string, string> Restore);

    internal const int Capacity = 8;
    private readonly Dictionary<string, (Entry Entry, long LastUsed)> entries =
        new(StringComparer.Ordinal);
    private readonly object gate = new();
    private long clock;
    // Clear() bumps the epoch, so a clear racing an in-flight batch aborts
    // the store rather than reviving content the user just deleted.
    private long epoch;
    private long? generation;

    internal long Epoch { get { lock (gate) return epoch; } }

    internal bool TryGet(IReadOnlyList<string> texts, [NotNullWhen(true)] out Entry? entry)
    {
        // The key is built before taking the lock so concatenating long texts does not hold other
        // callers waiting.
        string key = Key(texts);
        lock (gate)
        {
            if (entries.TryGetValue(key, out var cached))
            {
                // A hit refreshes the entry's use stamp, so frequently read batches survive
                // eviction.
                entries[key] = (cached.Entry, ++clock);
                entry = cached.Entry;
                return true;
            }
        }
        entry = null;
        return false;
    }

    internal void Put(
        IReadOnlyList<string> texts,
        IReadOnlyList<string> fields,
        IReadOnlyDictionary<string, string> restore,
        long startedAt)
    {
        // Copying fields and freezing the restore map detaches the entry from the caller's
        // collections, which may change after Put returns.
        var entry = new Entry([.. fields], restore.ToFrozenDictionary(StringComparer.Ordinal));
        string key = Key(texts);
        lock (gate)
        {
            // The cache was cleared or the model changed while this batch ran;
            // storing its results would revive content that was just cleared.
            if (startedAt != epoch)
                return;
            entries[key] = (entry, ++clock);
            // Eviction scans every entry for the oldest stamp; with a capacity of 8 the linear
            // scan costs little.
            while (entries.Count > Capacity)
                entries.Remove(entries.MinBy(pair => pair.Value.LastUsed).Key);
        }
    }

    internal void Clear()
    {
        lock (gate)
        {
            entries.Clear();
            epoch++;
        }
    }

    /// <summary>
    /// A changed model generation empties the cache and bumps the epoch, so results from the old
    /// model are neither served nor stored by batches already running.
    /// </summary>
    internal void Follow(long modelGeneration)
    {
        lock (gate)
        {
            if (generation == modelGeneration)
                return;
            entries.Clear();
            epoch++;
            generation = modelGeneration;
        }
    }

    /// <summary>
    /// Each text is prefixed with its length, so ["a:b"] and ["a", "b"] give different keys
    /// ("3:a:b" versus "1:a1:b") even though their plain concatenations match.
    /// </summary>
    private static string Key(IReadOnlyList<string> texts)
    {
        var key = new StringBuilder();
        foreach (string text in texts)
            key.Append(text.Length).Append(':').Append(text);
        return key.ToString();
    }
}
