using System.Text.RegularExpressions;
using Text = QuareLia.Windows.LLM.SwiftText;

namespace QuareLia.Windows.Controller;

/// <summary>Classifies a completion's anchor against the live text before the caret,
/// after both are cleaned up. Fresh means they match. Lagging means the anchor extends
/// the live text. Diverged covers everything else.</summary>
public static partial class CompletionAnchorPolicy
{
    public static CompletionAnchorState AnchorState(string liveBeforeCaret, string anchor)
    {
        // Both sides are cleaned the same way, so whitespace and line-break differences alone
        // never cause a divergence.
        var live = GhostComparisonKey(liveBeforeCaret);
        var stored = GhostComparisonKey(anchor);
        if (Text.CanonicallyEqual(live, stored)) return CompletionAnchorState.Fresh;
        // Lagging means the stored anchor starts with the live text, as when the user has deleted
        // characters since the anchor was taken.
        return Text.HasPrefix(stored, live) ? CompletionAnchorState.Lagging : CompletionAnchorState.Diverged;
    }

    public static CompletionAnchorState DocumentAnchorState(string liveBeforeCaret, string anchor)
    {
        var state = AnchorState(liveBeforeCaret, anchor);
        if (state != CompletionAnchorState.Fresh)
            return state;

        // Cleanup trims trailing newlines, so only this raw check can tell "abc" from "abc\n". A
        // mismatch turns Fresh into Diverged.
        return EndsAtLineBreak(liveBeforeCaret) == EndsAtLineBreak(anchor)
            ? CompletionAnchorState.Fresh
            : CompletionAnchorState.Diverged;
    }

    /// <summary>When the field and the document offset are the same, the text before
    /// each caret is compared. Anything else is Diverged.</summary>
    public static CompletionAnchorState DocumentAnchorState(
        QuareLia.Windows.Monitoring.WritingContext origin,
        QuareLia.Windows.Monitoring.WritingContext live)
    {
        if (live.Snapshot.Field == origin.Snapshot.Field
            && live.Snapshot.DocumentOffset == origin.Snapshot.DocumentOffset)
        {
            // The caret offset is clamped, so an offset past the text or below zero cannot throw.
            return DocumentAnchorState(BeforeCaret(live.Snapshot), BeforeCaret(origin.Snapshot));
        }

        return CompletionAnchorState.Diverged;
    }

    /// <summary>
    /// After Cleanup, every newline run collapses to a single "\n", so one blank line and none
    /// compare as equal.
    /// </summary>
    internal static string GhostComparisonKey(string text) =>
        NewlineRuns().Replace(Cleanup(text), "\n");

    /// <summary>BOM and U+FFFC are removed and line breaks are normalized. Text that is
    /// all whitespace becomes empty. Runs beyond one blank line collapse to one blank
    /// line.</summary>
    internal static string Cleanup(string text)
    {
        var normalized = Replacing(Replacing(text, ParagraphSuggestionPolicy.ByteOrderMark, ""), ParagraphSuggestionPolicy.ObjectReplacement, "");
        var trimmed = Text.TrimmingWhitespacesAndNewlines(normalized);
        // Whitespace-only input returns early, so it never reaches the line-break normalization.
        if (trimmed.Length == 0) return "";

        // CRLF is replaced before a lone CR. Otherwise "\r\n" would become "\n\n".
        var lineNormalized = BlankLineRuns().Replace(
            Replacing(Replacing(Replacing(Replacing(trimmed, "\r\n", "\n"), "\r", "\n"), LineSeparator, "\n"), ParagraphSeparator, "\n"),
            "\n\n");
        return lineNormalized;
    }

    internal static string Replacing(this string text, string find, string replacement) =>
        text.Contains(find, StringComparison.Ordinal) ? Text.ReplacingOccurrences(text, find, replacement) : text;

    static string BeforeCaret(QuareLia.Windows.Accessibility.TextSnapshot snapshot)
        => snapshot.Text[..Math.Clamp(snapshot.CaretOffset, 0, snapshot.Text.Length)];

    static bool EndsAtLineBreak(string text)
    {
        var normalized = Replacing(Replacing(text, ParagraphSuggestionPolicy.ByteOrderMark, ""), ParagraphSuggestionPolicy.ObjectReplacement, "").TrimEnd([' ', '\t']);
        // The range '\n' through '\r' covers LF, VT, FF and CR. Only spaces and tabs are trimmed
        // before this check.
        return normalized.Length > 0 && normalized[^1] is (>= '\n' and <= '\r') or '\u0085' or '\u2028' or '\u2029';
    }

    static readonly string LineSeparator = ((char)0x2028).ToString();
    static readonly string ParagraphSeparator = ((char)0x2029).ToString();
    [GeneratedRegex("\n+")] private static partial Regex NewlineRuns();
    [GeneratedRegex("\n{3,}")] private static partial Regex BlankLineRuns();
}
