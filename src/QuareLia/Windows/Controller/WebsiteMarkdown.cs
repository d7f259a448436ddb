using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Writes the visible part of a web page around a focused field as short Markdown blocks:
/// headings, text, list items, and the page's own buttons, inputs and images as
/// <c>**Button:**</c>, <c>**Input:**</c> and <c>**Image:**</c> lines. A narrow text block on the
/// right-hand side of the region reads as the user's own message and is tagged
/// <c>[USER]: </c>.
/// </summary>
internal static class WebsiteMarkdown
{
    /// <summary>At most this many nodes are visited under the region.</summary>
    private const int MaximumVisitedNodes = 4000;

    /// <summary>Characters that mean Markdown structure and are written escaped in page text.</summary>
    private const string Escaped = @"\`*_{}[]<>|";

    /// <summary>The blocks read from one region, and what they show.</summary>
    internal sealed record Capture(
        IReadOnlyList<string> Blocks,
        int VisitedNodes,
        bool HasPageEvidence,
        bool OnlyUsersSide);

    /// <summary>
    /// Reads the region's subtree in document order. The focused field itself, and any node whose
    /// frame the region does not hold, give no block; a page that gives none has no evidence.
    /// </summary>
    internal static Capture Read(
        WebsiteInputRegion region,
        AccessibilityElement focused,
        IReadOnlyList<AccessibilityElement> path,
        ElementFrame focusedFrame)
    {
        var blocks = new List<string>();
        var visited = 0;
        var users = 0;
        var others = 0;
        void Walk(AccessibilityElement element, int listDepth)
        {
            if (++visited > MaximumVisitedNodes || ReferenceEquals(element, focused) || element.Ignored)
                return;
            var text = Clean(element.Value ?? element.Title);
            var label = Clean(element.Title ?? element.Description ?? element.Placeholder);
            var indent = new string(' ', Math.Max(0, listDepth - 1) * 2);
            string? block = null;
            switch (element.Role)
            {
                case "AXHeading" when Clean(HeadingText(element)) is { Length: > 0 } heading:
                    block = new string('#', Math.Clamp(element.HeadingLevel ?? 2, 1, 6)) + " " + Escape(heading);
                    break;
                case "AXStaticText" when text.Length > 0:
                    block = Escape(text);
                    break;
                case "AXButton" or "AXPopUpButton" when label.Length > 0:
                    block = "**Button:** " + Escape(label);
                    break;
                case "AXTextField" or "AXTextArea" or "AXComboBox" when (text.Length > 0 ? text : label) is { Length: > 0 } input:
                    block = "**Input:** " + Escape(input);
                    break;
                case "AXImage" when Clean(element.Description ?? element.Title) is { Length: > 0 } image:
                    block = "**Image:** " + Escape(image);
                    break;
                case "AXList":
                    foreach (var child in element.Children)
                        Walk(child, listDepth + 1);
                    return;
            }
            if (block is null)
            {
                var before = blocks.Count;
                foreach (var child in element.Children)
                    Walk(child, listDepth);
                // A list item's first block carries the item's marker.
                if (element.Role == "AXListItem" && blocks.Count > before)
                    blocks[before] = MarkListItem(blocks[before], indent);
                return;
            }
            if (!region.ContainsText(element.Frame))
                return;
            if (element.Role == "AXStaticText" && element.Frame is { } frame && UsersSide(region, frame))
            {
                users++;
                block = "[USER]: " + block;
            }
            else if (element.Role == "AXStaticText")
            {
                others++;
            }
            blocks.Add(indent + block);
        }
        Walk(region.Root, 0);
        return new Capture(blocks, Math.Min(visited, MaximumVisitedNodes), blocks.Count > 0, users > 0 && others == 0);
    }

    private static string? HeadingText(AccessibilityElement heading) =>
        heading.Title ?? heading.Value ?? string.Join(" ",
            heading.Children.Select(child => child.Value ?? child.Title).Where(text => !string.IsNullOrWhiteSpace(text)));

    private static string MarkListItem(string block, string indent) =>
        block.StartsWith(indent, StringComparison.Ordinal)
            ? indent + "- " + block[indent.Length..]
            : "- " + block;

    /// <summary>A message bubble that starts past the region's middle and leaves its left
    /// quarter empty is the user's own.</summary>
    private static bool UsersSide(WebsiteInputRegion region, ElementFrame frame) =>
        frame.MinX > region.Bounds.MinX + region.Bounds.Width / 2
        && frame.Width < region.Bounds.Width * .75;

    /// <summary>
    /// Page text on one line: control and format characters go, runs of white space become one
    /// space, the ends are trimmed. Null reads as empty.
    /// </summary>
    internal static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var builder = new StringBuilder(text.Length);
        var space = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                space = builder.Length > 0;
                continue;
            }
            var category = char.GetUnicodeCategory(character);
            if (category is System.Globalization.UnicodeCategory.Control
                || (category is System.Globalization.UnicodeCategory.Format && character is not '\u200D'))
                continue;
            if (space)
                builder.Append(' ');
            space = false;
            builder.Append(character);
        }
        return builder.ToString();
    }

    private static string Escape(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (Escaped.Contains(character))
                builder.Append('\\');
            builder.Append(character);
        }
        return builder.ToString();
    }

    /// <summary>
    /// A masked replacement put back into the Markdown: escaped like page text, and a leading
    /// heading or list marker is escaped too, so the text never reads as structure.
    /// </summary>
    internal static string EscapeMaskedText(string text)
    {
        var escaped = Escape(text);
        return escaped.Length > 0 && escaped[0] is '#' or '-' or '+' ? "\\" + escaped : escaped;
    }

    /// <summary>The blocks of a Markdown body: the non-empty runs between blank lines.</summary>
    internal static IReadOnlyList<string> Blocks(string markdown) =>
        markdown.Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Where(block => block.Trim('\n').Length > 0)
            .Select(block => block.Trim('\n'))
            .ToList();

    /// <summary>
    /// The last blocks that fit in <paramref name="maxChars"/> characters together, joined by
    /// blank lines. Blocks are kept whole: the newest that does not fit ends the run.
    /// </summary>
    internal static string Bounded(IReadOnlyList<string> blocks, int maxChars)
    {
        var kept = new List<string>();
        var used = 0;
        for (var index = blocks.Count - 1; index >= 0; index--)
        {
            var cost = SwiftText.Count(blocks[index]) + (kept.Count > 0 ? 2 : 0);
            if (used + cost > maxChars)
                break;
            used += cost;
            kept.Add(blocks[index]);
        }
        kept.Reverse();
        return string.Join("\n\n", kept);
    }
}
