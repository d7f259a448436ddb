/*
 * Builds an inline preview of a writing suggestion. Candidate and Compose produce the committed
 * text, either from a final reply or by applying writing-issue replacements to the original, plus
 * the word ranges that differ from the original. Paint then flattens or trims line breaks,
 * head-truncates uncorrected text to a width using the caller's measure function, shifts the
 * corrected ranges into the shown string, and splits it into typed, fix and ghost runs. Every
 * member is static and no state is shared.
 */
using QuareLia.Windows.Context;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.UI;

internal readonly record struct PreviewRun(string Text, PreviewRunKind Kind);

internal readonly record struct CandidateText(
    string Committed,
    string Ghost,
    IReadOnlyList<TextRange> CorrectedRanges,
    bool Correction);

internal static class ParagraphPreviewPolicy
{
    private const string Ellipsis = "…";

    /// <summary>
    /// Issues without a range are dropped before composing, and Correction is true only when at
    /// least one ranged issue remains; Paint then never truncates that text.
    /// </summary>
    internal static CandidateText Candidate(
        string originalText,
        IReadOnlyList<WritingIssue> issues,
        string ghost,
        string finalText,
        bool rephrase = false)
    {
        var renderable = Renderable(issues);
        var composed = Compose(originalText, renderable, ghost, finalText, rephrase);
        return new CandidateText(composed.Committed, composed.Ghost, composed.CorrectedRanges, renderable.Count > 0);
    }

    /// <summary>
    /// Returns null when the ghost already equals the reply (ordinal comparison); otherwise the
    /// typed text is treated as the original with no issues.
    /// </summary>
    internal static CandidateText? TypedAlongReply(string reply, string typed, string ghost) =>
        !string.Equals(ghost, reply, System.StringComparison.Ordinal)
            ? Candidate(typed, [], ghost, reply)
            : null;

    /// <summary>
    /// Returns the same list instance when every issue has a range, so a copy is made only when
    /// some must be filtered out.
    /// </summary>
    internal static IReadOnlyList<WritingIssue> Renderable(IReadOnlyList<WritingIssue> issues) =>
        issues.All(issue => issue.Range != null) ? issues : issues.Where(issue => issue.Range != null).ToArray();

    internal static (string Committed, string Ghost, IReadOnlyList<TextRange> CorrectedRanges) Compose(
        string originalText,
        IReadOnlyList<WritingIssue> issues,
        string ghost,
        string finalText,
        bool rephrase = false)
    {
        // A non-empty final text is used only when CommittedFromFinal yields non-null; otherwise,
        // and for empty final text, the issues are applied to the original.
        var committed = finalText.Length > 0
            ? SuggestionEngine.CommittedFromFinal(finalText, ghost, StringStorage.Native) ?? CorrectionApplyPlan(originalText, issues)
            : CorrectionApplyPlan(originalText, issues);
        var display = SlackRichText.WithoutUnrenderableListMarker(committed);
        // Unless rephrasing, only the segment after the last line feed is compared, so corrected
        // ranges are relative to that last line.
        var original = SlackRichText.WithoutUnrenderableListMarker(rephrase
            ? originalText
            : SwiftText.ComponentsSeparatedByLineFeed(originalText).Last());
        var emojiRanges = SuggestionEngine.CustomEmojiRanges(display);
        // The diff is skipped when there are no issues and both strings are canonically equal;
        // ranges overlapping a custom emoji are removed.
        var corrected = issues.Count == 0 && SwiftText.CanonicallyEqual(display, original)
            ? Array.Empty<TextRange>()
            : SuggestionEngine.CorrectedWordRanges(original, display)
                .Where(range => !emojiRanges.Any(emoji => Intersect(emoji, range)))
                .ToArray();
        return (display, ghost, corrected);
    }

    /// <summary>
    /// Half-open overlap test: emoji (3,4) covers 3..7 and range (6,2) covers 6..8, min 7 &gt; max
    /// 6, so they overlap; a range starting at 7 only touches and does not.
    /// </summary>
    private static bool Intersect((int Location, int Length) emoji, TextRange range) =>
        Math.Min(emoji.Location + emoji.Length, range.Location + range.Length) > Math.Max(emoji.Location, range.Location);

    internal static string CorrectionApplyPlan(string original, IReadOnlyList<WritingIssue> issues)
    {
        var builder = new System.Text.StringBuilder(original);
        // Replacements run from the highest location down, so each edit leaves earlier offsets
        // valid; a range reaching past the current length is skipped.
        foreach (var issue in issues.OrderByDescending(issue => issue.Range?.Location ?? 0))
        {
            if (issue.Range is not { } range || range.Location + range.Length > builder.Length)
            {
                continue;
            }

            builder.Remove(range.Location, range.Length).Insert(range.Location, issue.Replacement);
        }

        return builder.ToString();
    }

    internal static IReadOnlyList<PreviewRun> Paint(
        CandidateText candidate,
        double maxCommittedWidth,
        double maxLineWidth,
        System.Func<string, double> measure,
        bool keepLineBreaks = false)
    {
        // With keepLineBreaks, only leading and trailing blank lines are trimmed; otherwise each
        // \n and \r becomes a space.
        var (committed, ghost, corrected) = keepLineBreaks
            ? RephraseLines(candidate.Committed, candidate.Ghost, candidate.CorrectedRanges)
            : (CollapseNewlines(candidate.Committed), CollapseNewlines(candidate.Ghost), candidate.CorrectedRanges);
        // Truncation applies only when the text is neither a correction nor a kept-line-breaks
        // rephrase.
        var display = DisplayCommitted(committed, candidate.Correction || keepLineBreaks, maxCommittedWidth, maxLineWidth, measure);
        return Runs(display.Text, DisplayCorrectedRanges(corrected, display.DroppedUtf16, display.Text.Length), ghost);
    }

    internal static (string Committed, string Ghost, IReadOnlyList<TextRange> CorrectedRanges) RephraseLines(
        string committed,
        string ghost,
        IReadOnlyList<TextRange> ranges)
    {
        // Committed and ghost are trimmed as one string, then split again at the committed
        // boundary.
        var text = committed + ghost;
        var start = 0;
        // Start moves past the last line break inside the leading whitespace, so spaces before the
        // first kept line survive: in "  \n hi\n " start becomes 3.
        for (var index = 0; index < text.Length && char.IsWhiteSpace(text[index]); index++)
        {
            if (IsLineBreak(text[index]))
            {
                start = index + 1;
            }
        }

        var end = text.Length;
        // Scanning back, end lands on the leftmost line break in the trailing whitespace: for the
        // same text end is 6, keeping " hi".
        for (var index = text.Length; index > start && char.IsWhiteSpace(text[index - 1]); index--)
        {
            if (IsLineBreak(text[index - 1]))
            {
                end = index - 1;
            }
        }

        // Text that is all whitespace is returned unchanged.
        if (start >= end)
        {
            return (committed, ghost, ranges);
        }

        // The committed boundary is clamped into start..end, and ranges are clipped to the kept
        // committed part and shifted left by start.
        var committedEnd = Math.Min(Math.Max(committed.Length, start), end);
        var shifted = new List<TextRange>(ranges.Count);
        foreach (var range in ranges)
        {
            var rangeStart = Math.Max(range.Location, start);
            var rangeEnd = Math.Min(range.Location + range.Length, committedEnd);
            if (rangeEnd > rangeStart)
            {
                shifted.Add(new TextRange(rangeStart - start, rangeEnd - rangeStart));
            }
        }

        return (
            text[start..committedEnd],
            text[committedEnd..end],
            shifted);
    }

    internal static string RephraseLines(string text) =>
        RephraseLines(text, string.Empty, []).Committed;

    /// <summary>
    /// Maps every line-break character to \n, with a \r\n pair emitting a single \n; input without
    /// breaks is returned as is.
    /// </summary>
    internal static string LineFeeds(string text)
    {
        if (!text.Any(IsLineBreak))
        {
            return text;
        }

        var output = new System.Text.StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            if (!IsLineBreak(text[index]))
            {
                output.Append(text[index]);
                continue;
            }

            if (text[index] != '\r' || index + 1 >= text.Length || text[index + 1] != '\n')
            {
                output.Append('\n');
            }
        }

        return output.ToString();
    }

    internal static bool IsLineBreak(char character) =>
        character is (>= '\n' and <= '\r') or '\u0085' or '\u2028' or '\u2029';

    /// <summary>
    /// Only \n and \r are replaced here, unlike the wider set IsLineBreak accepts.
    /// </summary>
    internal static string CollapseNewlines(string text) =>
        SwiftText.ReplacingOccurrences(SwiftText.ReplacingOccurrences(text, "\n", " "), "\r", " ");

    internal static (string Text, int DroppedUtf16) DisplayCommitted(
        string committed,
        bool correction,
        double maxCommittedWidth,
        double maxLineWidth,
        System.Func<string, double> measure) =>
        committed.Length == 0
            ? ("", 0)
            : correction
                ? (committed, 0)
                : HeadTruncated(committed, Math.Min(maxCommittedWidth, maxLineWidth), measure);

    /// <summary>
    /// Keeps the tail of the text behind an ellipsis; DroppedUtf16 is the number of UTF-16 units
    /// cut from the front.
    /// </summary>
    internal static (string Text, int DroppedUtf16) HeadTruncated(
        string text,
        double maxWidth,
        System.Func<string, double> measure)
    {
        if (text.Length == 0 || measure(text) <= maxWidth)
        {
            return (text, 0);
        }

        // When even the ellipsis does not fit, nothing is shown and the whole length counts as
        // dropped.
        if (maxWidth < measure(Ellipsis))
        {
            return ("", text.Length);
        }

        var characters = SwiftText.Characters(text);
        // starts[i] is the UTF-16 offset of the i-th element of Characters, so cuts never split
        // one of them.
        var starts = new int[characters.Length + 1];
        for (var index = 0; index < characters.Length; index++)
        {
            starts[index + 1] = starts[index] + characters[index].Length;
        }

        // Binary search finds the fewest leading characters (at least one) to drop so that
        // ellipsis plus tail fits, relying on width shrinking as more is dropped; with 5
        // characters and only the last 2 fitting, low ends at 3.
        var low = 1;
        var high = characters.Length;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (measure(Ellipsis + text[starts[middle]..]) <= maxWidth)
            {
                high = middle;
            }
            else
            {
                low = middle + 1;
            }
        }

        return low >= characters.Length
            ? (Ellipsis, text.Length)
            : (Ellipsis + text[starts[low]..], starts[low]);
    }

    internal static IReadOnlyList<TextRange> DisplayCorrectedRanges(
        IReadOnlyList<TextRange> ranges,
        int droppedUtf16,
        int displayLength) =>
        ranges
            .Select(range => ShiftRange(range, droppedUtf16, displayLength))
            .Where(range => range != null)
            .Select(range => range!.Value)
            .ToArray();

    internal static TextRange? ShiftRange(TextRange range, int droppedUtf16, int displayLength)
    {
        // Ranges that are negative, empty or aimed at an empty display yield null and are filtered
        // out by DisplayCorrectedRanges.
        if (range.Location < 0 || range.Length <= 0 || displayLength <= 0)
        {
            return null;
        }

        var rangeEnd = range.Location + range.Length;
        if (rangeEnd <= droppedUtf16)
        {
            return null;
        }

        // Accounts for the one-character ellipsis: with 10 units dropped, range (8,5) is clipped
        // to start at 10 and maps to display location 1 with length at most 3.
        var prefix = droppedUtf16 > 0 ? 1 : 0;
        var location = Math.Max(range.Location, droppedUtf16);
        var displayLocation = location - droppedUtf16 + prefix;
        if (displayLocation >= displayLength)
        {
            return null;
        }

        var length = Math.Min(rangeEnd - location, displayLength - displayLocation);
        return length <= 0 ? null : new TextRange(displayLocation, length);
    }

    /// <summary>
    /// Ranges are consumed in order and need to be ascending and non-overlapping for each character
    /// to appear once; gaps become Typed runs and the ghost is appended last.
    /// </summary>
    internal static IReadOnlyList<PreviewRun> Runs(string shown, IReadOnlyList<TextRange> ranges, string ghost)
    {
        var runs = new List<PreviewRun>();
        var location = 0;
        foreach (var range in ranges)
        {
            if (range.Location > location)
            {
                runs.Add(new PreviewRun(shown[location..range.Location], PreviewRunKind.Typed));
            }

            runs.Add(new PreviewRun(shown[range.Location..range.End], PreviewRunKind.Fix));
            location = range.End;
        }

        if (location < shown.Length)
        {
            runs.Add(new PreviewRun(shown[location..], PreviewRunKind.Typed));
        }

        if (ghost.Length > 0)
        {
            runs.Add(new PreviewRun(ghost, PreviewRunKind.Ghost));
        }

        return runs;
    }
}
