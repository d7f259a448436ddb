/*
 * Holds an optional Dominant value and scores keyed by name; None is the empty reading with an
 * ordinal-keyed map.
 */
namespace QuareLia.Windows.LLM;

internal sealed record LanguageReading(string? Dominant, IReadOnlyDictionary<string, double> Hypotheses)
{
    internal static readonly LanguageReading None = new(null, new Dictionary<string, double>(StringComparer.Ordinal));

    internal (string Language, double Score)? Top
    {
        get
        {
            (string Language, double Score)? best = null;
            foreach (var (language, score) in Hypotheses)
            {
                // Strict < keeps the first of equal scores seen; an empty map gives null.
                if (best is null || best.Value.Score < score)
                    best = (language, score);
            }
            return best;
        }
    }
}
