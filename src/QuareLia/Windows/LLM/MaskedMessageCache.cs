using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;

namespace QuareLia.Windows.LLM;

/// <summary>Bounded memo for masking one transcript message on its own, so
/// inserting a message into a window masks only that message: the other
/// messages arrive pre-masked.</summary>
internal sealed class MaskedMessageCache(int capacity = 512)
{
    internal enum Kind { Text, Sender }

    internal sealed record Entry(
        string Masked,
        IReadOnlyDictionary<string, string> Map);

    private readonly Dictionary<string, (Entry Entry, long LastUsed)> entries = new(
        StringComparer.Ordinal);
    private readonly object gate = new();
    private long clock;
    private long? generation;

    internal int Count { get { lock (gate) return entries.Count; } }

    internal bool TryGet(Kind kind, string text, [NotNullWhen(true)] out Entry? entry)
    {
        string key = Key(kind, text);
        lock (gate)
        {
            if (entries.TryGetValue(key, out var cached))
            {
                entries[key] = (cached.Entry, ++clock);
                entry = cached.Entry;
                return true;
            }
        }
        entry = null;
        return false;
    }

    /// <summary>Stores a message's masking result: the masked text and the
    /// restore entries for the tokens it contains. The whole pass map is not
    /// stored, only the entries this message's tokens use.</summary>
    internal void Put(
        Kind kind,
        string text,
        string masked,
        IReadOnlyDictionary<string, string> passMap)
    {
        // Only the tokens that appear in this message's masked text and exist in the pass map are
        // kept; tokens with no map entry are dropped rather than failing the lookup.
        var map = TranscriptMasking.Tokens(masked)
            .Where(passMap.ContainsKey)
            .Distinct()
            .ToDictionary(token => token, token => passMap[token], StringComparer.Ordinal);
        lock (gate)
        {
            // Storing the same kind and text again replaces the earlier entry and refreshes its
            // use stamp.
            entries[Key(kind, text)] = (new Entry(masked, map), ++clock);
            while (entries.Count > capacity)
                entries.Remove(entries.MinBy(pair => pair.Value.LastUsed).Key);
        }
    }

    internal void Clear()
    {
        lock (gate)
            entries.Clear();
    }

    /// <summary>
    /// Unlike MaskedMemoryCache there is no epoch, so a Put from a batch that started before the
    /// model changed can still land after this clear.
    /// </summary>
    internal void Follow(long modelGeneration)
    {
        lock (gate)
        {
            if (generation == modelGeneration)
                return;
            entries.Clear();
            generation = modelGeneration;
        }
    }

    /// <summary>
    /// The one-letter prefix keeps a sender name and a message body with identical text in separate
    /// entries.
    /// </summary>
    private static string Key(Kind kind, string text) =>
        (kind == Kind.Sender ? "s" : "t") + text;
}
