/*
 * Carries Discord-style inline and block markdown from an original message over to a rephrased
 * version of it. ParseRuns turns markup into styled runs, RichRunText.Align maps those styles onto
 * the rephrased plain text, SnapToWords moves style edges to word boundaries, and Wrap with
 * EmitMarkdown writes the markers back. ReapplyFormatting handles one paragraph and keeps the
 * original's block prefix, such as a heading, quote or list marker. ReapplySelectionFormatting
 * splits text on newlines and pairs the lines only when both sides have the same count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

internal static class DiscordMarkdown
{
/// <summary>
/// Order matters: each rule runs on text where spans found by earlier rules are blanked, so code is
/// claimed before any other marker, ** before * and __ before _. The bold and underline patterns
/// accept one single-marker pair inside them, so a nested italic stays within the bold or underline
/// content.
/// </summary>
private static readonly (Regex Pattern, Func<InlineStyle, InlineStyle> Apply)[] Rules =
[
(
new Regex("`([^`\\n]+)`", RegexOptions.CultureInvariant),
style => style with { Code = true }),
(
new Regex("~~([^~\\n]+)~~", RegexOptions.CultureInvariant),
style => style with { Strikethrough = true }),
(
new Regex("\\*\\*((?:[^*\\n]|\\*[^*\\n]+\\*)+)\\*\\*", RegexOptions.CultureInvariant),
style => style with { Bold = true }),
(
new Regex("__((?:[^_\\n]|_[^_\\n]+_)+)__", RegexOptions.CultureInvariant),
style => style with { Underline = true }),
(
new Regex("\\|\\|([^|\\n]+)\\|\\|", RegexOptions.CultureInvariant),
style => style with { Spoiler = true }),
(
new Regex("\\*([^*\\n]+)\\*", RegexOptions.CultureInvariant),
style => style with { Italic = true }),
(
new Regex("_([^_\\n]+)_", RegexOptions.CultureInvariant),
style => style with { Italic = true }),
];
/// <summary>
/// Written over matched spans at the same length, so match indexes still point into the original
/// paragraph; no pattern excludes it, so an outer marker pair can still match across a blanked
/// inner span.
/// </summary>
private static readonly char ObjectReplacement = '￼';
/// <summary>
/// Matches indentation plus one block marker followed by a space: one to three #, -#, &gt;&gt;&gt;
/// or &gt;, a - or * bullet, or a number of up to three digits ending in . or ).
/// </summary>
private static readonly Regex BlockPrefixPattern = new("^[ \\t]*(?:#{1,3} |-# |>>> |> |[-*] |\\d{1,3}[.)] )", RegexOptions.CultureInvariant);
private static string ReapplyInline(string original, string rephrased)
{
var originalRuns = ParseRuns(original);
// With no styled run in the original, the rephrased text is returned untouched, including any
// markup of its own.
if (!Enumerable.Any(originalRuns, run => !run.Style.IsPlain))
{
return rephrased;
}
// Markup already in the rephrased text is dropped down to plain text before the original styles
// are aligned onto it.
var rephrasedRuns = ParseRuns(rephrased);
var rephrasedText = string.Concat(Enumerable.Select(rephrasedRuns, run => run.Text));
var aligned = RichRunText.Align(originalRuns, rephrasedText);
return EmitMarkdown(SnapToWords(aligned));
}

// Splits the text into runs of same-style characters
private static List<Run> ParseRuns(string paragraph, InlineStyle? outer = null)
{
outer ??= new InlineStyle();
var mutable = new StringBuilder(paragraph);
var spans = new List<(int Start, int Length, string Content, InlineStyle Style)>();
foreach (var (pattern, apply) in Rules)
{
var ranges = new List<(int Start, int Length)>();
foreach (Match match in pattern.Matches(mutable.ToString()))
{
var content = match.Groups[1];
// Markers with only whitespace between them, such as "** **", are left as literal text.
if (SwiftText.TrimmingWhitespaces(content.Value).Length == 0)
{
continue;
}
// Content comes from the unmodified paragraph, so inner markers blanked in mutable are still there
// for the recursive parse.
spans.Add((match.Index, match.Length, paragraph.Substring(content.Index, content.Length), apply(outer)));
ranges.Add((match.Index, match.Length));
}
foreach (var (start, length) in Enumerable.OrderByDescending(ranges, range => range.Item1))
{
mutable.Remove(start, length);
mutable.Insert(start, new string(ObjectReplacement, length));
}
}
var runs = new List<Run>();
var position = 0;
foreach (var span in Enumerable.OrderBy(spans, span => span.Item1))
{
// A span starting inside one already emitted is skipped, because the recursive parse of the outer
// content finds it again; in "*a `b` c*" the italic span comes first and the code span is found
// inside "a `b` c".
if (span.Item1 < position)
{
continue;
}
if (span.Item1 > position)
{
runs.Add(new Run(paragraph.Substring(position, span.Item1 - position), outer));
}
// Code content is kept literally; other spans recurse with their style as the outer one, so nested
// markers add to it.
if (span.Item4.Code)
{
runs.Add(new Run(span.Item3, span.Item4));
}
else
{
runs.AddRange(ParseRuns(span.Item3, span.Item4));
}
position = span.Item1 + span.Item2;
}
if (position < paragraph.Length)
{
runs.Add(new Run(paragraph.Substring(position), outer));
}
return runs;
}

private static string EmitMarkdown(IEnumerable<Run> runs)
{
return string.Concat(Enumerable.Select(runs, run => Wrap(run.Text, run.Style)));
}
private static string Wrap(string text, InlineStyle style)
{
if (style.IsPlain)
{
return text;
}
// Only spaces are moved outside the markers; bold " hi " becomes " **hi** ", and text of nothing
// but spaces stays unwrapped.
var core = text.Trim(' ');
if (core.Length == 0)
{
return text;
}
var characters = SwiftText.Characters(text);
var leading = string.Concat(Enumerable.TakeWhile(characters, character => character == " "));
var trailing = string.Concat(Enumerable.TakeWhile(Enumerable.Reverse(characters), character => character == " "));
var result = core;
// Code is innermost and spoiler outermost, so bold plus italic on "hi" gives "***hi***".
if (style.Code)
{
result = "`" + result + "`";
}
if (style.Strikethrough)
{
result = "~~" + result + "~~";
}
if (style.Underline)
{
result = "__" + result + "__";
}
if (style.Italic)
{
result = "*" + result + "*";
}
if (style.Bold)
{
result = "**" + result + "**";
}
if (style.Spoiler)
{
result = "||" + result + "||";
}
return leading + result + trailing;
}

/// <summary>
/// Restyles aligned runs so markers don't cut through words: text splits into space runs and
/// non-space runs, each non-space run into leading punctuation, a letter-or-digit core and trailing
/// punctuation, and MakeSegment gives each piece one style.
/// </summary>
private static List<Run> SnapToWords(IReadOnlyList<Run> runs)
{
var characters = new List<(string CharacterValue, InlineStyle Style)>();
foreach (var run in runs)
{
foreach (var character in SwiftText.Characters(run.Text))
{
characters.Add((character, run.Style));
}
}
if (characters.Count == 0)
{
return [];
}
bool IsWordCharacter(string character)
{
return SwiftText.IsLetter(character) || SwiftText.IsNumber(character);
}
var segments = new List<(string Character, bool IsSpace, InlineStyle Style)>();
var index = 0;
while (index < characters.Count)
{
var isSpace = characters[index].CharacterValue == " ";
var end = index;
// Parsed as (character is a space) == isSpace, so the run grows while characters match the first
// one's kind.
while (end < characters.Count && characters[end].CharacterValue == " " == isSpace)
{
end++;
}
if (isSpace)
{
segments.Add(MakeSegment(index, end, isSpace: true, characters));
}
else
{
var wordStart = index;
while (wordStart < end && !IsWordCharacter(characters[wordStart].CharacterValue))
{
wordStart++;
}
var wordEnd = end;
// A run with no letter or digit drives wordStart to end and wordEnd stays there, so the whole run
// becomes one leading piece.
while (wordEnd > wordStart && !IsWordCharacter(characters[wordEnd - 1].CharacterValue))
{
wordEnd--;
}
var boundaries = new[]
{
(index, wordStart),
(wordStart, wordEnd),
(wordEnd, end),
};
foreach (var (from, to) in boundaries)
{
if (from < to)
{
segments.Add(MakeSegment(from, to, isSpace: false, characters));
}
}
}
index = end;
}
// A formatted space beside a formatted word joins them so the markup covers both
for (var segment = 0; segment < segments.Count; segment++)
{
if (!segments[segment].Item2)
{
continue;
}
// A space at either end is compared with a plain style and therefore never takes a style.
var previous = segment > 0 ? segments[segment - 1].Item3 : new InlineStyle();
var next = segment < segments.Count - 1 ? segments[segment + 1].Item3 : new InlineStyle();
if (!previous.IsPlain && previous == next)
{
segments[segment] = (segments[segment].Character, segments[segment].IsSpace, previous);
}
}
var snapped = new List<Run>();
foreach (var segment in segments)
{
// Neighbouring pieces with equal styles are merged, so a styled word, joined space and next styled
// word become one run and one marker pair.
if (snapped.Count > 0 && snapped[^1].Style == segment.Style)
{
snapped[^1] = snapped[^1] with { Text = snapped[^1].Text + segment.Character };
}
else
{
snapped.Add(new Run(segment.Character, segment.Style));
}
}
return snapped;
}
private static (string Character, bool IsSpace, InlineStyle Style) MakeSegment(
    int from,
    int to,
    bool isSpace,
    List<(string CharacterValue, InlineStyle Style)> characters)
{
var builder = new StringBuilder();
var counts = new Dictionary<InlineStyle, int>();
for (var index = from; index < to; index++)
{
builder.Append(characters[index].CharacterValue);
counts[characters[index].Style] = counts.GetValueOrDefault(characters[index].Style) + 1;
}
var style = new InlineStyle();
if (!isSpace)
{
// A piece takes the style held by more than half its characters: 3 bold of 5 gives bold since 6 >
// 5, while 2 of 4 stays plain, so a tie never wins; space pieces stay plain here.
var dominant = Enumerable.MaxBy(counts, pair => pair.Value);
if (dominant.Value * 2 > to - from)
{
style = dominant.Key;
}
}
return (builder.ToString(), isSpace, style);
}
/// <summary>
/// Cuts any prefix off the rephrased line, reapplies inline styles to the two bodies and puts back
/// the original's prefix; original "&gt; **Hi** all" with rephrased "Hello all" yields "&gt; " plus
/// the styled body.
/// </summary>
internal static string ReapplyFormatting(string original, string rephrased)
{
if (rephrased.Length == 0)
{
return rephrased;
}
var blockPrefix = BlockPrefix(original);
if (blockPrefix == null)
{
return ReapplyInline(original, rephrased);
}
var rephrasedBody = rephrased.Substring(BlockPrefix(rephrased)?.Length ?? 0);
// A rephrased line that is only a block prefix is returned as it is.
if (rephrasedBody.Length == 0)
{
return rephrased;
}
var bodyMarkdown = ReapplyInline(original.Substring(blockPrefix.Length), rephrasedBody);
return blockPrefix + bodyMarkdown;
}
internal static string ReapplySelectionFormatting(string original, string rephrased)
{
var originalParagraphs = original.Split('\n');
var rephrasedParagraphs = rephrased.Split('\n');
if (originalParagraphs.Length != rephrasedParagraphs.Length)
{
// Lines can't be paired when counts differ, so each non-empty rephrased line is styled against the
// whole original and no block prefix is restored.
return string.Join("\n", Enumerable.Select(rephrasedParagraphs, line => line.Length == 0 ? line : ReapplyInline(original, line)));
}
return string.Join("\n", Enumerable.Zip(originalParagraphs, rephrasedParagraphs, ReapplyFormatting));
}
internal static string? BlockPrefix(string paragraph)
{
var match = BlockPrefixPattern.Match(paragraph);
return !match.Success ? null : match.Value;
}
}
