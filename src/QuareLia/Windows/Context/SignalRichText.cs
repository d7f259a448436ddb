using System.Text;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

/// <summary>
/// Signal's rich-text codec. A Signal message draft is stored as an inline
/// HTML string in the clipboard's web custom data block: UTF-16LE strings with
/// a length prefix, 4-byte aligned, under the <c>"text/signal"</c> tag.
///
/// Reading is a small scanner over the inline tags Signal produces
/// (<c>strong</c>, <c>em</c>, <c>s</c>, <c>span</c>); unknown tags are
/// dropped and only their text is kept, never the raw markup.
/// </summary>
static internal class SignalRichText
{
    /// <summary>The clipboard tag Signal stores its rich-text draft under.</summary>
    internal const string SignalMime = "text/signal";

    internal static IReadOnlyList<(string Tag, string Html)> WebCustomDataEntries(byte[] data)
    {
        List<(string, string)> pairs = [];
        int i = 0;
        // The first u32 is skipped unread and the second is the entry count; data shorter than 8
        // bytes yields an empty list.
        if (ReadU32(data, ref i) is not uint || ReadU32(data, ref i) is not uint count)
        {
            return pairs;
        }

        // The count is not trusted: a truncated entry stops the loop and keeps the pairs read so
        // far.
        for (long n = 0; n < count; ++n)
        {
            if (ReadString16(data, ref i) is not string tag)
            {
                break;
            }

            if (ReadString16(data, ref i) is not string html)
            {
                break;
            }

            pairs.Add((tag, html));
        }

        return pairs;
    }

    private static uint? ReadU32(byte[] data, ref int index)
    {
        if (index + 4 > data.Length)
        {
            return null;
        }

        uint value = BitConverter.ToUInt32(data, index);
        index += 4;
        return value;
    }

    private static string? ReadString16(byte[] data, ref int index)
    {
        if (ReadU32(data, ref index) is not uint units)
        {
            return null;
        }

        // The length is widened to long so a huge unit count cannot overflow before the bounds
        // check.
        long length = units * 2L;
        if (index + length > data.Length)
        {
            return null;
        }

        char[] text = new char[(int)units];
        for (int i = 0; i < units; ++i)
        {
            // Each UTF-16LE unit is low byte first.
            text[i] = (char)(data[index + i * 2] | data[index + i * 2 + 1] << 8);
        }

        // Each string is padded to a 4-byte boundary: a 3-unit string is 6 bytes, so 2 pad bytes
        // follow and the next length prefix starts 8 bytes later.
        index += (int)length + (int)((4 - length % 4) % 4);
        return new string(text);
    }

    internal static string? SignalHtml(byte[] data)
    {
        foreach (var (tag, html) in WebCustomDataEntries(data))
        {
            if (tag.CanonicallyEqual(SignalMime))
            {
                return html;
            }
        }

        return null;
    }

    internal static byte[]? WebCustomData(string html)
    {
        return SlackDelta.WebCustomData([(SignalMime, html)]);
    }

    // MARK: Marked-string Decoding

    private static readonly (string Entity, string Character)[] Entities =
    [
        ("&lt;", "<"), ("&gt;", ">"), ("&quot;", "\""),
        ("&#39;", "'"), ("&apos;", "'"), ("&nbsp;", "\u00A0"), ("&amp;", "&"),
    ];

    private static string DecodeEntities(string text)
    {
        foreach (var (entity, character) in Entities)
        {
            // "&amp;" is decoded last so that "&amp;lt;" becomes the literal "&lt;" and not "<".
            text = text.ReplacingOccurrences(entity, character);
        }

        return text;
    }

    /// <summary>The style a recognized Signal inline tag opens, if any.</summary>
    private static string? OpenStyleField(string tag)
    {
        string lower = tag.Lowercased();
        if (lower.CanonicallyEqual("strong") || lower.CanonicallyEqual("b"))
        {
            return "bold";
        }

        if (lower.CanonicallyEqual("em") || lower.CanonicallyEqual("i"))
        {
            return "italic";
        }

        if (lower.CanonicallyEqual("s") || lower.CanonicallyEqual("del") || lower.CanonicallyEqual("strike"))
        {
            return "strike";
        }

        // Only the tag body is seen here, so a span's class is matched by substring within its
        // attributes; a span with neither class still occupies a stack slot so its closing tag
        // pops the right entry.
        if (lower.HasPrefix("span"))
        {
            if (lower.ContainsCharacters("quill--spoiler"))
            {
                return "spoiler";
            }

            if (lower.ContainsCharacters("quill--monospace"))
            {
                return "mono";
            }

            return "span";
        }

        return null;
    }

    private static InlineStyle Style(IEnumerable<string> stack) => stack.Aggregate(
        new InlineStyle(),
        (style, field) => field switch
        {
            "bold" => style with { Bold = true },
            "italic" => style with { Italic = true },
            "strike" => style with { Strikethrough = true },
            "spoiler" => style with { Spoiler = true },
            "mono" => style with { Code = true },
            _ => style,
        });

    /// <summary>Strips every tag, merging adjacent runs of equal style.</summary>
    internal static IReadOnlyList<Run> ParseRuns(string inner)
    {
        List<Run> runs = [];
        List<string> stack = [];
        StringBuilder text = new();

        void emit()
        {
            if (text.Length == 0)
            {
                return;
            }

            // Entities are decoded per flushed segment, after tags are split off, so an escaped
            // "&lt;" is never read as a tag start.
            string plain = DecodeEntities(text.ToString());
            InlineStyle style = Style(stack);
            // A run continues the previous one when styles match, so "<b>a</b><b>b</b>" gives one
            // bold run "ab".
            if (runs.Count > 0 && runs[^1].Style == style)
            {
                runs[^1] = runs[^1] with { Text = runs[^1].Text + plain };
            }
            else
            {
                runs.Add(new Run(plain, style));
            }

            text.Clear();
        }

        // Scanning works on comparable character units so that "<" and ">" comparisons line up
        // index-for-index with the characters being copied.
        var characters = inner.Characters();
        var comparable = inner.ComparableCharacters();
        int index = 0;
        while (index < characters.Length)
        {
            if (comparable[index] != "<")
            {
                text.Append(characters[index]);
                ++index;
                continue;
            }

            int gt = Array.IndexOf(comparable, ">", index);
            if (gt < 0)
            {
                break; // lenient: an unterminated tag ends the walk
            }

            // Text before a tag is flushed under the style in force before the tag changes the
            // stack.
            emit();
            string body = string.Concat(characters[(index + 1)..gt]);
            if (body.HasPrefix("/"))
            {
                // A stray closing tag on an empty stack is ignored rather than failing.
                if (stack.Count > 0)
                {
                    stack.RemoveAt(stack.Count - 1);
                }
            }
            else if (!body.HasPrefix("br"))
            {
                // Every non-closing tag except "br" pushes an entry, so unknown tags count toward
                // the stack and their closing tags stay balanced; "br" pushes nothing because it
                // has no closing tag.
                stack.Add(OpenStyleField(body) ?? "span");
            }

            index = gt + 1;
        }

        // Text after the last tag is flushed here; text after an unterminated "<" was never
        // appended and is lost.
        emit();
        return runs;
    }

    // MARK: Block Codec

    /// <summary>
    /// A <c>div</c> block is one line in Signal's HTML: a
    /// <c>&lt;div dir="auto"&gt;&lt;br&gt;&lt;/div&gt;</c> line holds no inline
    /// run at all, not even an empty one.
    /// </summary>
    internal sealed record Line(IReadOnlyList<Run> Runs, bool IsBlank)
    {
        internal string PlainText => string.Concat(Runs.Select(run => run.Text));
    }

    internal static IReadOnlyList<Line> Lines(string html)
    {
        List<Line> lines = [];
        var characters = html.Characters();
        var comparable = html.ComparableCharacters();
        int index = 0;
        while (Find(comparable, "<div", index) is int start)
        {
            // The search starts after "<div" so the '>' found closes this opening tag, including
            // any attributes.
            if (Find(comparable, ">", start + 4) is not int contentStart)
            {
                break;
            }

            // Nested divs are not tracked: the first "</div>" ends the line.
            if (Find(comparable, "</div>", contentStart + 1) is not int contentEnd)
            {
                break;
            }

            string inner = string.Concat(characters[(contentStart + 1)..contentEnd]);
            // Spaces are removed only for the blank test, so "<br />" also counts as a blank line;
            // the runs are still parsed from the unstripped text.
            string stripped = inner.ReplacingOccurrences(" ", "");
            if (stripped.CanonicallyEqual("<br>") || stripped.CanonicallyEqual("<br/>") || stripped.Length == 0)
            {
                lines.Add(new Line([], true));
            }
            else
            {
                lines.Add(new Line(ParseRuns(inner), false));
            }

            index = contentEnd + "</div>".Length;
        }

        return lines;
    }

    private static int? Find(string[] comparable, string needle, int from)
    {
        var target = needle.ComparableCharacters();
        // The bound keeps the comparison inside the array; a start past the end returns null.
        for (int i = from; i + target.Length <= comparable.Length; ++i)
        {
            int j = 0;
            while (j < target.Length && comparable[i + j] == target[j])
            {
                ++j;
            }

            if (j == target.Length)
            {
                return i;
            }
        }

        return null;
    }

    internal static IReadOnlyList<Line>? Lines(byte[] data)
    {
        return SignalHtml(data) is string html ? Lines(html) : null;
    }

    /// <summary>
    /// "&amp;" is escaped first so the entities produced for "&lt;" and "&gt;" are not escaped
    /// again.
    /// </summary>
    internal static string Escape(string text) => text
        .ReplacingOccurrences("&", "&amp;")
        .ReplacingOccurrences("<", "&lt;")
        .ReplacingOccurrences(">", "&gt;");

    /// <summary>
    /// Re-wraps escaped text in its <see cref="InlineStyle"/>'s tags, innermost
    /// first: code innermost, then strikethrough, italic, bold, and spoiler
    /// outermost.
    /// </summary>
    internal static string InlineHtml(IEnumerable<Run> runs) => string.Concat(runs.Select(run =>
    {
        string inner = Escape(run.Text);
        if (run.Style.Code)
        {
            inner = $"<span class=\"quill--monospace\">{inner}</span>";
        }

        if (run.Style.Strikethrough)
        {
            inner = $"<s>{inner}</s>";
        }

        if (run.Style.Italic)
        {
            inner = $"<em>{inner}</em>";
        }

        if (run.Style.Bold)
        {
            inner = $"<strong>{inner}</strong>";
        }

        if (run.Style.Spoiler)
        {
            inner = $"<span class=\"quill--spoiler\">{inner}</span>";
        }

        return inner;
    }));

    /// <summary>
    /// A line with no runs is written as a blank div even if not flagged blank, since an empty div
    /// would not round-trip as a line.
    /// </summary>
    internal static string BlockHtml(IEnumerable<Line> lines) => string.Concat(lines.Select(line => line.IsBlank || line.Runs.Count == 0
        ? "<div dir=\"auto\"><br></div>"
        : $"<div dir=\"auto\">{InlineHtml(line.Runs)}</div>"));

    /// <summary>
    /// Swaps the first line whose trimmed plain text equals the trimmed
    /// <paramref name="originalParagraph"/> for <paramref name="finalText"/>,
    /// restyled via <see cref="RichRunText.Align"/>. Returns <c>null</c> when
    /// <paramref name="originalParagraph"/> is blank or no line matches.
    /// </summary>
    internal static IReadOnlyList<Line>? ReplacedLines(
        IReadOnlyList<Line> lines, string originalParagraph, string finalText)
    {
        string needle = originalParagraph.TrimmingWhitespacesAndNewlines();
        if (needle.Length == 0)
        {
            return null;
        }

        int? index = null;
        // The loop stops at the first match, so later duplicate paragraphs are left unchanged.
        for (int i = 0; i < lines.Count && index is null; ++i)
        {
            if (lines[i].PlainText.TrimmingWhitespacesAndNewlines().CanonicallyEqual(needle))
            {
                index = i;
            }
        }

        if (index is not int target)
        {
            return null;
        }

        // A copy is returned; the caller's list is not modified.
        Line[] merged = [.. lines];
        // An empty replacement marks the line blank so it is written back as a "<br>" line.
        merged[target] = new Line(RichRunText.Align(lines[target].Runs, finalText, false, false), finalText.Length == 0);
        return merged;
    }

    internal static byte[]? PatchedSpanWebCustomData(byte[] data, string replacement)
    {
        // An empty replacement returns null instead of writing an empty draft.
        if (replacement.Length == 0 || SignalHtml(data) is not string html)
        {
            return null;
        }

        // The whole HTML is parsed as one inline sequence, so div and br structure is flattened
        // into runs.
        var runs = ParseRuns(html);
        // With no styled runs to align to, the replacement is written as a single plain run.
        IEnumerable<Run> target = runs.Count == 0 ? new[] { new Run(replacement, new InlineStyle()) } : RichRunText.Align(runs, replacement, false, false);
        return WebCustomData(InlineHtml(target));
    }

    /// <summary>
    /// Takes <paramref name="data"/>'s own draft, transforms it line by line
    /// with <see cref="ReplacedLines"/>, and wraps the result back into the
    /// clipboard's UTF-16LE `text/signal` block. Returns <c>null</c> when
    /// the draft can't be read or <paramref name="originalParagraph"/> is
    /// blank or not found.
    /// </summary>
    internal static byte[]? ReplacedWebCustomData(byte[] data, string originalParagraph, string finalText)
    {
        if (Lines(data) is not { } lines || ReplacedLines(lines, originalParagraph, finalText) is not { } updated)
        {
            return null;
        }

        return WebCustomData(BlockHtml(updated));
    }
}
