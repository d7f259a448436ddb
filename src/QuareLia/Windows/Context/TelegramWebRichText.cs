/*
 * Rebuilds a corrected plain string as HTML that keeps the inline formatting of the original
 * composer HTML. ReformattedHtml takes leading newlines off the corrected text. It then parses the
 * original into styled runs through Runs, which first rewrites the composer's own markers in
 * Recognized, aligns those runs onto the body with RichRunText.Align, and renders the result with
 * BuildHtml. Each early exit returns null, so the caller keeps plain text whenever no formatting
 * survives to be carried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

internal static class TelegramWebRichText
{
    /// <summary>
    /// U+00A0; Runs swaps it for an ordinary space in every run's text before runs are compared or
    /// merged.
    /// </summary>
    private static readonly string NoBreakSpace = ((char)0xA0).ToString();

    // Composer style markers and the CSS each one stands for.
    private static readonly (string MarkupClass, string Css)[] MarkStyles =
    {
        ("bold", "font-weight: 700"),
        ("italic", "font-style: italic"),
        ("underline", "text-decoration: underline"),
        ("strikethrough", "text-decoration: line-through"),
        ("monospace", "font-family: monospace"),
    };

    // The corrected text is written as HTML, with the original's formatting
    // aligned onto it.
    internal static string? ReformattedHtml(string originalHtml, string corrected)
    {
        // Leading newlines become line breaks ahead of the body.
        int lead = 0;
        // Only '\n' is counted, so "\n\nHi" gives lead 2, body "Hi" and output starting
        // "<br><br>"; a leading "\r\n" is left in the body.
        while (lead < corrected.Length && corrected[lead] == '\n')
        {
            lead++;
        }

        string body = corrected.Substring(lead);
        if (body.Length == 0)
        {
            // Text made only of newlines, or empty text, yields no HTML at all.
            return null;
        }

        var runs = Runs(originalHtml);

        // A message with no format has nothing to carry: plain text stands.
        bool hasFormatting = Array.Exists(runs, run => !run.Style.IsPlain);
        if (!hasFormatting)
        {
            return null;
        }

        var aligned = RichRunText.Align(runs, body, true, false);
        // Even with styled input, if every aligned run came out plain there is again nothing to
        // carry.
        if (!Array.Exists(aligned, run => !run.Style.IsPlain))
        {
            return null;
        }

        // The leading breaks sit outside every formatting tag.
        return string.Concat(Enumerable.Repeat("<br>", lead)) + BuildHtml(aligned);
    }

    // The composer's style markers are mapped back to tags and CSS the run
    // parser reads; adjacent runs of the same style are merged.
    internal static Run[] Runs(string html)
    {
        var result = new List<Run>();
        // Recognized runs first so the parser sees standard tags and CSS instead of composer
        // markers.
        var parsed = NotionRichText.ParseRuns(Recognized(html), includeExtended: true);
        foreach (var run in parsed)
        {
            var format = run.Style;
            // Only these seven fields are copied, so parsed runs that differ in nothing else end
            // up with equal styles and merge below.
            var style = new InlineStyle
            {
                Bold = format.Bold,
                Italic = format.Italic,
                Code = format.Code,
                Strikethrough = format.Strikethrough,
                Underline = format.Underline,
                Spoiler = format.Spoiler,
                Link = format.Link,
            };
            string text = SwiftText.ReplacingOccurrences(run.Text, NoBreakSpace, " ");
            // Same style as the previous run: text is appended, e.g. bold "ab" then bold "c" gives
            // one bold run "abc".
            if (result.Count > 0 && result[^1].Style == style)
            {
                result[^1] = result[^1] with { Text = result[^1].Text + text };
            }
            else
            {
                result.Add(new Run(text, style));
            }
        }
        return result.ToArray();
    }

    internal static string Recognized(string html)
    {
        // Opening <b> or <strong> tags, with any attributes, become a bare <strong>; the lookahead
        // keeps tags such as <br> or <body> from matching.
        string recognized = IcuRegex.Replace(html, "<(b|strong)(?![A-Za-z0-9-])[^>]*>", "<strong>", caseInsensitive: true);

        foreach (var (markupClass, css) in MarkStyles)
        {
            // E.g. "font-family: markup-bold" becomes "font-weight: 700"; (?!\w) stops a longer
            // class name that merely starts with the marker, and matching is case-sensitive.
            recognized = IcuRegex.Replace(
                recognized,
                "font-family:\\s*markup-" + markupClass + "(?!\\w)",
                css,
                caseInsensitive: false);
        }

        // Three spoiler spellings all end up as a data-is-spoiler attribute, one form for the
        // parser to read.
        return recognized
            .Replace("data-markup=\"markup-spoiler\"", "data-is-spoiler=\"\"", StringComparison.Ordinal)
            .Replace("data-rich-text-type=\"spoiler\"", "data-is-spoiler=\"\"", StringComparison.Ordinal)
            .Replace("<tg-spoiler", "<span data-is-spoiler=\"\"", StringComparison.Ordinal)
            .Replace("</tg-spoiler>", "</span>", StringComparison.Ordinal);
    }

    internal static string BuildHtml(IReadOnlyList<Run> runs)
    {
        return string.Concat(runs.Select(run =>
        {
            var style = run.Style;
            // Escaping happens before newlines become <br>, so the inserted tags stay unescaped.
            string text = Escape(run.Text).Replace("\n", "<br>", StringComparison.Ordinal);

            // Wrapping order puts code innermost and the link outermost, e.g. bold plus link gives
            // <a href="..."><strong>text</strong></a>.
            if (style.Code)
            {
                text = "<code style=\"font-family: monospace\">" + text + "</code>";
            }
            if (style.Strikethrough)
            {
                text = "<s>" + text + "</s>";
            }
            if (style.Underline)
            {
                text = "<u>" + text + "</u>";
            }
            if (style.Italic)
            {
                text = "<em>" + text + "</em>";
            }
            if (style.Bold)
            {
                text = "<strong>" + text + "</strong>";
            }
            if (style.Spoiler)
            {
                // This data-rich-text-type="spoiler" form is one that Recognized maps back to
                // data-is-spoiler, so output read again keeps its spoilers.
                text = "<span data-rich-text-type=\"spoiler\" style=\"font-family: spoiler\">" + text + "</span>";
            }
            if (style.Link is not null)
            {
                // Only & and " are escaped here, matching the double-quoted attribute it is placed
                // in.
                string href = style.Link
                    .Replace("&", "&amp;", StringComparison.Ordinal)
                    .Replace("\"", "&quot;", StringComparison.Ordinal);
                text = $"<a href=\"{href}\">{text}</a>";
            }

            return text;
        }));
    }

    /// <summary>
    /// &amp; is replaced first so the entities produced for &lt; and &gt; are not escaped a second
    /// time.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);
}
