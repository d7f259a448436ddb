/*
 * Assigns letters to writing scripts by Unicode block and picks a text's most common script, which
 * LanguageModel uses to choose a classifier group. Of classifies single code points against
 * hard-coded decimal block ranges, and Dominant tallies its results over the runes of a string.
 */
using System.Globalization;
using System.Text;

namespace QuareLia.Windows.LLM;

internal static class LanguageScripts
{
    internal static LanguageScript Dominant(string text)
    {
        // Indexed by the enum's byte value, so every LanguageScript value must be below 32.
        Span<int> counts = stackalloc int[32];
        var best = LanguageScript.None;
        foreach (var rune in text.EnumerateRunes())
        {
            var script = Of(rune.Value);
            if (script == LanguageScript.None) continue;
            var count = ++counts[(byte)script];
            // A later script replaces the leader only by exceeding its count, so ties go to the
            // script that reached that count first: "ab αβ" gives Latin. Text with no classified
            // letters gives None.
            if (best == LanguageScript.None || count > counts[(byte)best]) best = script;
        }
        return best;
    }

    internal static LanguageScript Of(int codePoint)
    {
        // The Rune constructor throws for surrogate or out-of-range values, while Dominant only
        // passes values of real runes.
        var rune = new Rune(codePoint);
        var category = Rune.GetUnicodeCategory(rune);
        // Only letters and nonspacing or spacing marks are classified, so digits, punctuation and
        // spaces return None and do not vote.
        if (!Rune.IsLetter(rune) && category is not UnicodeCategory.NonSpacingMark and not UnicodeCategory.SpacingCombiningMark) return LanguageScript.None;
        if (codePoint < 7680)
        {
            // ASCII letters are Latin, but letters from 128 to 191, such as ª and µ, return None.
            if (codePoint < 192) return codePoint < 128 ? LanguageScript.Latin : LanguageScript.None;
            if (codePoint <= 591) return LanguageScript.Latin;
            // The range 592 to 879 covers IPA, modifier letters and the combining diacritics, so
            // decomposed accents count toward no script.
            if (codePoint < 880) return LanguageScript.None;
            if (codePoint <= 1023) return LanguageScript.Greek;
            if (codePoint <= 1327) return LanguageScript.Cyrillic;
            if (codePoint <= 1423) return LanguageScript.Armenian;
            if (codePoint <= 1535) return LanguageScript.Hebrew;
            if (codePoint <= 1791) return LanguageScript.Arabic;
            // The Arabic Supplement and Arabic Extended blocks count as Arabic alongside the main
            // block.
            if (codePoint >= 1872 && codePoint <= 1919) return LanguageScript.Arabic;
            if (codePoint >= 2160 && codePoint <= 2303) return LanguageScript.Arabic;
            if (codePoint >= 2304 && codePoint <= 2431) return LanguageScript.Devanagari;
            if (codePoint >= 2432 && codePoint <= 2559) return LanguageScript.Bengali;
            if (codePoint >= 2560 && codePoint <= 2687) return LanguageScript.Gurmukhi;
            if (codePoint >= 2688 && codePoint <= 2815) return LanguageScript.Gujarati;
            if (codePoint >= 2944 && codePoint <= 3071) return LanguageScript.Tamil;
            if (codePoint >= 3072 && codePoint <= 3199) return LanguageScript.Telugu;
            if (codePoint >= 3200 && codePoint <= 3327) return LanguageScript.Kannada;
            if (codePoint >= 3328 && codePoint <= 3455) return LanguageScript.Malayalam;
            if (codePoint >= 3584 && codePoint <= 3711) return LanguageScript.Thai;
            if (codePoint >= 3712 && codePoint <= 3839) return LanguageScript.Lao;
            if (codePoint >= 4096 && codePoint <= 4255) return LanguageScript.Myanmar;
            if (codePoint >= 4256 && codePoint <= 4351) return LanguageScript.Georgian;
            if (codePoint >= 4352 && codePoint <= 4607) return LanguageScript.Hangul;
            if (codePoint >= 6016 && codePoint <= 6143) return LanguageScript.Khmer;
            if (codePoint >= 6624 && codePoint <= 6655) return LanguageScript.Khmer;
            if (codePoint >= 7296 && codePoint <= 7311) return LanguageScript.Cyrillic;
            if (codePoint >= 7312 && codePoint <= 7359) return LanguageScript.Georgian;
            return LanguageScript.None;
        }
        // From 7680 come Latin Extended Additional and then Greek Extended. Letters from 8192 up
        // to the next listed range return None.
        if (codePoint <= 7935) return LanguageScript.Latin;
        if (codePoint <= 8191) return LanguageScript.Greek;
        if (codePoint >= 11360 && codePoint <= 11391) return LanguageScript.Latin;
        if (codePoint >= 11520 && codePoint <= 11567) return LanguageScript.Georgian;
        if (codePoint >= 11744 && codePoint <= 11775) return LanguageScript.Cyrillic;
        if (codePoint >= 11904 && codePoint <= 12255) return LanguageScript.Han;
        if (codePoint >= 12293 && codePoint <= 12295) return LanguageScript.Han;
        // Hiragana and Katakana count as Han, as do halfwidth Katakana further down, so Japanese
        // kana votes with Chinese characters.
        if (codePoint >= 12352 && codePoint <= 12543) return LanguageScript.Han;
        if (codePoint >= 12592 && codePoint <= 12687) return LanguageScript.Hangul;
        if (codePoint >= 12784 && codePoint <= 12799) return LanguageScript.Han;
        if (codePoint >= 13312 && codePoint <= 19903) return LanguageScript.Han;
        if (codePoint >= 19968 && codePoint <= 40959) return LanguageScript.Han;
        if (codePoint >= 42560 && codePoint <= 42655) return LanguageScript.Cyrillic;
        if (codePoint >= 42784 && codePoint <= 43007) return LanguageScript.Latin;
        if (codePoint >= 43232 && codePoint <= 43263) return LanguageScript.Devanagari;
        if (codePoint >= 43360 && codePoint <= 43391) return LanguageScript.Hangul;
        if (codePoint >= 43488 && codePoint <= 43519) return LanguageScript.Myanmar;
        if (codePoint >= 43616 && codePoint <= 43647) return LanguageScript.Myanmar;
        if (codePoint >= 43824 && codePoint <= 43887) return LanguageScript.Latin;
        // Hangul syllables and the following Jamo block, up to 55295, the last code point before
        // the surrogates.
        if (codePoint >= 44032 && codePoint <= 55295) return LanguageScript.Hangul;
        if (codePoint >= 63744 && codePoint <= 64255) return LanguageScript.Han;
        if (codePoint >= 64275 && codePoint <= 64279) return LanguageScript.Armenian;
        if (codePoint >= 64285 && codePoint <= 64335) return LanguageScript.Hebrew;
        if (codePoint >= 64336 && codePoint <= 65023) return LanguageScript.Arabic;
        if (codePoint >= 65136 && codePoint <= 65279) return LanguageScript.Arabic;
        // Fullwidth Latin letters. The fullwidth punctuation between the two cases is inside the
        // range, but the letter check has already excluded it.
        if (codePoint >= 65313 && codePoint <= 65370) return LanguageScript.Latin;
        if (codePoint >= 65382 && codePoint <= 65439) return LanguageScript.Han;
        // Supplementary ideographic planes. Any code point not listed returns None.
        if (codePoint >= 131072 && codePoint <= 262143) return LanguageScript.Han;
        return LanguageScript.None;
    }
}
