using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

/// <summary>
/// Notion. Supplies the document around the focused editor block, read from the
/// accessibility tree block by block within the editor's column.
/// </summary>
sealed class NotionContextProvider : IAppContextProvider
{
    internal const string ApplicationId = "notion";

    static readonly IReadOnlySet<string> Hosts = new HashSet<string>(new[] { "notion.so", "notion.com" }, StringComparer.OrdinalIgnoreCase);

    // Invisible overlay layers that occupy the column rectangle without containing its text.
    static readonly HashSet<string> SkipRoles = new(StringComparer.Ordinal)
    {
        "AXScrollBar", "AXMenuBar", "AXMenu", "AXPopover", "AXSheet", "AXDialog", "AXToolbar", "AXOutline",
    };

    const int MaxRunDepth = 8, MaxDepth = 60;

    string? lastLogged;

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) =>
        string.Equals(application.Id, ApplicationId, StringComparison.OrdinalIgnoreCase);

    public IReadOnlySet<string> SupportedHosts => Hosts;

    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;

    public WindowsHostOverrides HostOverrides { get; } = new WindowsHostOverrides(
        Caret: new CaretOverrides(IgnoreDuplicateSelectionRead: true),
        Apply: new ApplyOverrides(
            ReconstructInlineFormat: true,
            RichReplaceViaNotionWebData: true,
            BuiltInCharacterOffsets: true,
            BuiltInNativeRanges: true));

    /// <summary>The image's emoji, if it is one; <c>""</c> otherwise.</summary>
    public string InlineImageText(AccessibilityElement image) => ImageEmoji(image);

    static string ImageEmoji(AccessibilityElement image)
    {
        var description = SwiftText.TrimmingWhitespaces(image.Description ?? image.Title ?? "");
        // Only a description that is a single emoji counts; any other image text yields an empty
        // string.
        return description != null && description.Length > 0 && WhatsAppWebContextProvider.IsEmoji(description)
            ? description
            : "";
    }

    /// <summary>An editor block's runs, with emoji glyphs as image runs.</summary>
    /// <remarks>
    /// Links contribute their visible text, a bare link an empty image run.
    /// <c>null</c> when the block holds an image that is not an emoji.
    /// </remarks>
    public IReadOnlyList<InlineEmojiRepair.Run>? FieldRuns(AccessibilityElement field)
        => BlockRuns(field);

    static List<InlineEmojiRepair.Run>? BlockRuns(AccessibilityElement block)
    {
        var runs = new List<InlineEmojiRepair.Run>();
        bool Collect(AccessibilityElement element, int depth, bool inLink)
        {
            if (element.Role == "AXImage")
            {
                var emoji = ImageEmoji(element);
                // A non-emoji image makes the whole block fall back to its raw value, because its
                // runs could not line up with that text.
                if (emoji.Length == 0)
                    return false;
                runs.Add(InlineEmojiRepair.Run.OfImage(emoji));
                return true;
            }

            // At the run depth limit an element is read as one run from its own value, and the
            // text below it is not visited.
            if (element.Children.Count == 0 || depth >= MaxRunDepth)
            {
                var text = element.Value ?? (element.Role == "AXLink" ? element.Title : null) ?? "";
                if (text.Length > 0)
                    runs.Add(InlineEmojiRepair.Run.OfText(text));
                else if (inLink)
                    runs.Add(InlineEmojiRepair.Run.OfImage(""));
                return true;
            }

            foreach (var child in element.Children)
                if (!Collect(child, depth + 1, inLink || element.Role == "AXLink"))
                    return false;

            return true;
        }

        return Collect(block, 0, false) ? runs : null;
    }

    // An editor block's own text with its emoji images spelled out; the raw value
    // when the runs cannot be built.
    static string BlockText(AccessibilityElement block, string value)
    {
        var runs = BlockRuns(block);
        var built = runs == null
            ? null
            : Accessibility.InlineImageText.Build(value, runs, Accessibility.InlineImageText.Spelling.Bare, true, true);
        // Spelling out emoji can fail, in which case the raw accessibility value is used
        // unchanged.
        return built?.Text ?? value;
    }

    public bool SelfSufficientColumnExtraction => true;

    /// <summary>
    /// Collects the document's blocks within the focused editor's column,
    /// ordered top to bottom, leaving the focused editor itself out.
    /// </summary>
    public string ExtractContext(ProviderRead read)
    {
        var tree = read.Tree;
        if (tree?.Root is not { } root)
            return "";

        var focused = tree.Focused;
        // Without a focused element the field bounds stand in for the column, converted from
        // pixels so both sources share one unit.
        var editorFrame = focused?.Frame ?? InPoints(read.Field);
        var columnMinX = editorFrame.MinX;
        var columnMaxX = editorFrame.MaxX;

        var blocks = new List<(double Y, string Text)>();
        CollectBlocks(root, blocks, columnMinX, columnMaxX, focused, 0);

        // Blocks arrive in tree pre-order, so they are re-sorted by top edge to restore reading
        // order. For example, blocks at Y 300, 120 and 210 come out 120, 210, 300.
        blocks = blocks.OrderBy(block => block.Y).ToList();

        var seen = new List<string>();
        foreach (var block in blocks)
        {
            // Only neighbours are compared, so a block repeated straight after itself is dropped
            // but the same text further down is kept.
            if (seen.Count == 0 || !SwiftText.CanonicallyEqual(block.Text, seen[^1]))
                seen.Add(block.Text);
        }

        var result = string.Join("\n", seen);

        // Only log when the measurement changes.
        var line = $"Notion extracted {seen.Count} blocks ({SwiftText.Count(result)} chars)";
        // Exchange swaps in the new line atomically, so concurrent reads still log a given
        // measurement only once in a row.
        if (Interlocked.Exchange(ref lastLogged, line) != line)
            DevelopmentDiagnostics.DevNoticeLineFor("notion-ctx", () => line);

        return result;
    }

    // Every text area block intersecting the column, in pre-order traversal.
    // Elements whose frame lies outside the column are pruned with their subtree,
    // unless the frame is too small to place.
    static void CollectBlocks(AccessibilityElement element, List<(double Y, string Text)> results, double columnMinX, double columnMaxX, AccessibilityElement? skip, int depth)
    {
        if (depth >= MaxDepth)
            return;
        // The focused editor is matched by reference and left out with its whole subtree, since
        // its own text is supplied separately.
        if (skip != null && ReferenceEquals(element, skip))
            return;

        var role = element.Role ?? "";
        if (SkipRoles.Contains(role))
            return;

        // Text bearing editors are leaves — every element below one duplicates
        // content captured from it — so the walk stops at them.
        if (element.Frame is { } frame)
        {
            // Frames under 5 points on either side cannot be placed against the column, so they
            // are neither pruned nor captured and the walk goes through their children.
            var emptyControl = frame.Width < 5 || frame.Height < 5;
            // Any horizontal overlap with the column counts as aligned; a block need not sit fully
            // inside it.
            var columnAligned = frame.MinX <= columnMaxX && frame.MaxX >= columnMinX;
            if (!emptyControl && !columnAligned)
                return;

            // Only the innermost text area is taken, because an outer one's value would repeat the
            // text of the areas nested in it.
            if (role == "AXTextArea" && !emptyControl && columnAligned && !HasTextAreaDescendant(element))
            {
                var raw = element.Value;
                if (raw != null)
                {
                    var text = SwiftText.TrimmingWhitespacesAndNewlines(BlockText(element, raw));
                    if (text != null && text.Length > 0)
                    {
                        results.Add((frame.MinY, text));
                        // A captured block ends the walk here; a text area with empty text falls
                        // through and its children are still searched.
                        return;
                    }
                }
            }
        }

        foreach (var child in element.Children)
            CollectBlocks(child, results, columnMinX, columnMaxX, skip, depth + 1);
    }

    static bool HasTextAreaDescendant(AccessibilityElement element)
    {
        foreach (var child in element.Children)
        {
            if (child.Role == "AXTextArea") return true;
            if (HasTextAreaDescendant(child)) return true;
        }
        return false;
    }

    /// <summary>
    /// The field's bounds projected from pixels into points.
    /// </summary>
    static ElementFrame InPoints(TextSnapshot field)
    {
        // A zero or negative scale is treated as 1 so the division never fails. At 2 pixels per
        // point, a 400-pixel-wide field becomes 200 points.
        var scale = field.PixelsPerPoint > 0 ? field.PixelsPerPoint : 1;
        var bounds = field.FieldBounds;
        return new ElementFrame(bounds.X / scale, bounds.Y / scale, bounds.Width / scale, bounds.Height / scale);
    }

    public string FormatContext(string raw) => SwiftText.TrimmingWhitespacesAndNewlines(raw);
}
