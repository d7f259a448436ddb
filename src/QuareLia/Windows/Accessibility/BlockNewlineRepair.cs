/*
 * Rebuilds line breaks that a flattened accessibility value lost between sibling blocks.
 * BlockTexts walks an element tree into per-block texts. Breaks matches those texts in order
 * against the value's body, which excludes trailing line breaks. It tries an exact match first,
 * then one that skips stray spaces, and inserts '\n' wherever two blocks meet without one. Repair
 * then converts the caret through the resulting BlockBreaks. Each step returns null or an empty
 * list when the value cannot be split unambiguously.
 */
using System.Text;
using System.Globalization;

namespace QuareLia.Windows.Accessibility;

// WebKit flattens AXValue, so two sibling blocks begin at their common start. Reconstruct breaks only
// from an unambiguous leading prefix; an ambiguous flat value remains rejected by our source.
internal static class BlockNewlineRepair
{
    internal static (string Text, int Caret)? Repair(
        string flatValue,
        int caret,
        IReadOnlyList<string> blockTexts)
    {
        var breaks = Breaks(flatValue, blockTexts);
        // The caret is clamped to 0..flatValue.Length first, so -3 becomes 0 before ToText sees
        // it.
        return breaks is null ? null : (breaks.Text, breaks.ToText(Math.Clamp(caret, 0, flatValue.Length)));
    }

    internal static BlockBreaks? Breaks(string flatValue, IReadOnlyList<string> blockTexts)
    {
        if (blockTexts.Count < 2) return null;
        // Counts back past trailing '\n'/'\r'; that tail is excluded from matching and appended
        // back unchanged at the end.
        var trailingBreaks = flatValue.Length;
        while (trailingBreaks > 0 && flatValue[trailingBreaks - 1] is '\n' or '\r') trailingBreaks--;
        var body = flatValue[..trailingBreaks];
        var blocks = blockTexts.ToList();
        while (blocks.Count > 0 && blocks[^1].Length == 0) blocks.RemoveAt(blocks.Count - 1);
        // With fewer than two non-empty-terminated blocks there is no boundary to restore.
        if (blocks.Count < 2) return null;
        // The space-tolerant pass runs only when the exact pass fails.
        var boundaries = BlockBoundaries(blocks, body, toleratingMissedSpaces: false)
            ?? BlockBoundaries(blocks, body, toleratingMissedSpaces: true);
        // An empty list means every boundary already had its '\n', so there is nothing to repair.
        if (boundaries is not { Count: > 0 }) return null;
        var text = new StringBuilder();
        var copied = 0;
        foreach (var boundary in boundaries)
        {
            // For body "abcd", blocks "ab" and "cd" give boundaries [2] and text "ab\ncd".
            text.Append(body, copied, boundary - copied).Append('\n');
            copied = boundary;
        }
        text.Append(body, copied, body.Length - copied).Append(flatValue, trailingBreaks, flatValue.Length - trailingBreaks);
        return new BlockBreaks(text.ToString(), flatValue, boundaries);
    }

    private static List<int>? BlockBoundaries(
        IReadOnlyList<string> blocks,
        string body,
        bool toleratingMissedSpaces)
    {
        var boundaries = new List<int>();
        var position = 0;
        // Stops at a space equal to unit, so a block whose next character is itself that space
        // still matches it.
        void SkipSpaces(char? unit)
        {
            while (position < body.Length && IsSpace(body[position]) && body[position] != unit) position++;
        }
        for (var index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            if (toleratingMissedSpaces)
            {
                foreach (var unit in block)
                {
                    SkipSpaces(unit);
                    // In tolerant mode each block character must appear in order, with only
                    // skippable spaces before it.
                    if (position >= body.Length || body[position] != unit) return null;
                    position++;
                }
            }
            else
            {
                if (position + block.Length > body.Length
                    || string.CompareOrdinal(body, position, block, 0, block.Length) != 0)
                {
                    return null;
                }
                position += block.Length;
            }
            if (index == blocks.Count - 1) break;
            if (toleratingMissedSpaces) SkipSpaces(blocks[index + 1].Length > 0 ? blocks[index + 1][0] : null);
            // An existing '\n' between blocks is consumed instead of recorded, so only missing
            // breaks are inserted.
            if (position < body.Length && body[position] == '\n') position++;
            else boundaries.Add(position);
        }
        if (toleratingMissedSpaces) SkipSpaces(null);
        // The blocks must cover the whole body; leftover text rejects the match.
        return position == body.Length ? boundaries : null;
    }

    /// <summary>
    /// Newlines are not space separators, so SkipSpaces never crosses a line break.
    /// </summary>
    private static bool IsSpace(char unit)
        => unit == '\t' || char.GetUnicodeCategory(unit) == UnicodeCategory.SpaceSeparator;

    // Blocks nest inside block elements in the multi-paragraph shapes, and common authoring blocks
    // (<div>) have no table equivalent.
    // Descend into element children alike and flatten anything without element children – block
    // separators are semantic block roots only.
    // A container whose children are runs of inline content is not block structure: its whole
    // flattened content is the block.
    internal static IReadOnlyList<string> BlockTexts(
        AccessibilityElement element,
        string embeddedObject = "")
    {
        var children = element.Children;
        // An empty result makes Breaks return null.
        if (children.Count == 0 || ChildrenAreInlineRuns(children)) return [];
        List<string> blocks = [];
        blocks.AddRange(children.SelectMany(child => Blocks(child, 0, embeddedObject)));
        return blocks;
    }

    private static IEnumerable<string> Blocks(AccessibilityElement element, int depth, string embeddedObject)
    {
        var children = element.Children;
        // Past depth 8, or at a leaf or inline-run container, the element is flattened into a
        // single block.
        if (depth >= 8 || children.Count == 0 || ChildrenAreInlineRuns(children))
            yield return FlattenedText(element, 0, embeddedObject);
        else
            foreach (var block in children.SelectMany(child => Blocks(child, depth + 1, embeddedObject)))
                yield return block;
    }

    private static bool ChildrenAreInlineRuns(IReadOnlyList<AccessibilityElement> children)
    {
        // Any static-text or link child makes the group inline. Otherwise a missing frame rules
        // inline out.
        if (children.Any(child => child.Role is "AXStaticText" or "AXLink")) return true;
        var frames = children.Select(child => child.Frame).ToArray();
        if (frames.Any(frame => frame is null)) return false;
        // Adjacent children overlap when the next one starts more than 1 unit above the previous
        // bottom. For example, MaxY 20 and MinY 18.5 are below 19, so the group is inline.
        return frames.Zip(frames.Skip(1)).Any(pair => pair.Second!.Value.MinY < pair.First!.Value.MaxY - 1);
    }

    private static string FlattenedText(AccessibilityElement element, int depth, string embeddedObject = "")
    {
        if (depth >= 8) return "";
        // With a non-empty embeddedObject, buttons and images contribute that string instead of
        // their content.
        if (embeddedObject.Length > 0 && element.Role is "AXButton" or "AXImage") return embeddedObject;
        var children = element.Children;
        // A leaf contributes its Value, or "" when it has none.
        if (children.Count == 0) return element.Value ?? "";
        return string.Concat(children.Select(child => FlattenedText(child, depth + 1, embeddedObject)));
    }
}
