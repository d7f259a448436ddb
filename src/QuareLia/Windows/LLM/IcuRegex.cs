/*
 * Runs .NET regular expressions with ICU-like rules: Translated rewrites \w, ^ and $ into explicit
 * Unicode-aware constructs and rejects \W, \b and \B, and Compile caches the result per pattern
 * and case flag. When the text has surrogate pairs and the pattern has none, StandIns swaps each
 * pair for one BMP character so that one pattern element consumes one code point. Mapped then
 * converts match positions back to indexes in the original text.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.LLM;

internal static class IcuRegex
{
    /// <summary>
    /// Matches one code point: letters, letter numbers, marks, decimal digits, connector
    /// punctuation, ZWNJ, ZWJ, U+24B6 to U+24E9, and the three astral ranges that StandIn maps to
    /// 'Ⓐ', written here as UTF-16 pairs.
    /// </summary>
    private const string WordCharacter =
        @"(?:[\p{L}\p{Nl}\p{M}\p{Nd}\p{Pc}\u200C\u200D\u24B6-\u24E9]|\uD83C[\uDD30-\uDD49\uDD50-\uDD69\uDD70-\uDD89])";
    /// <summary>
    /// Non-multiline $ matches at the end, or just before one final line break; for "ab\n" it
    /// matches at 2 and 3.
    /// </summary>
    private const string EndOfText =
        @"(?=(?:\r\n|[\n\u000B\f\r\u0085\u2028\u2029])?\z)";
    /// <summary>
    /// Multiline ^ matches at the start, or after any line terminator that does not end the text.
    /// </summary>
    private const string LineStart =
        @"(?:\A|(?<=[\n\u000B\f\r\u0085\u2028\u2029])(?!\z))";
    /// <summary>
    /// Multiline $ matches at the end, before any terminator except \n, or before a \n not preceded
    /// by \r; in "a\r\nb" that is index 1 and 4, not 2.
    /// </summary>
    private const string LineEnd =
        @"(?:\z|(?=[\u000B\f\r\u0085\u2028\u2029])|(?<!\r)(?=\n))";
    private const string MultilineFlag = "(?m)";

    private static readonly ConcurrentDictionary<(string Pattern, bool CaseInsensitive), Regex> Compiled = new();

    internal static string Replace(string text, string pattern, string template, bool caseInsensitive = false)
    {
        Regex regex = Compile(pattern, caseInsensitive);
        if (!NeedsStandIns(text, pattern))
            return regex.Replace(text, template.Replace("$", "$$", StringComparison.Ordinal));

        StringBuilder simplified = new(text.Length);
        int cursor = 0;
        // Rebuilds from the original text with mapped indexes. For pattern "." on "😀a" with
        // template "-", offsets are [0, 2, 3], the matches map to (0, 2) and (2, 1), and the
        // result is "--".
        foreach (IcuMatch match in Matches(text, pattern, caseInsensitive))
        {
            simplified.Append(text, cursor, match.Index - cursor).Append(template);
            cursor = match.End;
        }
        return simplified.Append(text, cursor, text.Length - cursor).ToString();
    }

    internal static IReadOnlyList<IcuMatch> Matches(string text, string pattern, bool caseInsensitive = false)
    {
        Regex regex = Compile(pattern, caseInsensitive);
        int[]? offsets;
        string subject;
        if (NeedsStandIns(text, pattern))
            (subject, offsets) = StandIns(text);
        else
        {
            subject = text;
            offsets = null;
        }
        List<IcuMatch> results = new();
        for (Match match = regex.Match(subject); match.Success; match = match.NextMatch())
            results.Add(Mapped(match, offsets));
        return results;
    }

    internal static IcuMatch? FirstMatch(string text, string pattern, bool caseInsensitive = false)
    {
        Regex regex = Compile(pattern, caseInsensitive);
        int[]? offsets;
        string subject;
        if (NeedsStandIns(text, pattern))
            (subject, offsets) = StandIns(text);
        else
        {
            subject = text;
            offsets = null;
        }
        Match match = regex.Match(subject);
        return match.Success ? Mapped(match, offsets) : null;
    }

    internal static bool IsMatch(string text, string pattern, bool caseInsensitive = false)
        => FirstMatch(text, pattern, caseInsensitive).HasValue;

    /// <summary>
    /// Translation runs only on a cache miss; an exception from Translated or the Regex constructor
    /// propagates and leaves nothing cached. CultureInvariant keeps IgnoreCase independent of the
    /// current culture.
    /// </summary>
    private static Regex Compile(string pattern, bool caseInsensitive) => Compiled.GetOrAdd(
        (pattern, caseInsensitive),
        key => new Regex(
            Translated(key.Pattern),
            RegexOptions.CultureInvariant | (key.CaseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None)));

    private static IcuMatch Mapped(Match match, int[]? offsets)
    {
        int At(int index) => offsets is null ? index : offsets[index];
        (int Index, int Length)?[] groups = new (int, int)?[match.Groups.Count - 1];
        for (int i = 1; i < match.Groups.Count; i++)
        {
            Group group = match.Groups[i];
            groups[i - 1] = group.Success ? (At(group.Index), At(group.Index + group.Length) - At(group.Index)) : null;
        }
        return new IcuMatch(At(match.Index), At(match.Index + match.Length) - At(match.Index), groups);
    }

    private static bool NeedsStandIns(string text, string pattern)
        => HasSurrogatePair(text) && !HasSurrogatePair(pattern);

    private static bool HasSurrogatePair(string value)
    {
        for (int i = 0; i + 1 < value.Length; i++)
        {
            if (char.IsSurrogatePair(value[i], value[i + 1]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// offsets records where each subject char starts in the original, plus text.Length; lone
    /// surrogates are copied unchanged. For "a😀b" the subject has three chars and offsets are [0,
    /// 1, 3, 4].
    /// </summary>
    private static (string Text, int[] Offsets) StandIns(string text)
    {
        StringBuilder result = new(text.Length);
        List<int> offsets = new(text.Length + 1);
        int i = 0;
        while (i < text.Length)
        {
            offsets.Add(i);
            if (i + 1 < text.Length && char.IsSurrogatePair(text[i], text[i + 1]))
            {
                result.Append(StandIn(char.ConvertToUtf32(text[i], text[i + 1])));
                i += 2;
            }
            else
                result.Append(text[i++]);
        }
        offsets.Add(text.Length);
        return (result.ToString(), offsets.ToArray());
    }

    private static char StandIn(int codePoint) =>
        codePoint is >= 0x1F130 and <= 0x1F149 or >= 0x1F150 and <= 0x1F169 or >= 0x1F170 and <= 0x1F189
        ? 'Ⓐ'
        : CharUnicodeInfo.GetUnicodeCategory(codePoint) switch
        {
            UnicodeCategory.UppercaseLetter => 'À',
            UnicodeCategory.LowercaseLetter => 'à',
            UnicodeCategory.TitlecaseLetter => 'ǅ',
            UnicodeCategory.ModifierLetter => 'ʰ',
            UnicodeCategory.OtherLetter => 'ª',
            UnicodeCategory.NonSpacingMark => '̀',
            UnicodeCategory.SpacingCombiningMark => 'ः',
            UnicodeCategory.EnclosingMark => '⃝',
            UnicodeCategory.DecimalDigitNumber => '٠',
            UnicodeCategory.LetterNumber => 'Ⅰ',
            UnicodeCategory.OtherNumber => '²',
            UnicodeCategory.ConnectorPunctuation => '‿',
            UnicodeCategory.DashPunctuation => '‐',
            UnicodeCategory.OpenPunctuation => '⁅',
            UnicodeCategory.ClosePunctuation => '⁆',
            UnicodeCategory.InitialQuotePunctuation => '‹',
            UnicodeCategory.FinalQuotePunctuation => '›',
            UnicodeCategory.OtherPunctuation => '¶',
            UnicodeCategory.MathSymbol => '¬',
            UnicodeCategory.CurrencySymbol => '¢',
            UnicodeCategory.ModifierSymbol => '´',
            UnicodeCategory.OtherSymbol => '¦',
            UnicodeCategory.Format => '\u2060',
            UnicodeCategory.PrivateUse => '\uE000',
            _ => '\u0378'
        };

    /// <summary>
    /// Escapes are copied as two-char units, so \$ stays literal and \[ opens no class. \w outside
    /// a class becomes WordCharacter; \w inside one and any \W, \b or \B throw
    /// NotSupportedException. Inside [...] every char is copied unchanged, so ^ and $ are rewritten
    /// only outside classes, and ^ only in multiline mode.
    /// </summary>
    internal static string Translated(string pattern)
    {
        bool multiline = pattern.StartsWith(MultilineFlag, StringComparison.Ordinal);
        StringBuilder translated = new(pattern.Length + 32);
        bool inCharacterClass = false;
        for (int i = multiline ? MultilineFlag.Length : 0; i < pattern.Length; i++)
        {
            char character = pattern[i];
            if (character == '\\' && i + 1 < pattern.Length)
            {
                char escape = pattern[i + 1];
                if (escape == 'w' && !inCharacterClass)
                    translated.Append(WordCharacter);
                else if (escape is 'w' or 'W' or 'b' or 'B')
                    throw new NotSupportedException($@"\{escape} in {pattern}");
                else
                    translated.Append(character).Append(escape);
                i++;
                continue;
            }

            if (inCharacterClass)
            {
                if (character == ']')
                    inCharacterClass = false;
                translated.Append(character);
                continue;
            }

            if (character == '[')
                inCharacterClass = true;
            translated.Append(character switch
            {
                '$' => multiline ? LineEnd : EndOfText,
                '^' when multiline => LineStart,
                _ => character.ToString()
            });
        }
        return translated.ToString();
    }
}
