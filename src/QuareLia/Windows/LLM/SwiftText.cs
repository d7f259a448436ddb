namespace QuareLia.Windows.LLM;

using System.Buffers;
using System.Globalization;
using System.Text;

/// <summary>
/// Text value operations that must reproduce Swift String/Substring behavior exactly.
/// Swift's Substring prefix, suffix, and removal methods operate over extended
/// grapheme clusters rather than UTF-16 code units, and Swift drops a leading or
/// trailing length greater than a value's own length instead of throwing.
/// </summary>
internal static class SwiftText
{
    /// <summary>
    /// Returns whether the character is one of Unicode's White_Space scalars.
    /// </summary>
    internal static bool IsWhitespaceOrNewline(this char unit) =>
        unit is ' ' or >= '\t' and <= '\r' or '\u0085' or '\u00A0' or '\u1680' or >= '\u2000'
            and <= '\u200B' or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000';

    /// <summary>
    /// Returns whether the character is horizontal Unicode White_Space.
    /// </summary>
    internal static bool IsSpaceOrTab(this char unit) =>
        unit is '\t' or ' ' or '\u00A0' or '\u1680' or >= '\u2000' and <= '\u200B' or '\u202F' or '\u205F' or '\u3000';

    /// <summary>
    /// Removes Unicode White_Space from both ends without splitting UTF-16 surrogate pairs.
    /// </summary>
    /// <param name="value">The source string.</param>
    /// <returns>The substring following Swift's leading and trailing whitespace removal.</returns>
    internal static string TrimmingWhitespacesAndNewlines(this string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && IsWhitespaceOrNewline(value[start])) start++;
        while (end > start && IsWhitespaceOrNewline(value[end - 1])) end--;
        return value[start..end];
    }

    /// <summary>
    /// Removes horizontal Unicode White_Space from both ends.
    /// </summary>
    internal static string TrimmingWhitespaces(this string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && IsSpaceOrTab(value[start])) start++;
        while (end > start && IsSpaceOrTab(value[end - 1])) end--;
        return value[start..end];
    }

    /// <summary>
    /// Returns whether every code unit is Swift's horizontal whitespace.
    /// </summary>
    internal static bool IsBlankLine(string value) => value.All(IsSpaceOrTab);

    /// <summary>
    /// Returns the leading run of Unicode White_Space and how many units it occupies.
    /// </summary>
    internal static (string Text, int Count) LeadingTrimmedRun(this string text)
    {
        var index = 0;
        while (index < text.Length && IsWhitespaceOrNewline(text[index])) index++;
        return (text[..index], index);
    }

    /// <summary>
    /// Returns the number of extended grapheme clusters in the string.
    /// </summary>
    internal static int Count(this string value)
    {
        var count = 0;
        for (var index = 0; index < value.Length; index += CharacterLength(value, index)) count++;
        return count;
    }

    /// <summary>
    /// Returns the UTF-16 length of the extended grapheme cluster at the index.
    /// </summary>
    internal static int CharacterLength(string value, int index)
    {
        // GetNextTextElementLength alone can end a cluster between an Indic conjunct's linker and
        // the following consonant, so later consonants are folded into the same cluster for as
        // long as JoinsConjunct holds.
        var boundary = index + StringInfo.GetNextTextElementLength(value, index);
        while (boundary < value.Length && JoinsConjunct(value, index, boundary))
            boundary += StringInfo.GetNextTextElementLength(value, boundary);

        return boundary - index;
    }

    /// <summary>
    /// Returns the UTF-16 index where each extended grapheme cluster begins.
    /// </summary>
    internal static List<int> CharacterStarts(this string value)
    {
        var starts = new List<int>();
        for (var index = 0; index < value.Length; index += CharacterLength(value, index)) starts.Add(index);
        return starts;
    }

    /// <summary>
    /// Returns the UTF-16 range of the extended grapheme cluster containing the index.
    /// </summary>
    internal static (int Start, int Length) ComposedCharacterRange(string value, int index)
    {
        var start = 0;
        while (start < value.Length)
        {
            var length = CharacterLength(value, start);
            if (index < start + length) return (start, length);
            start += length;
        }

        return (index, 0);
    }

    /// <summary>
    /// Whether the character at `boundary` extends the Indic conjunct that ends
    /// just before it: it is a consonant, and walking back from it over extend
    /// marks finds a linker before the preceding consonant of the cluster.
    /// </summary>
    private static bool JoinsConjunct(string value, int start, int boundary)
    {
        if (IndicConjunctBreak.Of(IcuRegexSemantics.CodePointAt(value, boundary).Item1)
            != IndicConjunctBreak.Value.Consonant)
            return false;

        var linked = false;
        var position = boundary;
        // The walk never goes before the cluster start, so a linker that belongs to an earlier
        // cluster cannot join this one.
        while (position > start)
        {
            var (previous, length) = IcuRegexSemantics.CodePointBefore(value, position);
            position -= length;
            switch (IndicConjunctBreak.Of(previous))
            {
                case IndicConjunctBreak.Value.Linker:
                    linked = true;
                    continue;
                case IndicConjunctBreak.Value.Extend:
                    continue;
                // A linker counts only when a consonant lies before it in the cluster. A lone
                // linker with no consonant before it does not join.
                case IndicConjunctBreak.Value.Consonant:
                    return linked;
                // Any other scalar between the linker and the previous consonant breaks the
                // conjunct.
                default:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns whether every extended grapheme cluster has UTF-16 length one.
    /// Lengths are additive, so scanning code units answers whether length equals count.
    /// </summary>
    internal static bool IsOneUnitPerCharacter(string value) =>
        value.All(unit => unit < '\u0300' && unit != '\r');

    /// <summary>
    /// Returns the extended grapheme clusters in their original order.
    /// </summary>
    internal static string[] Characters(this string value)
    {
        var starts = CharacterStarts(value);
        var characters = new string[starts.Count];
        for (var index = 0; index < starts.Count; index++)
        {
            var end = index + 1 < starts.Count ? starts[index + 1] : value.Length;
            characters[index] = value[starts[index]..end];
        }

        return characters;
    }

    /// <summary>
    /// Returns the clusters with Swift's comparison collation in mind, where
    /// canonically equivalent sequences compare as one character. Precomposing
    /// before clustering makes `CanonicallyEqual` a plain equality test.
    /// </summary>
    internal static string[] ComparableCharacters(this string value)
    {
        var characters = Characters(value);
        for (var index = 0; index < characters.Length; index++)
            characters[index] = Composed(characters[index]);
        return characters;
    }

    /// <summary>
    /// Canonical composition (NFC), Swift's equality/hashing normalization.
    /// </summary>
    private static string Composed(string character)
    {
        try
        {
            return character.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return character;
        }
    }

    /// <summary>
    /// Returns whether the string starts with the prefix in extended grapheme clusters.
    /// </summary>
    internal static bool HasPrefix(this string value, string prefix)
    {
        // This ordinal shortcut applies only when both strings have one unit per cluster. There,
        // cluster equality is unit equality and NFC changes nothing.
        if (IsOneUnitPerCharacter(value) && IsOneUnitPerCharacter(prefix))
            return value.StartsWith(prefix, StringComparison.Ordinal);

        var index = 0;
        foreach (var expected in ComparableCharacters(prefix))
        {
            // The value ran out before the prefix did, so the prefix is longer in clusters.
            if (index >= value.Length) return false;
            var length = CharacterLength(value, index);
            // The value cluster is composed on its own, so a prefix that ends in the middle of a
            // value cluster never matches.
            if (Composed(value[index..(index + length)]) != expected) return false;
            index += length;
        }
        return true;
    }

    /// <summary>
    /// Returns whether the string contains the needle in extended grapheme clusters.
    /// </summary>
    internal static bool ContainsCharacters(this string value, string needle)
    {
        // An empty needle is not contained here, unlike .NET's String.Contains, which returns true
        // for it.
        if (needle.Length == 0) return false;
        if (IsOneUnitPerCharacter(value) && IsOneUnitPerCharacter(needle))
            return value.Contains(needle, StringComparison.Ordinal);

        var haystack = ComparableCharacters(value);
        var comparableNeedle = ComparableCharacters(needle);
        for (var index = 0; index + comparableNeedle.Length <= haystack.Length; index++)
        {
            var offset = 0;
            while (offset < comparableNeedle.Length && haystack[index + offset] == comparableNeedle[offset])
                offset++;
            if (offset == comparableNeedle.Length) return true;
        }

        return false;
    }

    /// <summary>
    /// The UTF-16 start and end of the last extended-grapheme-cluster-wise occurrence of
    /// the needle, canonically equal clusters matching.
    /// </summary>
    internal static (int Start, int End)? LastCharacterRun(this string value, string needle)
    {
        if (needle.Length == 0 || value.Length == 0) return null;

        var starts = CharacterStarts(value);
        var haystack = ComparableCharacters(value);
        var comparableNeedle = ComparableCharacters(needle);
        // A needle that is non-empty in units always has at least one cluster. This check guards
        // only the length test that follows.
        if (comparableNeedle.Length == 0 || comparableNeedle.Length > haystack.Length) return null;

        // Scanning from the rightmost possible start makes the first hit the last occurrence.
        for (var index = haystack.Length - comparableNeedle.Length; index >= 0; index--)
        {
            var offset = 0;
            while (offset < comparableNeedle.Length && haystack[index + offset] == comparableNeedle[offset])
                offset++;
            if (offset < comparableNeedle.Length) continue;

            var end = index + comparableNeedle.Length;
            // When the match reaches the final cluster there is no next start, so the end is the
            // string length.
            return (starts[index], end < starts.Count ? starts[end] : value.Length);
        }

        return null;
    }

    /// <summary>
    /// The UTF-16 start and end of the first extended-grapheme-cluster-wise occurrence of
    /// the needle at or after the starting UTF-16 index, canonically equal clusters
    /// matching.
    /// </summary>
    internal static (int Start, int End)? FirstCharacterRun(this string value, string needle, int from = 0)
    {
        if (needle.Length == 0 || from >= value.Length) return null;

        // The suffix is clustered separately, so from is treated as a cluster start even if it
        // falls inside a cluster of value.
        var suffix = value[from..];
        var starts = CharacterStarts(suffix);
        var haystack = ComparableCharacters(suffix);
        var comparableNeedle = ComparableCharacters(needle);
        if (comparableNeedle.Length == 0 || comparableNeedle.Length > haystack.Length) return null;

        for (var index = 0; index + comparableNeedle.Length <= haystack.Length; index++)
        {
            var offset = 0;
            while (offset < comparableNeedle.Length && haystack[index + offset] == comparableNeedle[offset])
                offset++;
            if (offset < comparableNeedle.Length) continue;

            var end = index + comparableNeedle.Length;
            // Indices in the suffix are shifted back by from into positions in value.
            return (from + starts[index], from + (end < starts.Count ? starts[end] : suffix.Length));
        }

        return null;
    }

    /// <summary>
    /// Returns whether the string ends with the suffix in extended grapheme clusters.
    /// </summary>
    internal static bool HasSuffix(this string value, string suffix)
    {
        var suffixCharacters = ComparableCharacters(suffix);
        var valueCharacters = ComparableCharacters(value);
        if (suffixCharacters.Length > valueCharacters.Length) return false;

        for (var index = 1; index <= suffixCharacters.Length; index++)
        {
            // Index-from-end over both arrays compares the last suffixCharacters.Length clusters
            // pairwise.
            if (valueCharacters[^index] != suffixCharacters[^index]) return false;
        }

        return true;
    }

    /// <summary>
    /// The UTF-16 index where the final extended-grapheme-cluster-wise occurrence of
    /// the needle starts, canonically equal clusters matching.
    /// </summary>
    internal static int? TrailingOccurrenceStart(string value, string needle)
    {
        if (needle.Length == 0) return null;

        var normalizedNeedle = Composed(needle);
        // No match can be longer than the needle's NFD length, which bounds how far back the scan
        // goes. For example, a needle that decomposes to 3 units stops the scan once more than 3
        // units lie behind index.
        var capacity = Normalized(needle, NormalizationForm.FormD).Length;
        // Short ASCII values skip a start between CR and LF, so a match never begins inside a CR
        // LF pair.
        var boundsOffset = IsTaggedPointerString(value);
        var index = value.Length;
        while (index > 0 && value.Length - index <= capacity)
        {
            index -= IcuRegexSemantics.CodePointBefore(value, index).Item2;
            if (boundsOffset && index > 0 && value[index] == '\n' && value[index - 1] == '\r') continue;

            // The whole tail from index is compared, so a match is always anchored at the end of
            // value.
            if (string.Equals(Composed(value[index..]), normalizedNeedle, StringComparison.Ordinal))
                return index;
        }

        return null;
    }

    /// <summary>
    /// Returns the UTF-16 start of the trailing extended grapheme clusters.
    /// </summary>
    internal static int? TrailingCharactersStart(string value, string needle)
    {
        if (needle.Length == 0 || !HasSuffix(value, needle)) return null;

        var starts = CharacterStarts(value);
        var characterCount = Count(needle);
        // HasSuffix has already matched the needle's clusters, so the value has at least that many
        // cluster starts and this index is never negative.
        return starts[starts.Count - characterCount];
    }

    /// <summary>
    /// True for strings of at most 7 units that are all ASCII. Only TrailingOccurrenceStart reads
    /// it here.
    /// </summary>
    internal static bool IsTaggedPointerString(string value) =>
        value.Length <= 7 && value.All(unit => unit <= 127);

    /// <summary>
    /// Canonical equivalence for Swift Character equality: two clusters are the same
    /// character when their canonical compositions (NFC) are equal.
    /// </summary>
    internal static bool CanonicallyEqual(this string left, string right) =>
        IsOneUnitPerCharacter(left) && IsOneUnitPerCharacter(right)
            ? string.Equals(left, right, StringComparison.Ordinal)
            : string.Equals(Composed(left), Composed(right), StringComparison.Ordinal);

    /// <summary>
    /// Diacritic and case insensitive comparison with Foundation's default variant.
    /// </summary>
    internal static bool ComparesSameIgnoringCaseAndDiacritics(string left, string right)
        => ComparesSame(left, right, diacriticInsensitive: true);

    /// <summary>
    /// Case insensitive comparison that keeps diacritics significant.
    /// </summary>
    internal static bool ComparesSameIgnoringCase(this string left, string right)
        => ComparesSame(left, right, diacriticInsensitive: false);

    private static bool ComparesSame(string left, string right, bool diacriticInsensitive)
    {
        // When both strings are pure ASCII, case-insensitive ordinal comparison has the same
        // result as the fold below.
        if (IsAscii(left) && IsAscii(right))
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        var leftCharacters = Characters(Composed(left));
        var rightCharacters = Characters(Composed(right));
        var leftIndex = 0;
        var rightIndex = 0;
        var leftBuffer = new CompareBuffer(null);
        var rightBuffer = new CompareBuffer(null);
        while (leftIndex < leftCharacters.Length && rightIndex < rightCharacters.Length)
        {
            var leftCharacter = leftBuffer.IsEmpty ? leftCharacters[leftIndex] : leftBuffer.Current;
            if (!leftBuffer.IsEmpty) leftBuffer.Advance();
            var rightCharacter = rightBuffer.IsEmpty ? rightCharacters[rightIndex] : rightBuffer.Current;
            if (!rightBuffer.IsEmpty) rightBuffer.Advance();

            // A cluster that is only combining marks is made to match whatever the other side
            // holds. The other side then steps back one cluster, so the mark is in effect skipped.
            // This is never done for the first cluster, leftIndex 0.
            if (diacriticInsensitive && leftIndex > 0)
            {
                var leftExtend = false;
                var rightExtend = false;
                if (leftBuffer.IsEmpty && IsExtendCharacter(leftCharacter))
                {
                    leftCharacter = rightCharacter;
                    leftExtend = true;
                }
                if (rightBuffer.IsEmpty && IsExtendCharacter(rightCharacter))
                {
                    rightCharacter = leftCharacter;
                    rightExtend = true;
                }
                if (leftExtend != rightExtend)
                {
                    if (leftExtend) rightIndex--;
                    else leftIndex--;
                }
            }

            if (!CanonicallyEqual(leftCharacter, rightCharacter))
            {
                // On a mismatch the left cluster is expanded first into its folded clusters. Its
                // first folded cluster takes the place of the original.
                if (leftBuffer.IsEmpty)
                {
                    var transformation = CompareTransform(leftCharacter, diacriticInsensitive);
                    if (transformation.Length != 0)
                    {
                        leftCharacter = transformation[0];
                        leftBuffer = new CompareBuffer(transformation);
                        leftBuffer.Advance();
                    }
                }

                // If the right side is partway through an expansion but the left cannot expand,
                // the two can never line up again.
                if (leftBuffer.IsEmpty && !rightBuffer.IsEmpty)
                    return false;

                if (rightBuffer.IsEmpty && (leftBuffer.IsEmpty || !CanonicallyEqual(leftCharacter, rightCharacter)))
                {
                    var transformation = CompareTransform(rightCharacter, diacriticInsensitive);
                    if (transformation.Length != 0)
                    {
                        rightCharacter = transformation[0];
                        rightBuffer = new CompareBuffer(transformation);
                        rightBuffer.Advance();
                    }
                    // The right side could not expand, or its first folded cluster still differs,
                    // so the strings differ.
                    if (rightBuffer.IsEmpty || !CanonicallyEqual(leftCharacter, rightCharacter))
                        return false;
                }

                // Both sides are in expansions, so they are compared cluster by cluster until one
                // runs out. A run that still has clusters on both sides has diverged.
                if (!leftBuffer.IsEmpty && !rightBuffer.IsEmpty)
                {
                    while (!leftBuffer.IsEnd && !rightBuffer.IsEnd)
                    {
                        if (!CanonicallyEqual(leftBuffer.Current, rightBuffer.Current)) break;
                        leftBuffer.Advance();
                        rightBuffer.Advance();
                    }
                    if (!leftBuffer.IsEnd && !rightBuffer.IsEnd) return false;
                }
            }

            // A fully consumed buffer is reset so that the outer index moves on. While a buffer
            // has clusters left, its index holds still.
            if (!leftBuffer.IsEmpty && leftBuffer.IsEnd) leftBuffer = new CompareBuffer(null);
            if (!rightBuffer.IsEmpty && rightBuffer.IsEnd) rightBuffer = new CompareBuffer(null);
            if (leftBuffer.IsEmpty) leftIndex++;
            if (rightBuffer.IsEmpty) rightIndex++;
        }

        // Trailing mark-only clusters on either side are ignored when diacritics are insensitive.
        if (diacriticInsensitive)
        {
            while (leftIndex < leftCharacters.Length && IsExtendCharacter(leftCharacters[leftIndex]))
                leftIndex++;
            while (rightIndex < rightCharacters.Length && IsExtendCharacter(rightCharacters[rightIndex]))
                rightIndex++;
        }

        return leftIndex == leftCharacters.Length && rightIndex == rightCharacters.Length;
    }

    /// <summary>
    /// The extended-grapheme-cluster-wise end, in UTF-16 units, of a match of
    /// `needle` at the start of `value` under the case and diacritic insensitive
    /// search.
    /// </summary>
    internal static int? AnchoredInsensitiveMatchEnd(string value, string needle) =>
        AnchoredInsensitiveMatchEnd(value, needle, diacriticInsensitive: true);

    internal static int? AnchoredInsensitiveMatchEnd(string value, string needle, bool diacriticInsensitive)
    {
        if (needle.Length == 0 || value.Length == 0) return null;

        var valueCharacters = Characters(value);
        var needleCharacters = Characters(needle);
        var valueIndex = 0;
        var needleIndex = 0;
        var valueBuffer = new CompareBuffer(null);
        var needleBuffer = new CompareBuffer(null);
        var valueUsesBuffer = false;
        var needleUsesBuffer = false;

        // The loop is driven by the needle. The value may have clusters left over, since only a
        // prefix of it has to match.
        while (needleIndex < needleCharacters.Length)
        {
            string valueCharacter;
            if (!valueUsesBuffer)
            {
                if (valueIndex == valueCharacters.Length) break;
                valueCharacter = valueCharacters[valueIndex];
            }
            else
            {
                valueCharacter = valueBuffer.Current;
                valueBuffer.Advance();
            }

            string needleCharacter;
            if (!needleUsesBuffer) needleCharacter = needleCharacters[needleIndex];
            else
            {
                needleCharacter = needleBuffer.Current;
                needleBuffer.Advance();
            }

            if (!CanonicallyEqual(valueCharacter, needleCharacter))
            {
                if (!valueUsesBuffer)
                {
                    var transformation = CompareTransform(valueCharacter, diacriticInsensitive);
                    if (transformation.Length != 0)
                    {
                        valueCharacter = transformation[0];
                        valueBuffer = new CompareBuffer(transformation);
                        valueBuffer.Advance();
                        valueUsesBuffer = true;
                    }
                }
                // The needle is partway through an expansion but the value could not expand, so
                // this alignment is over.
                if (!valueUsesBuffer && needleUsesBuffer) break;

                if (!needleUsesBuffer && (!valueUsesBuffer || !CanonicallyEqual(valueCharacter, needleCharacter)))
                {
                    var transformation = CompareTransform(needleCharacter, diacriticInsensitive);
                    if (transformation.Length != 0)
                    {
                        needleCharacter = transformation[0];
                        needleBuffer = new CompareBuffer(transformation);
                        needleBuffer.Advance();
                        needleUsesBuffer = true;
                    }
                    // The loop stops when the needle cannot expand or when its first folded
                    // cluster still differs from the value's.
                    if (transformation.Length == 0 || !CanonicallyEqual(valueCharacter, transformation[0])) break;
                }
            }

            if (valueUsesBuffer && needleUsesBuffer)
            {
                while (!valueBuffer.IsEnd && !needleBuffer.IsEnd)
                {
                    if (!CanonicallyEqual(valueBuffer.Current, needleBuffer.Current)) break;
                    valueBuffer.Advance();
                    needleBuffer.Advance();
                }
                if (!valueBuffer.IsEnd && !needleBuffer.IsEnd) break;
            }

            if (valueUsesBuffer && valueBuffer.IsEnd) valueUsesBuffer = false;
            if (needleUsesBuffer && needleBuffer.IsEnd) needleUsesBuffer = false;
            if (!valueUsesBuffer) valueIndex++;
            if (!needleUsesBuffer) needleIndex++;
        }

        // The value ran out, or a mismatch stopped the loop, before every needle cluster was
        // matched.
        if (needleIndex != needleCharacters.Length) return null;

        // A value cluster that is only partly used counts only when everything left in its
        // expansion is marks, which are skipped under diacritic insensitivity. Otherwise the match
        // would end inside that cluster.
        if (valueUsesBuffer)
        {
            if (diacriticInsensitive)
            {
                while (!valueBuffer.IsEnd && IsExtendCharacter(valueBuffer.Current)) valueBuffer.Advance();
            }
            if (!valueBuffer.IsEnd) return null;
            valueIndex++;
        }

        if (diacriticInsensitive)
        {
            while (valueIndex < valueCharacters.Length && IsExtendCharacter(valueCharacters[valueIndex]))
                valueIndex++;
        }

        // Lengths are summed over the matched clusters, so the result is always a UTF-16 cluster
        // boundary in value.
        var end = 0;
        for (var index = 0; index < valueIndex; index++) end += valueCharacters[index].Length;
        return end;
    }

    /// <summary>
    /// Whether `needle` occurs in `value` at a cluster boundary under the case, and
    /// optionally diacritic, insensitive comparison.
    /// </summary>
    internal static bool ContainsInsensitive(string value, string needle, bool diacriticInsensitive)
    {
        if (needle.Length == 0 || value.Length == 0) return false;

        // Only cluster starts are tried, so a match never begins inside a cluster.
        foreach (var start in CharacterStarts(value))
        {
            if (AnchoredInsensitiveMatchEnd(value[start..], needle, diacriticInsensitive) is not null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The case folded form of one extended grapheme cluster, split into grapheme
    /// clusters. When stripping diacritics, grapheme-extending scalars are dropped and
    /// a scalar whose canonical decomposition starts below U+0510 is replaced by that
    /// first scalar.
    /// </summary>
    private static string[] CompareTransform(string character, bool stripDiacritics = true)
    {
        // For an ASCII cluster the fold is plain A–Z lowercasing, and the other steps are skipped.
        if (IsAscii(character)) return Characters(AsciiLowercased(character));

        var folded = new StringBuilder(character.Length);
        var index = 0;
        while (index < character.Length)
        {
            var (scalar, length) = ScalarAt(character, index);
            index += length;

            if (stripDiacritics)
            {
                // Marks are dropped outright when diacritics are stripped.
                if (UnicodeProperties.IsGraphemeExtend(scalar)) continue;

                var decomposition = Decomposition(scalar);
                // 1296 is U+0510. Only a decomposition that begins below it is reduced to its
                // first scalar. For example, U+00E9 decomposes to U+0065 U+0301 and becomes
                // U+0065.
                if (decomposition is not null && decomposition[0] < 1296) scalar = decomposition[0];
            }

            folded.Append(UnicodeCaseFolding.FullFold(scalar));
        }

        return Characters(folded.ToString());
    }

    /// <summary>
    /// Whether every scalar of the cluster is a grapheme-extending mark, such as the
    /// nonspacing combining marks that decompose into the base letter.
    /// </summary>
    private static bool IsExtendCharacter(string character)
    {
        // No ASCII scalar is Grapheme_Extend, so an ASCII cluster is never a mark cluster.
        if (IsAscii(character)) return false;
        var index = 0;
        while (index < character.Length)
        {
            var (scalar, length) = ScalarAt(character, index);
            if (!UnicodeProperties.IsGraphemeExtend(scalar)) return false;
            index += length;
        }
        return true;
    }

    private static string AsciiLowercased(string value)
    {
        var result = new StringBuilder(value.Length);
        foreach (var character in value)
            result.Append(character is >= 'A' and <= 'Z' ? (char)(character + 32) : character);

        return result.ToString();
    }

    /// <summary>
    /// Replaces each occurrence, canonical equivalence counting as equality, in order
    /// from the left, matching Swift's replacingOccurrences(of:with:).
    /// </summary>
    internal static string ReplacingOccurrences(this string value, string find, string replacement)
    {
        if (find.Length == 0 || value.Length == 0) return value;

        var pattern = Normalized(find, NormalizationForm.FormD);
        // This is a quick rejection: if even the NFD forms share no substring, no position can
        // match, and the value is returned unchanged.
        if (!Normalized(value, NormalizationForm.FormD).Contains(pattern, StringComparison.Ordinal))
            return value;

        // A match only counts when no grapheme-extending mark follows it, so a
        // replacement never splits a cluster.
        var result = new StringBuilder(value.Length);
        var index = 0;
        while (index < value.Length)
        {
            var end = -1;
            var end2 = index;
            // The candidate grows one scalar at a time from index until its NFD form reaches the
            // pattern's NFD length. A candidate that is longer than the pattern can no longer
            // match.
            while (end2 < value.Length)
            {
                end2 += IcuRegexSemantics.CodePointAt(value, end2).Item2;
                var decomposition = Normalized(value[index..end2], NormalizationForm.FormD);
                if (decomposition.Length > pattern.Length) break;
                if (string.Equals(decomposition, pattern, StringComparison.Ordinal))
                {
                    // If the match is followed by a mark, the match is abandoned at this start
                    // rather than extended.
                    if (end2 < value.Length
                        && UnicodeProperties.IsGraphemeExtend(IcuRegexSemantics.CodePointAt(value, end2).Item1))
                        break;
                    end = end2;
                    break;
                }
            }

            if (end < 0)
            {
                // With no match at index, one scalar is copied and matching is retried at the next
                // scalar.
                var length = IcuRegexSemantics.CodePointAt(value, index).Item2;
                result.Append(value, index, length);
                index += length;
            }
            else
            {
                result.Append(replacement);
                // Scanning resumes after the match, so replacements never overlap and the
                // replacement text is never scanned again.
                index = end;
            }
        }

        return result.ToString();
    }

    private static bool IsAscii(string value) => value.All(unit => unit <= 127);

    /// <summary>
    /// The canonical composition of the string, so that equality of canonically
    /// equivalent strings becomes exact equality.
    /// </summary>
    internal static string Canonical(this string value) => Composed(value);

    /// <summary>
    /// Removes the given number of leading extended grapheme clusters.
    /// Swift's dropFirst(_:) drops no more than a substring's own length.
    /// </summary>
    internal static string DroppingFirst(this string value, int count) => value[Prefix(value, count).Length..];

    /// <summary>
    /// Removes the given number of trailing extended grapheme clusters.
    /// Swift's dropLast(_:) drops no more than a substring's own length.
    /// </summary>
    internal static string DroppingLast(this string value, int count) => value[..^Suffix(value, count).Length];

    /// <summary>
    /// Removes every leading extended grapheme cluster that is a newline or a tab,
    /// matching Swift's drop(while:) with that predicate.
    /// </summary>
    internal static string DroppingLeadingNewlinesAndTabs(string value)
    {
        var removed = 0;
        foreach (var character in Characters(value))
        {
            if (!IsNewline(character) && character != "\t") break;
            removed += character.Length;
        }

        // Drops only whole clusters. For example, a leading CR LF is one cluster of two units and
        // is removed in full.
        return value[removed..];
    }

    /// <summary>
    /// Inclusive code point ranges, as start and end pairs, of scalars with the
    /// Emoji_Presentation property.
    /// </summary>
    private static readonly int[] EmojiPresentation =
    [
        0x231A, 0x231B, 0x23E9, 0x23EC, 0x23F0, 0x23F0, 0x23F3, 0x23F3,
        0x25FD, 0x25FE, 0x2614, 0x2615, 0x2648, 0x2653, 0x267F, 0x267F,
        0x2693, 0x2693, 0x26A1, 0x26A1, 0x26AA, 0x26AB, 0x26BD, 0x26BE,
        0x26C4, 0x26C5, 0x26CE, 0x26CE, 0x26D4, 0x26D4, 0x26EA, 0x26EA,
        0x26F2, 0x26F3, 0x26F5, 0x26F5, 0x26FA, 0x26FA, 0x26FD, 0x26FD,
        0x2705, 0x2705, 0x270A, 0x270B, 0x2728, 0x2728, 0x274C, 0x274C,
        0x274E, 0x274E, 0x2753, 0x2755, 0x2757, 0x2757, 0x2795, 0x2797,
        0x27B0, 0x27B0, 0x27BF, 0x27BF, 0x2B1B, 0x2B1C, 0x2B50, 0x2B50,
        0x2B55, 0x2B55, 0x1F004, 0x1F004, 0x1F0CF, 0x1F0CF, 0x1F18E, 0x1F18E,
        0x1F191, 0x1F19A, 0x1F1E6, 0x1F1FF, 0x1F201, 0x1F201, 0x1F21A, 0x1F21A,
        0x1F22F, 0x1F22F, 0x1F232, 0x1F236, 0x1F238, 0x1F23A, 0x1F250, 0x1F251,
        0x1F300, 0x1F320, 0x1F32D, 0x1F335, 0x1F337, 0x1F37C, 0x1F37E, 0x1F393,
        0x1F3A0, 0x1F3CA, 0x1F3CF, 0x1F3D3, 0x1F3E0, 0x1F3F0, 0x1F3F4, 0x1F3F4,
        0x1F3F8, 0x1F43E, 0x1F440, 0x1F440, 0x1F442, 0x1F4FC, 0x1F4FF, 0x1F53D,
        0x1F54B, 0x1F54E, 0x1F550, 0x1F567, 0x1F57A, 0x1F57A, 0x1F595, 0x1F596,
        0x1F5A4, 0x1F5A4, 0x1F5FB, 0x1F64F, 0x1F680, 0x1F6C5, 0x1F6CC, 0x1F6CC,
        0x1F6D0, 0x1F6D2, 0x1F6D5, 0x1F6D7, 0x1F6DC, 0x1F6DF, 0x1F6EB, 0x1F6EC,
        0x1F6F4, 0x1F6FC, 0x1F7E0, 0x1F7EB, 0x1F7F0, 0x1F7F0, 0x1F90C, 0x1F93A,
        0x1F93C, 0x1F945, 0x1F947, 0x1F9FF, 0x1FA70, 0x1FA7C, 0x1FA80, 0x1FA89,
        0x1FA8F, 0x1FAC6, 0x1FACE, 0x1FADC, 0x1FADF, 0x1FAE9, 0x1FAF0, 0x1FAF8,
    ];

    /// <summary>
    /// Whether the code point carries Emoji_Presentation.
    /// Binary search over the sorted range table.
    /// </summary>
    internal static bool IsEmojiPresentation(int codePoint)
    {
        var low = 0;
        // The table holds start and end pairs, so there are half as many ranges as entries. The
        // entries must stay sorted and must not overlap for the search to work.
        var high = (EmojiPresentation.Length / 2) - 1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (codePoint < EmojiPresentation[mid * 2]) high = mid - 1;
            else if (codePoint > EmojiPresentation[mid * 2 + 1]) low = mid + 1;
            else return true;
        }

        return false;
    }

    /// <summary>
    /// Splits on every occurrence of the given character that forms a grapheme cluster of its own.
    /// </summary>
    internal static string[] Split(string value, char separator)
    {
        var parts = new List<string>();
        var start = 0;
        var index = 0;
        while (index < value.Length)
        {
            var length = CharacterLength(value, index);
            // A separator that begins a larger cluster, such as a base followed by a combining
            // mark, does not split the string.
            if (length == 1 && value[index] == separator)
            {
                parts.Add(value[start..index]);
                start = index + 1;
            }

            index += length;
        }

        // The final part is always added, so "a,,b" split on ',' gives "a", "", "b", and an empty
        // string gives one empty part.
        parts.Add(value[start..]);
        return [.. parts];
    }

    /// <summary>
    /// Splits on every UTF-16 unit in Foundation's newline set: line feed, vertical tab,
    /// form feed, carriage return, next line, line separator and paragraph separator.
    /// </summary>
    internal static string[] ComponentsSeparatedByNewlines(this string value)
    {
        var components = new List<string>();
        var start = 0;
        for (var index = 0; index < value.Length; index++)
        {
            var unit = value[index];
            // '\n' through '\r' covers LF, VT, FF and CR. A CR LF pair splits twice and leaves an
            // empty component between the two.
            if (unit is >= '\n' and <= '\r' or '\u0085' or '\u2028' or '\u2029')
            {
                components.Add(value[start..index]);
                start = index + 1;
            }
        }

        components.Add(value[start..]);
        return [.. components];
    }

    /// <summary>
    /// Splits on the given string, which may be longer than one unit, matching Foundation's
    /// components(separatedBy:). Foundation returns the whole string as a single component
    /// when the separator is empty, while .NET's Split throws instead.
    /// </summary>
    internal static string[] ComponentsSeparatedBy(this string value, string separator)
    {
        if (separator.Length == 0) return [value];
        // .NET's Split(string) leaves empty components in place, which matches the cluster-wise
        // loop below.
        if (IsOneUnitPerCharacter(value) && IsOneUnitPerCharacter(separator)) return value.Split(separator);

        var starts = CharacterStarts(value);
        var haystack = ComparableCharacters(value);
        var needle = ComparableCharacters(separator);
        var components = new List<string>();
        var componentStart = 0;
        var charIndex = 0;
        while (charIndex + needle.Length <= haystack.Length)
        {
            var offset = 0;
            while (offset < needle.Length && haystack[charIndex + offset] == needle[offset]) offset++;
            if (offset < needle.Length)
            {
                charIndex++;
                continue;
            }

            // Matches are found on clusters, and the cuts are made at the UTF-16 starts of those
            // clusters.
            components.Add(value[starts[componentStart]..starts[charIndex]]);
            charIndex += needle.Length;
            componentStart = charIndex;
        }

        // When the last match reaches the end of the string, componentStart equals the cluster
        // count, and the final component is empty.
        components.Add(componentStart < starts.Count ? value[starts[componentStart]..] : "");
        return [.. components];
    }

    /// <summary>
    /// Collapses each run of space characters to a single space.
    /// </summary>
    internal static string CollapsingSpaceRuns(this string text)
    {
        // Without a double space there is nothing to collapse, and the input is returned as is.
        if (!text.Contains("  ", StringComparison.Ordinal)) return text;

        var result = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            // Only U+0020 is collapsed. Tabs and other spaces are kept.
            if (text[index] == ' ' && index > 0 && text[index - 1] == ' ') continue;
            result.Append(text[index]);
        }

        return result.ToString();
    }

    /// <summary>
    /// Splits on every line feed UTF-16 unit.
    /// </summary>
    internal static string[] ComponentsSeparatedByLineFeed(this string value) =>
        value.Split('\n');

    /// <summary>
    /// The UTF-16 index of the first occurrence of the character as a grapheme
    /// cluster of its own, or -1 when it never occurs.
    /// </summary>
    internal static int IndexOfCharacter(this string value, char character)
    {
        var index = 0;
        while (index < value.Length)
        {
            var length = CharacterLength(value, index);
            if (length == 1 && value[index] == character) return index;
            index += length;
        }

        return -1;
    }

    /// <summary>
    /// The UTF-16 index of the last occurrence of the character as a grapheme
    /// cluster of its own, or -1 when it never occurs.
    /// </summary>
    internal static int LastIndexOfCharacter(string value, char character)
    {
        var lastIndex = -1;
        var index = 0;
        while (index < value.Length)
        {
            var length = CharacterLength(value, index);
            if (length == 1 && value[index] == character) lastIndex = index;
            index += length;
        }

        return lastIndex;
    }

    /// <summary>
    /// Returns at most the given number of leading extended grapheme clusters,
    /// Swift's prefix(count) capped at the string length.
    /// </summary>
    internal static string Prefix(this string value, int count)
    {
        var end = 0;
        // If count is zero or negative, the loop never runs and the result is empty. If count
        // exceeds the cluster count, the loop stops at the string's length.
        for (var index = 0; index < count && end < value.Length; index++)
            end += CharacterLength(value, end);
        return value[..end];
    }

    /// <summary>
    /// Returns at most the given number of trailing extended grapheme clusters,
    /// Swift's suffix(count) capped at the string length.
    /// </summary>
    internal static string Suffix(this string value, int count)
    {
        var starts = CharacterStarts(value);
        // If count is zero or negative the result is empty. If count is at least the cluster
        // count, the whole string is returned.
        return count > 0
            ? count < starts.Count ? value[starts[starts.Count - count]..] : value
            : "";
    }

    /// <summary>
    /// Folds case and full-width compatibility forms, matching Swift's
    /// applyingTransform(.fullwidthToHalfwidth, reverse: true).rawValue.lowercased()
    /// for the full-width range.
    /// </summary>
    internal static string FoldingCaseAndWidth(string value)
    {
        var result = new StringBuilder(value.Length);
        var index = 0;
        while (index < value.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(value, index);
            // Only assigned scalars in the U+FF00–U+FFEF block whose NFKC form is one UTF-16 unit
            // are narrowed. Anything wider keeps its original scalar.
            if (scalar is >= 0xFF00 and <= 0xFFEF
                && CharUnicodeInfo.GetUnicodeCategory(scalar) != UnicodeCategory.OtherNotAssigned
                && new string((char)scalar, 1).Normalize(NormalizationForm.FormKC) is [var half])
                scalar = half;

            result.Append(UnicodeCaseFolding.FullFold(scalar));
            index += length;
        }

        return result.ToString();
    }

    /// <summary>
    /// The string with every scalar's simple lowercase mapping, matching Swift's per
    /// scalar lowercased; İ lowercases to i plus U+0307.
    /// </summary>
    internal static string Lowercased(this string value)
    {
        var result = new StringBuilder(value.Length);
        var index = 0;
        while (index < value.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(value, index);
            // U+0130 has no single-scalar lowercase form, so it is spelled out as i followed by
            // U+0307.
            if (scalar == 0x0130) result.Append('i').Append('\u0307');
            else if (scalar is >= 0xD800 and <= 0xDFFF) result.Append(value, index, length);
            else result.Append(char.ConvertFromUtf32(UnicodeProperties.SimpleLowercase(scalar)));

            index += length;
        }

        return result.ToString();
    }

    /// <summary>Uppercases every scalar with its full mapping, which can lengthen the string.</summary>
    internal static string Uppercased(this string value)
    {
        var result = new StringBuilder(value.Length);
        var index = 0;
        while (index < value.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(value, index);
            if (scalar is >= 0xD800 and <= 0xDFFF) result.Append(value, index, length);
            else result.Append(UnicodeProperties.FullUppercase(scalar));
            index += length;
        }

        return result.ToString();
    }

    /// <summary>
    /// Swift's Character.isUppercase, which holds for cluster forms that have no
    /// uppercase mapping, such as a Roman numeral, where uppercasing leaves the
    /// character unchanged.
    /// </summary>
    internal static bool IsUppercase(this string character) =>
        (SingleScalar(character) is { } single && UnicodeProperties.IsUppercase(single))
        || (CanonicallyEqual(character, Uppercased(character))
            && ((SingleScalar(character) is { } cased && UnicodeProperties.IsCased(cased))
                || !CanonicallyEqual(character, Lowercased(character))));

    /// <summary>
    /// The single scalar of a cluster of exactly one scalar, or null.
    /// </summary>
    private static int? SingleScalar(string character) =>
        character.Length > 0
            && Rune.DecodeFromUtf16(character.AsSpan(), out var rune, out var consumed) == OperationStatus.Done
            && consumed == character.Length
            ? rune.Value
            : null;

    /// <summary>
    /// Ordinal comparison over scalars of each string's canonical composition,
    /// matching Swift's canonical string ordering rather than a locale collation.
    /// </summary>
    internal static int Compare(string left, string right)
    {
        var leftCanonical = Composed(left);
        var rightCanonical = Composed(right);
        var leftIndex = 0;
        var rightIndex = 0;
        while (leftIndex < leftCanonical.Length && rightIndex < rightCanonical.Length)
        {
            var (leftScalar, leftLength) = IcuRegexSemantics.CodePointAt(leftCanonical, leftIndex);
            var (rightScalar, rightLength) = IcuRegexSemantics.CodePointAt(rightCanonical, rightIndex);
            if (leftScalar != rightScalar) return leftScalar < rightScalar ? -1 : 1;
            leftIndex += leftLength;
            rightIndex += rightLength;
        }

        // Once one side runs out, the shorter remainder sorts first. Equal remainders give 0.
        return (leftCanonical.Length - leftIndex).CompareTo(rightCanonical.Length - rightIndex);
    }

    /// <summary>
    /// Partitions the string at the extended grapheme clusters that satisfy the
    /// predicate, dropping those clusters and empty parts, matching Swift's
    /// split(whereSeparator:) with the predicate applied per cluster.
    /// </summary>
    internal static List<string> SplitWhere(this string value, Func<string, bool> isSeparator)
    {
        var parts = new List<string>();
        var partStart = 0;
        var index = 0;
        foreach (var character in Characters(value))
        {
            if (isSeparator(character))
            {
                // Empty parts, such as two separators in a row, are dropped rather than added.
                if (index > partStart) parts.Add(value[partStart..index]);
                partStart = index + character.Length;
            }

            index += character.Length;
        }

        if (index > partStart) parts.Add(value[partStart..]);
        return parts;
    }

    /// <summary>
    /// Whether the grapheme cluster's first scalar is alphabetic, matching Swift's
    /// Character.isLetter.
    /// </summary>
    internal static bool IsLetter(this string character) =>
        FirstScalar(character) is { } scalar && UnicodeProperties.IsAlphabetic(scalar.Value);

    /// <summary>
    /// Splits off the longest run of trailing letter clusters: the trailing part
    /// and how many clusters it holds.
    /// </summary>
    internal static (string Text, int Count) TrailingLetterRun(string value)
    {
        var characters = Characters(value);
        var start = characters.Length;
        while (start > 0 && IsLetter(characters[start - 1])) start--;
        return (string.Concat(characters[start..]), characters.Length - start);
    }

    internal static string Letters(string value)
    {
        var result = new StringBuilder(value.Length);
        foreach (var character in Characters(value))
            if (IsLetter(character)) result.Append(character);
        return result.ToString();
    }

    /// <summary>
    /// Folds diacritics and case, matching Swift's
    /// applyingTransform(.stripDiacritics, reverse: false).rawValue.lowercased()
    /// applied per extended grapheme cluster. The transform is CoreFoundation's
    /// kCFStringTransformStripCombiningMarks, which maps a precomposed cluster
    /// through its canonical decomposition and drops the nonspacing marks.
    ///
    /// A full decomposition can split a cluster into several clusters, and
    /// lowercasing reassembles them, so the folded form is rescanned for the clusters
    /// it actually holds and the input is copied when the fold is a no-op.
    /// </summary>
    internal static string FoldingDiacriticsAndCase(this string value) => Folding(value, caseInsensitive: true);

    /// <summary>
    /// Removes diacritics without changing case, matching Swift's
    /// applyingTransform(.stripDiacritics, reverse: false).rawValue
    /// applied per extended grapheme cluster.
    /// </summary>
    internal static string FoldingDiacritics(string value) => Folding(value, caseInsensitive: false);

    /// <summary>
    /// Applies one Character transform per extended grapheme cluster: the canonical
    /// decomposition with the combining marks CoreFoundation's kCFStringTransformStripCombiningMarks
    /// rule drops, optionally lowercased.
    /// </summary>
    private static string Folding(string value, bool caseInsensitive)
    {
        var result = new StringBuilder(value.Length);
        var index = 0;
        while (index < value.Length)
        {
            var (codePoint, consumed) = ScalarAt(value, index);
            if (FoldCluster(value, index, codePoint, caseInsensitive) is { } cluster)
            {
                // Each of the transform's scalars is appended, and the input advances by the units
                // of the whole cluster.
                foreach (var scalar in cluster.Scalars) AppendScalar(result, scalar);
                index += cluster.Length;
            }
            else
            {
                // For an unchanged cluster only its first scalar is copied here. Its marks are
                // visited in later rounds of the loop.
                result.Append(value, index, consumed);
                index += consumed;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// The transform of one cluster when it changes: the scalar list of its clusters
    /// and how many units the input cluster covers, or null when the cluster is
    /// unchanged. Transforming one cluster never observes its neighbors.
    /// </summary>
    private static (List<int> Scalars, int Length)? FoldCluster(string value, int index, int character, bool caseInsensitive)
    {
        // Here next is the unit just after the first scalar, whether that scalar took one unit or
        // two.
        var next = index + (character > 0xFFFF ? 2 : 1);
        var scalars = new List<int>(4);
        if (character < 128)
        {
            if (caseInsensitive && character is >= 'A' and <= 'Z') scalars.Add(character += 32);
        }
        else
        {
            if (Decomposition(character) is { } decomposed)
            {
                // Below U+0510 the decomposition is reduced to its first scalar, and its marks are
                // stripped.
                if (decomposed[0] < 0x510) scalars.Add(character = decomposed[0]);
            }

            // Marks produced by a case fold are dropped only for scalars below U+0510, in line
            // with the decomposition rule above.
            var stripNonspacing = character < 0x510;
            if (caseInsensitive && CaseFolding(character) is { } folded)
            {
                scalars.Clear();
                foreach (var scalar in folded)
                {
                    character = scalar;
                    if (!stripNonspacing || !UnicodeProperties.IsGraphemeExtend(scalar)) scalars.Add(scalar);
                }
            }
        }

        var count = scalars.Count;
        // Above U+0510, marks are kept in decomposed form instead of being stripped.
        var decomposable = character >= 0x510;
        if (scalars.Count == 0)
        {
            scalars.Add(character);
            if (decomposable && ScalarAt(value, next) is var (mark, markConsumed)
                && UnicodeProperties.IsGraphemeExtend(mark))
            {
                count = 1;
                // Marks above U+050F are decomposed and appended, while lower marks only mark the
                // cluster as changed.
                if (mark > 0x50F) count += AppendDecomposed(scalars, mark);
                next += markConsumed;
            }
            else
            {
                decomposable = false;
            }
        }

        while (next < value.Length && ScalarAt(value, next) is var (extend, extendConsumed)
               && UnicodeProperties.IsGraphemeExtend(extend))
        {
            // On the non-decomposable path, marks that follow are dropped, and the cluster counts
            // as changed even though count was 0.
            if (decomposable) count += AppendDecomposed(scalars, extend);
            else if (count == 0) count = 1;
            next += extendConsumed;
        }

        if (count == 0) return null;
        // Once decomposed marks have been appended, they must be put into canonical order to match
        // NFD.
        if (count > 1) SortTrailingMarks(scalars);
        return (scalars, next - index);
    }

    /// <summary>
    /// Reorders every maximal run of nonspacing marks by canonical combining class,
    /// leaving spacing scalars fixed, which is the whole of UCD canonical ordering.
    /// Marks preceding the cluster's base are left untouched.
    /// </summary>
    private static void SortTrailingMarks(List<int> scalars)
    {
        // Marks preceding a spacing scalar reorder among themselves but never across
        // it, so the run begins after the last spacing scalar.
        var run = scalars.Count - 1;
        while (run > 0 && UnicodeProperties.IsGraphemeExtend(scalars[run])) run--;
        while (run < scalars.Count && UnicodeProperties.CombiningClass(scalars[run]) == 0) run++;
        for (var index = run + 1; index < scalars.Count; index++)
        {
            var moving = scalars[index];
            var movingClass = UnicodeProperties.CombiningClass(moving);
            var position = index;
            // This is an insertion sort, which is stable, so marks with equal combining class keep
            // their order, as canonical ordering requires.
            while (position > run && UnicodeProperties.CombiningClass(scalars[position - 1]) > movingClass)
            {
                scalars[position] = scalars[position - 1];
                position--;
            }

            scalars[position] = moving;
        }
    }

    /// <summary>
    /// The full canonical decomposition of a scalar, chained to a fixed point, or
    /// null when the scalar is canonically its own.
    /// </summary>
    private static List<int>? Decomposition(int codePoint)
    {
        // A lone surrogate has no scalar string, and ConvertFromUtf32 would throw on it.
        if (codePoint is >= 0xD800 and <= 0xDFFF) return null;
        var source = char.ConvertFromUtf32(codePoint);
        var decomposed = Normalized(source, NormalizationForm.FormD);
        return decomposed != source ? Scalars(decomposed) : null;
    }

    private static int AppendDecomposed(List<int> scalars, int codePoint)
    {
        if (Decomposition(codePoint) is not { } decomposition)
        {
            scalars.Add(codePoint);
            return 1;
        }

        scalars.AddRange(decomposition);
        return decomposition.Count;
    }

    /// <summary>
    /// The full case fold of a scalar, or its simple lowercase mapping for Cherokee,
    /// or null when the scalar is its own fold.
    /// </summary>
    private static List<int>? CaseFolding(int codePoint)
    {
        if (codePoint is >= 0xD800 and <= 0xDFFF) return null;
        var simple = UnicodeProperties.SimpleLowercase(codePoint);
        string folded;
        // The Cherokee blocks use the simple lowercase, because the full fold maps Cherokee to
        // uppercase.
        if (codePoint is >= 0x13A0 and <= 0x13FD or >= 0xAB70 and <= 0xABBF)
            folded = char.ConvertFromUtf32(simple);
        else
            folded = UnicodeCaseFolding.FullFold(codePoint);

        // Null is returned only when neither mapping changes the scalar, so callers can tell a
        // cluster that folds to itself.
        return simple != codePoint || folded != char.ConvertFromUtf32(codePoint) ? Scalars(folded) : null;
    }

    private static List<int> Scalars(string value)
    {
        var all = new List<int>(value.Length);
        var index = 0;
        while (index < value.Length)
        {
            var (scalar, length) = ScalarAt(value, index);
            all.Add(scalar);
            index += length;
        }

        return all;
    }

    private static (int Scalar, int Length) ScalarAt(string value, int index)
    {
        // Past the end, the result is (0, 0). Callers treat scalar 0 as "no character", and the
        // length 0 keeps them from moving forward.
        if (index >= value.Length) return (0, 0);
        var unit = value[index];
        // An unpaired high surrogate is returned on its own as a single unit.
        return char.IsHighSurrogate(unit) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1])
            ? (char.ConvertToUtf32(unit, value[index + 1]), 2)
            : (unit, 1);
    }

    private static void AppendScalar(StringBuilder output, int scalar)
    {
        // ConvertFromUtf32 rejects surrogate code points.
        if (scalar is >= 0xD800 and <= 0xDFFF) output.Append((char)scalar);
        else output.Append(char.ConvertFromUtf32(scalar));
    }

    /// <summary>
    /// The longest common beginning of the two strings, compared caselessly,
    /// returning the matching prefix of the first string; empty when the strings
    /// have nothing in common.
    /// </summary>
    internal static string CommonPrefixCaseInsensitive(string value, string other)
    {
        if (value.Length == 0 || other.Length == 0) return "";

        // For each unit, clusterEnds holds the end of the cluster that contains it, so a tested
        // prefix always ends on a cluster boundary.
        var clusterEnds = new int[value.Length];
        var clusterStart = 0;
        foreach (var character in Characters(value))
        {
            for (var index = clusterStart; index < clusterStart + character.Length; index++)
                clusterEnds[index] = clusterStart + character.Length;
            clusterStart += character.Length;
        }

        var min = 0;
        var max = value.Length;
        var mid = (min + max) / 2;
        // mid is capped at the other string's length because a prefix of value longer than other
        // in units is tried later only if needed. Folding can change lengths, which is why the
        // binary search still checks each candidate.
        mid = Math.Min(mid, other.Length);

        var bestLength = 0;
        while (true)
        {
            // clusterEnds[mid] is at least mid + 1, so even the first probe tests a non-empty
            // prefix.
            var prefixEnd = clusterEnds[mid];
            if (CaselessAnchoredFind(other, value[..prefixEnd]))
            {
                bestLength = prefixEnd;
                min = mid + 1;
            }
            else
            {
                max = mid;
            }

            // This is a binary search over prefix lengths. It assumes that a prefix which fails
            // rules out every longer prefix.
            if (min >= max) break;
            mid = (min + max) / 2;
        }

        return value[..bestLength];
    }

    /// <summary>
    /// Scalars the caseless comparison skips wherever they fall: Indic signs such
    /// as candrabindu, anusvara, visarga and nukta, and Vedic marks.
    /// </summary>
    private static bool IsCaselessIgnorable(int codePoint) =>
        codePoint is >= 0x0900 and <= 0x0903 or 0x093C or >= 0x0951 and <= 0x0954
            or >= 0x0981 and <= 0x0983 or 0x09BC or 0x09FE
            or >= 0x0A81 and <= 0x0A83 or 0x0ABC or >= 0x0AFA and <= 0x0AFF
            or >= 0x1CD0 and <= 0x1CD2 or >= 0x1CD4 and <= 0x1CE8 or 0x1CED or 0x1CF4
            or >= 0x1CF7 and <= 0x1CF9 or >= 0xA8E0 and <= 0xA8F1;

    /// <summary>
    /// Whether the haystack starts with the needle under the caseless comparison.
    /// </summary>
    internal static bool CaselessAnchoredFind(string haystack, string needle) =>
        needle.Length > 0 && haystack.Length > 0 && new CaselessSearch(haystack, needle).MatchesFrom(0);

    /// <summary>
    /// Whether the haystack contains the needle the way Swift's
    /// String.localizedCaseInsensitiveContains decides: the needle matches at
    /// some UTF-16 position under the caseless comparison.
    /// </summary>
    internal static bool LocalizedCaseInsensitiveContains(this string haystack, string needle)
    {
        if (needle.Length == 0 || haystack.Length == 0) return false;

        var search = new CaselessSearch(haystack, needle);
        // Every UTF-16 position is tried as a start, including positions inside a cluster, as the
        // Swift behavior being matched does.
        for (var index = 0; index < haystack.Length; index++)
            if (search.MatchesFrom(index)) return true;

        return false;
    }

    /// <summary>
    /// The folded form of the cluster starting at `index`, whose first scalar is
    /// `character`: case folded, canonically decomposed, ignorable scalars removed
    /// and trailing marks sorted by combining class. Returns how many scalars
    /// `folded` holds, zero when the cluster folds to itself, and reports in
    /// `consumed` how many units the cluster covers.
    /// </summary>
    private static int CaselessFoldCluster(int character, string value, int index, List<int> folded, out int consumed)
    {
        folded.Clear();
        consumed = 0;
        // Scalar 0 stands for the end of the string, so it never folds.
        if (character == 0) return 0;

        var next = index + (character > 0xFFFF ? 2 : 1);
        if (character < 128)
        {
            // The common path: one ASCII character and no marks at all.
            if (character is >= 0x41 and <= 0x5A) folded.Add(character += 32);
        }
        else
        {
            if (Decomposition(character) is { } decomposed)
            {
                folded.AddRange(decomposed);
                character = decomposed[0];
            }

            if (CaseFolding(character) is { } caseFolded)
            {
                // The case fold of the first decomposed scalar replaces that scalar at the front,
                // and the marks after it are kept.
                if (folded.Count > 0) folded.RemoveAt(0);
                folded.InsertRange(0, caseFolded);
                character = caseFolded[^1];
            }
        }

        var count = folded.Count;
        if (count == 0)
        {
            folded.Add(character);
            // An unchanged base is still folded when marks follow it, so the base together with
            // its marks can be compared scalar by scalar.
            if (ScalarAt(value, next) is var (mark, markConsumed) && UnicodeProperties.IsGraphemeExtend(mark))
            {
                count = 1 + AppendDecomposed(folded, mark);
                next += markConsumed;
            }
        }

        while (next < value.Length && ScalarAt(value, next) is var (extend, extendConsumed)
               && UnicodeProperties.IsGraphemeExtend(extend))
        {
            count += AppendDecomposed(folded, extend);
            next += extendConsumed;
        }

        if (count == 0) return 0;

        // Ignorable scalars are removed after folding. If only ignorables remain, 0 is returned
        // and consumed stays 0.
        folded.RemoveAll(IsCaselessIgnorable);
        if (folded.Count == 0) return 0;
        if (folded.Count > 1) SortTrailingMarks(folded);

        consumed = next - index;
        return folded.Count;
    }

    /// <summary>
    /// The string normalized, or the string itself when it is malformed UTF-16 that
    /// the Unicode normalization cannot decompose.
    /// </summary>
    internal static string Normalized(string value, NormalizationForm form)
    {
        try
        {
            return value.Normalize(form);
        }
        catch (ArgumentException)
        {
            return value;
        }
    }

    /// <summary>
    /// The last grapheme cluster, or null when empty.
    /// </summary>
    internal static string? Last(this string value) => value.Length == 0 ? null : value[CharacterStarts(value)[^1]..];

    /// <summary>
    /// Whether the character is exactly one of the sentence-ending marks: a full
    /// stop, a question mark, or an exclamation mark.
    /// </summary>
    internal static bool IsSentenceEnd(string character) =>
        CanonicallyEqual(character, ".") || CanonicallyEqual(character, "?")
        || CanonicallyEqual(character, "!");

    /// <summary>
    /// Whether the grapheme cluster's first scalar carries the Emoji property
    /// without being plain ASCII. Several ASCII scalars carry the property but
    /// are not emoji.
    /// </summary>
    internal static bool IsEmojiCharacter(string character) =>
        FirstScalar(character) is { Value: > 127 } scalar && UnicodeProperties.IsEmoji(scalar.Value);

    /// <summary>
    /// Whether the grapheme cluster's first scalar is whitespace.
    /// </summary>
    internal static bool IsWhitespace(this string character) =>
        FirstScalar(character) is { } scalar && Rune.IsWhiteSpace(scalar);

    /// <summary>
    /// Whether the grapheme cluster is a newline: a line feed, return, vertical tab,
    /// form feed, next line, line separator, or paragraph separator scalar.
    /// </summary>
    internal static bool IsNewline(this string character) =>
        character.Length > 0 && character[0] is '\n' or '\r' or '\v' or '\f' or '\u0085'
            or '\u2028' or '\u2029';

    /// <summary>
    /// Whether the cluster's first scalar is Unicode punctuation, matching
    /// Foundation's CharacterSet.punctuationCharacters.
    /// </summary>
    internal static bool IsPunctuation(this string character) =>
        FirstScalar(character) is { } scalar
        && Rune.GetUnicodeCategory(scalar)
            is UnicodeCategory.ConnectorPunctuation or UnicodeCategory.DashPunctuation
            or UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation
            or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.OtherPunctuation;

    /// <summary>
    /// Whether the cluster's first scalar is a math, currency, modifier or other
    /// symbol, matching Foundation's CharacterSet.symbols.
    /// </summary>
    internal static bool IsSymbol(string character) =>
        FirstScalar(character) is { } scalar
        && Rune.GetUnicodeCategory(scalar)
            is UnicodeCategory.MathSymbol or UnicodeCategory.CurrencySymbol
            or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol;

    internal static bool IsTyped(string character) =>
        IsLetter(character) || IsNumber(character) || IsWhitespace(character) || IsPunctuation(character)
            || IsSymbol(character);

    /// <summary>
    /// The first grapheme cluster, or null when empty.
    /// </summary>
    internal static string? First(this string value) => value.Length == 0 ? null : value[..CharacterLength(value, 0)];

    /// <summary>
    /// Whether the grapheme cluster's first scalar is a letter or a number,
    /// matching Swift's Character.isLetterOrNumber.
    /// </summary>
    internal static bool IsLetterOrNumber(string character) =>
        FirstScalar(character) is { } scalar && (Rune.IsLetter(scalar) || Rune.IsNumber(scalar));

    internal static bool IsNumber(this string character) =>
        FirstScalar(character) is { } scalar && UnicodeProperties.HasNumericType(scalar.Value);

    /// <summary>
    /// Removes every leading extended grapheme cluster that is whitespace,
    /// matching Swift's drop(while:) against Character.isWhitespace.
    /// </summary>
    internal static string DroppingLeadingWhitespace(string value)
    {
        var removed = 0;
        foreach (var character in Characters(value))
        {
            if (!IsWhitespace(character)) break;
            removed += character.Length;
        }

        return value[removed..];
    }

    /// <summary>
    /// Removes every trailing extended grapheme cluster that is whitespace,
    /// matching a dropLast loop against Character.isWhitespace.
    /// </summary>
    internal static string DroppingTrailingWhitespace(string value)
    {
        var starts = CharacterStarts(value);
        var boundary = value.Length;
        for (var index = starts.Count - 1; index >= 0; index--)
        {
            if (!IsWhitespace(value[starts[index]..boundary])) break;
            // Walking back over cluster starts keeps a multi-unit whitespace cluster whole.
            boundary = starts[index];
        }

        return value[..boundary];
    }

    /// <summary>
    /// Removes every leading string extended grapheme cluster that is a single scalar from
    /// the given set, matching Swift's drop(while:) on the same predicate.
    /// </summary>
    internal static string DroppingLeading(this string value, string units)
    {
        var removed = 0;
        foreach (var character in Characters(value))
        {
            // Only clusters of a single unit can match, so a unit in the set that carries a
            // combining mark stops the scan.
            if (character.Length != 1 || units.IndexOf(character[0]) < 0) break;
            // removed counts units, and that is sound only because every removed cluster is
            // exactly one unit long.
            removed++;
        }

        return value[removed..];
    }

    /// <summary>
    /// Tokenizes a string into contiguous runs of letters, including apostrophe-joined
    /// words like "tetris's".
    /// </summary>
    internal static List<(string Word, int Index, int Length)> Words(string text, string apostrophes)
    {
        var words = new List<(string Word, int Index, int Length)>();
        var index = 0;
        while (index < text.Length)
        {
            var start = index;
            var length = LetterRun(text, index);
            if (length == 0)
            {
                // A position where no letter starts moves forward by one scalar. An unpaired
                // surrogate moves forward by one unit, so the loop always progresses.
                index += Rune.DecodeFromUtf16(text.AsSpan(index), out _, out var consumed) == OperationStatus.Done
                    ? consumed
                    : 1;
                continue;
            }

            index += length;
            // An apostrophe joins the word only when a letter follows it. A trailing apostrophe is
            // left out of the word.
            while (index < text.Length && apostrophes.IndexOf(text[index]) >= 0)
            {
                var continuation = LetterRun(text, index + 1);
                if (continuation == 0) break;
                index += 1 + continuation;
            }

            words.Add((text[start..index], start, index - start));
        }

        return words;
    }

    private static int LetterRun(string text, int index)
    {
        var next = index;
        while (next < text.Length
               && Rune.DecodeFromUtf16(text.AsSpan(next), out var scalar, out var consumed) == OperationStatus.Done
               && Rune.IsLetter(scalar))
            next += consumed;

        return next - index;
    }

    private static Rune? FirstScalar(string character) =>
        character.Length > 0
        && Rune.DecodeFromUtf16(character.AsSpan(), out var scalar, out _) == OperationStatus.Done
            ? scalar
            : null;

    internal static bool IsAlphanumericScalar(int scalar)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(scalar);
        return category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
            or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
    }

    /// <summary>
    /// The cluster indices inserted into `corrected` and removed from `original`,
    /// clusters comparing equal under canonical equivalence.
    /// </summary>
    internal static (int[] Inserted, int[] Removed) CharacterDifference(string original, string corrected) =>
        CharacterDifference(ComparableCharacters(original), ComparableCharacters(corrected));

    /// <summary>
    /// As `CharacterDifference`, over the already split clusters; a caller diffing one
    /// string against many others splits it once.
    /// </summary>
    internal static (int[] Inserted, int[] Removed) CharacterDifference(string[] original, string[] corrected)
    {
        var inserted = new List<int>();
        var removed = new List<int>();

        // The edit graph reports differences in search order rather than index order, which is why
        // both lists are sorted.
        foreach (var (isInsertion, index) in new EditGraph(original, corrected).Differences())
            (isInsertion ? inserted : removed).Add(index);

        inserted.Sort();
        removed.Sort();
        return ([.. inserted], [.. removed]);
    }

    /// <summary>
    /// A cursor over the folded clusters of one character while a comparison
    /// consumes them.
    /// </summary>
    private struct CompareBuffer
    {
        private readonly string[]? characters;
        private int index;

        internal CompareBuffer(string[]? characters)
        {
            this.characters = characters;
            index = 0;
        }

        /// <summary>
        /// A null buffer and an empty transform are both treated as empty, so they count as no
        /// expansion in progress.
        /// </summary>
        internal bool IsEmpty => characters is not { Length: > 0 };
        internal bool IsEnd => characters is null || index >= characters.Length;
        internal string Current => characters![index];
        internal void Advance() => index++;
    }

    /// <summary>
    /// The anchored caseless match, run without building folded substrings: a
    /// cluster is folded only when its scalars differ, and the last fold of each
    /// string is reused when a later position falls inside it.
    /// </summary>
    private sealed class CaselessSearch
    {
        private readonly string haystack;
        private readonly string needle;
        private readonly List<int> buffer1, buffer2;

        // The last haystack fold: where it started, how many scalars it produced
        // and how many units it covered.
        private int lastFold1Index, lastFold1Length, lastFold1Used;

        public CaselessSearch(string haystack, string needle)
        {
            this.haystack = haystack;
            this.needle = needle;
            buffer1 = new List<int>(8);
            buffer2 = new List<int>(8);
        }

        internal bool MatchesFrom(int from)
        {
            int offset1 = from, offset2 = 0;
            int pending1 = 0, pending2 = 0;
            int idx1 = 0, idx2 = 0;
            // foldUsed is the number of units the current scalar or folded cluster covers, and it
            // is what the offset advances by once pending is cleared.
            int foldUsed1 = 1, foldUsed2 = 1;
            int cached2Offset = 0, cached2Pending = 0, cached2FoldUsed = 0;

            while (offset2 < needle.Length)
            {
                int folded1;
                if (pending1 == 0)
                {
                    // Past the end of the haystack the scalar reads as 0.
                    int part1 = offset1 < haystack.Length ? haystack[offset1] : 0;
                    // Every fold starts from the raw unit with A–Z lowercased. Surrogate pairs and
                    // clusters are looked at only after a mismatch.
                    folded1 = part1 is >= 65 and <= 90 ? part1 + 32 : part1;
                    foldUsed1 = 1;
                }
                else
                {
                    folded1 = buffer1[idx1++];
                }

                int folded2;
                if (pending2 == 0)
                {
                    int part2 = needle[offset2];
                    folded2 = part2 is >= 65 and <= 90 ? part2 + 32 : part2;
                    foldUsed2 = 1;
                }
                else
                {
                    folded2 = buffer2[idx2++];
                }

                if (folded1 != folded2)
                {
                    // Differing ASCII scalars never fold together.
                    if (folded1 < 128 && folded2 < 128) break;

                    if (pending1 == 0)
                    {
                        var (scalar, length) = SwiftText.ScalarAt(haystack, offset1);
                        if (length == 2)
                        {
                            folded1 = scalar;
                            foldUsed1 = 2;
                        }
                    }

                    if (pending2 == 0)
                    {
                        var (scalar, length) = SwiftText.ScalarAt(needle, offset2);
                        if (length == 2)
                        {
                            folded2 = scalar;
                            foldUsed2 = 2;
                        }
                    }

                    // An ignorable scalar is skipped on its own side.
                    if (offset1 != from && offset1 < haystack.Length && SwiftText.IsCaselessIgnorable(folded1))
                    {
                        if (pending1 > 0 && idx1 == pending1) pending1 = 0;
                        if (pending1 == 0) offset1 += foldUsed1;
                        // Skipping an ignorable on one side must not use up the scalar just read
                        // on the other side, so that side's buffer index steps back.
                        if (pending2 > 0) idx2--;
                        continue;
                    }

                    if (SwiftText.IsCaselessIgnorable(folded2))
                    {
                        if (pending2 > 0 && idx2 == pending2) pending2 = 0;
                        if (pending2 == 0) offset2 += foldUsed2;
                        if (pending1 > 0) idx1--;
                        continue;
                    }

                    if (folded1 != folded2)
                    {
                        if (pending1 == 0)
                        {
                            // idx1 is positioned as if resuming inside the cached fold. For a
                            // fresh cluster it is overwritten below.
                            idx1 = offset1 - lastFold1Index + 1;
                            if (lastFold1Length > 0 && offset1 >= lastFold1Index
                                && offset1 < lastFold1Index + lastFold1Used && idx1 < lastFold1Length)
                            {
                                pending1 = lastFold1Length;
                                folded1 = buffer1[idx1 - 1];
                            }
                            else
                            {
                                pending1 = SwiftText.CaselessFoldCluster(folded1, haystack, offset1, buffer1, out var consumed1);
                                if (pending1 > 0)
                                {
                                    foldUsed1 = consumed1;
                                    folded1 = buffer1[0];
                                    idx1 = 1;
                                }

                                lastFold1Length = pending1;
                                lastFold1Index = offset1;
                                lastFold1Used = foldUsed1;
                            }
                        }

                        // The needle is partway through a folded cluster but the haystack scalar
                        // did not fold, so the two sides cannot be realigned.
                        if (pending1 == 0 && pending2 > 0) break;

                        if (pending2 == 0 && (pending1 == 0 || folded1 != folded2))
                        {
                            idx2 = offset2 - cached2Offset + 1;
                            if (cached2Pending > 0 && offset2 >= cached2Offset
                                && offset2 < cached2Offset + cached2FoldUsed && idx2 < cached2Pending)
                            {
                                pending2 = cached2Pending;
                                folded2 = buffer2[idx2 - 1];
                                if (folded1 != folded2) break;
                            }
                            else
                            {
                                pending2 = SwiftText.CaselessFoldCluster(folded2, needle, offset2, buffer2, out var consumed2);
                                if (pending2 > 0) foldUsed2 = consumed2;

                                cached2Pending = pending2;
                                cached2Offset = offset2;
                                cached2FoldUsed = foldUsed2;
                                // The needle fold is cached before the check, so later starts from
                                // other positions can reuse it even when this attempt fails.
                                if (pending2 == 0 || folded1 != buffer2[0]) break;
                                idx2 = 1;
                            }
                        }
                    }

                    if (pending1 > 0 && pending2 > 0)
                    {
                        for (; idx1 < pending1 && idx2 < pending2; idx1++, idx2++)
                            if (buffer1[idx1] != buffer2[idx2]) break;
                        // When both folded clusters have scalars left and they differ, this start
                        // position fails.
                        if (idx1 < pending1 && idx2 < pending2) break;
                    }
                }

                if (pending1 > 0 && idx1 == pending1) pending1 = 0;
                if (pending2 > 0 && idx2 == pending2) pending2 = 0;
                if (pending1 == 0) offset1 += foldUsed1;
                if (pending2 == 0) offset2 += foldUsed2;
            }

            if (offset2 < needle.Length) return false;
            // A match that ends partway through a folded haystack cluster would split that
            // cluster, so it is rejected.
            if (pending1 > 0) return false;
            // The match extends over following ignorable scalars but must not end
            // inside a haystack cluster.
            while (offset1 < haystack.Length && SwiftText.IsCaselessIgnorable(haystack[offset1])) offset1++;
            if (offset1 >= haystack.Length) return true;
            var scalar1 = SwiftText.ScalarAt(haystack, offset1).Item1;
            if (UnicodeProperties.IsGraphemeExtend(scalar1)) return false;
            // offset1 is at least 1 at this point, because the needle is non-empty and the match
            // has consumed at least one unit.
            var before = haystack[offset1 - 1];
            // After CGJ, ZWJ, a Hangul jamo or a virama, the grapheme boundary cannot be told from
            // the single previous unit. The haystack is clustered to check that offset1 is a real
            // cluster boundary.
            if (scalar1 == 0x034F || before == 0x034F || before == 0x200D
                || before is >= '\u1100' and <= '\u11FF' || UnicodeProperties.CombiningClass(before) == 9)
            {
                int after = 0;
                foreach (var character in SwiftText.Characters(haystack))
                {
                    after += character.Length;
                    if (after > offset1 - 1) break;
                }

                if (offset1 < after) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// A linear-space shortest edit script between two arrays of clusters, using the
    /// middle snake split: each insertion is reported with its index in the new array
    /// and each removal with its index in the old one.
    /// </summary>
    private sealed class EditGraph
    {
        private readonly string[] old;
        private readonly string[] fresh;
        private readonly int[] vectors;
        private readonly int forwardOffset, backwardOffset;

        internal EditGraph(string[] old, string[] fresh)
        {
            this.old = old;
            this.fresh = fresh;

            // The forward and backward V arrays sit side by side in one buffer. Each covers
            // diagonals from -max to +max, so indexing is offset by max.
            var max = old.Length + fresh.Length;
            vectors = new int[((max * 2) + 1) * 2];
            forwardOffset = max;
            backwardOffset = (max * 2) + 1 + max;
        }

        /// <summary>
        /// The insertions and removals of the edit script.
        /// </summary>
        internal List<(bool IsInsertion, int Index)> Differences()
        {
            var differences = new List<(bool IsInsertion, int Index)>();
            var boxes = new Stack<Rect>();
            var box = Shrunk(new Rect(0, 0, old.Length, fresh.Length));
            while (true)
            {
                var (difference, peeled) = MiddleSnake(box);
                // Each middle snake yields at most one edit. The rest of the script comes from the
                // two sub-blocks on either side of the snake.
                if (difference is { } found) differences.Add(found);

                if (peeled is not { } splitter)
                {
                    if (boxes.Count == 0) return differences;
                    box = boxes.Pop();
                    continue;
                }
                var before = Shrunk(new Rect(box.Left, box.Top, splitter.Left, splitter.Top));
                var after = Shrunk(new Rect(splitter.Right, splitter.Bottom, box.Right, box.Bottom));
                box = before;
                // The after block is pushed and the before block is taken up next. Differences
                // still come out of order, which is why the caller sorts them.
                boxes.Push(after);
            }
        }

        /// <summary>
        /// The block with its common prefix and common suffix cut off.
        /// </summary>
        private Rect Shrunk(Rect rect)
        {
            // Common prefix.
            while (rect.Left < rect.Right && rect.Top < rect.Bottom
                   && old[rect.Left] == fresh[rect.Top])
            {
                rect.Left++;
                rect.Top++;
            }

            // Common suffix.
            while (rect.Right > rect.Left && rect.Bottom > rect.Top
                   && old[rect.Right - 1] == fresh[rect.Bottom - 1])
            {
                rect.Right--;
                rect.Bottom--;
            }

            return rect;
        }

        /// <summary>
        /// The middle snake of a block: the edit step on it and the snake that splits
        /// it, or a single edit for a block of one unit and nothing for an empty one.
        /// </summary>
        private ((bool IsInsertion, int Index)? Difference, Rect? Peeled) MiddleSnake(Rect box)
        {
            if (box.Size <= 1)
            {
                if (box.Size == 0) return (null, null);
                // A block of size one is a single unmatched old cluster, which is a removal, or a
                // single unmatched new cluster, which is an insertion.
                return box.Width == 1
                    ? ((false, box.Left), null)
                    : ((true, box.Top), null);
            }

            // The search is seeded on diagonal 1 so that depth 0 starts at the block's top-left
            // corner. The backward search starts at its bottom-right corner.
            Forward(1, box.Left);
            Backward(1, box.Bottom);
            int maxSteps = (box.Size + 1) / 2;
            for (int depth = 0; depth <= maxSteps; depth++)
            {
                // When Delta is odd, the forward and backward paths can meet only during a forward
                // step. When Delta is even, they meet during a backward step.
                if (box.IsOdd)
                {
                    var forwardResult = ForwardSearch(box, depth);
                    if (forwardResult is not null) return forwardResult.Value;
                    BackwardSearch(box, depth);
                }
                else
                {
                    ForwardSearch(box, depth);
                    var backwardResult = BackwardSearch(box, depth);
                    if (backwardResult is not null) return backwardResult.Value;
                }
            }

            // Within the bound of maxSteps, the two searches always meet on some diagonal, so this
            // line is reached only if that invariant is broken.
            throw new InvalidOperationException("a shortest edit path is always found");
        }

        /// <summary>
        /// One forward step of the search at the given depth; on an odd block it
        /// reports the snake where the forward path meets the backward one.
        /// </summary>
        private ((bool IsInsertion, int Index)? Difference, Rect? Peeled)? ForwardSearch(Rect box, int depth)
        {
            for (int diagonal = depth; diagonal >= -depth; diagonal -= 2)
            {
                int startX, startY, endX, saveIndex;
                bool added;

                // The step comes down from diagonal k+1, which is an insertion, when that diagonal
                // reaches further. Otherwise it goes right from k-1, which is a removal.
                if (diagonal == -depth || (diagonal != depth && Forward(diagonal - 1) < Forward(diagonal + 1)))
                {
                    startX = endX = Forward(diagonal + 1);
                    startY = box.Top + (startX - box.Left) - diagonal;
                    added = true;
                    saveIndex = startY - 1;
                }
                else
                {
                    endX = Forward(diagonal - 1);
                    startX = endX + 1;
                    startY = box.Top + (startX - box.Left) - diagonal;
                    added = false;
                    saveIndex = endX;
                }

                // beforeY is where the single edit step begins, so the peeled rectangle includes
                // that edit along with the snake.
                int beforeY = depth == 0 || startX != endX ? startY : startY - 1;

                while (startX < box.Right && startY < box.Bottom
                       && old[startX] == fresh[startY])
                {
                    startX++;
                    startY++;
                }

                Forward(diagonal, startX);

                if (box.IsOdd)
                {
                    int diagonalInReverse = diagonal - box.Delta;
                    // Only backward diagonals explored at the previous depth can overlap this one.
                    // Meeting at or beyond them closes the path.
                    if (diagonalInReverse >= -(depth - 1) && diagonalInReverse <= (depth - 1)
                        && startY >= Backward(diagonalInReverse))
                        return ((added, saveIndex), new Rect(endX, beforeY, startX, startY));
                }
            }

            return null;
        }

        /// <summary>
        /// One backward step of the search at the given depth; on an even block it
        /// reports the snake where the backward path meets the forward one.
        /// </summary>
        private ((bool IsInsertion, int Index)? Difference, Rect? Peeled)? BackwardSearch(Rect box, int depth)
        {
            for (int diagonal = depth; diagonal >= -depth; diagonal -= 2)
            {
                int diagonalInForward = diagonal + box.Delta;
                int startX, startY, endX, saveIndex;
                bool added;

                if (diagonal == -depth || (diagonal != depth && Backward(diagonal - 1) > Backward(diagonal + 1)))
                {
                    endX = startY = Backward(diagonal + 1);
                    // A backward diagonal c matches forward diagonal c + Delta, because the
                    // backward search is measured from the block's bottom-right corner.
                    startX = box.Left + (endX - box.Top) + diagonalInForward;
                    added = false;
                    saveIndex = startX;
                }
                else
                {
                    endX = Backward(diagonal - 1);
                    startY = endX - 1;
                    startX = box.Left + (startY - box.Top) + diagonalInForward;
                    added = true;
                    saveIndex = startY;
                }

                int beforeY = depth == 0 || endX != startY ? startX : startX + 1;

                while (startX > box.Left && startY > box.Top
                       && old[startX - 1] == fresh[startY - 1])
                {
                    startX--;
                    startY--;
                }

                Backward(diagonal, startY);

                if (!box.IsOdd && diagonalInForward >= -depth && diagonalInForward <= depth
                    && startX <= Forward(diagonalInForward))
                    return ((added, saveIndex), new Rect(startX, startY, beforeY, endX));
            }

            return null;
        }

        /// <summary>
        /// The furthest x reached on forward diagonal k.
        /// </summary>
        private int Forward(int k) => vectors[forwardOffset + k];

        private void Forward(int k, int value) => vectors[forwardOffset + k] = value;

        /// <summary>
        /// The furthest y reached on backward diagonal c.
        /// </summary>
        private int Backward(int c) => vectors[backwardOffset + c];

        private void Backward(int c, int value) => vectors[backwardOffset + c] = value;

        /// <summary>
        /// A block of the search: x runs over the old clusters, y over the new ones.
        /// </summary>
        private record struct Rect(int Left, int Top, int Right, int Bottom)
        {
            internal int Width => Right - Left;

            internal int Height => Bottom - Top;

            internal int Size => Width + Height;

            internal int Delta => Width - Height;

            /// <summary>
            /// Delta may be negative, and C#'s % then gives -1, which still reads as odd.
            /// </summary>
            internal bool IsOdd => Delta % 2 != 0;
        }
    }
}
