/*
 * Builds case-folded name patterns from the user's first and last names and replaces every match
 * in a text with a token. Both entry points call Pattern to get a list of alternative element
 * sequences, then Apply scans the text one code point at a time. At each position MatchAt demands
 * a word boundary and tries the alternatives in order; Match walks one sequence recursively,
 * backtracking over whitespace runs, optional punctuation and an optional "(you)" marker. When
 * Pattern yields null, the text is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuareLia.Windows.LLM;

/// <summary>Masks the local user's own name in text.</summary>
internal static class UserNameMask
{
    internal const string DefaultToken = "[USER]";

    /// <summary>Replaces mentions of the user's own name in <paramref name="text"/> with
    /// <paramref name="token"/>.</summary>
    internal static string Mask(string text, string firstName, string lastName, Scope scope, string token = DefaultToken)
    {
        // Pattern is null when the trimmed first name is empty, or when there is no last name and
        // the given name is under three characters.
        Element[][] pattern = Pattern(firstName, lastName, scope);
        return pattern is null ? text : Apply(pattern, text, token);
    }

    /// <summary>Masks a context blob under the broad <see cref="Scope.GivenNameToo"/>
    /// pattern: a single given name is masked only when it does not directly precede
    /// another capitalized word. When the text starts with <paramref name="senderHeader"/>,
    /// each line's part up to and including the first <c>|</c> is left as is.</summary>
    internal static string MaskContext(string text, string firstName, string lastName, string senderHeader = null, string token = DefaultToken)
    {
        Element[][] pattern = Pattern(firstName, lastName, Scope.GivenNameToo);
        if (pattern is null)
        {
            return text;
        }
        // A text that does not start with the header is masked as one piece, with no column
        // protected.
        if (senderHeader is null || !SwiftText.HasPrefix(text, senderHeader))
        {
            return Apply(pattern, text, token);
        }
        string[] lines = SwiftText.Split(text, '\n');
        return string.Join('\n', lines.Select(line =>
        {
            // Only the first '|' splits a line, so a '|' inside the message is masked like any
            // other text; a line without '|' is masked whole.
            int separator = SwiftText.IndexOfCharacter(line, '|');
            return separator < 0
                ? Apply(pattern, line, token)
                : line[..(separator + 1)] + Apply(pattern, line[(separator + 1)..], token);
        }));
    }

    private static Element[][] Pattern(string firstName, string lastName, Scope scope)
    {
        string first = SwiftText.TrimmingWhitespaces(firstName);
        if (first.Length == 0)
        {
            return null;
        }
        // The last name splits on single spaces with empty and blank pieces dropped, so "van
        // Dijk" yields two parts.
        String[] lastParts = SwiftText.Split(lastName, ' ')
            .Where(part => part.Length > 0)
            .Select(SwiftText.TrimmingWhitespaces)
            .Where(part => part.Length > 0).ToArray();
        string[] parts = [first, .. lastParts];
        List<Element[]> patterns = [];
        if (lastParts.Length > 0)
        {
            // The full name in order, with any whitespace between the parts, and a trailing
            // "(you)" absorbed into the match when present, as in "Ann Lee (you)".
            patterns.Add([.. Joined(parts, Space), new Element(Kind.YouMarker)]);
            // The parts in reverse order with an optional comma after each, so "Lee, Ann" and "Lee
            // Ann" both match.
            patterns.Add([.. Joined([.. lastParts, first], new Element(Kind.OptionalComma), Space)]);
            // The first name's initial, an optional period, whitespace and the final last-name
            // part, as in "A. Lee" or "A Lee".
            patterns.Add([Literal(SwiftText.Characters(first)[0]), new Element(Kind.OptionalPeriod), Space, Literal(lastParts[^1])]);
            // Glued and dotted forms of all the parts, as in "AnnLee" and "Ann.Lee".
            patterns.Add([Literal(string.Concat(parts))]);
            patterns.Add([Literal(string.Join('.', parts))]);
        }
        // A bare given name is masked only in the broad mode or when no last name is
        // known, and not when it directly precedes another capitalized word.
        if (scope == Scope.GivenNameToo || lastParts.Length == 0)
        {
            // A given name shorter than three characters, such as "Al", is never masked on its
            // own.
            if (SwiftText.Count(first) >= 3)
            {
                patterns.Add([Literal(first), new Element(Kind.NotBeforeAnotherName)]);
            }
        }
        // Any last-name part adds the five full-name alternatives, so null is possible only when
        // no last name is known.
        return patterns.Count == 0 ? null : patterns.ToArray();
    }

    /// <summary>
    /// The literal is stored fully case-folded and compared through MatchesFoldedLiteral, so text
    /// case does not matter.
    /// </summary>
    private static Element Literal(string text) =>
        new(Kind.Literal, UnicodeCaseFolding.FullFold(text));

    /// <summary>
    /// Separator elements go only between consecutive parts, never before the first or after the
    /// last.
    /// </summary>
    private static List<Element> Joined(IEnumerable<string> parts, params Element[] separator)
    {
        List<Element> result = [];
        foreach (string part in parts)
        {
            if (result.Count > 0)
            {
                result.AddRange(separator);
            }
            result.Add(Literal(part));
        }
        return result;
    }

    // Leftmost scan: at each position the first pattern that matches wins.
    private static string Apply(Element[][] pattern, string text, string token)
    {
        // The builder is created on the first match only, so unmatched text comes back as the same
        // string.
        System.Text.StringBuilder output = null;
        int copied = 0;
        int cursor = 0;
        while (cursor <= text.Length)
        {
            int? end = MatchAt(pattern, text, cursor);
            if (end is int matchEnd)
            {
                output ??= new System.Text.StringBuilder(text.Length);
                output.Append(text, copied, cursor - copied).Append(token);
                // Scanning resumes at the match end, so matches never overlap.
                copied = cursor = matchEnd;
            }
            else
            {
                if (cursor == text.Length)
                {
                    break;
                }
                // Advances by a whole code point so a surrogate pair is never split.
                cursor += IcuRegexSemantics.CodePointAt(text, cursor).Width;
            }
        }
        return output is null ? text : output.Append(text, copied, text.Length - copied).ToString();
    }

    private static int? MatchAt(Element[][] pattern, string text, int index)
    {
        // A match must start on a word boundary, so "Ann" is not found inside "Joann".
        if (!IcuRegexSemantics.IsWordBoundary(text, index))
        {
            return null;
        }
        foreach (Element[] elements in pattern)
        {
            // The first alternative that matches wins rather than the longest, so the full name
            // with "(you)" takes precedence over the bare given name.
            if (Match(elements, 0, text, index) is int end)
            {
                return end;
            }
        }
        return null;
    }

    // Backtracking match over the pattern elements.
    private static int? Match(Element[] elements, int next, string text, int position)
    {
        if (next == elements.Length)
        {
            // The end must also be a word boundary, so "Ann" does not mask the start of "Annie".
            return IcuRegexSemantics.IsWordBoundary(text, position) ? position : null;
        }
        Element element = elements[next];
        switch (element.Kind)
        {
            case Kind.Literal:
                return IcuRegexSemantics.MatchesFoldedLiteral(text, position, element.Folded, out int end)
                    ? Match(elements, next + 1, text, end) : null;
            case Kind.Whitespace:
                // Tries the longest whitespace run first and shrinks it; a run of zero is never
                // tried, so this element needs at least one whitespace character.
                for (int run = WhitespaceRun(text, position); run > 0; run--)
                {
                    if (Match(elements, next + 1, text, position + run) is int spaced)
                    {
                        return spaced;
                    }
                }
                return null;
            case Kind.OptionalComma:
            case Kind.OptionalPeriod:
                char punctuation = element.Kind == Kind.OptionalComma ? ',' : '.';
                // Consuming the mark is tried first; if the rest then fails, the mark is skipped
                // and the rest is tried at the same position.
                if (position < text.Length && text[position] == punctuation
                    && Match(elements, next + 1, text, position + 1) is int afterMark)
                {
                    return afterMark;
                }
                return Match(elements, next + 1, text, position);
            case Kind.YouMarker:
                // "(you)" is tried after the longest whitespace run down to none; if it is never
                // found, the marker is simply absent.
                foreach (int run in Enumerable.Range(0, WhitespaceRun(text, position) + 1).Reverse())
                {
                    if (IcuRegexSemantics.MatchesFoldedLiteral(text, position + run, FoldedYou, out int afterYou)
                        && Match(elements, next + 1, text, afterYou) is int youEnd)
                    {
                        return youEnd;
                    }
                }
                return Match(elements, next + 1, text, position);
            case Kind.NotBeforeAnotherName:
                // A lookahead only: it consumes nothing.
                return BeforeAnotherName(text, position) ? null
                    : Match(elements, next + 1, text, position);
        }
        return null;
    }

    /// <summary>
    /// True for whitespace followed by an uppercase letter: "Ann Smith" keeps a bare "Ann"
    /// unmasked, "Ann said" does not; a newline counts as whitespace.
    /// </summary>
    private static bool BeforeAnotherName(string text, int position)
    {
        int run = WhitespaceRun(text, position);
        return run > 0
            && position + run < text.Length
            && CharUnicodeInfo.GetUnicodeCategory(IcuRegexSemantics.CodePointAt(text, position + run).CodePoint)
                == UnicodeCategory.UppercaseLetter;
    }

    private static readonly Element Space = new(Kind.Whitespace);
    private static readonly string FoldedYou = UnicodeCaseFolding.FullFold("(you)");

    private static int WhitespaceRun(string text, int position)
    {
        int end = position;
        while (end < text.Length && char.IsWhiteSpace(text[end]))
        {
            end++;
        }
        return end - position;
    }

    /// <summary>
    /// Folded is used only by Literal elements.
    /// </summary>
    private readonly record struct Element(Kind Kind, string Folded = "");

    private enum Kind { Literal, Whitespace, OptionalComma, OptionalPeriod, YouMarker, NotBeforeAnotherName }

    internal enum Scope
    {
        /// <summary>Full-name patterns only.</summary>
        FullNameOnly,

        /// <summary>The above plus a standalone given name that does not directly
        /// precede another capitalized word.</summary>
        GivenNameToo
    }
}
