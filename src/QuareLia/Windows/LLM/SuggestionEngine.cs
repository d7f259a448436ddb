using PIIMasker;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QuareLia.Windows.LLM;

internal sealed partial class SuggestionEngine : ISuggestionEngine, IDisposable
{
    #region Constants

    internal const int CacheLimit = 64;
    private const bool ShippedCacheEnabled = true;
    internal const int PrivacySafeInputChars = 1800;
    private const int TokenBudget = 4000;
    private const int SystemPromptTokenEstimate = 300;
    private const string ShortDraftPunctuation = ",.;:!?，。；：！？、";
    /// <summary>
    /// ExtractSenderNames skips a sender equal to SENDER, so this header line is never read as a
    /// name.
    /// </summary>
    internal const string SenderHeader = "SENDER|MESSAGE";
    private const string StructuredContextHeader = SenderHeader + "\n";

    /// <summary>
    /// The line-break characters are LF, VT, FF, CR, NEL, the line separator and the paragraph
    /// separator.
    /// </summary>
    private const string Newlines = "\n\u000B\u000C\r\u0085\u2028\u2029";

    #endregion

    #region Optional dictionary checking

    private const string DiffApostrophes = "'’";
    private const string RestatementApostrophes = "‘’";
    private const string ReplyTargetMarker = "REPLY_TARGET|";
    private const string GroupMarker = "IS_GROUP|";
    private const string PublicCommentMarker = "PUBLIC_COMMENT|";

    /// <summary>
    /// Whether the oracle sees misspelling candidates, ignoring names and
    /// capitalised words taken from the user and the context.
    /// </summary>
    internal static bool HasSpellingErrors(
        ISpellingOracle? oracle,
        string text,
        string context = "",
        string userName = "")
    {
        // Empty text returns false before the oracle is asked, so a null oracle and an empty draft
        // both report no errors.
        return oracle != null && text.Length > 0
            && oracle.HasMisspelling(text, SpellIgnoredWords(context, userName));
    }

    /// <summary>Words the dictionary should never flag (the user's and senders' names and capitalised context words).</summary>
    internal static IReadOnlyList<string> SpellIgnoredWords(string context, string userName = "")
    {
        // Entries are keyed by canonical form, so spellings that canonicalise alike are kept once.
        // TryAdd keeps the first spelling seen, so the user's name wins over sender names, and
        // sender names win over plain context words.
        Dictionary<string, string> words = new(StringComparer.Ordinal);
        void Insert(string word)
        {
            words.TryAdd(SwiftText.Canonical(word), word);
        }
        foreach (string word in SpellWords(userName))
        {
            // Single-character fragments are ignored in every source.
            if (SwiftText.Count(word) >= 2) Insert(word);
        }
        foreach (string name in ExtractSenderNames(context))
        {
            foreach (string word in SpellWords(name))
            {
                if (SwiftText.Count(word) >= 2) Insert(word);
            }
        }
        foreach (string word in SpellWords(context))
        {
            // A context word is exempted only if its first character is uppercase and its
            // uppercased canonical form is not in StructuralContextTokens, so those structural
            // words are still checked.
            if (SwiftText.Count(word) >= 2 && SwiftText.IsUppercase(SwiftText.Prefix(word, 1)) &&
                !StructuralContextTokens.Contains(SwiftText.Canonical(SwiftText.Uppercased(word))))
            {
                Insert(word);
            }
        }
        var result = words.Values.ToList();
        // Sorting with SwiftText.Compare makes the order independent of dictionary insertion
        // order.
        result.Sort(SwiftText.Compare);
        return result;
    }

    private static List<string> SpellWords(string value)
    {
        // The text splits at every character that is not a letter, hyphen or straight apostrophe,
        // so "it's" and "well-known" stay whole while digits, spaces and curly apostrophes
        // separate words.
        return SwiftText.SplitWhere(value, character =>
            !SwiftText.IsLetter(character) && character != "-" && character != "'");
    }

    private static List<string> ExtractSenderNames(string context)
    {
        var names = new List<string>();
        foreach (string line in SwiftText.ComponentsSeparatedByNewlines(context))
        {
            // Only the text before the first '|' counts as a sender, and lines without '|' are
            // skipped. For example, "Team Lead|hello" adds "Team" and "Lead".
            int separator = SwiftText.IndexOfCharacter(line, '|');
            if (separator < 0) continue;
            string sender = SwiftText.TrimmingWhitespaces(line.Substring(0, separator));
            // The user placeholder and the header row are not names.
            if (sender == "[USER]" || sender == "SENDER") continue;
            // Splitting on single spaces yields empty pieces where spaces repeat, and those pieces
            // are dropped.
            names.AddRange(SwiftText.Split(sender, ' ').Where(static word => word.Length > 0));
        }
        return names;
    }

    #endregion

    #region Cache

    private readonly Dictionary<string, Monitoring.CompletionResult> analysisCache = [];
    private readonly Dictionary<string, Monitoring.CompletionResult> rephraseCache = [];
    private readonly Dictionary<string, Monitoring.CompletionResult> completionCache = [];
    private readonly MaskedConversationHistory conversationHistory = new();
    private readonly MaskedMessageCache maskedMessages = new();
    private readonly MaskedMemoryCache maskedMemory = new();
    private long conversationHistorySequence;
    private long conversationHistoryEpoch;
    private readonly PrivacyMode privacyMode;
    private readonly Random random = new();
    private readonly ConcurrentExclusiveSchedulerPair actor = new();
    private readonly DiskCompletionCache? proactiveDiskCache;
    private readonly DiskCompletionCache? diskCompletionCache;
    private volatile bool disposed;
    private readonly IPrivacyFilter? privacy;
    private readonly LLMProxy? proxy;
    private readonly bool cacheEnabled;
    private readonly Func<bool>? canUseAI;
    private readonly SignedInIdentityStore? identities;
    private readonly ISpellingOracle? spellingOracle;
    private readonly IWordDictionary? wordDictionary;
    private readonly bool proactiveSpellCorrectionEnabled;
    private readonly string? accountId;
    private readonly LanguageDecision languages;
    private readonly UserResolver resolver;

    #endregion

    #region Prompt building

    private readonly CompletionSurfaces surfaces;

    private readonly string userName;

    private string lastIntendedText = "";
    private string lastIntendedApplication = "";

    #endregion

    #region Output cleaning

    internal static string Clean(
        string raw,
        string source,
        IReadOnlyDictionary<string, string> restore,
        string userName,
        bool markdownSurface = false,
        IReadOnlyList<HiddenEmoji>? hidden = null,
        string? given = null)
    {
        string cleaned = SwiftText.TrimmingWhitespacesAndNewlines(raw);
        // The opening line, including any language tag, is dropped up to the first newline, and a
        // closing ``` at the very end is removed. A one-line fence such as "```x```" keeps its
        // opening backticks and becomes "```x".
        if (SwiftText.HasPrefix(cleaned, "```"))
        {
            int newline = SwiftText.IndexOfCharacter(cleaned, '\n');
            if (newline >= 0) cleaned = cleaned.Substring(newline + 1);
            if (SwiftText.HasSuffix(cleaned, "```")) cleaned = SwiftText.DroppingLast(cleaned, 3);
            cleaned = SwiftText.TrimmingWhitespacesAndNewlines(cleaned);
        }
        // All leading and trailing double quotes are removed, not just one matched pair.
        cleaned = cleaned.Trim('"');
        cleaned = PrivacyFilter.Restore(cleaned, restore);
        cleaned = RestoreUserToken(cleaned, userName);
        cleaned = EmojiShortcodes.Restore(cleaned);
        // Emoji repair measures against given when it is supplied and against source otherwise.
        // The list-marker and trailing-emoji steps always use source.
        string emojiSource = given ?? source;
        IReadOnlyList<HiddenEmoji> hiddenEmoji = hidden ?? Array.Empty<HiddenEmoji>();
        cleaned = RestoringCustomEmojiStandIns(cleaned, emojiSource);
        cleaned = DroppingHiddenEmojiStandIns(cleaned, hiddenEmoji, emojiSource);
        cleaned = ReinsertingHiddenEmoji(cleaned, hiddenEmoji, emojiSource);
        cleaned = WithoutInventedListMarker(cleaned, source);
        cleaned = RestoreTrailingEmoji(cleaned, source);
        return WithSourceMarkdown(cleaned, source, markdownSurface);
    }

    internal static string CleanCompletion(string raw, PostProcessSteps steps, out bool intentionalSkip)
    {
        // Only trailing whitespace and leading newlines or tabs are dropped, so leading spaces in
        // a completion survive.
        string cleaned = SwiftText.DroppingLeadingNewlinesAndTabs(SwiftText.DroppingTrailingWhitespace(raw)).Trim('"');
        if (steps.HasFlag(PostProcessSteps.Fences) && SwiftText.HasPrefix(cleaned, "```"))
        {
            int newline = SwiftText.IndexOfCharacter(cleaned, '\n');
            // Unlike Clean, a fence with no newline loses its first three backticks.
            cleaned = newline >= 0 ? cleaned.Substring(newline + 1) : SwiftText.DroppingFirst(cleaned, 3);
            if (SwiftText.HasSuffix(cleaned, "```")) cleaned = SwiftText.DroppingLast(cleaned, 3);
            cleaned = SwiftText.TrimmingWhitespacesAndNewlines(cleaned).Trim('"');
        }
        if (steps.HasFlag(PostProcessSteps.ReasoningTokens))
        {
            cleaned = StripReasoningTokens(cleaned);
        }
        // Skip detection runs on the lowercased text after fence and reasoning stripping. A skip
        // reply is emptied and flagged, so callers can tell it apart from an empty answer.
        intentionalSkip = IsSkipResponse(cleaned.ToLowerInvariant());
        if (intentionalSkip) cleaned = "";
        // The dash replacements run on every result, including an emptied skip reply.
        foreach (var (dash, replacement) in DashCleanup)
        {
            cleaned = SwiftText.ReplacingOccurrences(cleaned, dash, replacement);
        }
        return cleaned;
    }

    internal static string StripReasoningTokens(string input)
    {
        // This pass removes tag-like spans such as "<think>", "</answer>" or "<|im_end|>": an
        // optional | or /, a letter or underscore, then anything up to >. Only the tags are
        // removed, and any text between an opening and a closing tag stays.
        string withoutTags = Regex.Replace(input, "<[|/]?[a-zA-Z_][^>]*[|]?>", "");
        // This pass removes the words thought, channel, thinking or reasoning when they are joined
        // to a delimiter, for example "<|channel" or "thinking|>", in any letter case.
        string withoutMarkers = Regex.Replace(withoutTags,
            "<[|/]?\\s*(?:thought|channel|thinking|reasoning)\\b\\|?|\\b(?:thought|channel|thinking|reasoning)\\s*\\|>?", "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Any stray "<|" or "|>" left over is deleted, then the result is trimmed.
        return SwiftText.TrimmingWhitespacesAndNewlines(Regex.Replace(withoutMarkers, "<\\||\\|>", ""));
    }

    internal static string WithSourceMarkdown(string corrected, string source, bool enabled)
    {
        // An empty correction has nothing to reformat. When Reapplied returns null, the plain
        // correction is kept.
        if (!enabled || corrected.Length == 0) return corrected;
        return MarkdownFormatting.Reapplied(source, corrected) ?? corrected;
    }

    /// <summary>Removes a leading list marker the source did not have.</summary>
    internal static string WithoutInventedListMarker(string corrected, string source)
    {
        // The pattern anchors at the start of the whole text. It matches optional spaces or tabs,
        // then a checkbox ("[ ]", "[x]", "[X]" or "[]"), a bullet symbol, or digits followed by
        // "." or ")", then at least one space or tab.
        const string listMarker = "^[ \\t]*(\\[[ xX]?\\]|[*+\\-\\u2022\\u25E6\\u25AA\\u2023\\u2043]|[0-9]+[.)])[ \\t]+";
        Match marker = Regex.Match(corrected, listMarker);
        // When the source itself starts with a marker, the model's marker is kept.
        if (!marker.Success || Regex.IsMatch(source, listMarker)) return corrected;
        string remainder = corrected.Substring(marker.Length);
        // For example, source "milk" and output "- Milk" give "Milk". An output that is only a
        // marker, such as "- ", is returned unchanged rather than emptied.
        return remainder.Length != 0 ? remainder : corrected;
    }

    private static bool IsSkipResponse(string lower)
    {
        // The input is already lowercased. Exact matches cover common empty answers, and "[skip]"
        // anywhere also counts, so "ok [skip]" is a skip while "skip this" is not.
        bool exact = lower is "[skip]" or "skip" or "null" or "none" or "{}" or "[]" or "empty" or "n/a";
        return exact || lower.Contains("[skip]", StringComparison.Ordinal);
    }

    /// <summary>Puts back a trailing emoji run from the source that the correction dropped.</summary>
    internal static string RestoreTrailingEmoji(string corrected, string source)
    {
        // The source's trailing emoji run is appended only if the correction neither ends with it
        // nor ends in an emoji of its own, so a changed emoji is not doubled. For example, source
        // "thanks 🙏" and correction "Thanks." give "Thanks. 🙏".
        if (corrected.Length == 0) return corrected;
        string? trailing = TrailingEmojiRun(source);
        if (trailing == null) return corrected;
        if (SwiftText.HasSuffix(corrected, trailing)) return corrected;
        if (TrailingEmojiRun(corrected) != null) return corrected;
        string? last = SwiftText.Last(corrected);
        string separator = last != null && SwiftText.IsWhitespace(last) ? "" : " ";
        return corrected + separator + trailing;
    }

    private static string? TrailingEmojiRun(string text)
    {
        string[] characters = SwiftText.Characters(text);
        // start is a UTF-16 index that moves back by each grapheme's length while the grapheme is
        // an emoji. The result is the whole trailing run, or null when the text is empty or its
        // last grapheme is not an emoji.
        int start = text.Length;
        for (int index = characters.Length - 1; index >= 0 && IsEmojiCharacter(characters[index]); index--)
        {
            start -= characters[index].Length;
        }
        return start != text.Length ? text.Substring(start) : null;
    }

    private static bool IsEmojiCharacter(string character)
    {
        Rune[] runes = character.EnumerateRunes().ToArray();
        // A grapheme counts as an emoji if it has several scalars and the first is beyond ASCII,
        // or if its first scalar has emoji presentation. The first test uses only the scalar count
        // and value, so any multi-scalar grapheme starting beyond ASCII qualifies.
        return runes.Length > 1 && runes[0].Value > 127
            || runes.Length != 0 && SwiftText.IsEmojiPresentation(runes[0].Value);
    }

    #endregion

    #region Custom emoji

    /// <summary>Ranges of shortcode tokens that are not standard emoji shortcodes.</summary>
    internal static IReadOnlyList<(int Start, int Length)> CustomEmojiRanges(string text)
    {
        var ranges = new List<(int Start, int Length)>();
        foreach (Match match in CustomEmojiToken.Matches(text))
        {
            // The first and last characters of the match are stripped to get the name. The
            // lowercased name is checked as written, with underscores turned into hyphens, and
            // with hyphens turned into underscores, so either separator finds a standard entry.
            string name = match.Value.Substring(1, match.Value.Length - 2).ToLowerInvariant();
            if (!EmojiShortcodes.ShortcodeToEmoji.ContainsKey(name) &&
                !EmojiShortcodes.ShortcodeToEmoji.ContainsKey(name.Replace('_', '-')) &&
                !EmojiShortcodes.ShortcodeToEmoji.ContainsKey(name.Replace('-', '_')))
            {
                // Ranges are UTF-16 indices into text, in match order.
                ranges.Add((match.Index, match.Length));
            }
        }
        return ranges;
    }

    internal static (string Text, IReadOnlyList<HiddenEmoji> Hidden) HidingCustomEmoji(string text)
    {
        // Each custom token is removed and recorded with its position in the stripped text and
        // whether whitespace surrounded it, so ReinsertingHiddenEmoji can restore it.
        IReadOnlyList<(int Start, int Length)> ranges = CustomEmojiRanges(text);
        if (ranges.Count == 0) return (text, Array.Empty<HiddenEmoji>());
        string stripped = "";
        var hidden = new List<HiddenEmoji>();
        int cursor = 0;
        foreach (var (start, length) in ranges)
        {
            stripped += text.Substring(cursor, start - cursor);
            string? before = SwiftText.Last(stripped);
            bool spaceBefore = before != null && SwiftText.IsWhitespace(before);
            int end = start + length;
            (int Start, int Length) next = end >= text.Length ? default : SwiftText.ComposedCharacterRange(text, end);
            bool spaceAfter = end < text.Length && SwiftText.IsWhitespace(text.Substring(next.Start, next.Length));
            int skipped = 0;
            // To avoid a double space, the space after a token is swallowed when a space precedes
            // it or the token opens the text. A token that ends the text drops the space before it
            // instead. For example, "hi T there" with T custom becomes "hi there", with an offset
            // of 3.
            if (spaceAfter && (spaceBefore || stripped.Length == 0))
            {
                skipped = next.Length;
            }
            else if (spaceBefore && end >= text.Length)
            {
                stripped = SwiftText.DroppingLast(stripped, 1);
            }
            // The offset counts grapheme characters of the stripped text before this token, not
            // UTF-16 units.
            hidden.Add(new HiddenEmoji(text.Substring(start, length), SwiftText.Count(stripped), spaceBefore, spaceAfter));
            cursor = end + skipped;
        }
        return (stripped + text.Substring(cursor), hidden);
    }

    internal static string ReinsertingHiddenEmoji(string output, IReadOnlyList<HiddenEmoji> hidden, string given)
    {
        // Tokens the output still contains are matched off by count. Each missing token has its
        // offset in given mapped into output by SlackDelta.MappedCharacterOffset.
        if (hidden.Count == 0) return output;
        var present = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (start, length) in CustomEmojiRanges(output))
        {
            string token = output.Substring(start, length);
            present[token] = present.GetValueOrDefault(token) + 1;
        }
        var missing = new List<(int Index, int Offset, HiddenEmoji Emoji)>();
        for (int index = 0; index < hidden.Count; index++)
        {
            HiddenEmoji emoji = hidden[index];
            if (present.GetValueOrDefault(emoji.Token) > 0)
            {
                present[emoji.Token]--;
            }
            else
            {
                missing.Add((index, SlackDelta.MappedCharacterOffset(emoji.Offset, given, output), emoji));
            }
        }
        List<string> characters = SwiftText.Characters(output).ToList();
        // Inserting from the highest offset down keeps lower offsets valid. For equal offsets the
        // later token goes in first, so tokens sharing a position keep their original order.
        foreach (var (_, offset, emoji) in missing
            .OrderByDescending(item => item.Offset)
            .ThenByDescending(item => item.Index))
        {
            // A mapped offset outside the output is clamped to its ends.
            int position = Math.Min(Math.Max(0, offset), characters.Count);
            // A token that had no space before it is pulled left past spaces and tabs, but not
            // past newlines, so it reattaches to the preceding text.
            if (!emoji.SpaceBefore && emoji.Offset > 0)
            {
                while (position > 0 && SwiftText.IsWhitespace(characters[position - 1]) &&
                    !SwiftText.IsNewline(characters[position - 1]))
                {
                    position--;
                }
            }
            string insertion = emoji.Token;
            // A space is added only where the original had one and the neighbouring character is
            // not already whitespace.
            if (emoji.SpaceBefore && position > 0 && !SwiftText.IsWhitespace(characters[position - 1]))
            {
                insertion = " " + insertion;
            }
            if (emoji.SpaceAfter && position < characters.Count && !SwiftText.IsWhitespace(characters[position]))
            {
                insertion += " ";
            }
            characters.InsertRange(position, SwiftText.Characters(insertion));
        }
        return string.Concat(characters);
    }

    /// <summary>Drops emoji the model substituted for hidden custom emoji tokens.</summary>
    internal static string DroppingHiddenEmojiStandIns(string output, IReadOnlyList<HiddenEmoji> hidden, string given)
    {
        if (hidden.Count == 0) return output;
        var present = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (start, length) in CustomEmojiRanges(output))
        {
            string token = output.Substring(start, length);
            present[token] = present.GetValueOrDefault(token) + 1;
        }
        // unmatched counts the hidden tokens absent from the output, and at most that many emoji
        // are removed.
        int unmatched = 0;
        foreach (HiddenEmoji emoji in hidden)
        {
            if (present.GetValueOrDefault(emoji.Token) > 0) present[emoji.Token]--;
            else unmatched++;
        }
        if (unmatched == 0) return output;
        var givenEmoji = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string character in SwiftText.Characters(given))
        {
            if (IsEmojiCharacter(character))
            {
                string key = SwiftText.Canonical(character);
                givenEmoji[key] = givenEmoji.GetValueOrDefault(key) + 1;
            }
        }
        List<string> characters = SwiftText.Characters(output).ToList();
        int index = 0;
        while (index < characters.Count && unmatched > 0)
        {
            string character = characters[index];
            if (!IsEmojiCharacter(character))
            {
                index++;
                continue;
            }
            string key = SwiftText.Canonical(character);
            if (givenEmoji.GetValueOrDefault(key) > 0)
            {
                givenEmoji[key]--;
                index++;
                continue;
            }
            characters.RemoveAt(index);
            unmatched--;
            bool spaceBefore = index > 0 && SwiftText.IsWhitespace(characters[index - 1]);
            // Spacing is collapsed as in HidingCustomEmoji. The following whitespace goes if
            // whitespace precedes the removed emoji or the emoji was first; otherwise, at the end
            // of the text, the preceding whitespace goes. The index is not advanced, so the
            // shifted character is examined next.
            if (index < characters.Count && SwiftText.IsWhitespace(characters[index]) && (spaceBefore || index == 0))
            {
                characters.RemoveAt(index);
                continue;
            }
            if (spaceBefore && index == characters.Count)
            {
                index--;
                characters.RemoveAt(index);
            }
        }
        return string.Concat(characters);
    }

    /// <summary>Replaces emoji the model substituted for custom emoji tokens with the original tokens.</summary>
    internal static string RestoringCustomEmojiStandIns(string corrected, string source)
    {
        IEnumerable<string> CustomTokens(string text)
        {
            return CustomEmojiRanges(text).Select(range => text.Substring(range.Start, range.Length));
        }
        var present = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string token in CustomTokens(corrected))
        {
            present[token] = present.GetValueOrDefault(token) + 1;
        }
        // Source tokens not found in the correction, counting duplicates, are queued in source
        // order.
        var missing = new Queue<string>();
        foreach (string token in CustomTokens(source))
        {
            if (present.GetValueOrDefault(token) > 0) present[token]--;
            else missing.Enqueue(token);
        }
        if (missing.Count == 0) return corrected;
        var sourceEmoji = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string character in SwiftText.Characters(source))
        {
            if (IsEmojiCharacter(character))
            {
                string key = SwiftText.Canonical(character);
                sourceEmoji[key] = sourceEmoji.GetValueOrDefault(key) + 1;
            }
        }
        var builder = new StringBuilder();
        foreach (string character in SwiftText.Characters(corrected))
        {
            if (!IsEmojiCharacter(character))
            {
                builder.Append(character);
                continue;
            }
            string key = SwiftText.Canonical(character);
            // Each emoji the source does not account for is replaced by the next missing token,
            // and once the queue is empty any further emoji stay. For example, source "nice T 👍"
            // with T custom and correction "Nice 🎉 👍" give "Nice T 👍".
            if (sourceEmoji.GetValueOrDefault(key) > 0)
            {
                sourceEmoji[key]--;
                builder.Append(character);
            }
            else if (missing.Count > 0)
            {
                builder.Append(missing.Dequeue());
            }
            else
            {
                builder.Append(character);
            }
        }
        return builder.ToString();
    }

    #endregion

    #region Scripts

    /// <summary>
    /// Returns true when the output uses a script group found in neither the draft nor the context.
    /// Text without letters adds no groups, so punctuation or emoji alone never trigger it.
    /// </summary>
    internal static bool IntroducesForeignScript(string output, string draft, string context)
    {
        HashSet<int> allowed = LetterScripts(draft);
        allowed.UnionWith(LetterScripts(context));
        return !LetterScripts(output).IsSubsetOf(allowed);
    }

    /// <summary>
    /// Script groups of the letters in the text: 0 Latin, 1 Greek, 2 Cyrillic,
    /// 3 Han and kana, 4 Hangul; other letters are grouped by 128-code-point block.
    /// Combining marks are ignored.
    /// </summary>
    internal static HashSet<int> LetterScripts(string text)
    {
        var scripts = new HashSet<int>();
        foreach (Rune rune in text.EnumerateRunes())
        {
            int scalar = rune.Value;
            if (!UnicodeProperties.IsAlphabetic(scalar)) continue;
            // For example, "Привет" gives group 2, while an Arabic letter at U+0627 falls to the
            // default, 100 + (0x627 >> 7) = 112.
            int? script = scalar switch
            {
                >= 0x300 and <= 0x36F or >= 0x1AB0 and <= 0x1AFF or >= 0x1DC0 and <= 0x1DFF
                    or >= 0x20D0 and <= 0x20FF or >= 0xFE20 and <= 0xFE2F => null,
                <= 0x2AF or >= 0x1E00 and <= 0x1EFF or >= 0x2C60 and <= 0x2C7F
                    or >= 0xA720 and <= 0xA7FF or >= 0xFF00 and <= 0xFF5F => 0,
                >= 0x370 and <= 0x3FF or >= 0x1F00 and <= 0x1FFF => 1,
                >= 0x400 and <= 0x52F or >= 0x1C80 and <= 0x1C8F or >= 0x2DE0 and <= 0x2DFF
                    or >= 0xA640 and <= 0xA69F => 2,
                >= 0x2E80 and <= 0x2FDF or >= 0x3005 and <= 0x3007 or >= 0x3021 and <= 0x3029
                    or >= 0x3031 and <= 0x30FF or >= 0x31F0 and <= 0x31FF or >= 0x3400 and <= 0x4DBF
                    or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0xFF66 and <= 0xFF9F
                    or >= 0x20000 and <= 0x3134F => 3,
                >= 0x1100 and <= 0x11FF or >= 0x3130 and <= 0x318F or >= 0xA960 and <= 0xA97F
                    or >= 0xAC00 and <= 0xD7FF or >= 0xFFA0 and <= 0xFFDC => 4,
                _ => 100 + (scalar >> 7),
            };
            // Combining marks map to null and add no group.
            if (script is int value) scripts.Add(value);
        }
        return scripts;
    }

    #endregion
}
