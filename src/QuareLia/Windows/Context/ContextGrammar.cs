using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Context;

/// <summary>
/// The conversation CONTEXT grammar:
///
///   SENDER|MESSAGE          — the literal header (turn 0)
///   SENDER|message          — one readable turn; the sender is the TEXT BEFORE
///                             THE FIRST '|'; a message body may itself contain '|'
/// </summary>
internal static class ContextGrammar
{
    /// <summary>
    /// Replaces '|' inside a sender name so that the first '|' of a line is always
    /// the sender/message separator.
    /// </summary>
    private static readonly string FullwidthVerticalLine = "｜";

    internal const string Header = "SENDER|MESSAGE";

    /// <summary>
    /// Builds one grammar line from (sender, message). The sender's whitespace is collapsed and
    /// its '|' replaced; when a paragraph after the first contains '|', the message's paragraphs
    /// are trimmed and joined into one line.
    /// </summary>
    internal static string Line(string sender, string text)
    {
        // The sender's '|' becomes U+FF5C, so the first '|' on a line always ends the sender. A
        // message body may contain '|'.
        string safeSender = WebProviderSupport.CollapsingWhitespace(sender).ReplacingOccurrences("|", FullwidthVerticalLine);
        var paragraphs = text.ComponentsSeparatedByNewlines();
        // Inspect treats a later line containing '|' as a new turn. Flattening the paragraphs
        // keeps such a message in a single turn. A '|' on the first line is harmless, since only
        // the first '|' splits.
        bool restHasPipe = paragraphs.Skip(1).Any(paragraph => paragraph.ContainsCharacters("|"));
        string sanitized = restHasPipe
            ? string.Join(' ', paragraphs.Select(SwiftText.TrimmingWhitespaces))
            : text;
        return safeSender + "|" + sanitized;
    }

    /// <summary>One message turn: its sender and text.</summary>
    internal sealed record Turn(string Sender, string Text);

    /// <summary>
    /// Renders <paramref name="turns"/> (OLDEST FIRST, NEWEST LAST) as one grammar block:
    /// the header, then one "SENDER|message" line per turn. A sender canonically equal to
    /// <paramref name="userName"/> becomes the literal sender [USER].
    /// </summary>
    internal static string Render(IReadOnlyList<Turn> turns, string userName = null)
    {
        // An empty list renders as "", not as a bare header. IsStructured then reports it as
        // unstructured.
        if (turns.Count == 0) { return ""; }
        var lines = new List<string>(turns.Count + 1) { Header };
        foreach (Turn turn in turns)
        {
            // The user's own turns are relabelled [USER], and UserIsLastSpeaker inspects that
            // label later.
            string sender = userName != null && SwiftText.CanonicallyEqual(turn.Sender, userName)
                ? "[USER]"
                : turn.Sender;
            lines.Add(Line(sender, turn.Text));
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// True when <paramref name="context"/> is structured — a <see cref="Header"/> header as
    /// the whole text or as the first line.
    /// </summary>
    internal static bool IsStructured(string context) =>
        context == Header || context.HasPrefix(Header + "\n");

    /// <summary>
    /// Reads the latest message: the last line containing '|' starts it, and following lines
    /// without '|' are appended to its body; blank lines are skipped.
    /// Unstructured context ⇒ Unstructured. A missing or "SENDER" sender, text before the first
    /// turn, no turns, or an empty body ⇒ Invalid.
    /// <paramref name="requiresKnownAuthor"/> additionally rejects a latest message whose
    /// sender is "unknown" or "[unknown]" (any case).
    /// </summary>
    internal static Eligibility Inspect(string context, bool requiresKnownAuthor = true)
    {
        if (!IsStructured(context)) { return new Eligibility.Unstructured(); }
        string? latestSender = null;
        string latestBody = "";
        // Skip(1) drops the header line, whose presence IsStructured has already confirmed.
        foreach (string line in context.ComponentsSeparatedByLineFeed().Skip(1))
        {
            if (line.TrimmingWhitespacesAndNewlines().Length == 0) { continue; }
            int index = line.IndexOfCharacter('|');
            if (index >= 0)
            {
                string sender = line[..index].TrimmingWhitespacesAndNewlines();
                // A sender equal to "SENDER" means a second header line. It is rejected so that a
                // repeated header is not taken for a turn.
                if (!HasVisibleText(sender) || SwiftText.CanonicallyEqual(sender, "SENDER"))
                {
                    return new Eligibility.Invalid("message sender missing or malformed");
                }

                latestSender = sender;
                latestBody = line[(index + 1)..];
            }
            else if (latestSender == null)
            {
                // A line without '|' before any turn has no owner to attach to.
                return new Eligibility.Invalid("message boundary missing");
            }
            else
            {
                // A continuation line keeps its newline, so a multi-line body survives intact.
                latestBody += "\n" + line;
            }
        }

        if (latestSender == null) { return new Eligibility.Invalid("no message turns"); }
        string lowered = SwiftText.Lowercased(latestSender);
        // Lowercasing first makes the unknown-author check case-insensitive, so "Unknown" and
        // "[UNKNOWN]" are rejected too.
        if (requiresKnownAuthor && (SwiftText.CanonicallyEqual(lowered, "unknown") || SwiftText.CanonicallyEqual(lowered, "[unknown]")))
        {
            return new Eligibility.Invalid("latest message author unknown");
        }

        // A body made only of zero-width or bidi characters counts as unreadable.
        if (!HasVisibleText(latestBody))
        {
            return new Eligibility.Invalid("latest message is empty or unreadable");
        }

        return new Eligibility.Message(latestSender, latestBody.TrimmingWhitespacesAndNewlines());
    }

    /// <summary>
    /// Any scalar that is VISIBLE to the user: not whitespace AND not
    /// control/format (zero-width spaces, bidi marks, isolates).
    /// </summary>
    internal static bool HasVisibleText(string text) =>
        text.EnumerateRunes().Any(rune => !System.Text.Rune.IsWhiteSpace(rune)
            && System.Text.Rune.GetUnicodeCategory(rune) is not System.Globalization.UnicodeCategory.Control and not System.Globalization.UnicodeCategory.Format);

    /// <summary>
    /// The conversation handoff for a structured context with at least one line after the
    /// header: whether the user spoke last (after the public-comment, group and reply-target
    /// markers are split off) and the group marker; null otherwise.
    /// </summary>
    internal static ConversationContext? Conversation(string context, string key)
    {
        // Unlike IsStructured, a bare header with no following line returns null.
        if (!context.HasPrefix(Header + "\n")) { return null; }
        // The markers are split off in this order, public comment, then group, then reply target.
        // Each split works on the previous one's output, so the last-speaker check sees only turn
        // lines. The returned context still holds the full original text.
        string withoutPublicComment = SuggestionEngine.SplitPublicCommentMarker(context).Text;
        var (withoutGroupMarker, groupMarker) = SuggestionEngine.SplitGroupMarker(withoutPublicComment);
        string withoutReplyTarget = SuggestionEngine.SplitReplyTarget(withoutGroupMarker).Text;
        return new ConversationContext(key, context, SuggestionEngine.UserIsLastSpeaker(withoutReplyTarget), groupMarker);
    }

    /// <summary>The verdict of <see cref="Inspect"/>.</summary>
    internal abstract record Eligibility
    {
        internal sealed record Unstructured : Eligibility;

        internal sealed record Message(string Sender, string Body) : Eligibility;

        internal sealed record Invalid(string Reason) : Eligibility;
    }
}
