/*
 * Merges the last eight remembered texts with recent ones, keeping only the last occurrence per
 * MemoryText.Key and dropping texts whose key is empty.
 */
namespace QuareLia.Windows.Memory;

internal static class MemoryOwnTexts
{
    internal const int Remembered = 8;

    internal static List<string> Merge(IReadOnlyList<string> recent, IReadOnlyList<string> remembered)
    {
        var combined = remembered.Skip(Math.Max(0, remembered.Count - Remembered)).Concat(recent).ToList();
        var last = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < combined.Count; index++)
        {
            var key = MemoryText.Key(combined[index]);
            if (key.Length > 0) last[key] = index;
        }
        // E.g. remembered a, b and recent b, c give a, b, c, with b taken from recent.
        return combined.Where((text, index) => last.TryGetValue(MemoryText.Key(text), out var wanted) && wanted == index).ToList();
    }
}
