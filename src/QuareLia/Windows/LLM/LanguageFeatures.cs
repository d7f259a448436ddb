/*
 * Turns text into hashed feature counts for the language model. Normalize reduces text to
 * lowercase letter words, and Extract counts character 1–4-grams of the padded text plus whole
 * words into 2^bits buckets chosen by Hash, then divides every count by the square root of the
 * total.
 */
using System.Globalization;
using System.Text;

namespace QuareLia.Windows.LLM;

internal static class LanguageFeatures
{
    internal static string Normalize(string text)
    {
        var output = new StringBuilder(text.Length);
        var lastWasSpace = false;
        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            var keep = Rune.IsLetter(rune) || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
            var joiner = rune.Value is '\'' or '\u2019';
            if (!keep && !joiner)
            {
                // Any other character becomes a pending space, but only once some output exists,
                // and it is written only before the next kept character. Runs therefore collapse
                // to one space with none at either end: "Don’t, STOP!" gives "don't stop".
                lastWasSpace = output.Length > 0;
                continue;
            }
            if (lastWasSpace) output.Append(' ');
            lastWasSpace = false;
            if (joiner) output.Append('\'');
            else output.Append(Rune.ToLowerInvariant(rune).ToString());
        }
        return output.ToString();
    }

    internal static List<(int Bucket, float Value)> Extract(string text, int bits)
    {
        var normalized = Normalize(text);
        var counts = new Dictionary<int, int>();
        var total = 0;
        void Count(int bucket)
        {
            counts[bucket] = counts.TryGetValue(bucket, out var current) ? current + 1 : 1;
            total++;
        }
        if (normalized.Length > 0)
        {
            var padded = " " + normalized + " ";
            var mask = (1u << bits) - 1;
            for (var size = 1; size <= 4; size++)
            {
                for (var index = 0; index + size <= padded.Length; index++)
                {
                    var token = padded.AsSpan(index, size);
                    // Lone padding spaces are not counted, but spaces inside longer grams mark
                    // word edges. For "ab" (padded " ab ") this gives 2+3+2+1 grams plus the word,
                    // a total of 9, so each count is divided by 3.
                    if (size == 1 && token[0] == ' ') continue;
                    Count((int)(Hash(token, (uint)size) & mask));
                }
            }
            foreach (var word in normalized.Split(' '))
                if (word.Length > 0) Count((int)(Hash(word.AsSpan(), 5) & mask));
        }
        var features = new List<(int, float)>(counts.Count);
        var scale = total == 0 ? 1f : (float)Math.Sqrt(total);
        foreach (var (bucket, count) in counts) features.Add((bucket, count / scale));
        return features;
    }

    internal static uint Hash(ReadOnlySpan<char> value, uint seed)
    {
        // FNV-1a over UTF-16 code units, with the seed mixed into the start value and a final
        // shift-multiply mix. Changing it sends every feature to different weight rows of an
        // already trained model.
        var hash = 2166136261u ^ (seed * 0x9e3779b9u);
        foreach (var character in value)
        {
            hash ^= character;
            hash *= 16777619u;
        }
        hash ^= hash >> 15;
        hash *= 0x2c1b3c6d;
        hash ^= hash >> 12;
        return hash;
    }
}
