/*
 * Compares typed, suggested and final text word by word, and reads the plain-text conversation
 * context the engine receives. The word diff splits text into words, aligns them with an LCS whose
 * match rule is deliberately loose, and reports the gaps between aligned pairs as typo issues or
 * changed ranges. The context helpers peel trailing marker lines off the end of the context, find
 * the last message row, and decide who spoke last. All parsing is static and keeps no state. The
 * instance members only forward telemetry to the optional `proxy`, doing nothing when it is null.
 */
using System.Text;
using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.LLM;

internal sealed partial class SuggestionEngine : ISuggestionEngine, IDisposable
{
    private static readonly HashSet<string> StructuralContextTokens = new(StringComparer.Ordinal)
    {
        "SENDER", "MESSAGE", "USER", "CONTEXT", "RAW", "SKIP"
    };

    /// <summary>
    /// Spaced dashes come before bare ones, so when the pairs are applied top to bottom "a — b"
    /// becomes "a, b" rather than "a ,  b". The last three pairs then collapse the doubled spaces
    /// and commas that the earlier ones can leave.
    /// </summary>
    private static readonly (string From, string To)[] DashCleanup =
    {
        (" — ", ", "),
        (" – ", ", "),
        ("—", ", "),
        ("–", ", "),
        (",  ", ", "),
        (", ,", ","),
        (",,", ",")
    };

    /// <summary>
    /// Needs at least one ASCII letter between the colons, so ":party_parrot:" and ":+1a:" match
    /// but the ":30:" inside "10:30:45" does not.
    /// </summary>
    private static readonly Regex CustomEmojiToken =
        new(":[A-Za-z0-9_+'-]*[A-Za-z][A-Za-z0-9_+'-]*:", RegexOptions.CultureInvariant);

    /// <summary>
    /// Ranges are offsets into `existing`, shifted by `leadingOffset`. The gap logic assumes `Lcs`
    /// returns anchors in ascending order on both sides. Only gaps before an anchor are examined,
    /// so words after the last anchor produce no issue.
    /// </summary>
    internal static IReadOnlyList<WritingIssue> GapCorrections(string existing, string final, int leadingOffset = 0)
    {
        var left = WordMatches(existing);
        var right = WordMatches(final);
        if (left.Length == 0 || right.Length == 0)
        {
            return Array.Empty<WritingIssue>();
        }

        var leftForms = WordForms(left);
        var rightForms = WordForms(right);
        // Words are aligned on prefixes, diacritic folding, apostrophe removal or restatement, so
        // "go" can anchor to "going" and the change surfaces later in the gap logic.
        var anchors = Lcs(left.Length, right.Length, (i, j) =>
            DiffWordsAlign(leftForms, i, rightForms, j, left[i].Value, right[j].Value));
        var previousRight = -1;
        for (var index = 0; index < anchors.Count; index++)
        {
            var anchor = anchors[index];
            var leftLower = leftForms.Lower[anchor.Left];
            // Pulls each anchor back to the earliest right word in its gap that equals the left
            // word exactly (ignoring case). For example, when LCS paired "go" with "going" but
            // "go" appears earlier, the exact match wins. Candidates start after `previousRight`,
            // so the anchors stay in order.
            for (var candidate = previousRight + 1; candidate < anchor.Right; candidate++)
            {
                if (SwiftText.CanonicallyEqual(rightForms.Lower[candidate], leftLower))
                {
                    anchor = anchor with { Right = candidate };
                    anchors[index] = anchor;
                    break;
                }
            }

            previousRight = anchor.Right;
        }

        var issues = new List<WritingIssue>();
        // The (-1, -1) sentinel makes the first gap start at word 0 on both sides.
        var previousAnchor = new MatchPair(-1, -1);
        foreach (var anchor in anchors)
        {
            var previous = previousAnchor;
            var leftStart = previous.Left + 1;
            var leftEnd = anchor.Left;
            var rightStart = previous.Right + 1;
            var rightEnd = anchor.Right;
            previousAnchor = anchor;
            var leftCount = leftEnd - leftStart;
            var rightCount = rightEnd - rightStart;
            if (leftCount == 0 && rightCount == 0)
            {
                continue;
            }

            // A one-for-one swap becomes a single-word issue; `TypoIssue` drops it when only case
            // differs.
            if (leftCount == 1 && rightCount == 1)
            {
                if (TypoIssue(leftStart, rightStart) is { } issue)
                {
                    issues.Add(issue);
                }

                continue;
            }

            // Equal-length gaps in which every pair is at most one edit apart are reported word by
            // word. For example, "teh cta" against "the cat" gives two separate issues instead of
            // one phrase.
            if (leftCount == rightCount && Enumerable.Range(0, leftCount).All(offset => WithinOneEdit(left[leftStart + offset].Value, right[rightStart + offset].Value)))
            {
                for (var offset = 0; offset < leftCount; offset++)
                {
                    if (TypoIssue(leftStart + offset, rightStart + offset) is { } paired)
                    {
                        issues.Add(paired);
                    }
                }

                continue;
            }

            if (leftCount == 0 || rightCount == 0)
            {
                if (previous.Left >= 0)
                {
                    leftStart = previous.Left;
                    rightStart = previous.Right;
                }
                else
                {
                    leftEnd = anchor.Left + 1;
                    rightEnd = anchor.Right + 1;
                }
            }

            // Word `Index` and `Length` are UTF-16 offsets, because they slice the strings
            // directly.
            var start = left[leftStart].Index;
            var end = left[leftEnd - 1].Index + left[leftEnd - 1].Length;
            var replacementStart = right[rightStart].Index;
            var replacementEnd = right[rightEnd - 1].Index + right[rightEnd - 1].Length;
            var replacedText = existing[start..end];
            var replacementText = final[replacementStart..replacementEnd];
            // Reordering or re-spacing that only changes case canonically produces no issue.
            if (!SwiftText.CanonicallyEqual(
                SwiftText.Lowercased(replacedText),
                SwiftText.Lowercased(replacementText)))
            {
                issues.Add(new WritingIssue(
                    replacedText,
                    replacementText,
                    "typo",
                    new TextRange(leadingOffset + start, end - start)));
            }
        }

        return issues;

        WritingIssue? TypoIssue(int leftIndex, int rightIndex)
        {
            var lowerLeft = SwiftText.Lowercased(left[leftIndex].Value);
            var lowerRight = SwiftText.Lowercased(right[rightIndex].Value);
            if (SwiftText.CanonicallyEqual(lowerLeft, lowerRight))
            {
                return null;
            }

            return new WritingIssue(
                left[leftIndex].Value,
                right[rightIndex].Value,
                "typo",
                new TextRange(leadingOffset + left[leftIndex].Index, left[leftIndex].Length));
        }
    }

    /// <summary>
    /// The fast path compares UTF-16 units when every character is one unit. Otherwise it compares
    /// whole characters, so an accented letter or an emoji counts as one edit. A transposition also
    /// counts as one, for example "teh" against "the".
    /// </summary>
    private static bool WithinOneEdit(string left, string right)
    {
        return SwiftText.IsOneUnitPerCharacter(left) && SwiftText.IsOneUnitPerCharacter(right)
            ? DamerauLevenshtein(left.AsSpan(), right.AsSpan()) <= 1
            : DamerauLevenshtein<string>(SwiftText.ComparableCharacters(left), SwiftText.ComparableCharacters(right)) <= 1;
    }

    /// <summary>
    /// Returns ranges in `corrected` for words that are new or differ from their aligned typed
    /// word. If nothing was typed, every corrected word is returned. Words are aligned ignoring
    /// case but compared on the raw `Value`, so "hello" → "Hello" is reported.
    /// </summary>
    internal static IReadOnlyList<TextRange> CorrectedWordRanges(string typed, string corrected)
    {
        var right = WordMatches(corrected);
        if (right.Length == 0)
        {
            return Array.Empty<TextRange>();
        }

        var left = WordMatches(typed);
        if (left.Length == 0)
        {
            return right.Select(word => new TextRange(word.Index, word.Length)).ToArray();
        }

        var leftLowers = left.Select(word => SwiftText.Lowercased(word.Value)).ToArray();
        var rightLowers = right.Select(word => SwiftText.Lowercased(word.Value)).ToArray();
        var leftCounts = leftLowers.Select(SwiftText.Count).ToArray();
        var rightCounts = rightLowers.Select(SwiftText.Count).ToArray();
        var matched = new int[right.Length];
        Array.Fill(matched, -1);
        foreach (var anchor in Lcs(left.Length, right.Length, (i, j) =>
                 {
                     if (SwiftText.CanonicallyEqual(leftLowers[i], rightLowers[j]))
                     {
                         return true;
                     }

                     var leftCount = leftCounts[i];
                     var rightCount = rightCounts[j];
                     // Words of at least three characters align when the corrected word starts
                     // with the typed one ("tom" → "tomorrow") or is one to three characters
                     // longer, whatever the letters ("wrk" → "work").
                     if (Math.Min(leftCount, rightCount) >= 3
                         && (rightCount - leftCount is >= 1 and <= 3
                             || SwiftText.HasPrefix(rightLowers[j], leftLowers[i])))
                     {
                         return true;
                     }

                     // Long words align on a single edit, for example "recieve" against "receive"
                     // by transposition.
                     return Math.Min(leftCount, rightCount) >= 6
                         && Math.Abs(leftCount - rightCount) <= 3
                         && WithinOneEdit(left[i].Value, right[j].Value);
                 }))
        {
            // Each corrected word records the typed word it aligned with; unaligned words keep -1.
            matched[anchor.Right] = anchor.Left;
        }

        var ranges = new List<TextRange>();
        for (var index = 0; index < right.Length; index++)
        {
            var leftIndex = matched[index];
            if (leftIndex < 0 || !SwiftText.CanonicallyEqual(left[leftIndex].Value, right[index].Value))
            {
                ranges.Add(new TextRange(right[index].Index, right[index].Length));
            }
        }

        return ranges;
    }

    /// <summary>
    /// Removes the trailing ghost text from the final text and returns the rest. An empty ghost
    /// returns `finalText` unchanged, and null means the ghost was not found where the helpers
    /// look. Trailing whitespace is dropped before matching. Character-based matching is used
    /// unless the storage is UTF-8 and nothing was trimmed.
    /// </summary>
    internal static string? CommittedFromFinal(string finalText, string ghost, StringStorage storage)
    {
        if (ghost.Length == 0)
        {
            return finalText;
        }

        var trimmed = SwiftText.DroppingTrailingWhitespace(finalText);
        var parsed = storage != StringStorage.Utf8
            || trimmed.Length != finalText.Length
                ? SwiftText.TrailingCharactersStart(trimmed, ghost)
                : SwiftText.TrailingOccurrenceStart(trimmed, ghost);
        return parsed is not { } length
            ? null
            : trimmed[..length];
    }

    private static Word[] WordMatches(string text)
    {
        return SwiftText.Words(text, DiffApostrophes)
            .Select(word => new Word(word.Word, word.Index, word.Length))
            .ToArray();
    }

    private static string[] DiffWords(string text)
    {
        return SwiftText.Words(text, DiffApostrophes).Select(word => word.Word).ToArray();
    }

    internal static string[] RestatementWords(string text)
    {
        return SwiftText.Words(text, RestatementApostrophes).Select(word => word.Word).ToArray();
    }

    /// <summary>
    /// Builds four parallel arrays, one entry per word: the lowercased form, that form with
    /// diacritics folded, the folded form with straight and curly apostrophes removed, and the
    /// character count of the lowercased form. They are computed once because the LCS predicate
    /// runs for every pair of words.
    /// </summary>
    private static ParagraphWordForms WordForms(IReadOnlyList<Word> words)
    {
        var lower = words.Select(word => SwiftText.Lowercased(word.Value)).ToArray();
        var folded = lower.Select(SwiftText.FoldingDiacritics).ToArray();
        var deapostrophed = folded.Select(value => value.Replace("'", "", StringComparison.Ordinal)
            .Replace("’", "", StringComparison.Ordinal)).ToArray();
        return new ParagraphWordForms(lower, folded, deapostrophed, lower.Select(SwiftText.Count).ToArray());
    }

    /// <summary>
    /// The tiers run in order and each is looser than the last. First comes equality or a prefix in
    /// either direction on lowercase, then the same on the folded form ("café" against "cafe").
    /// Next, equality once apostrophes are removed ("dont" against "don't"). Last, for words of at
    /// least three characters, `RestatementWordsMatch`.
    /// </summary>
    private static bool DiffWordsAlign(
        ParagraphWordForms left,
        int i,
        ParagraphWordForms right,
        int j,
        string leftWord,
        string rightWord)
    {
        var exactLeft = left.Lower[i];
        var exactRight = right.Lower[j];
        if (SwiftText.CanonicallyEqual(exactLeft, exactRight)
            || SwiftText.HasPrefix(exactLeft, exactRight)
            || SwiftText.HasPrefix(exactRight, exactLeft))
        {
            return true;
        }

        var foldedLeft = left.Folded[i];
        var foldedRight = right.Folded[j];
        if (SwiftText.CanonicallyEqual(foldedLeft, foldedRight)
            || SwiftText.HasPrefix(foldedLeft, foldedRight)
            || SwiftText.HasPrefix(foldedRight, foldedLeft))
        {
            return true;
        }

        var deLeft = left.Deapostrophed[i];
        var deRight = right.Deapostrophed[j];
        if (SwiftText.CanonicallyEqual(deLeft, deRight)
            && (!SwiftText.CanonicallyEqual(deLeft, foldedLeft) || !SwiftText.CanonicallyEqual(deRight, foldedRight)))
        {
            return true;
        }

        return Math.Min(left.LowerCount[i], right.LowerCount[j]) >= 3
            && RestatementWordsMatch(leftWord, rightWord);
    }

    /// <summary>
    /// A marker with an empty value is stripped but yields no target.
    /// </summary>
    internal static (string Text, string? Target) SplitReplyTarget(string context)
    {
        if (TrailingMarker(context, ReplyTargetMarker) is not { } split)
        {
            return (context, null);
        }

        return (split.Text, split.Value.Length == 0 ? null : split.Value);
    }

    internal static (string Text, bool? IsGroup) SplitGroupMarker(string context)
    {
        if (TrailingMarker(context, GroupMarker) is not { } split)
        {
            return (context, null);
        }

        // Only exact "true" or "false" give a value. Any other value still strips the marker line
        // but returns null.
        var value = SwiftText.CanonicallyEqual(split.Value, "true")
            ? true
            : SwiftText.CanonicallyEqual(split.Value, "false")
                ? false
                : (bool?)null;
        return (split.Text, value);
    }

    internal static (string Text, string? Placement) SplitPublicCommentMarker(string context)
    {
        if (TrailingMarker(context, PublicCommentMarker) is not { } split)
        {
            return (context, null);
        }

        // Only "post" and "reply" are accepted as placements; other values are stripped and
        // dropped.
        return (
            split.Text,
            SwiftText.CanonicallyEqual(split.Value, "post") || SwiftText.CanonicallyEqual(split.Value, "reply")
                ? split.Value
                : null);
    }

    /// <summary>
    /// Only the very last line is checked, so markers must be peeled in the reverse of the order
    /// they were appended. In `ProactiveShouldSkipSelfAuthored` the public-comment marker is peeled
    /// first, then the group marker, then the reply target. The remaining text is trimmed. A
    /// context made only of the marker leaves empty text.
    /// </summary>
    private static (string Text, string Value)? TrailingMarker(string context, string marker)
    {
        var lines = context.Split('\n');
        if (!SwiftText.HasPrefix(lines[^1], marker))
        {
            return null;
        }

        var value = SwiftText.TrimmingWhitespaces(SwiftText.DroppingFirst(lines[^1], SwiftText.Count(marker)));
        return (SwiftText.TrimmingWhitespacesAndNewlines(string.Join('\n', lines[..^1])), value);
    }

    /// <summary>
    /// Takes the text after the first '|' of the last row, so "Ann|see you" gives "see you". With
    /// no row, it falls back to scanning raw lines.
    /// </summary>
    internal static string LastMessage(string context)
    {
        var line = LastMessageLine(context);
        var separatorIndex = SwiftText.IndexOfCharacter(line, '|');
        return separatorIndex >= 0
            ? SwiftText.TrimmingWhitespaces(line[(separatorIndex + 1)..])
            : LastRawMessage(context);
    }

    /// <summary>
    /// Website observations are compared by fingerprint. Otherwise both last rows must exist and
    /// neither may equal or be a prefix of the other, so "Bob|on my" → "Bob|on my way" does not
    /// count as an advance.
    /// </summary>
    internal static bool ConversationAdvanced(string before, string after)
    {
        if (before.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal))
        {
            return after.Length > 0
                && GenericWebsiteObservation.Fingerprint(before) != GenericWebsiteObservation.Fingerprint(after);
        }

        var left = LastMessageLine(before);
        var right = LastMessageLine(after);
        return left.Length > 0
            && right.Length > 0
            && !SwiftText.CanonicallyEqual(left, right)
            && !SwiftText.HasPrefix(left, right)
            && !SwiftText.HasPrefix(right, left);
    }

    /// <summary>
    /// Strips the group and reply-target markers, then picks the last trimmed line containing '|'
    /// that is not the header row. Returns "" when there is none.
    /// </summary>
    internal static string LastMessageLine(string context)
    {
        var (text, _) = SplitReplyTarget(SplitGroupMarker(context).Text);
        return SwiftText.ComponentsSeparatedByNewlines(text)
            .Select(SwiftText.TrimmingWhitespaces)
            .LastOrDefault(line => SwiftText.IndexOfCharacter(line, '|') >= 0 && !SwiftText.CanonicallyEqual(line, SenderHeader))
            ?? "";
    }

    /// <summary>
    /// Walks upward past blank lines, marker lines, "channel created", subscriber counts, month-led
    /// date lines and bare times. It then strips a trailing time, so "See you ✓ 10:42 PM" yields
    /// "See you". A line that becomes empty is skipped too.
    /// </summary>
    internal static string LastRawMessage(string context)
    {
        foreach (var rawLine in SwiftText.ComponentsSeparatedByNewlines(context).Reverse())
        {
            var line = SwiftText.TrimmingWhitespacesAndNewlines(rawLine);
            if (line.Length == 0
                || RawMarkerLines.Any(marker => SwiftText.CanonicallyEqual(marker, line))
                || SwiftText.CanonicallyEqual(SwiftText.Lowercased(line), "channel created")
                || SwiftText.HasSuffix(SwiftText.Lowercased(line), "subscribers")
                || StartsWithMonth(line)
                || TimeOnlyLine.IsMatch(line))
            {
                continue;
            }

            line = SwiftText.TrimmingWhitespacesAndNewlines(TrailingTime.Replace(line, ""));
            if (line.Length > 0)
            {
                return line;
            }
        }

        return "";
    }

    private static bool StartsWithMonth(string line)
    {
        return MonthPrefixes.Any(month =>
            IcuRegexSemantics.MatchesFoldedLiteral(line, 0, UnicodeCaseFolding.FullFold(month), out var end)
            && IcuRegexSemantics.IsWordBoundary(line, end));
    }

    internal static bool IsChatApp(string app, string appId, AppAllowlistConfig? allowlist = null)
    {
        // A null `appId` becomes "", and the provider registry is consulted only for a non-empty
        // id.
        var identity = new AppIdentity(appId ?? "", app, "");
        return SurfaceCategories.IsChatApp(
            !string.IsNullOrEmpty(appId) && AppContextRegistry.HasProvider(identity),
            (allowlist ?? AppAllowlistConfig.Default).IsMessaging(appId));
    }

    internal static bool IsEmailApp(string appId, string? browserHost = null, string? windowTitle = null, AppAllowlistConfig? allowlist = null)
    {
        allowlist ??= AppAllowlistConfig.Default;
        return SurfaceCategories.IsEmailApp(allowlist.IsEmail(appId), allowlist.IsBrowser(appId), browserHost, windowTitle);
    }

    /// <summary>
    /// Structured context is always decided by the last row. For unstructured context, apps that
    /// are not chat apps treat the user as the author without looking.
    /// </summary>
    internal static bool ProactiveUserIsAuthor(string context, bool isChatApp)
    {
        return SwiftText.HasPrefix(context, StructuredContextHeader)
            ? UserIsLastSpeaker(context)
            : !isChatApp || UserIsLastSpeaker(context);
    }

    internal static bool ProactiveShouldSkipSelfAuthored(
        string context,
        bool isChatApp,
        Func<string, string?>? resolveUser = null)
    {
        // Markers are peeled in the reverse of the order they are appended, because each split
        // only inspects the last line.
        var (withoutComment, publicPlacement) = SplitPublicCommentMarker(context);
        var (withoutTarget, target) = SplitReplyTarget(SplitGroupMarker(withoutComment).Text);
        if (!isChatApp && !SwiftText.HasPrefix(withoutTarget, StructuredContextHeader))
        {
            return false;
        }

        // A reply target without a public-comment placement means the user is answering someone,
        // so the message is not skipped.
        if (target is not null && publicPlacement is null)
        {
            return false;
        }

        // `resolveUser` may rewrite the context; when it returns null, the context is used
        // unchanged.
        var authorText = (resolveUser?.Invoke(withoutTarget)) ?? withoutTarget;
        // `&&` binds tighter than `||`, so the emoji check applies only when there is no public
        // placement.
        return UserIsLastSpeaker(authorText)
            || publicPlacement is null && OnlyEmojiSinceUser(authorText);
    }

    /// <summary>
    /// Walks rows from the bottom. It returns true only if at least one emoji-only row sits below
    /// the user's last row, for example "[USER]|hi" followed by "Ann|👍". Any other row, or no user
    /// row at all, gives false.
    /// </summary>
    private static bool OnlyEmojiSinceUser(string context)
    {
        if (!SwiftText.HasPrefix(context, StructuredContextHeader))
        {
            return false;
        }

        var rows = SwiftText.ComponentsSeparatedByNewlines(context)
            .Where(line => SwiftText.IndexOfCharacter(line, '|') >= 0 && !SwiftText.CanonicallyEqual(line, SenderHeader))
            .ToArray();
        var trailing = 0;
        for (var index = rows.Length - 1; index >= 0; index--)
        {
            var row = rows[index];
            if (SwiftText.HasPrefix(row, "[USER]|"))
            {
                return trailing > 0;
            }

            var separator = SwiftText.IndexOfCharacter(row, '|');
            if (separator < 0 || !IsEmojiOnly(row[(separator + 1)..]))
            {
                return false;
            }

            trailing++;
        }

        return false;
    }

    /// <summary>
    /// Shortcodes are first folded to emoji, and custom ":name:" tokens count as emoji. Spaces, '.'
    /// and '!' are ignored but are not enough alone, so "!!!" is false and ":party_parrot: !" is
    /// true.
    /// </summary>
    private static bool IsEmojiOnly(string message)
    {
        var folded = EmojiShortcodes.FoldToEmoji(message);
        var customRanges = CustomEmojiRanges(folded);
        // Replacing from the end keeps the earlier ranges valid, because each token shrinks to a
        // single space.
        foreach (var (index, length) in customRanges.Reverse())
        {
            folded = folded[..index] + " " + folded[(index + length)..];
        }

        var hasEmoji = customRanges.Count > 0;
        foreach (var character in SwiftText.Characters(folded))
        {
            if (SwiftText.IsWhitespace(character)
                || SwiftText.CanonicallyEqual(character, ".")
                || SwiftText.CanonicallyEqual(character, "!"))
            {
                continue;
            }

            if (!IsEmojiCharacter(character))
            {
                return false;
            }

            hasEmoji = true;
        }

        return hasEmoji;
    }

    /// <summary>
    /// Structured context only checks whether the last row starts with "[USER]|". Raw context is
    /// scanned from the bottom past noise. A "[USER]" or "your message" line gives true, a line
    /// ending in a 12-hour time gives false, and any other line is passed over. "[USER]" is tested
    /// before the time, so "[USER] 3:15 PM" is true.
    /// </summary>
    internal static bool UserIsLastSpeaker(string context)
    {
        var lines = SwiftText.ComponentsSeparatedByNewlines(context);
        if (SwiftText.HasPrefix(context, StructuredContextHeader))
        {
            var lastStructuredRow = lines.LastOrDefault(line => SwiftText.IndexOfCharacter(line, '|') >= 0 && !SwiftText.CanonicallyEqual(line, SenderHeader));
            return lastStructuredRow is not null && SwiftText.HasPrefix(lastStructuredRow, "[USER]|");
        }

        foreach (var rawLine in lines.Reverse())
        {
            var line = SwiftText.TrimmingWhitespacesAndNewlines(rawLine);
            if (line.Length == 0)
            {
                continue;
            }

            var lower = SwiftText.Lowercased(line);
            // Noise matches on a suffix as well as the whole line, so a message ending in "sent"
            // is skipped like a delivery receipt.
            if (NoiseTokens.Any(token => SwiftText.CanonicallyEqual(token, lower) || SwiftText.HasSuffix(lower, token))
                || TimestampLine.IsMatch(line)
                || SlackSeparator.IsMatch(line))
            {
                continue;
            }

            if (SwiftText.HasPrefix(line, "[USER]"))
            {
                return true;
            }

            if (SwiftText.HasPrefix(lower, "your message"))
            {
                return true;
            }

            if (LabelTime.IsMatch(line))
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// This and the next three methods forward to `proxy`; with no proxy they do nothing and return
    /// a completed task where a task is expected.
    /// </summary>
    internal Task RecordEventAsync(string id, string eventName, string? reason = null)
    {
        return proxy?.RecordEventAsync(id, eventName, reason) ?? Task.CompletedTask;
    }

    internal Task RecordAcceptedAsync(string type, int savedCharacters, string? suggestionId = null)
    {
        return proxy?.RecordAcceptedAsync(type, savedCharacters, suggestionId) ?? Task.CompletedTask;
    }

    internal void DiscardNow(string id, string reason)
    {
        proxy?.DiscardNow(id, reason);
    }

    internal void SettleWithoutEvent(string id)
    {
        proxy?.SettleWithoutEvent(id);
    }

    /// <summary>
    /// Flushes unreported events, then awaits `PendingEvents`, so the caller resumes only after
    /// both have finished.
    /// </summary>
    internal async Task FlushUnreportedAsync()
    {
        if (proxy is null)
        {
            return;
        }

        await proxy.FlushUnreported();
        await proxy.PendingEvents;
    }

    /// <summary>
    /// Discards the suggestion with reason "client_rejected" and hands back the empty result.
    /// </summary>
    private CompletionResult Rejected(string id)
    {
        proxy?.DiscardNow(id, "client_rejected");
        return CompletionResult.Empty;
    }

    /// <summary>
    /// Full names are needed alongside the abbreviations, because the word-boundary check fails
    /// "Jan" inside "January 5".
    /// </summary>
    private static readonly string[] MonthPrefixes =
    {
        "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec",
        "January", "February", "March", "April", "June", "July", "August", "September", "October",
        "November", "December"
    };
    /// <summary>
    /// Compared against whole trimmed lines, not prefixes.
    /// </summary>
    private static readonly string[] RawMarkerLines =
    {
        "[CONTEXT]", "[/CONTEXT]", "[RAW_CONTEXT]", "[/RAW_CONTEXT]", "SENDER|MESSAGE"
    };
    /// <summary>
    /// Matches a bare clock time such as "9:05" or "12:30 pm".
    /// </summary>
    private static readonly Regex TimeOnlyLine = new(
        @"^\d{1,2}:\d{2}(?:\s*[AP]M)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows an optional check or currency mark and up to two number groups before the time, for
    /// example " ✓ 10:42 PM".
    /// </summary>
    private static readonly Regex TrailingTime = new(
        @"\s+(?:[✓✔€]?\s*)?(?:\d+\s+){0,2}\d{1,2}:\d{2}(?:\s*[AP]M)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly string[] NoiseTokens =
    {
        "composer", "message actions", "sent", "delivered", "has paused their notifications",
        "view conversation", "direct message"
    };
    /// <summary>
    /// Unlike `TimeOnlyLine`, the minutes are optional here, so "9" and "9 PM" also count as
    /// timestamps.
    /// </summary>
    private static readonly Regex TimestampLine = new(
        @"^\d{1,2}(:\d{2})?\s*(AM|PM)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a line that begins and ends with '|'.
    /// </summary>
    private static readonly Regex SlackSeparator = new(@"^\|.*\|$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Not anchored at the start, so any line ending in "h:mm AM/PM" matches.
    /// </summary>
    private static readonly Regex LabelTime = new(
        @"\d{1,2}:\d{2}\s*[AP]M$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly string[] ContextMarkerPrefixes =
    {
        "REPLY_TARGET|", "IS_GROUP|", "PUBLIC_COMMENT|"
    };

    /// <summary>
    /// Counts with `SwiftText.Count` rather than `string.Length`; null gives 0.
    /// </summary>
    internal static int Length(string? value) => value is null ? 0 : SwiftText.Count(value);

    internal static (List<string> Words, string Normalized) Diffable(string text)
    {
        var words = WordMatches(text);
        var builder = new StringBuilder();
        var previous = 0;
        foreach (var word in words)
        {
            builder.Append(text, previous, word.Index - previous).Append('\u0001');
            previous = word.Index + word.Length;
        }

        builder.Append(text, previous, text.Length - previous);
        return (
            words.Select(word => word.Value).ToList(),
            ShortDraftNormalized(builder.ToString()));
    }

    private static readonly IReadOnlyDictionary<string, string> NothingToRestore =
        new Dictionary<string, string>();

    /// <summary>
    /// `NumberStyles.None` accepts plain digits only, with no sign, spaces or separators. Overflow
    /// or empty input returns false.
    /// </summary>
    internal static bool TryParseDigits(string digits, out long number)
        => long.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number);

    internal readonly partial record struct HiddenEmoji(string Token, int Offset, bool SpaceBefore, bool SpaceAfter);
}
