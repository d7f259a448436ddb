/*
 * Compares a draft paragraph with a model reply and turns the difference into word-level typo
 * corrections plus continuation text that extends the draft. All word alignment goes through the
 * dynamic-programming Lcs: ParagraphDiff aligns by word forms, while ParagraphRestates,
 * SelectParagraph and ResponseRestatesDraft align with a loose typo-distance match. ParagraphFixes
 * merges ParagraphDiff's result with gap corrections, and ContinuationTail and
 * GhostFabricatesNumber trim and vet a continuation. The other helpers fit chat turns to a
 * character budget, clean sender names in structured context, and locate the paragraph around the
 * caret. ClearConversationHistory resets the engine's shared history and caches on
 * actor.ExclusiveScheduler, and Dispose queues that reset.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using PIIMasker;

namespace QuareLia.Windows.LLM;

internal sealed partial class SuggestionEngine : ISuggestionEngine, IDisposable
{
    /// <summary>
    /// Keeps the longest run of newest turns whose SwiftText.Count total, plus one separator per
    /// extra turn, fits in room, returned in their original order. Example: turn lengths 5, 10, 4
    /// with room 15 keep 4 (used 4), then 10+1 (used 15), then stop at 5+1.
    /// </summary>
    private static string[] NewestTurnsFitting(string[] turns, int room)
    {
        var kept = new List<string>();
        var used = 0;
        for (var index = turns.Length - 1; index >= 0; index--)
        {
            // The first kept turn pays no separator; each later one adds one for the joining
            // character.
            var cost = SwiftText.Count(turns[index]) + (kept.Count == 0 ? 0 : 1);
            if (used + cost > room)
            {
                // Stops at the first turn that does not fit rather than skipping it, so the result
                // is never a gapped selection.
                break;
            }

            kept.Insert(0, turns[index]);
            used += cost;
        }

        // When even the newest turn is too long, a clipped copy of it is used instead; if clipping
        // yields "", the result is empty.
        if (kept.Count == 0 && turns.Length > 0)
        {
            var sidelined = TruncateTurn(turns[^1], room);
            if (sidelined.Length > 0)
            {
                kept.Add(sidelined);
            }
        }

        return [.. kept];
    }

    /// <summary>
    /// Shortens a turn to at most maximum characters. A turn without '|' keeps its tail. A
    /// "sender|message" turn keeps the whole sender and joins about 60% of the message's head and
    /// 40% of its tail with " … ".
    /// </summary>
    internal static string TruncateTurn(string turn, int maximum)
    {
        if (maximum <= 0)
        {
            return "";
        }

        if (SwiftText.Count(turn) <= maximum)
        {
            return turn;
        }

        // The sender ends at the first '|', so a pipe inside the message stays in the message.
        var pipe = SwiftText.IndexOfCharacter(turn, '|');
        if (pipe < 0)
        {
            return SwiftText.Suffix(turn, maximum);
        }

        var sender = turn[..(pipe + 1)];
        // Example: maximum 60 and sender "Ann|" (4) give budget 60 - 4 - 3 = 53, head 31 and tail
        // 22. Word snapping only removes characters, so the pieces never grow past that budget.
        var budget = maximum - SwiftText.Count(sender) - " … ".Length;
        // With fewer than 16 characters left for the message, the turn is dropped rather than
        // reduced to fragments.
        if (budget < 16)
        {
            return "";
        }

        var message = turn[(pipe + 1)..];
        var head = budget * 6 / 10;
        var clippedFront = SnappedBackToWord(SwiftText.Prefix(message, head));
        var clippedBack = SnappedForwardToWord(SwiftText.Suffix(message, budget - head));
        return sender + clippedFront + " … " + clippedBack;
    }

    /// <summary>
    /// Cuts text back to just before its last whitespace, so a clipped head does not end mid-word.
    /// The cut is refused when it would keep less than half the characters. Example: "hello
    /// wonderful" (15) would shrink to "hello" (5); since 10 &lt; 15, the text is kept whole.
    /// </summary>
    private static string SnappedBackToWord(string text)
    {
        var characters = SwiftText.Characters(text);
        var backedUp = -1;
        var end = characters.Length - 1;
        for (var offset = text.Length; end >= 0; end--)
        {
            // offset is moved back before the test, so it always holds the UTF-16 start of
            // characters[end]. Grapheme strings can be longer than one unit.
            offset -= characters[end].Length;
            if (SwiftText.IsWhitespace(characters[end]))
            {
                backedUp = offset;
                break;
            }
        }

        if (backedUp < 0)
        {
            return text;
        }

        var snapped = text[..backedUp];
        return SwiftText.Count(snapped) * 2 < characters.Length ? text : snapped;
    }

    /// <summary>
    /// Mirror of SnappedBackToWord: drops everything up to and including the first whitespace,
    /// under the same half-length guard.
    /// </summary>
    private static string SnappedForwardToWord(string text)
    {
        var characters = SwiftText.Characters(text);
        var snapped = -1;
        var offset = 0;

        for (var index = 0; index < characters.Length; index++)
        {
            offset += characters[index].Length;
            if (SwiftText.IsWhitespace(characters[index]))
            {
                snapped = offset;
                break;
            }
        }

        if (snapped < 0)
        {
            return text;
        }

        var aligned = text[snapped..];
        return SwiftText.Count(aligned) * 2 < characters.Length ? text : aligned;
    }

    /// <summary>
    /// True when value starts with any entry of ContextMarkerPrefixes.
    /// </summary>
    internal static bool IsContextMarkerLine(string value)
    {
        return ContextMarkerPrefixes.Any(prefix => SwiftText.HasPrefix(value, prefix));
    }

    /// True only when an actual MESSAGE line carries text. A context holding just a
    /// sender header or an empty SENDER| row is still empty.
    internal static bool ContextHasMessage(string context)
    {
        foreach (var raw in context.Split('\n'))
        {
            var line = SwiftText.TrimmingWhitespaces(raw);
            // Blank lines, the sender header line and marker lines never count as message text.
            if (line.Length == 0 || SwiftText.CanonicallyEqual(line, SenderHeader) || IsContextMarkerLine(line))
            {
                continue;
            }

            var pipe = SwiftText.IndexOfCharacter(line, '|');
            // A line with no '|' is treated as free text. Example: "Bob|" alone is empty, but
            // "Bob| hi" is a message.
            if (pipe < 0 || SwiftText.TrimmingWhitespaces(line[(pipe + 1)..]).Length > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes emoji from the sender part (before the first '|') of each line, only for context
    /// that begins with StructuredContextHeader. The first line is skipped, [USER] senders are left
    /// alone, and lines without '|' are unchanged.
    /// </summary>
    internal static string StripEmojiFromSenders(string context)
    {
        if (!SwiftText.HasPrefix(context, StructuredContextHeader))
        {
            return context;
        }

        var lines = context.Split('\n');
        for (var index = 1; index < lines.Length; index++)
        {
            var senderEnd = SwiftText.IndexOfCharacter(lines[index], '|');
            if (senderEnd < 0)
            {
                continue;
            }

            var sender = lines[index][..senderEnd];
            if (SwiftText.CanonicallyEqual(sender, "[USER]"))
            {
                continue;
            }

            var builder = new StringBuilder(sender.Length);
            var offset = 0;
            while (offset < sender.Length)
            {
                // Walks by code point so a surrogate-pair emoji is tested and dropped as a single
                // unit.
                var (value, length) = IcuRegexSemantics.CodePointAt(sender, offset);
                // ASCII is always kept whatever IsEmoji reports; digits, '#' and '*' carry the
                // Unicode Emoji property.
                if (value <= 0x7F || !UnicodeProperties.IsEmoji(value))
                {
                    builder.Append(sender, offset, length);
                }
                offset += length;
            }

            var cleaned = SwiftText.TrimmingWhitespaces(builder.ToString());
            // The line is only rebuilt when the cleaned, trimmed sender differs, keeping the
            // message part from the original '|' onward.
            if (!SwiftText.CanonicallyEqual(cleaned, sender))
            {
                lines[index] = cleaned + lines[index][senderEnd..];
            }
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// Resets the history, masked message and memory stores, the completion cache and the last
    /// intended text and application. It runs as a task on actor.ExclusiveScheduler, not on the
    /// caller's thread, and the returned task completes once the reset has run.
    /// </summary>
    internal Task ClearConversationHistory()
    {
        return Task.Factory.StartNew(
            () =>
            {
                // Bumped first, so an epoch value read before this reset no longer equals the
                // current one.
                ++conversationHistoryEpoch;
                conversationHistory.Clear();
                maskedMessages.Clear();
                maskedMemory.Clear();
                completionCache.Clear();
                lastIntendedText = "";
                lastIntendedApplication = "";
            },
            CancellationToken.None,
            TaskCreationOptions.DenyChildAttach,
            actor.ExclusiveScheduler);
    }

    /// <summary>
    /// The history reset is only queued, not awaited. It may therefore run after privacy and proxy
    /// have already been disposed.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        _ = ClearConversationHistory();
        (privacy as IDisposable)?.Dispose();
        proxy?.Dispose();
    }

    internal static bool ResponseRestatesDraft(string draft, string response, Func<string, bool>? isWord = null)
    {
        // Three or more draft words go to the 60% word-overlap test. One or two words get the
        // stricter prefix comparison below.
        var words = WordMatches(draft).Length;
        if (words >= 3)
        {
            return ParagraphRestates(draft, response);
        }

        if (words == 0)
        {
            return false;
        }

        // A response with fewer words than the draft cannot restate it.
        var probe = WordMatches(response);
        if (probe.Length < words)
        {
            return false;
        }

        // The candidate spans the response's first N words (N = draft word count), extended over
        // any directly following ShortDraftPunctuation characters.
        var end = probe[words - 1].Index + probe[words - 1].Length;
        while (end < response.Length && ShortDraftPunctuation.IndexOf(response[end]) >= 0)
        {
            end++;
        }

        var candidate = response[..end];
        var draftBody = SwiftText.TrimmingWhitespacesAndNewlines(draft);

        // A candidate identical to the trimmed draft is a plain echo and does not count as a
        // restatement.
        if (SwiftText.CanonicallyEqual(candidate, draftBody))
        {
            return false;
        }

        // Example: draft "hi there" and response "Hi there how are you" give candidate "Hi there".
        // It is not identical to the draft, but after folding it normalizes equal, so the result
        // is true.
        if (SwiftText.CanonicallyEqual(ShortDraftNormalized(draftBody), ShortDraftNormalized(candidate)))
        {
            return true;
        }

        return FixesShortDraftTypo(draftBody, candidate, isWord);
    }

    /// <summary>
    /// Folds case and diacritics, turns each ShortDraftPunctuation character into a space and
    /// collapses whitespace runs into single spaces.
    /// </summary>
    private static string ShortDraftNormalized(string text)
    {
        var folded = string.Concat(SwiftText.Characters(SwiftText.FoldingDiacriticsAndCase(text)).Select(
            character => character.Length == 1 && ShortDraftPunctuation.IndexOf(character[0]) >= 0
                ? " "
                : character));
        return string.Join(" ", SwiftText.SplitWhere(folded, SwiftText.IsWhitespace));
    }

    /// <summary>
    /// True only when draft and response prefix have the same word count and canonical form and at
    /// least one word differs as a fix. A fix is either an added apostrophe or a spelling repair
    /// that the isWord check confirms.
    /// </summary>
    private static bool FixesShortDraftTypo(string body, string prefix, Func<string, bool>? isWord)
    {
        // Curly apostrophes are mapped to straight ones so "don’t" and "don't" compare alike.
        static string Fold(string word) => SwiftText.FoldingDiacriticsAndCase(word).Replace('\u2019', '\'');

        var (bodyWords, bodyCan) = Diffable(body);
        var (prefixWords, prefixCan) = Diffable(prefix);
        if (bodyWords.Count != prefixWords.Count || !SwiftText.CanonicallyEqual(bodyCan, prefixCan))
        {
            return false;
        }

        var realized = false;
        for (var wordIndex = 0; wordIndex < bodyWords.Count; wordIndex++)
        {
            var (actual, typed) = (bodyWords[wordIndex], prefixWords[wordIndex]);
            var (fold, foldTyped) = (Fold(actual), Fold(typed));
            if (SwiftText.CanonicallyEqual(fold, foldTyped))
            {
                continue;
            }

            // Accepts a response word that differs only by inserted apostrophes, e.g. draft "dont"
            // and response "don't".
            if (SwiftText.CanonicallyEqual(foldTyped.Replace("'", "", StringComparison.Ordinal), fold))
            {
                realized = true;
                continue;
            }

            var isWordFn = isWord;
            var foldCharacters = SwiftText.Characters(fold);
            var typedCharacters = SwiftText.Characters(foldTyped);
            // Without isWord, no other change can qualify. Otherwise the draft word must fail
            // isWord, the response word must pass it, and they must be within edit distance 1
            // (folded word of at most 4 characters) or 2. Example: "teh" to "the" is one
            // transposition, so it qualifies.
            if (
                isWordFn is null
                || isWordFn(actual)
                || !isWordFn(typed)
                || DamerauLevenshtein<string>(foldCharacters, typedCharacters) > (
                    SwiftText.Count(fold) <= 4 ? 1 : 2
                )
            )
            {
                return false;
            }

            realized = true;
        }

        return realized;
    }

    /// <summary>
    /// Adapts a pair of string arrays to the index-based Lcs using a word equality predicate.
    /// </summary>
    private static List<MatchPair> Lcs(string[] left, string[] right, Func<string, string, bool> matches)
    {
        return Lcs(left.Length, right.Length, (i, j) => matches(left[i], right[j]));
    }

    /// <summary>
    /// Longest common subsequence over two index ranges. table[i, j] holds the match count for the
    /// first i left and first j right items. The backtrack returns the matched index pairs in
    /// ascending order on both sides. Example: left [a, b, c] and right [a, c] give (0,0) and
    /// (2,1).
    /// </summary>
    private static List<MatchPair> Lcs(int leftCount, int rightCount, Func<int, int, bool> aligns)
    {
        var table = new int[leftCount + 1, rightCount + 1];
        for (var i = 1; i <= leftCount; i++)
        {
            for (var j = 1; j <= rightCount; j++)
            {
                table[i, j] = aligns(i - 1, j - 1)
                    ? table[i - 1, j - 1] + 1
                    : Math.Max(table[i - 1, j], table[i, j - 1]);
            }
        }

        var pairs = new List<MatchPair>();
        var (left, right) = (leftCount, rightCount);
        while (left > 0 && right > 0)
        {
            // aligns is called again here, so it must return the same answer as during filling. A
            // matching cell is always taken diagonally, consistent with the value stored for it.
            if (aligns(left - 1, right - 1))
            {
                pairs.Add(new MatchPair(left - 1, right - 1));
                left -= 1;
                right -= 1;
            }
            else if (table[left - 1, right] >= table[left, right - 1])
            {
                left -= 1;
            }
            else
            {
                right -= 1;
            }
        }

        pairs.Reverse();
        return pairs;
    }

    /// <summary>
    /// Words match if they are equal ignoring case and diacritics, or if their lowercase forms are
    /// within a length-scaled edit distance.
    /// </summary>
    private static bool RestatementWordsMatch(string left, string right)
    {
        if (SwiftText.ComparesSameIgnoringCaseAndDiacritics(left, right))
        {
            return true;
        }

        var lhs = SwiftText.Lowercased(left);
        var rhs = SwiftText.Lowercased(right);
        // Compares single UTF-16 units when every character is one unit. Otherwise it compares
        // whole comparable characters, so a multi-unit character costs one edit.
        return SwiftText.IsOneUnitPerCharacter(lhs) && SwiftText.IsOneUnitPerCharacter(rhs)
            ? WithinTypoDistance<char>(lhs, rhs)
            : WithinTypoDistance<string>(SwiftText.ComparableCharacters(lhs), SwiftText.ComparableCharacters(rhs));
    }

    private static bool WithinTypoDistance<T>(ReadOnlySpan<T> left, ReadOnlySpan<T> right)
        where T : IEquatable<T>
    {
        // Allowed edits are half the longer word's length, but at least 2. Example: "recieve" vs
        // "receive" allow 3 and differ by 1 transposition. "cat" vs "dog" allow 2 and need 3
        // edits.
        var slack = Math.Max(2, Math.Max(left.Length, right.Length) / 2);
        return Math.Abs(left.Length - right.Length) <= slack && DamerauLevenshtein(left, right) <= slack;
    }

    /// <summary>
    /// Edit distance counting insertions, deletions, substitutions and swaps of adjacent elements
    /// as one edit each. This is the restricted form that never edits a swapped pair again.
    /// </summary>
    private static int DamerauLevenshtein<T>(ReadOnlySpan<T> left, ReadOnlySpan<T> right)
        where T : IEquatable<T>
    {
        if (left.Length == 0)
        {
            return right.Length;
        }

        if (right.Length == 0)
        {
            return left.Length;
        }

        var table = new int[left.Length + 1, right.Length + 1];
        for (var row = 0; row <= left.Length; row++)
        {
            table[row, 0] = row;
        }

        for (var column = 0; column <= right.Length; column++)
        {
            table[0, column] = column;
        }

        for (var row = 1; row <= left.Length; row++)
        {
            for (var column = 1; column <= right.Length; column++)
            {
                var cost = left[row - 1].Equals(right[column - 1]) ? 0 : 1;
                table[row, column] = Math.Min(
                    table[row - 1, column] + 1,
                    Math.Min(table[row, column - 1] + 1, table[row - 1, column - 1] + cost));

                if (row > 1 && column > 1 && left[row - 1].Equals(right[column - 2]) && left[row - 2].Equals(right[column - 1]))
                {
                    table[row, column] = Math.Min(table[row, column], table[row - 2, column - 2] + 1);
                }
            }
        }

        return table[left.Length, right.Length];
    }

    /// Strip any echo of the live draft's tail from a continuation so it extends the paragraph
    /// instead of restating it.
    internal static string ContinuationTail(string draft, string response)
    {
        var candidate = SwiftText.DroppingLeadingWhitespace(response);
        var trimmedDraft = SwiftText.DroppingTrailingWhitespace(draft);

        // When the response starts with the whole trimmed draft, everything through that match is
        // cut. Otherwise only a repeated last draft word is cut.
        if (trimmedDraft.Length != 0 &&
            SwiftText.AnchoredInsensitiveMatchEnd(candidate, trimmedDraft) is { } matchEnd)
        {
            // TrimAfterEcho also strips a leading ",.;:" left over after the cut echo.
            candidate = TrimAfterEcho(candidate[matchEnd..]);
        }
        else
        {
            var lastWord = LastWord(trimmedDraft);
            var firstWord = FirstWord(candidate);
            if (lastWord.Length > 0 &&
                SwiftText.ComparesSameIgnoringCaseAndDiacritics(firstWord, lastWord))
            {
                candidate = TrimAfterEcho(candidate[firstWord.Length..]);
            }
        }

        // Only the first line is kept. Example: draft "See you at" with response "at 5 pm\nThanks"
        // yields "5 pm".
        var newlineStart = 0;
        foreach (var character in SwiftText.Characters(candidate))
        {
            if (SwiftText.IsNewline(character))
            {
                candidate = candidate[..newlineStart];
                break;
            }

            newlineStart += character.Length;
        }

        return SwiftText.DroppingTrailingWhitespace(candidate);
    }

    private static readonly Regex NumberRegex = new(
        "[0-9]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// True when a continuation introduces a number that is neither in `context` nor one past a
    /// number there.
    internal static bool GhostFabricatesNumber(string ghost, string context)
    {
        // Digit runs are taken as ASCII 0-9 only; separators such as "3.5" make two numbers.
        var numbers = NumberRegex.Matches(ghost).Select(match => match.Value).ToArray();
        if (numbers.Length == 0)
        {
            return false;
        }
        // Known numbers are matched first as exact strings, so "05" in the context grounds only
        // "05".
        var known = NumberRegex.Matches(context).Select(match => match.Value)
            .ToHashSet(StringComparer.Ordinal);
        var grounded = known.Select(value => TryParseDigits(value, out var n) ? (long?)n : null).Where(v => v != null)
            .Select(v => v!.Value).ToHashSet();
        foreach (var number in numbers)
        {
            if (known.Contains(number))
            {
                continue;
            }
            // Example: context "step 3" lets "step 4" pass but flags "step 7". A number that
            // TryParseDigits cannot parse is reported as fabricated.
            if (TryParseDigits(number, out var value) && grounded.Contains(value - 1))
            {
                continue; // counting on from a number that IS on display
            }
            return true;
        }
        return false;
    }

    private static string TrimAfterEcho(string value)
    {
        return SwiftText.DroppingLeadingWhitespace(SwiftText.DroppingLeading(SwiftText.DroppingLeadingWhitespace(value), ",.;:"));
    }

    /// <summary>
    /// Returns the trailing run of letters and digits, or "" when value ends in any other
    /// character.
    /// </summary>
    private static string LastWord(string value)
    {
        var characters = SwiftText.Characters(value);
        var tokenLength = 0;

        for (var index = characters.Length - 1; index >= 0; index--)
        {
            if (!SwiftText.IsLetterOrNumber(characters[index]))
            {
                break;
            }

            tokenLength += characters[index].Length;
        }

        return value[(value.Length - tokenLength)..];
    }

    /// <summary>
    /// Returns the leading run of letters and digits, or "" when value starts with any other
    /// character.
    /// </summary>
    private static string FirstWord(string value)
    {
        var tokenLength = 0;
        foreach (var character in SwiftText.Characters(value))
        {
            if (!SwiftText.IsLetterOrNumber(character))
            {
                break;
            }

            tokenLength += character.Length;
        }

        return value[..tokenLength];
    }

    /// <summary>
    /// Finds the line around caret, bounded by the nearest Newlines characters on either side;
    /// caret is clamped into the text first. Example: "ab\ncd\nef" with caret 4 gives start 3, text
    /// "cd" and caret offset 1.
    /// </summary>
    internal static (int Start, string Text, int CaretOffset) CurrentParagraph(string full, int caret)
    {
        caret = Math.Clamp(caret, 0, full.Length);
        var start = full.AsSpan(0, caret).LastIndexOfAny(Newlines) + 1;
        var after = full.AsSpan(caret).IndexOfAny(Newlines);
        var end = after < 0 ? full.Length : caret + after;
        return (start, full[start..end], caret - start);
    }

    /// <summary>
    /// Treats the end of beforeCaret as the caret, so the paragraph runs from the last newline to
    /// the end.
    /// </summary>
    internal static (string Paragraph, int Start) DraftParagraphSplit(string beforeCaret)
    {
        var (start, paragraph, _) = CurrentParagraph(beforeCaret, beforeCaret.Length);
        return (paragraph, start);
    }

    /// <summary>
    /// Returns the trimmed text before leadingUtf16Offset, or null when that text is blank.
    /// </summary>
    internal static string? DraftAbove(string beforeCaret, int leadingUtf16Offset)
    {
        var above = SwiftText.TrimmingWhitespacesAndNewlines(
            beforeCaret[..Math.Clamp(leadingUtf16Offset, 0, beforeCaret.Length)]);
        return above.Length == 0 ? null : above;
    }

    /// <summary>
    /// The analysis stays usable while the caret's paragraph is unchanged or has only grown at its
    /// end. Any edit earlier in the paragraph invalidates it.
    /// </summary>
    internal static bool AnalysisStillValid(string fullText, int caretUtf16, string analyzedParagraph)
    {
        var paragraph = CurrentParagraph(fullText, caretUtf16).Text;
        return SwiftText.CanonicallyEqual(paragraph, analyzedParagraph)
            || SwiftText.HasPrefix(paragraph, analyzedParagraph);
    }

    /// <summary>
    /// A draft with no words counts as restated, and an empty response counts as not restating.
    /// Otherwise at least 60% of draft words must align: 6 of 10 passes, 5 of 10 fails.
    /// </summary>
    internal static bool ParagraphRestates(string existing, string final) {
        var existingWords = RestatementWords(existing);
        if (existingWords.Length == 0) {
            return true;
        }

        var finalWords = RestatementWords(final);
        if (finalWords.Length == 0) {
            return false;
        }

        var matches = Lcs(existingWords, finalWords, RestatementWordsMatch);
        return (double)matches.Count / existingWords.Length >= 0.6;
    }

    /// <summary>
    /// For a multi-line reply, picks the non-blank line that aligns with the most draft words. A
    /// reply of at most one non-blank line is returned whole.
    /// </summary>
    internal static string SelectParagraph(string existing, string finalText) {
        var candidates = finalText.Split('\n', StringSplitOptions.None)
            .Where(value => !SwiftText.IsBlankLine(value))
            .ToArray();
        if (candidates.Length <= 1) {
            return SwiftText.DroppingTrailingWhitespace(finalText);
        }

        var subject = DiffWords(existing);
        if (subject.Length == 0) {
            return SwiftText.DroppingTrailingWhitespace(candidates[0]);
        }

        var selected = candidates[0];
        var bestScore = -1.0;
        // The strict > keeps the earliest line on ties. Lines without words are never chosen
        // unless the first line wins by default.
        foreach (var candidate in candidates) {
            var words = DiffWords(candidate);
            if (words.Length == 0) {
                continue;
            }

            var score = (double)Lcs(subject, words, RestatementWordsMatch).Count / subject.Length;
            if (score > bestScore) {
                bestScore = score;
                selected = candidate;
            }
        }

        return SwiftText.DroppingTrailingWhitespace(selected);
    }

    /// <summary>
    /// Returns the text after the last sentence end. Sentence ends are ".", "!" or "?" with
    /// optional closing brackets or quotes and required whitespace, or "。！？؟।" with optional
    /// whitespace. Example: "Hi there. How are" gives "How are", while "Done." has no trailing
    /// space and is returned whole.
    /// </summary>
    internal static string TrailingSentence(string text)
    {
        var matches = Regex.Matches(text, "(?:[.!?][)\\]\\\"'”’）」』]*\\s+|[。！？؟।][)\\]\\\"'”’）」』]*\\s*)");
        if (matches.Count == 0)
        {
            return text;
        }

        var last = matches[^1];
        return text[(last.Index + last.Length)..];
    }

    /// <summary>
    /// Aligns draft words with response words to produce typo corrections, located at leadingOffset
    /// plus each word's offset in existing. It also returns the response text that continues past
    /// the draft's last word.
    /// </summary>
    internal static ParagraphDiffResult ParagraphDiff(string existing, string final, int leadingOffset = 0)
    {
        var left = WordMatches(existing);
        var right = WordMatches(final);
        if (left.Length == 0)
        {
            return new ParagraphDiffResult(Array.Empty<WritingIssue>(), SwiftText.DroppingTrailingWhitespace(final));
        }

        if (right.Length == 0)
        {
            return new ParagraphDiffResult(Array.Empty<WritingIssue>(), "");
        }

        var leftForms = WordForms(left);
        var rightForms = WordForms(right);
        var pairs = Lcs(
            left.Length,
            right.Length,
            (i, j) => DiffWordsAlign(leftForms, i, rightForms, j, left[i].Value, right[j].Value));
        if (pairs.Count == 0)
        {
            return new ParagraphDiffResult(Array.Empty<WritingIssue>(), "");
        }

        // Move each match to the earliest identical word after the previous match.
        var previousRight = -1;
        for (var index = 0; index < pairs.Count; index++)
        {
            var pair = pairs[index];
            var target = leftForms.Lower[pair.Left];
            // Only candidates between the previous match and the current one are tried, so the
            // pairs stay strictly increasing on the right.
            for (var candidate = previousRight + 1; candidate < pair.Right; candidate++)
            {
                if (SwiftText.CanonicallyEqual(rightForms.Lower[candidate], target))
                {
                    pair.Right = candidate;
                    pairs[index] = pair;
                    break;
                }
            }

            previousRight = pair.Right;
        }

        // endsAtWord is true when nothing but whitespace follows the draft's last word.
        var lastLeft = left.Length - 1;
        var endsAtWord = SwiftText.DroppingTrailingWhitespace(
            existing[(left[lastLeft].Index + left[lastLeft].Length)..]).Length == 0;
        var corrections = new List<WritingIssue>();
        foreach (var pair in pairs)
        {
            var word = left[pair.Left];
            var replacement = right[pair.Right].Value;
            if (SwiftText.CanonicallyEqual(word.Value, replacement))
            {
                continue;
            }

            // A last word the user may still be typing is not a typo when the response word
            // extends it, e.g. "hel" to "hello".
            if (pair.Left == lastLeft && endsAtWord
                && SwiftText.HasPrefix(rightForms.Lower[pair.Right], leftForms.Lower[pair.Left]))
            {
                continue;
            }

            // Differences of case alone are ignored, but a lone "i" becoming "I" is still
            // reported. Diacritic changes fail the lowercase comparison and are reported.
            if (SwiftText.ComparesSameIgnoringCaseAndDiacritics(word.Value, replacement)
                && SwiftText.CanonicallyEqual(leftForms.Lower[pair.Left], rightForms.Lower[pair.Right])
                && !(SwiftText.CanonicallyEqual(leftForms.Lower[pair.Left], "i") && replacement == "I"))
            {
                continue;
            }

            corrections.Add(new WritingIssue(
                word.Value,
                replacement,
                "typo",
                new TextRange(leadingOffset + word.Index, word.Length)));
        }

        var lastPair = pairs[^1];
        // Draft words after the last match are compared with the response word at the same
        // distance past that match, or "" beyond its end. No continuation is offered because the
        // response does not carry on from the draft's end.
        if (lastPair.Left < lastLeft)
        {
            for (var index = lastPair.Left + 1; index <= lastLeft; index++)
            {
                var aligned = lastPair.Right + index - lastPair.Left;
                var replacement = aligned < right.Length ? right[aligned].Value : "";
                if (!SwiftText.CanonicallyEqual(left[index].Value, replacement))
                {
                    corrections.Add(new WritingIssue(
                        left[index].Value,
                        replacement,
                        "typo",
                        new TextRange(leadingOffset + left[index].Index, left[index].Length)));
                }
            }

            return new ParagraphDiffResult(corrections, "");
        }

        var lastRightWord = right[lastPair.Right];
        var lastLeftValue = left[lastPair.Left].Value;
        var ghostStart = lastRightWord.Index + lastRightWord.Length;
        // The draft ends in something other than a word, such as punctuation; that tail must be
        // accounted for before the continuation can start.
        if (!endsAtWord)
        {
            if (lastPair.Right + 1 >= right.Length)
            {
                return new ParagraphDiffResult(corrections, "");
            }

            var trailing = SwiftText.DroppingTrailingWhitespace(
                existing[(left[lastLeft].Index + left[lastLeft].Length)..]);
            // When the response repeats the draft's trailing text, the continuation starts after
            // it.
            if (SwiftText.HasPrefix(final[ghostStart..], trailing))
            {
                ghostStart += trailing.Length;
            }
            else if (IsPunctuationOrWhitespace(trailing))
            {
                ghostStart = right[lastPair.Right + 1].Index;
            }
            else
            {
                return new ParagraphDiffResult(corrections, "");
            }
        }
        else if (SwiftText.HasPrefix(rightForms.Lower[lastPair.Right], leftForms.Lower[lastPair.Left])
            && SwiftText.Count(lastRightWord.Value) > SwiftText.Count(lastLeftValue))
        {
            // Example: draft "hel" and response "hello world" start the continuation inside the
            // word, giving "lo world".
            ghostStart = lastRightWord.Index + lastLeftValue.Length;
        }

        var ghost = ghostStart <= final.Length ? final[ghostStart..] : "";
        var existingLast = SwiftText.Last(existing);
        // When the draft already ends in whitespace, leading spaces and no-break spaces are
        // dropped so the join does not double them.
        if (existingLast is not null && SwiftText.IsWhitespace(existingLast))
        {
            ghost = SwiftText.DroppingLeading(ghost, " \u00A0");
        }

        return new ParagraphDiffResult(corrections, SwiftText.DroppingTrailingWhitespace(ghost));
    }

    /// <summary>
    /// Combines ParagraphDiff with gap corrections. With gapFallback set and no diff corrections,
    /// the gap corrections replace them wholesale; otherwise only non-overlapping single-word gap
    /// fixes are added.
    /// </summary>
    internal static ParagraphDiffResult ParagraphFixes(string existing, string final, int leadingOffset = 0, bool gapFallback = false)
    {
        var diff = ParagraphDiff(existing, final, leadingOffset);
        var gaps = GapCorrections(existing, final, leadingOffset);
        if (diff.Corrections.Count == 0 && gapFallback)
        {
            return new ParagraphDiffResult(gaps, diff.Ghost);
        }

        // Ranges overlap only when they share at least one unit; ranges that merely touch end to
        // start both survive. Gap fixes without a range are dropped.
        var extra = gaps.Where(gap =>
                gap.Range is { } range
                && IsSingleWord(gap.Word)
                && IsSingleWord(gap.Replacement)
                && !diff.Corrections.Any(fix =>
                    fix.Range is { } other
                    && Math.Min(range.Location + range.Length, other.Location + other.Length)
                        - Math.Max(range.Location, other.Location) > 0))
            .ToList();
        if (extra.Count == 0)
        {
            return diff;
        }

        // Merged fixes are ordered by start offset, with any rangeless diff correction placed
        // last.
        return new ParagraphDiffResult(
            diff.Corrections.Concat(extra).OrderBy(fix => fix.Range?.Location ?? int.MaxValue).ToList(),
            diff.Ghost);
    }

    /// <summary>
    /// Nonempty and free of any whitespace character.
    /// </summary>
    private static bool IsSingleWord(string text)
    {
        return text.Length > 0 && !text.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// True when every scalar is in a Unicode punctuation category or is BMP whitespace or a
    /// newline. An empty string is true, while symbols such as "+" or emoji are false.
    /// </summary>
    private static bool IsPunctuationOrWhitespace(string text)
    {
        return text.EnumerateRunes().All(scalar =>
            Rune.GetUnicodeCategory(scalar) is UnicodeCategory.ConnectorPunctuation
                or UnicodeCategory.DashPunctuation
                or UnicodeCategory.OpenPunctuation
                or UnicodeCategory.ClosePunctuation
                or UnicodeCategory.InitialQuotePunctuation
                or UnicodeCategory.FinalQuotePunctuation
                or UnicodeCategory.OtherPunctuation
            || scalar.IsBmp && SwiftText.IsWhitespaceOrNewline((char)scalar.Value));
    }
}
