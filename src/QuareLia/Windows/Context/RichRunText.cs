/*
 * Rebuilds styled runs for a corrected string by flattening the original runs into per-character
 * styles, diffing those characters against the corrected text, and carrying styles across kept
 * characters. Positions the diff marks as inserted start unstyled and are filled in stages: a
 * split rule for gaps between two different styles, then forward and backward fills, then the
 * optional word-snapping and moved-word passes, which overwrite earlier choices. Adjacent
 * characters whose styles compare equal as records are finally merged into runs.
 * IndexedWordOccurrences is also exposed for looking up words by normalized text.
 */
using System.Text;

namespace QuareLia.Windows.Context;

/// <summary>
/// Merges a single-style editor's corrected text with the original runs'
/// per-character styles. Editor round-trips lose inline formatting, so we
/// diff the characters: kept ones take their original style, inserted ones
/// inherit a neighboring style.
/// </summary>
internal static class RichRunText
{
    internal static Run[] Align(
        IReadOnlyList<Run> originalRuns,
        string corrected,
        bool snapWordBoundaries = false,
        bool preserveMovedTokens = false)
    {
        var correctedCharacters = LLM.SwiftText.Characters(corrected);
        // Empty corrected text yields no runs at all, even if the original had text.
        if (correctedCharacters.Length == 0) return [];

        var originalCharacters = new List<string>();
        var originalStyles = new List<InlineStyle>();
        foreach (var run in originalRuns)
        {
            foreach (var character in LLM.SwiftText.ComparableCharacters(run.Text))
            {
                originalCharacters.Add(character);
                originalStyles.Add(run.Style);
            }
        }
        // With nothing to diff against, the whole corrected text becomes one unstyled run.
        if (originalCharacters.Count == 0) return [new Run(corrected, new InlineStyle())];

        // Inserted offsets index the corrected characters and removed offsets index the flattened
        // original, so each set is checked against its own side in the walk below.
        var (insertedOffsets, removedOffsets) = LLM.SwiftText.CharacterDifference(
            originalCharacters.ToArray(),
            LLM.SwiftText.ComparableCharacters(corrected));
        var insertedOffsetIndexes = new HashSet<int>(insertedOffsets);
        var removedOffsetIndexes = new HashSet<int>(removedOffsets);
        // Null marks a position still needing a style; inserted characters stay null here unless
        // the punctuation rule applies.
        var styles = new InlineStyle?[correctedCharacters.Length];

        // originalIndex advances only on kept characters, pairing the n-th kept corrected
        // character with the n-th original character that was not removed.
        var originalIndex = 0;
        for (var correctedIndex = 0; correctedIndex < correctedCharacters.Length; correctedIndex++)
        {
            if (insertedOffsetIndexes.Contains(correctedIndex))
            {
                // Punctuation replacing removed punctuation keeps its style.
                if (originalIndex < originalCharacters.Count
                    && removedOffsetIndexes.Contains(originalIndex)
                    && IsPunctuation(correctedCharacters[correctedIndex])
                    && IsPunctuation(originalCharacters[originalIndex]))
                    styles[correctedIndex] = originalStyles[originalIndex];
                continue;
            }

            // Removed originals are skipped so the next kept corrected character lines up with its
            // surviving counterpart.
            while (originalIndex < originalCharacters.Count
                && removedOffsetIndexes.Contains(originalIndex)) originalIndex++;
            if (originalIndex < originalCharacters.Count)
                styles[correctedIndex] = originalStyles[originalIndex++];
        }

        // A gap between two different styles: leading word characters are left
        // to the preceding style, the rest takes the following style.
        for (var index = 0; index < styles.Length; index++)
        {
            if (styles[index] is not null) continue;
            var end = index;
            while (end < styles.Length && styles[end] is null) end++;
            // Gaps at the very start or end, or bounded by equal styles, are left for the fills
            // below.
            if (index > 0 && end < styles.Length)
            {
                var before = styles[index - 1];
                var after = styles[end];
                // For example, a gap "ab, " between bold and italic leaves "ab" null, so the
                // forward fill gives it bold, while ", " becomes italic; a gap of only whitespace
                // is left entirely to the fills.
                if (before is not null && after is not null && before != after
                    && correctedCharacters[index..end].Any(
                        character => !LLM.SwiftText.IsWhitespace(character)))
                {
                    var wordStart = index;
                    while (wordStart < end && IsWordCharacter(correctedCharacters[wordStart]))
                        wordStart++;
                    for (var assign = wordStart; assign < end; assign++) styles[assign] = after;
                }
            }
            // Jumping to end skips the handled span, and the loop increment then passes over the
            // already styled character at end.
            index = end;
        }

        // The forward fill gives each remaining null the nearest earlier style, so the backward
        // pass below only has leading nulls left to cover.
        InlineStyle? firstStyle = null;
        for (var index = 0; index < styles.Length; index++)
        {
            if (styles[index] is { } style) firstStyle = style;
            else styles[index] = firstStyle;
        }
        InlineStyle? lastStyle = null;
        for (var index = styles.Length - 1; index >= 0; index--)
        {
            if (styles[index] is { } style) lastStyle = style;
            else styles[index] = lastStyle;
        }
        // If every position stayed null, the styles are still null here; SnapWords and the merge
        // both fall back to a plain InlineStyle.
        if (snapWordBoundaries)
            SnapWords(correctedCharacters, styles!);
        // Runs after snapping, so a moved word's original style overrides the snapped choice.
        if (preserveMovedTokens)
            PreserveMovedTokens(
                originalCharacters.ToArray(),
                originalStyles.ToArray(),
                correctedCharacters,
                styles!,
                insertedOffsetIndexes);

        var merged = new List<(StringBuilder Text, InlineStyle Style)>();
        for (var index = 0; index < correctedCharacters.Length; index++)
        {
            var style = styles[index] ?? new InlineStyle();
            // Record equality compares all style fields, so equal styles that came from different
            // original runs still merge into one run.
            if (merged.Count > 0 && merged[^1].Style == style) merged[^1].Text.Append(correctedCharacters[index]);
            else merged.Add((new StringBuilder(correctedCharacters[index]), style));
        }
        return merged.Select(run => new Run(run.Text.ToString(), run.Style)).ToArray();
    }

    /// <summary>
    /// For each word that occurs exactly once in both texts and had a single style across its
    /// original characters, copies that style onto the corrected word, then extends it to adjoining
    /// inserted inline whitespace through PreserveBoundary.
    /// </summary>
    private static void PreserveMovedTokens(
        string[] original, InlineStyle[] originalStyles, string[] corrected, InlineStyle[] styles, HashSet<int> insertedOffsets)
    {
        static bool InlineWhitespace(string character) =>
            LLM.SwiftText.IsWhitespace(character) && !LLM.SwiftText.IsNewline(character);
        // Walks outward by direction from the character beside the word: the original inline
        // whitespace stretch must carry one style throughout, and only inserted inline whitespace
        // in the corrected text is restyled, stopping at the first character that is not.
        void PreserveBoundary(int sourceIndex, int targetIndex, int direction)
        {
            if (sourceIndex < 0 || sourceIndex >= original.Length
                || !InlineWhitespace(original[sourceIndex])) return;
            var style = originalStyles[sourceIndex];
            for (var index = sourceIndex; index >= 0 && index < original.Length && InlineWhitespace(original[index]);
                 index += direction)
            {
                if (originalStyles[index] != style) return;
            }
            for (var index = targetIndex; index >= 0 && index < corrected.Length
                 && InlineWhitespace(corrected[index]) && insertedOffsets.Contains(index); index += direction)
                styles[index] = style;
        }

        // A word occurring once on each side keeps its uniform original style.
        var occurrences = IndexedWordOccurrences(original);
        // A single source and target can be paired only when each side has one occurrence, so
        // repeated words are left alone.
        foreach (var (token, targets) in IndexedWordOccurrences(corrected))
            if (targets.Count == 1 && occurrences.TryGetValue(token, out var sources) && sources.Count == 1)
            {
                var source = sources[0];
                var style = originalStyles[source.Start];
                if (originalStyles[source.Start..source.End].Any(value => value != style))
                    continue;
                var target = targets[0];
                for (var index = target.Start; index < target.End; index++) styles[index] = style;
                PreserveBoundary(source.Start - 1, target.Start - 1, -1);
                PreserveBoundary(source.End, target.End, 1);
            }
    }

    /// <summary>
    /// Gives the word part of each whitespace-delimited token the style held by most of its
    /// characters, while leading and trailing non-word characters keep their own styles. Ties go to
    /// the style met first because the comparison is strictly greater; for "can't" with c and a
    /// bold and n, the apostrophe and t italic, italic wins 3 to 2 and covers the apostrophe too.
    /// </summary>
    private static void SnapWords(string[] characters, InlineStyle[] styles)
    {
        var index = 0;
        while (index < characters.Length)
        {
            if (LLM.SwiftText.IsWhitespace(characters[index])) { index++; continue; }
            var tokenEnd = index;
            while (tokenEnd < characters.Length && !LLM.SwiftText.IsWhitespace(characters[tokenEnd])) tokenEnd++;
            var wordStart = index;
            while (wordStart < tokenEnd && !IsWordCharacter(characters[wordStart])) wordStart++;
            var wordEnd = tokenEnd;
            while (wordEnd > wordStart && !IsWordCharacter(characters[wordEnd - 1])) wordEnd--;
            // A token with no letters or digits is left as it is.
            if (wordStart >= wordEnd) { index = tokenEnd; continue; }

            var counts = new List<(InlineStyle Style, int Count)>();
            for (var position = wordStart; position < wordEnd; position++)
            {
                var style = styles[position] ?? new InlineStyle();
                var existing = counts.FindIndex(entry => entry.Style == style);
                if (existing >= 0) counts[existing] = (counts[existing].Style, counts[existing].Count + 1);
                else counts.Add((style, 1));
            }
            var winner = new InlineStyle();
            var winnerCount = -1;
            foreach (var (style, count) in counts)
                if (count > winnerCount) { winner = style; winnerCount = count; }
            for (var position = wordStart; position < wordEnd; position++) styles[position] = winner;
            index = tokenEnd;
        }
    }

    private static bool IsWordCharacter(string character) =>
        LLM.SwiftText.IsLetter(character) || LLM.SwiftText.IsNumber(character);

    private static bool IsPunctuation(string character) =>
        NotionRichText.IsPunctuation(character);

    /// <summary>
    /// Maps each maximal run of letters and digits, normalized to composed form and compared
    /// ordinally, to its half-open Start to End character ranges in order of appearance, so
    /// composed and decomposed spellings of a word share one key.
    /// </summary>
    internal static Dictionary<string, List<(int Start, int End)>> IndexedWordOccurrences(string[] characters)
    {
        var occurrences = new Dictionary<string, List<(int Start, int End)>>(StringComparer.Ordinal);
        var index = 0;
        while (index < characters.Length)
        {
            if (!IsWordCharacter(characters[index])) { index++; continue; }
            var end = index + 1;
            while (end < characters.Length && IsWordCharacter(characters[end])) end++;
            var token = string.Concat(characters[index..end]).Normalize(NormalizationForm.FormC);
            if (!occurrences.TryGetValue(token, out var ranges))
                occurrences[token] = ranges = [];
            ranges.Add((index, end));
            index = end;
        }
        return occurrences;
    }
}
