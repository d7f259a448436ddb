using Text = QuareLia.Windows.LLM.SwiftText;

namespace QuareLia.Windows.Controller;

/// <summary>Pure delivery gates for completions.</summary>
static class CompletionDeliveryPolicy
{
    /// <summary>A ghost that is not proactive and replaces nothing is trivial when it
    /// has no whitespace and at most one letter.</summary>
    internal static bool IsTrivialGhost(string ghost, int replaceSuffixLen, bool isProactive)
    {
        // Proactive ghosts and ghosts that replace text are never trivial.
        if (isProactive) return false;
        if (replaceSuffixLen != 0) return false;
        foreach (string c in Text.Characters(ghost))
        {
            if (Text.IsWhitespace(c)) return false;
        }
        // For example, "." or "a," is trivial, while "ab" or " a" is not.
        return Text.Count(Text.Letters(ghost)) <= 1;
    }

    /// <summary>True when the text's trailing letter run spans at least 3 letters and
    /// has no vowel (a, e, i, o, u or y) after diacritic folding and lowercasing. The
    /// folded, lowercased run comes out as <paramref name="folded"/>.</summary>
    internal static bool LastWordIsVowelless(string analysedText, out string folded)
    {
        folded = "";
        var (run, count) = Text.TrailingLetterRun(analysedText);
        // A run of fewer than 3 letters is never vowelless. In that case, folded stays empty.
        if (count < 3) return false;
        folded = Text.Lowercased(Text.FoldingDiacritics(run));
        foreach (string d in Text.Characters(folded))
        {
            // The length check skips multi-char grapheme clusters, so they never count as vowels.
            // For example, "rhythm" contains y and returns false, while "nth" returns true.
            if (d.Length == 1 && "aeiouy".Contains(d[0], StringComparison.Ordinal)) return false;
        }
        return true;
    }
}
