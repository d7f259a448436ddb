/*
 * Code-point helpers for ICU-style matching, reading UTF-16 text through CodePointAt and
 * CodePointBefore so that a surrogate pair counts as one scalar. IsWordCharacter accepts the same
 * set as IcuRegex's translated \w, and IsWordBoundary combines it with IsGraphemeExtendOrFormat to
 * place boundaries. MatchesFoldedLiteral compares text against an already case-folded pattern
 * through UnicodeCaseFolding.
 */
using System.Globalization;

namespace QuareLia.Windows.LLM;

internal static class IcuRegexSemantics
{
    // ICU \b: a word start or end, skipping the extend/format characters before the index.
    internal static bool IsWordBoundary(string text, int index)
    {
        bool following = false, preceding;
        if (index < text.Length)
        {
            int codePoint = CodePointAt(text, index).CodePoint;
            if (IsGraphemeExtendOrFormat(codePoint))
                return false;
            following = IsWordCharacter(codePoint);
        }
        preceding = false;
        for (int i = index; i > 0;)
        {
            var (codePoint, width) = CodePointBefore(text, i);
            i -= width;
            if (IsGraphemeExtendOrFormat(codePoint))
                continue;
            preceding = IsWordCharacter(codePoint);
            break;
        }
        return following != preceding;
    }

    /// <summary>
    /// ZWNJ and ZWJ are format characters, so IsWordBoundary returns or skips before asking this
    /// about them.
    /// </summary>
    internal static bool IsWordCharacter(int codePoint)
        => codePoint is >= 0x1F130 and <= 0x1F149 or >= 0x1F150 and <= 0x1F169 or >= 0x1F170 and <= 0x1F189
                or >= 0x24B6 and <= 0x24E9 or 0x200C or 0x200D
            || CharUnicodeInfo.GetUnicodeCategory(codePoint) is
                UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter
                or UnicodeCategory.LetterNumber
                or UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark
                or UnicodeCategory.DecimalDigitNumber
                or UnicodeCategory.ConnectorPunctuation;

    // Nonspacing and enclosing marks, format characters and the spacing marks that
    // also extend a grapheme.
    internal static bool IsGraphemeExtendOrFormat(int codePoint)
        => CharUnicodeInfo.GetUnicodeCategory(codePoint) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.EnclosingMark or UnicodeCategory.Format
            || codePoint is 0x09BE or 0x09D7 or 0x0B3E or 0x0B57 or 0x0BBE or 0x0BD7
                or 0x0CC0 or 0x0CC2 or 0x0CC7 or 0x0CC8 or 0x0CCA or 0x0CCB or 0x0CD5 or 0x0CD6
                or 0x0D3E or 0x0D57 or 0x0DCF or 0x0DDF or 0x1715 or 0x1734
                or 0x1B35 or 0x1B3B or 0x1B3D or 0x1B43 or 0x1B44 or 0x1BAA or 0x1BF2 or 0x1BF3
                or 0x302E or 0x302F or 0xA953 or 0xA9C0 or 0xFF9E or 0xFF9F
                or 0x111C0 or 0x11235 or 0x1133E or 0x1134D or 0x11357 or 0x113B8 or 0x113C2 or 0x113C5
                or >= 0x113C7 and <= 0x113C9 or 0x113CF or 0x114B0 or 0x114BD or 0x115AF or 0x116B6
                or 0x11930 or 0x1193D or 0x11F41 or 0x16FF0 or 0x16FF1 or 0x1D165 or 0x1D166
                or >= 0x1D16D and <= 0x1D172;

    // A single-scalar pattern matches under simple case folding; a longer one is
    // compared against the full case folding of each text scalar in turn.
    internal static bool MatchesFoldedLiteral(string text, int index, string foldedPattern, out int end)
    {
        // foldedPattern must be non-empty, since its first scalar is read unconditionally. On
        // success end is just past the matched text; a failure in the longer-pattern loop may
        // leave a partial position, so end is meaningful only when true is returned.
        end = index;
        var (patternCodePoint, patternWidth) = CodePointAt(foldedPattern, 0);
        if (patternWidth == foldedPattern.Length)
        {
            if (index >= text.Length)
                return false;
            var (textCodePoint, textWidth) = CodePointAt(text, index);
            if (UnicodeCaseFolding.SimpleFold(textCodePoint) != patternCodePoint)
                return false;
            end = index + textWidth;
            return true;
        }
        // Each text scalar must supply its whole full folding as the next slice of the pattern; a
        // folding that would run past the pattern's end fails. One text scalar may therefore cover
        // several pattern chars.
        for (int patternAt = 0; patternAt < foldedPattern.Length;)
        {
            if (end >= text.Length)
                return false;
            var (textCodePoint, textWidth) = CodePointAt(text, end);
            string folded = UnicodeCaseFolding.FullFold(textCodePoint);
            if (patternAt + folded.Length > foldedPattern.Length
                || string.CompareOrdinal(foldedPattern, patternAt, folded, 0, folded.Length) != 0)
                return false;
            patternAt += folded.Length;
            end += textWidth;
        }
        return true;
    }

    /// <summary>
    /// index must lie inside text. On the high half of a pair the width is 2; on the low half it
    /// still returns the whole scalar but with width 1, so advancing by the width lands on the next
    /// char. A lone surrogate is returned as its own value.
    /// </summary>
    internal static (int CodePoint, int Width) CodePointAt(string text, int index)
    {
        char first = text[index];
        if (char.IsHighSurrogate(first) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            return (char.ConvertToUtf32(first, text[index + 1]), 2);
        if (char.IsLowSurrogate(first) && index > 0 && char.IsHighSurrogate(text[index - 1]))
            return (char.ConvertToUtf32(text[index - 1], first), 1);
        return (first, 1);
    }

    /// <summary>
    /// index must be at least 1; the width is 2 only when the two chars before index form a pair.
    /// </summary>
    internal static (int CodePoint, int Width) CodePointBefore(string text, int index)
    {
        char last = text[index - 1];
        if (char.IsLowSurrogate(last) && index > 1 && char.IsHighSurrogate(text[index - 2]))
            return (char.ConvertToUtf32(text[index - 2], last), 2);
        return (last, 1);
    }
}
